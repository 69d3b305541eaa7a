/*
 * Wraps the orb's original look: its shell mesh renderers and its particle renderers. It can show
 * or hide them and recolour or dim them through MaterialPropertyBlocks and particle colour
 * settings. OriginalGlow is the shell's emission colour scaled so its brightest channel is 1.
 * SetColour skips calls that change nothing. Each Layer saves its own original colours the first
 * time it is adjusted, so they can be put back later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.WispFairy;

internal sealed class NativeWisp
{
    private static readonly int Base = Shader.PropertyToID("_Color");
    private static readonly int Tint = Shader.PropertyToID("_TintColor");
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

    internal Color OriginalGlow { get; }
    private readonly List<Layer> layers = new List<Layer>();
    private bool coloured;
    /// <summary>
    /// The last applied colour and brightness, used only to detect changes; brightness 1 means
    /// undimmed.
    /// </summary>
    private Color previous;
    private float previousBrightness = 1f;

    internal NativeWisp(GameObject orb, Color light)
    {
        OriginalGlow = light;
        foreach (Renderer r in orb.GetComponentsInChildren<Renderer>(true))
        {
            // A shell is a MeshRenderer on the orb itself or on a child named "demister_ball".
            // Only shells and particle renderers are kept, inactive children included.
            bool shell = r is MeshRenderer && (r.gameObject == orb || r.gameObject.name == "demister_ball");
            if (!shell && r is not ParticleSystemRenderer) continue;

            layers.Add(new Layer(r));
            if (shell && r.sharedMaterial && r.sharedMaterial.HasProperty(Emission))
            {
                Color glow = r.sharedMaterial.GetColor(Emission);
                // Scales the glow so its brightest channel is 1, for example (2, 1, 0.5) becomes
                // (1, 0.5, 0.25); a later shell with emission replaces an earlier one.
                if (glow.maxColorComponent > 0f)
                    OriginalGlow = new Color(glow.r / glow.maxColorComponent, glow.g / glow.maxColorComponent, glow.b / glow.maxColorComponent);
            }
        }
    }

    internal void Visible(bool visible)
    {
        foreach (Layer layer in layers) layer.Show(visible);
    }

    internal void SetColour(bool change, Color colour, float brightness)
    {
        // Returns early when tinting is unchanged, the colour matches (compared only while
        // tinting) and brightness matches.
        if (change == coloured && (!change || colour == previous) && brightness == previousBrightness) return;
        // Tells each layer whether it has already saved its originals, which happens on the first
        // tint or dim.
        bool wasAdjusted = coloured || previousBrightness < 1f;
        foreach (Layer layer in layers)
            layer.SetColour(change, change != coloured, wasAdjusted, colour, brightness);
        coloured = change;
        previous = colour;
        previousBrightness = brightness;
    }

    /// <summary>
    /// One renderer with the originals needed to undo its tint, dim and particle changes.
    /// </summary>
    private sealed class Layer
    {
        private readonly Renderer draw;
        /// <summary>
        /// Lets Show(true) keep a renderer off if it was off when wrapped.
        /// </summary>
        private readonly bool normallyVisible;
        private readonly Material material;
        private readonly ParticleSystem particles;
        private readonly float particleSpeed;
        /// <summary>
        /// Only the colour properties this material has; source holds their original values at the
        /// same indices.
        /// </summary>
        private readonly int[] keys;
        private readonly Color[] source;
        /// <summary>
        /// The renderer's own property block, captured before any change and reapplied on restore.
        /// </summary>
        private readonly MaterialPropertyBlock originalBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
        private ParticleSystem.MinMaxGradient start;
        private ParticleSystem.MinMaxGradient overLife;

        internal Layer(Renderer renderer)
        {
            draw = renderer;
            normallyVisible = draw.enabled;
            material = draw.sharedMaterial;
            particles = draw.GetComponent<ParticleSystem>();
            if (particles) particleSpeed = particles.main.simulationSpeed;
            var kept = new List<int>();
            if (material)
                foreach (int key in new[] { NativeWisp.Base, NativeWisp.Tint, NativeWisp.Emission })
                    if (material.HasProperty(key)) kept.Add(key);
            keys = kept.ToArray();
            source = new Color[keys.Length];
        }

        internal void Show(bool visible) => draw.enabled = visible && normallyVisible;

        internal void SetColour(bool tint, bool switching, bool wasAdjusted, Color colour, float brightness)
        {
            bool adjust = tint || brightness < 1f;
            // Saves originals on the first adjustment, preferring a block override over the
            // material value.
            if (adjust && !wasAdjusted)
            {
                draw.GetPropertyBlock(originalBlock);
                draw.GetPropertyBlock(working);
                for (int i = 0; i < keys.Length; i++)
                    source[i] = originalBlock.HasColor(keys[i]) ? originalBlock.GetColor(keys[i]) : material.GetColor(keys[i]);
            }

            // When tinting turns on, the particle colours are saved and replaced with grey copies
            // that keep each key's brightness but drop its hue. When it turns off, the saved
            // colours return, and live particles are cleared so none keep the old colours.
            if (switching && particles)
            {
                var main = particles.main;
                var fade = particles.colorOverLifetime;
                if (tint)
                {
                    start = Copy(main.startColor, false);
                    overLife = Copy(fade.color, false);
                }
                main.startColor = tint ? Copy(start, true) : start;
                if (fade.enabled) fade.color = tint ? Copy(overLife, true) : overLife;
                particles.Clear(false);
            }
            if (particles)
            {
                var main = particles.main;
                // Particles slow down as the orb dims: 0.55 of normal speed at brightness 0, full
                // speed at 1.
                main.simulationSpeed = particleSpeed * Mathf.Lerp(0.55f, 1f, brightness);
            }

            if (!adjust)
            {
                // Puts back the original block, or null when it was empty, which clears any
                // overrides.
                draw.SetPropertyBlock(originalBlock.isEmpty ? null : originalBlock);
                return;
            }
            for (int i = 0; i < keys.Length; i++)
            {
                Color original = source[i];
                // Tinting keeps the original intensity: an original of (0, 0.5, 1) under a red
                // tint becomes (1, 0, 0). The result is then scaled by brightness, and alpha is
                // always kept.
                Color hue = tint ? colour * original.maxColorComponent : original;
                working.SetColor(keys[i], new Color(hue.r * brightness, hue.g * brightness, hue.b * brightness, original.a));
            }
            draw.SetPropertyBlock(working);
        }

        private static Color Neutral(Color c) => new Color(c.maxColorComponent, c.maxColorComponent, c.maxColorComponent, c.a);

        /// <summary>
        /// Builds a new Gradient from the source keys, greying the colour keys when neutral, and
        /// keeps mode and colour space.
        /// </summary>
        private static Gradient Copy(Gradient gradient, bool neutral)
        {
            GradientColorKey[] keys = gradient.colorKeys;
            if (neutral)
                for (int i = 0; i < keys.Length; i++)
                    keys[i].color = Neutral(keys[i].color);
            Gradient copy = new Gradient { mode = gradient.mode, colorSpace = gradient.colorSpace };
            copy.SetKeys(keys, gradient.alphaKeys);
            return copy;
        }

        /// <summary>
        /// Copies by mode. Gradient modes always get new Gradient objects, and RandomColor keeps
        /// its mode. Single and two-colour modes come back unchanged unless neutral.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Copy(ParticleSystem.MinMaxGradient original, bool neutral)
        {
            switch (original.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return neutral ? new ParticleSystem.MinMaxGradient(Neutral(original.colorMin), Neutral(original.colorMax)) : original;
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Copy(original.gradientMin, neutral), Copy(original.gradientMax, neutral));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(Copy(original.gradient, neutral)) { mode = original.mode };
                default:
                    return neutral ? new ParticleSystem.MinMaxGradient(Neutral(original.color)) : original;
            }
        }
    }
}
