// Stand-in for the Unity engine's input, screen and immediate-mode GUI (UnityEngine). The GUI draws
// nothing: it records each control in screen coordinates and answers the mouse event the host sends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum KeyCode { None, Escape, A, D, S, W, F7, F8, Mouse0 }
public enum CursorLockMode { None, Locked }

/// <summary>Keys pressed in this frame and keys held, set by the host.</summary>
public static class Input
{
    public static readonly HashSet<KeyCode> Down = new(), Held = new();
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
}

public static class Cursor
{
    /// <summary>
    /// Starts locked, while Unity's cursor starts unlocked (CursorLockMode.None).
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
}

public static class Screen
{
    public static int width { get; set; } = 1280;
    public static int height { get; set; } = 720;
}

public enum FontStyle { Normal, Bold }
public enum TextAnchor { MiddleLeft, MiddleCenter }
public enum FocusType { Passive }
public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Used, Ignore }

public class Font : Object
{
    /// <summary>
    /// The size and every name but the first are ignored.
    /// </summary>
    public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new() { name = fontNames[0] };
}

public class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
}

public class GUISkin
{
    public Font font { get; set; }
    public GUIStyle label { get; } = new();
}

public class Event
{
    internal Vector2 screen;
    public static Event current { get; set; } = new() { type = EventType.Repaint };
    public EventType type { get; set; }
    public int button { get; set; }
    public Vector2 delta { get; set; }
    /// <summary>In the coordinates of the window, group or scroll view being drawn.</summary>
    public Vector2 mousePosition => GUI.ToLocal(screen);
    public void Use() => type = EventType.Used;
    /// <summary>Mouse events belong to the control that holds the mouse, when one does.</summary>
    public EventType GetTypeForControl(int id) =>
        GUIUtility.hotControl != 0 && GUIUtility.hotControl != id && type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag ? EventType.Ignore : type;
    public static Event Mouse(EventType type, float x, float y, float delta = 0f) => new() { type = type, screen = new(x, y), delta = new(0, delta) };
}

public static class GUIUtility
{
    internal static int next;
    public static int hotControl { get; set; }
    /// <summary>
    /// Ignores hint, focus and rect and just counts up from 1, reset by BeginPass. An id therefore
    /// depends only on the order of calls within a pass.
    /// </summary>
    public static int GetControlID(int hint, FocusType focus, Rect rect) => ++next;
}

public static class GUI
{
    public delegate void WindowFunction(int id);

    /// <summary>One drawn control: its kind, its text and where it stands on the screen.</summary>
    public record Drawn(string Kind, string Text, Rect Screen);

    public static readonly List<Drawn> Record = new();
    private static readonly Stack<(Vector2 Offset, Rect? Clip)> frames = new();
    private static Vector2 offset;
    private static Rect? clip;
    public static GUISkin skin { get; set; } = new();
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static Color color { get; set; } = Color.white;

    /// <summary>Starts one pass of OnGUI for the given event.</summary>
    public static void BeginPass(Event e)
    {
        Event.current = e; GUIUtility.next = 0; offset = default; clip = null; frames.Clear();
        if (e.type == EventType.Repaint) Record.Clear();
    }

    internal static Vector2 ToLocal(Vector2 screen) => new Vector2(screen.x / matrix.m00, screen.y / matrix.m11) - offset;
    private static Rect ToScreen(Rect r) => new((r.x + offset.x) * matrix.m00, (r.y + offset.y) * matrix.m11, r.width * matrix.m00, r.height * matrix.m11);
    private static bool Shown(Rect r) { var s = ToScreen(r); return clip is not Rect c || s.y + s.height / 2f >= c.y && s.y + s.height / 2f < c.yMax; }

    private static void Draw(string kind, string text, Rect r)
    {
        if (Event.current.type == EventType.Repaint && Shown(r)) Record.Add(new(kind, text, ToScreen(r)));
    }

    private static bool Hit(Rect r, EventType type)
    {
        var e = Event.current;
        if (e.type != type || e.button != 0 || !Shown(r) || !r.Contains(e.mousePosition) || clip is Rect c && !c.Contains(e.screen)) return false;
        e.Use();
        return true;
    }

    private static void Push(Vector2 by, Rect? within) { frames.Push((offset, clip)); offset += by; clip = within ?? clip; }
    private static void Pop() => (offset, clip) = frames.Pop();

    public static Rect Window(int id, Rect rect, WindowFunction body, string title)
    {
        Draw("window", title, rect);
        Push(new(rect.x, rect.y), null);
        try { body(id); } finally { Pop(); }
        return rect;
    }

    public static void DrawTexture(Rect r, Texture t) => Draw("texture", t.name, r);
    /// <summary>
    /// The style argument is ignored.
    /// </summary>
    public static void Label(Rect r, string text, GUIStyle style) => Draw("label", text, r);

    /// <summary>
    /// Fires on any left-button release inside the rect, even when the press did not start on it.
    /// Unity's button takes the mouse on press.
    /// </summary>
    public static bool Button(Rect r, string text)
    {
        GUIUtility.GetControlID(0, FocusType.Passive, r);
        Draw("button", text, r);
        return Hit(r, EventType.MouseUp);
    }

    public static bool Toggle(Rect r, bool value, string text)
    {
        GUIUtility.GetControlID(0, FocusType.Passive, r);
        Draw("toggle", (value ? "[x]" : "[ ]") + text, r);
        return Hit(r, EventType.MouseUp) ? !value : value;
    }

    public static float HorizontalSlider(Rect r, float value, float min, float max)
    {
        int id = GUIUtility.GetControlID(0, FocusType.Passive, r);
        Draw("slider", $"{(value - min) / (max - min):0.00}", r);
        var e = Event.current;
        var type = e.GetTypeForControl(id);
        if (type == EventType.MouseDown && Hit(r, EventType.MouseDown)) GUIUtility.hotControl = id;
        else if (GUIUtility.hotControl == id && type is EventType.MouseDrag or EventType.MouseUp)
        {
            e.Use();
            // Release only gives the control back; the value stays where the last press or drag put it.
            if (type == EventType.MouseUp) { GUIUtility.hotControl = 0; return value; }
        }
        else return value;
        return min + (max - min) * Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
    }

    /// <summary>
    /// Only wheel input on y moves the view, and the horizontal scroll is never changed. No
    /// scrollbars are drawn or dragged.
    /// </summary>
    public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
    {
        var e = Event.current;
        if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
        {
            scroll.y = Mathf.Clamp(scroll.y + e.delta.y, 0f, Mathf.Max(0f, view.height - position.height));
            e.Use();
        }
        Push(new Vector2(position.x, position.y) - scroll, ToScreen(position));
        return scroll;
    }

    public static void EndScrollView() => Pop();
    public static void BeginGroup(Rect r) => Push(new(r.x, r.y), null);
    public static void EndGroup() => Pop();
}
