// Stand-in for the Unity engine's core (UnityEngine): objects, game objects, components, transforms,
// behaviours and the vector, quaternion and colour maths. Only what the plug-in and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public static readonly List<Object> All = new();
    private bool destroyed;
    public string name { get; set; } = "";
    public Object() => All.Add(this);
    private static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// Flags only this object, and does so at once. Unity defers destruction to the end of the
    /// frame, and destroying a game object there also destroys its components and children. Here
    /// those stay alive, so GetComponent still finds them.
    /// </summary>
    public static void Destroy(Object o) { if (o is not null) o.destroyed = true; }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => o).ToArray();
}

public class GameObject : Object
{
    internal readonly List<Component> Parts = new();
    public int layer { get; set; }
    public Transform transform { get; }
    public GameObject(string name) { this.name = name; transform = Attach<Transform>(); }

    private T Attach<T>() where T : Component
    {
        var part = (T)Activator.CreateInstance(typeof(T), true);
        part.gameObject = this;
        Parts.Add(part);
        return part;
    }

    public T AddComponent<T>() where T : Component
    {
        var part = Attach<T>();
        if (part is ParticleSystem) Attach<ParticleSystemRenderer>();
        if (part is MonoBehaviour behaviour) { behaviour.Send("Awake"); behaviour.Send("OnEnable"); }
        return part;
    }

    public T GetComponent<T>() => Parts.Where(p => p).OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T part) => (part = GetComponent<T>()) is Object o ? o : part != null;
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    /// <summary>
    /// includeInactive is ignored because this stub has no inactive objects. Unity leaves inactive
    /// children out by default.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Parts.Where(p => p).OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t; t = t.parent) if (t.gameObject.GetComponent<T>() is T found && found is not null) return found;
        return default;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public bool TryGetComponent<T>(out T part) => gameObject.TryGetComponent(out part);
}

public class Behaviour : Component { public bool enabled { get; set; } = true; }

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    /// <summary>Sends a message such as Update to this behaviour, as the engine's player loop does.</summary>
    public void Send(string message)
    {
        var key = (GetType(), message);
        if (!Messages.TryGetValue(key, out var method))
        {
            for (var type = GetType(); method == null && type != null; type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[key] = method;
        }
        if (this && enabled) method?.Invoke(this, null);
    }

    /// <summary>Every live behaviour, in the order they were added.</summary>
    public static MonoBehaviour[] Live() => All.OfType<MonoBehaviour>().Where(b => b && b.gameObject).ToArray();
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    private Vector3 Scale => parent ? Vector3.Scale(parent.Scale, localScale) : localScale;

    public Vector3 position
    {
        get => parent ? parent.position + parent.rotation * Vector3.Scale(parent.Scale, localPosition) : localPosition;
        set => localPosition = parent ? Vector3.Divide(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.Scale) : value;
    }

    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }

    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    /// <summary>
    /// With worldPositionStays, only position and rotation are restored and localScale is kept.
    /// Unity also adjusts the local scale to keep the world scale.
    /// </summary>
    public void SetParent(Transform next, bool worldPositionStays)
    {
        Vector3 at = position; Quaternion turn = rotation;
        parent?.Children.Remove(this);
        parent = next;
        next?.Children.Add(this);
        if (worldPositionStays) { position = at; rotation = turn; }
    }

    public bool IsChildOf(Transform other)
    {
        for (var t = this; t; t = t.parent) if (t == other) return true;
        return false;
    }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 one => new(1, 1);
    public float sqrMagnitude => x * x + y * y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator /(Vector2 a, float k) => new(a.x / k, a.y / k);
    public override string ToString() => $"({x:0.00}, {y:0.00})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public void Normalize() => this = normalized;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
    public static Vector3 operator /(Vector3 a, float k) => new(a.x / k, a.y / k, a.z / k);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
    {
        float n = Dot(normal, normal);
        return n < 1e-12f ? v : v - normal * (Dot(v, normal) / n);
    }

    /// <summary>A critically damped spring towards the target, limited to maxSpeed.</summary>
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        smoothTime = Mathf.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime, x = omega * deltaTime;
        float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        Vector3 change = ClampMagnitude(current - target, maxSpeed * smoothTime), goal = current - change;
        Vector3 temp = (velocity + change * omega) * deltaTime;
        velocity = (velocity - temp * omega) * decay;
        Vector3 output = goal + (change + temp) * decay;
        // Never overshoot the target.
        if (Dot(target - current, output - target) > 0f) { output = target; velocity = (output - target) / Mathf.Max(deltaTime, 1e-6f); }
        return output;
    }

    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        float half = degrees * Mathf.Deg2Rad / 2f, s = MathF.Sin(half);
        var n = axis.normalized;
        return new(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    /// <summary>Rotates about z, then x, then y, as the engine does.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

/// <summary>
/// Holds only the x and y scale entries that GUI.matrix uses, so Scale drops z. Unity's matrix has
/// all sixteen entries.
/// </summary>
public struct Matrix4x4
{
    public float m00, m11;
    public static Matrix4x4 identity => Scale(Vector3.one);
    public static Matrix4x4 Scale(Vector3 v) => new() { m00 = v.x, m11 = v.y };
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));
    public static Color Lerp(Color p, Color q, float t)
    {
        t = Mathf.Clamp01(t);
        return new(p.r + (q.r - p.r) * t, p.g + (q.g - p.g) * t, p.b + (q.b - p.b) * t, p.a + (q.a - p.a) * t);
    }
    public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);
    public static bool operator ==(Color p, Color q) => p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;
    public static bool operator !=(Color p, Color q) => !(p == q);
    public override bool Equals(object o) => o is Color c && this == c;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public static implicit operator Color32(Color c) => new((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255));
    /// <summary>#RRGGBB, with the alpha after a slash when it is not opaque.</summary>
    public override string ToString()
    {
        Color32 c = this;
        return $"#{c.r:X2}{c.g:X2}{c.b:X2}" + (c.a < 255 ? $"/{a:0.00}" : "");
    }
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Tan(float f) => MathF.Tan(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Floor(float f) => MathF.Floor(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Min(params float[] values) => values.Min();
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), 1.1e-44f);
}

/// <summary>Seeded by the host, so a scene plays the same way each run.</summary>
public static class Random
{
    /// <summary>
    /// Starts from seed 1 when the host never calls InitState, so runs repeat. Unity normally seeds
    /// its generator from an arbitrary value such as the clock.
    /// </summary>
    private static System.Random source = new(1);
    public static void InitState(int seed) => source = new(seed);
    public static float value => (float)source.NextDouble();
    /// <summary>
    /// NextDouble stays below 1, so this never returns max, while Unity's float Range can return
    /// max.
    /// </summary>
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max > min ? source.Next(min, max) : min;
}

/// <summary>The clock, set by the host's frame loop.</summary>
public static class Time
{
    public static float time { get; set; }
    public static float deltaTime { get; set; }
    public static int frameCount { get; set; }
}

public static class Debug
{
    /// <summary>Where the host sends the log.</summary>
    public static Action<string> Sink = Console.WriteLine;
    /// <summary>
    /// A null message reaches the sink as null, whereas Unity logs the text "Null".
    /// </summary>
    public static void Log(object message) => Sink(message?.ToString());
}
