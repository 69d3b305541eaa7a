/*
 * Builds a sprite fairy (halo, heart, four wings, a ribbon trail and a sparkle particle system)
 * under an orb GameObject, and hides the orb's own renderers through NativeWisp. The constructor
 * must run first, because it creates every child object; Animate is then called once per frame.
 * Each call turns the fairy to face the camera, rolls it with sideways motion, flaps the wings,
 * eases the tint towards the focus or palette colour, and dims everything with health. It also
 * drops glints at spacing measured along the distance moved. The wing and glow sprites and the
 * glint material are static, loaded once and shared by every instance.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ellavex.WispFairy;

internal sealed class FairySkin
{
    /// <summary>
    /// Blue is the default tint and the light colour used when the orb has no Light; Gold marks
    /// enemy focus and Green object focus.
    /// </summary>
    private static readonly Color Blue = new Color(0.36f, 0.84f, 1f);
    private static readonly Color Green = new Color(0.56f, 1f, 0.61f);
    private static readonly Color Gold = new Color(1f, 0.83f, 0.23f);
    /// <summary>
    /// Created lazily by the first constructor and reused by later instances.
    /// </summary>
    private static Sprite wing;
    private static Sprite glow;
    private static Material glintMaterial;
    private readonly Transform body;
    private readonly SpriteRenderer aura;
    private readonly SpriteRenderer core;
    private readonly Transform upperRight;
    private readonly Transform upperLeft;
    private readonly Transform lowerRight;
    private readonly Transform lowerLeft;
    private readonly TrailRenderer trail;
    private readonly ParticleSystem glints;
    private readonly Light orbLight;
    private readonly NativeWisp native;
    /// <summary>
    /// Captured once so the orb's light can be put back when restoreLiveLight holds.
    /// </summary>
    private readonly Color originalLight;
    /// <summary>
    /// Every SpriteRenderer under the fairy (halo, heart, four wings), toggled together when
    /// switching forms; the trail and particles are not in this list.
    /// </summary>
    private readonly SpriteRenderer[] fairySprites;
    /// <summary>
    /// Starts false to match native.Visible(false) in the constructor.
    /// </summary>
    private bool showingNative;
    private Color tint = Blue;
    private Vector3 previous;
    /// <summary>
    /// Smoothed roll angle in degrees, carried between frames.
    /// </summary>
    private float bank;
    /// <summary>
    /// Distance still to travel before the next glint; 0.16 is the reset value whenever glints are
    /// cleared.
    /// </summary>
    private float distanceToGlint = 0.16f;
    /// <summary>
    /// Running count that drives each glint's drift angle, size and lifetime.
    /// </summary>
    private int emitted;

    internal FairySkin(GameObject orb)
    {
        // A pivot x of 55/1280 sits close to the sprite's left edge, so each wing rotates about
        // that edge rather than its centre.
        if (!wing) wing = LoadSprite("wing", new Vector2(55f / 1280f, 47f / 112f), 900f);
        if (!glow) glow = LoadSprite("glow", Vector2.one / 2f, 800f);
        orbLight = orb.GetComponentInChildren<Light>();
        originalLight = orbLight ? orbLight.color : Blue;
        native = new NativeWisp(orb, originalLight);
        native.Visible(false);

        // Copies the orb's layer so cameras that cull by layer treat the fairy like the orb.
        GameObject go = new GameObject("Fairy") { layer = orb.layer };
        body = go.transform;
        body.SetParent(orb.transform, false);
        // Sorting orders stack as trail -3, halo -2, sparkles -1, wings 0, heart 2.
        aura = Part("Halo", glow, -2, 1.23f);
        aura.color = Blue;
        core = Part("Heart", glow, 2, 0.61f);
        core.color = Color.white;

        upperRight = Wing("Upper right", 1f, false);
        upperLeft = Wing("Upper left", 1f, true);
        lowerRight = Wing("Lower right", 0.61f, false);
        lowerLeft = Wing("Lower left", 0.61f, true);
        // Taken after all four wings exist, so the snapshot holds exactly the halo, heart and
        // wings.
        fairySprites = go.GetComponentsInChildren<SpriteRenderer>();
        // Seeds the movement delta so the first Animate sees no jump.
        previous = body.position;

        trail = go.AddComponent<TrailRenderer>();
        trail.sharedMaterial = core.sharedMaterial;
        trail.time = 0.20f;
        trail.minVertexDistance = 0.028f;
        trail.startWidth = 0.032f;
        trail.endWidth = 0f;
        trail.startColor = new Color(Blue.r, Blue.g, Blue.b, 0.48f);
        trail.endColor = new Color(Blue.r, Blue.g, Blue.b, 0f);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        trail.receiveShadows = false;
        trail.sortingOrder = -3;

        GameObject dust = new GameObject("Fairy sparkles") { layer = orb.layer };
        dust.transform.SetParent(body, false);
        glints = dust.AddComponent<ParticleSystem>();
        // Emission and shape are disabled below, so particles appear only through the explicit
        // Emit calls in LeaveGlints.
        glints.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = glints.main;
        main.playOnAwake = false;
        // World simulation leaves each glint where it was dropped while the orb moves on.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 18;
        var emission = glints.emission;
        emission.enabled = false;
        var shape = glints.shape;
        shape.enabled = false;
        var fade = glints.colorOverLifetime;
        Gradient alpha = new Gradient();
        // White colour keys leave each particle's start colour unchanged; alpha goes 0.9, 0.75 at
        // 35% of life, then 0.
        alpha.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.75f, 0.35f), new GradientAlphaKey(0f, 1f) });
        fade.enabled = true;
        fade.color = alpha;
        ParticleSystemRenderer sparkle = dust.GetComponent<ParticleSystemRenderer>();
        // Copies the heart's material but swaps in the glow texture; made once and shared.
        if (!glintMaterial)
            glintMaterial = new Material(core.sharedMaterial) { name = "Wisp glint", mainTexture = glow.texture };
        sparkle.sharedMaterial = glintMaterial;
        sparkle.sortingOrder = -1;
        sparkle.shadowCastingMode = ShadowCastingMode.Off;
        sparkle.receiveShadows = false;
        glints.Play();
    }

    /// <summary>
    /// Maps a palette to its colour; any value not listed, including WildWisp, falls back to Blue.
    /// </summary>
    internal static Color Colour(FairyPalette palette) => palette switch
    {
        FairyPalette.Kokiri => new Color(0.24f, 1f, 0.45f),
        FairyPalette.Healing => new Color(1f, 0.35f, 0.62f),
        FairyPalette.Tatl => new Color(1f, 0.78f, 0.22f),
        FairyPalette.Tael => new Color(0.66f, 0.36f, 1f),
        FairyPalette.Leaf => new Color(1f, 0.29f, 0.21f),
        FairyPalette.Neri => new Color(0.19f, 0.51f, 1f),
        FairyPalette.Ciela => new Color(1f, 0.96f, 0.72f),
        _ => Blue,
    };

    /// <summary>
    /// Reads the embedded PNG "Fairy.&lt;name&gt;.png" and decodes it into a clamped texture.
    /// LoadImage resizes the 2x2 placeholder, and a decode failure throws InvalidDataException.
    /// </summary>
    private static Sprite LoadSprite(string name, Vector2 pivot, float pixelsPerUnit)
    {
        using Stream stream = typeof(FairySkin).Assembly.GetManifestResourceStream("Fairy." + name + ".png");
        using BinaryReader r = new BinaryReader(stream);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
        if (!texture.LoadImage(r.ReadBytes((int)stream.Length), true))
            throw new InvalidDataException(name);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect);
    }

    /// <summary>
    /// Creates a child of the fairy with a uniformly scaled SpriteRenderer at the given sorting
    /// order, with shadows off.
    /// </summary>
    private SpriteRenderer Part(string name, Sprite sprite, int order, float scale)
    {
        GameObject go = new GameObject(name) { layer = body.gameObject.layer };
        go.transform.SetParent(body, false);
        go.transform.localScale = Vector3.one * scale;
        var result = go.AddComponent<SpriteRenderer>();
        result.sprite = sprite;
        result.sortingOrder = order;
        result.shadowCastingMode = ShadowCastingMode.Off;
        result.receiveShadows = false;
        return result;
    }

    /// <summary>
    /// Left wings are mirrored with flipX and shifted 0.017 to the left; right wings are shifted
    /// the same distance to the right.
    /// </summary>
    private Transform Wing(string name, float scale, bool left)
    {
        SpriteRenderer r = Part(name, wing, 0, scale);
        r.flipX = left;
        r.transform.localPosition = new Vector3(left ? -0.017f : 0.017f, 0f, 0f);
        return r.transform;
    }

    internal void Animate(Camera camera, float phase, FocusKind focus, FairyPalette palette, WakeStyle wake, bool nativeForm, float health, CampPose pose)
    {
        float deltaTime = Time.deltaTime;
        // The delta is measured before any other step, so a form switch or teleport still updates
        // previous.
        Vector3 delta = body.position - previous;
        previous = body.position;

        // Switching form swaps which renderers show and wipes the trail, glints and glint spacing,
        // so no old art lingers.
        if (showingNative != nativeForm)
        {
            showingNative = nativeForm;
            native.Visible(nativeForm);
            foreach (SpriteRenderer art in fairySprites) art.enabled = !nativeForm;
            trail.Clear();
            glints.Clear();
            distanceToGlint = 0.16f;
        }

        // Moving more than 3 units in one frame (squared 9) counts as a teleport. The trail and
        // glints are wiped and the delta is zeroed, so there is no streak and no bank spike.
        bool teleported = delta.sqrMagnitude > 9f;
        bool glintWake = (wake & WakeStyle.Glints) != 0;
        bool ribbonWake = (wake & WakeStyle.Ribbon) != 0;
        // Keeps the trail in step with the Ribbon flag; it is cleared whenever the flag changes or
        // on teleport.
        if (teleported || trail.enabled != ribbonWake || trail.emitting != ribbonWake)
        {
            trail.enabled = ribbonWake;
            trail.emitting = ribbonWake;
            trail.Clear();
        }
        if (teleported || !glintWake)
        {
            if (glints.particleCount != 0) glints.Clear();
            distanceToGlint = 0.16f;
            if (teleported) delta = Vector3.zero;
        }
        // Without a camera, the form switch and wake state are still applied but pose and colour
        // stay as they were.
        if (!camera) return;

        float distance = Vector3.Distance(body.position, camera.transform.position);
        // Scales with camera distance: 0.65 units or closer gives 0.42, 2 units or farther gives
        // 1; for example 1.325 units gives 0.71.
        body.localScale = Vector3.one * Mathf.Lerp(0.42f, 1f, Mathf.InverseLerp(0.65f, 2f, distance));
        // Sideways speed along the camera's right axis, in units per second; the 0.001 floor
        // avoids dividing by a zero frame time.
        float screenSpeed = Vector3.Dot(delta, camera.transform.right) / Mathf.Max(0.001f, deltaTime);
        // The target roll is -3.1° per unit/s, clamped to ±18° (2 units/s right gives -6.2°). The
        // 1-exp(-10·dt) factor makes the easing independent of frame rate, about 0.15 per frame at
        // 60 fps.
        bank = Mathf.Lerp(bank, Mathf.Clamp(-screenSpeed * 3.1f, -18f, 18f), 1f - Mathf.Exp(-10f * deltaTime));
        float dance = pose == CampPose.Dancing ? 15f * Mathf.Sin(phase * 4.8f) : 0f;
        // Copying the camera rotation makes the fairy face it, then the roll is applied about the
        // view axis.
        body.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, bank + dance);

        // A perched fairy barely flaps (0.16); otherwise amplitude runs from 0.5 at health 0 to 1
        // at full health.
        float flapAmplitude = pose == CampPose.Perched ? 0.16f : Mathf.Lerp(0.5f, 1f, health);
        float outer = Mathf.Sin(phase * 36f) * flapAmplitude;
        // The inner motion lags the outer by 0.8 rad, giving the wings a bend instead of a rigid
        // swing.
        float inner = Mathf.Sin(phase * 36f + 0.8f) * flapAmplitude;
        // The left wings negate the right wings' Y and Z angles, and the lower pair uses the
        // opposite sign of outer from the upper pair.
        upperRight.localRotation = Quaternion.Euler(0f, 22f + outer * 32f, 32f + inner * 8f);
        upperLeft.localRotation = Quaternion.Euler(0f, -22f - outer * 32f, -32f - inner * 8f);
        lowerRight.localRotation = Quaternion.Euler(0f, 15f - outer * 22f, -34f + inner * 6f);
        lowerLeft.localRotation = Quaternion.Euler(0f, -15f + outer * 22f, 34f - inner * 6f);

        // Only in native form, with the WildWisp palette and no focus, does the orb keep its own
        // glow and light.
        bool restoreLiveLight = nativeForm && palette == FairyPalette.WildWisp && focus == FocusKind.None;
        Color target = focus == FocusKind.Enemy ? Gold : focus == FocusKind.Object ? Green : Colour(palette);
        // When restoring, the tint jumps straight to the native glow; otherwise it eases towards
        // the target at rate 8 per second.
        tint = restoreLiveLight ? native.OriginalGlow : Color.Lerp(tint, target, 1f - Mathf.Exp(-8f * deltaTime));
        // Health 0 gives 0.32 and full health gives 1.
        float brightness = Mathf.Lerp(0.32f, 1f, health);
        // Native renderers are tinted only in native form and not when restoring. In fairy form
        // they get brightness 1, so they revert untouched.
        native.SetColour(nativeForm && !restoreLiveLight, tint, nativeForm ? brightness : 1f);
        aura.color = new Color(tint.r, tint.g, tint.b, brightness);
        // The heart is 80% white and 20% tint, so it stays close to white.
        Color hot = Color.Lerp(Color.white, tint, 0.2f);
        core.color = new Color(hot.r, hot.g, hot.b, brightness);
        if (orbLight)
        {
            Color light = restoreLiveLight ? originalLight : tint;
            orbLight.color = new Color(light.r * brightness, light.g * brightness, light.b * brightness, light.a);
        }
        // The halo pulses between 1.14 and 1.32, at the same frequency as the dance sway.
        aura.transform.localScale = Vector3.one * (1.23f + 0.09f * Mathf.Sin(phase * 4.8f));
        trail.startColor = new Color(tint.r, tint.g, tint.b, 0.48f * brightness);
        trail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
        if (glintWake && deltaTime > 0f) LeaveGlints(delta, brightness);
    }

    /// <summary>
    /// Drops glints at even spacing along this frame's segment from the previous position to the
    /// current one. Leftover spacing carries into the next frame so the spacing is kept across
    /// frames.
    /// </summary>
    private void LeaveGlints(Vector3 delta, float brightness)
    {
        float travelled = delta.magnitude;
        // Near-zero movement emits nothing and keeps the pending spacing.
        if (travelled < 0.0001f) return;

        float distance = distanceToGlint;
        // At most 3 glints per frame; spacing is 0.17/brightness, so brightness 0.5 spaces them
        // 0.34 apart.
        for (int i = 0; i < 3 && distance <= travelled; i++, distance += 0.17f / brightness)
        {
            // Each glint advances the angle by 2.39996 radians, so successive drift directions
            // spread around the circle.
            float angle = ++emitted * 2.39996f;
            Vector3 drift = new Vector3(Mathf.Cos(angle), 0.7f, Mathf.Sin(angle));
            glints.Emit(new ParticleSystem.EmitParams
            {
                position = body.position - delta * (1f - distance / travelled),
                velocity = drift * 0.12f,
                startLifetime = 0.30f + 0.10f * Mathf.Cos(angle),
                startSize = 0.053f + 0.012f * Mathf.Sin(angle),
                startColor = new Color(tint.r, tint.g, tint.b, brightness),
            }, 1);
        }
        // If the loop passed the segment end, the overshoot carries over (travelled 0.1 with 0.16
        // pending leaves 0.06). If it stopped at the 3-glint cap, spacing restarts at 0.17.
        distanceToGlint = distance > travelled ? distance - travelled : 0.17f;
    }
}
