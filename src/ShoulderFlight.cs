using UnityEngine;

namespace Ellavex.WispFairy;

/// <summary>
/// The free-flight goal beside the wearer's shoulder, on the side the camera calls right, so the fairy
/// stays in the view over the shoulder rather than behind the wearer's head.
/// </summary>
internal sealed class ShoulderFlight
{
    // How far the Variable placement has taken over, from 0 (fixed) to 1 (wandering). Easing it over a
    // second keeps a change of placement from making the goal jump.
    private float wander;

    /// <summary>The camera's right, flat on the ground; the wearer's own right without a camera.</summary>
    internal static Vector3 Right(Player player, Camera camera) =>
        Vector3.ProjectOnPlane(camera ? camera.transform.right : player.transform.right, Vector3.up).normalized;

    /// <summary>The turn about the vertical that carries one flat right onto the other.</summary>
    internal static Quaternion Turn(Vector3 fromRight, Vector3 toRight) =>
        Quaternion.AngleAxis(Mathf.Atan2(Vector3.Dot(Vector3.Cross(fromRight, toRight), Vector3.up), Vector3.Dot(fromRight, toRight)) * Mathf.Rad2Deg, Vector3.up);

    internal Vector3 Goal(Player player, Camera camera, Vector3 right, float dt, float phase, bool variable)
    {
        wander = Mathf.Clamp01(wander + (variable ? dt : -dt));
        Vector3 ahead = Vector3.Cross(right, Vector3.up);
        // Just above and outside the shoulder, a little ahead of it so the wearer does not hide it.
        Vector3 goal = player.GetEyePoint() + right * 0.5f + Vector3.up * 0.12f + ahead * 0.15f;
        // The wandering loops are slow and out of step, so the path never quite repeats.
        Vector3 drift = right * (0.35f * Mathf.Sin(phase * 0.7f)) + Vector3.up * (0.2f * Mathf.Sin(phase * 1.1f + 1f)) +
            ahead * (0.25f * Mathf.Sin(phase * 0.5f + 2f));
        return goal + drift * wander;
    }

    /// <summary>Brings a point behind the camera or outside its view back to the edge of the view.</summary>
    internal static Vector3 KeepInView(Player player, Camera camera, Vector3 position)
    {
        if (!camera) return position;
        Transform view = camera.transform;
        Vector3 offset = position - view.position;
        // Closer than half a metre in front of the lens counts as unseen too.
        float depth = Mathf.Max(Vector3.Dot(offset, view.forward), 0.5f);
        // A tenth of the view is left as margin on every side.
        float high = depth * Mathf.Tan(camera.fieldOfView * 0.9f * Mathf.Deg2Rad / 2f), wide = high * camera.aspect;
        float x = Mathf.Clamp(Vector3.Dot(offset, view.right), -wide, wide), y = Mathf.Clamp(Vector3.Dot(offset, view.up), -high, high);
        return view.position + view.forward * depth + view.right * x + view.up * y;
    }
}
