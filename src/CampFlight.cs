namespace Ellavex.WispFairy;

using UnityEngine;

// Attendant behaviour around the player:
//   perch    — sitting, or standing still in a fire's heat for two seconds →
//              settles on the player's right shoulder; moving or any threat
//              makes it take flight.
//   dancing  — the player's dance emote with a dance clip playing → it circles
//              the player, starting on the downbeat.
//   flight   — everything else; it circles the player.
internal sealed class CampFlight
{
    private readonly System.Collections.Generic.List<AnimatorClipInfo> clips = new();
    private Transform shoulder;
    private Animator rig;
    private ZNetView ownerView;
    private float stillTime;
    private float nextHeatCheck;
    private float beat;
    private bool warm;
    internal CampPose Pose { get; private set; }
    internal bool RestingByFire => warm && Pose == CampPose.Perched;

    internal void Update(Player player, float dt, bool threatened)
    {
        if (!ownerView) ownerView = player.GetComponent<ZNetView>();
        var zdo = ownerView ? ownerView.GetZDO() : null;
        string emote = zdo?.GetString(ZDOVars.s_emote, "") ?? "";
        bool resting = player.IsSitting() || emote == "sit";

        var v = player.GetVelocity();
        // Horizontal speed above 0.3 m/s (0.09 squared) or steering input above 0.2 (0.04 squared)
        // counts as moving. Vertical speed is ignored.
        bool moving = new Vector2(v.x, v.z).sqrMagnitude > 0.09f ||
                      player.GetMoveDir().sqrMagnitude > 0.04f;

        if (threatened || moving || player.IsDead() || player.IsTeleporting() ||
            player.IsSwimming() || player.InAttack() || player.IsDrawingBow() ||
            player.IsBlocking())
        {
            // Any disturbance restarts both the two-second perch timer and the dance circle's
            // phase.
            stillTime = beat = 0f;
            Pose = CampPose.Flying;
        }
        else if (emote.StartsWith("dance", System.StringComparison.OrdinalIgnoreCase) &&
                 player.InEmote() && DancePlaying(player))
        {
            if (Pose != CampPose.Dancing) beat = 0f;   // start on the downbeat
            stillTime = 0f;
            Pose = CampPose.Dancing;
        }
        else
        {
            // Heat is polled every 0.3 s. Between polls warm keeps the last result, so
            // RestingByFire can lag by up to that long.
            if (Time.time >= nextHeatCheck)
            {
                nextHeatCheck = Time.time + 0.3f;
                warm = EffectArea.IsPointInsideArea(player.GetCenterPoint(), EffectArea.Type.Heat, 0.15f);
            }
            // Time only builds up while warm and on the ground. At dt 0.02 the 2 s threshold takes
            // 100 frames, and one cold or airborne frame starts it over.
            stillTime = warm && player.IsOnGround() ? stillTime + dt : 0f;
            Pose = (resting || stillTime >= 2f) ? CampPose.Perched : CampPose.Flying;
        }
    }

    // A one-shot clip that has played through no longer counts; otherwise any
    // layer with a noticeably weighted clip named like a dance does.  Without an
    // animator the emote alone is trusted.
    private bool DancePlaying(Player player)
    {
        if (!rig) rig = player.GetComponentInChildren<Animator>();
        if (!rig) return true;
        for (int layer = 0; layer < rig.layerCount; layer++)
        {
            var state = rig.GetCurrentAnimatorStateInfo(layer);
            // A non-looping state at normalizedTime 1 or more has finished playing.
            if (!state.loop && state.normalizedTime >= 1f) continue;
            rig.GetCurrentAnimatorClipInfo(layer, clips);
            foreach (var c in clips)
            {
                if (c.weight <= 0.05f || !c.clip) continue;
                if (c.clip.name.IndexOf("dance", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
        }
        return false;
    }

    internal Vector3 Goal(Player player, float dt, float tempo)
    {
        if (Pose == CampPose.Perched)
        {
            if (!shoulder)
            {
                if (!rig) rig = player.GetComponentInChildren<Animator>();
                if (rig && rig.isHuman) shoulder = rig.GetBoneTransform(HumanBodyBones.RightShoulder);
            }
            // The right shoulder bone on a humanoid model, otherwise a point
            // beside and below the eyes.
            return shoulder
                ? shoulder.position + Vector3.up * 0.12f + player.transform.right * 0.045f
                : player.GetEyePoint() + player.transform.right * 0.26f - Vector3.up * 0.2f;
        }
        // At tempo 1, a advances 2.4 rad/s, so a lap takes about 2.6 s, with a small wobble in
        // angular speed.
        beat += dt * tempo;
        float a = beat * 2.4f + 0.18f * Mathf.Sin(beat * 4.8f);
        // The radius swings between 0.87 and 1.21 m, bulging twice per lap. Height runs from about
        // 0.08 to 1.02 above the centre point.
        float r = 1.04f + 0.17f * Mathf.Sin(2f * a);
        float bounce = Mathf.Sin(2f * a);
        return player.GetCenterPoint() +
            player.transform.right * (Mathf.Cos(a) * r) +
            player.transform.forward * (Mathf.Sin(a) * r) +
            Vector3.up * (0.55f + 0.38f * bounce + 0.09f * Mathf.Sin(4f * a));
    }
}
