/*
 * Tracks when a health fraction falls to half or a quarter and hands out one alert key per fall,
 * and draws an in-game settings window bound to plugin config entries. FairyHealth feeds each
 * fraction and time to two independent thresholds; Take then returns the most severe pending key
 * and clears it, so callers run Update before Take. FairyMenu toggles its window with the menu
 * key, saves the cursor state on open and restores it on close, and scales its IMGUI layout to fit
 * the screen. The window position is kept as fractions 0..1 of the free screen space. While the
 * window is open, Harmony prefixes block camera mouse capture, the pause menu and player input.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.WispFairy
{
    internal sealed class FairyHealth
    {
        private readonly Threshold half = new Threshold(0.5f);
        private readonly Threshold quarter = new Threshold(0.25f);
        /// <summary>
        /// Seconds a value must stay above a limit before that threshold can fire again.
        /// </summary>
        internal const float RecoverySeconds = 45f;

        /// <summary>
        /// Both thresholds see every fraction. If the value drops from 0.6 to 0.2 in one call, both
        /// become pending; Take then reports only CriticalHealth.
        /// </summary>
        internal void Update(float fraction, float now)
        {
            half.Update(fraction, now);
            quarter.Update(fraction, now);
        }

        internal string Take()
        {
            if (quarter.Pending)
            {
                // Clearing half as well stops a stale WoundedHealth from following the critical
                // alert.
                quarter.Pending = half.Pending = false;
                return "CriticalHealth";
            }

            if (half.Pending)
            {
                half.Pending = false;
                return "WoundedHealth";
            }

            return null;
        }

        /// <summary>
        /// Only restarts the recovery clock; armed and Pending are left as they are.
        /// </summary>
        internal void Suspend() { half.Suspend(); quarter.Suspend(); }

        private sealed class Threshold
        {
            private readonly float limit;
            internal bool Pending;
            /// <summary>
            /// Starts armed so the first drop below the limit fires.
            /// </summary>
            private bool armed = true;
            /// <summary>
            /// Negative means no time above the limit has been recorded yet.
            /// </summary>
            private float recoveredAt = -1f;

            internal Threshold(float limit) { this.limit = limit; }

            internal void Suspend() { recoveredAt = -1f; }

            /// <summary>
            /// With limit 0.5: value 0.4 at t=10 sets Pending and disarms. Value 0.6 at t=20
            /// records recoveredAt=20, and it re-arms at t=65. A new drop at t=30 fires nothing
            /// because the threshold is still disarmed.
            /// </summary>
            internal void Update(float value, float now)
            {
                if (value <= limit)
                {
                    // OR keeps an untaken alert pending while the value stays below the limit.
                    Pending |= armed;
                    armed = false;
                    recoveredAt = -1f;
                }
                else
                {
                    // An alert not yet taken is dropped once the value climbs back above the
                    // limit.
                    Pending = false;
                    if (recoveredAt < 0f) recoveredAt = now;
                    if (now - recoveredAt >= RecoverySeconds) armed = true;
                }
            }
        }
    }

    internal sealed class FairyMenu : MonoBehaviour
    {
        private CursorLockMode previousLock;
        private bool previousCursor;
        /// <summary>
        /// Position holds 0..1 fractions of free space per axis; titleGrab is the mouse point where
        /// a title drag began.
        /// </summary>
        private Vector2 position, scroll, titleGrab;
        private AudioSource preview;
        private Font font;
        private GUIStyle titleStyle, caption, value;
        private float width;
        private int lastWidth, lastHeight;
        private float lastScale;
        private const int WindowId = 0x57535046;
        /// <summary>
        /// Frame on which the menu closed, read by the PauseMenu prefix.
        /// </summary>
        private static int closedFrame = -1;
        internal static bool Open { get; private set; }

        /// <summary>
        /// Closing wins when there is no player, the player is dead or Escape is pressed. The menu
        /// key can always close the window, but it only opens it while chat lacks focus.
        /// </summary>
        private void Update()
        {
            if (Open && (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape)))
                SetOpen(false);
            else if (Player.m_localPlayer && Plugin.MenuKey.Value.IsDown() && (Open
                || !Chat.instance || !Chat.instance.HasFocus()))
                SetOpen(!Open);
        }

        internal void SetOpen(bool show)
        {
            // Repeated calls with the same state do nothing, so cursor state is saved and restored
            // once per open/close pair.
            if (show == Open) return;
            if (show)
            {
                previousLock = Cursor.lockState; previousCursor = Cursor.visible;
                // Resetting lastScale makes the next OnGUI treat the scale as changed.
                position = Plugin.WindowPosition.Value; lastScale = 0f; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            }
            else
            {
                Plugin.WindowPosition.Value = position;
                closedFrame = Time.frameCount;
                if (preview) preview.Stop();
                Cursor.lockState = previousLock; Cursor.visible = previousCursor;
            }
            Open = show;
        }

        private void OnEnable() { Plugin.Bank.SettingChanged += OnBankChanged; }

        private void OnBankChanged(object sender, EventArgs args)
        {
            // A bank switch stops the preview and any fairy voices already playing.
            if (preview) preview.Stop();
            FairyOrb.StopVoices();
        }

        private void OnDisable()
        {
            Plugin.Bank.SettingChanged -= OnBankChanged;
            // Closing here restores the cursor if the component goes away while open.
            if (Open) SetOpen(false);
        }

        private void OnGUI()
        {
            if (!Open) return;
            // The UI scale is the configured size, capped so a 472x200 virtual area fits. On a
            // 1920x1080 screen with scale 1, both caps exceed 1 and ui=1. On a 400-pixel-wide
            // screen, ui=400/472≈0.85, so width=min(520, 400/0.85-12)≈460.
            float ui = Mathf.Min(Plugin.Scale.Value, Screen.width / 472f, Screen.height / 200f);
            width = Mathf.Min(520f, Screen.width / ui - 12f);
            float height = Mathf.Min(560f, Screen.height / ui - 12f);
            // Free space in scaled units; position fractions are multiplied by these.
            float maxX = Mathf.Max(0f, Screen.width / ui - width), maxY = Mathf.Max(0f, Screen.height / ui - height);
            Matrix4x4 previousMatrix = GUI.matrix;
            Font originalFont = GUI.skin.font;
            // Tries each OS font in order; if none loads, the skin font stays.
            if (!font) font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Yu Gothic", "Noto Sans CJK SC", "Arial", "DejaVu Sans" }, 15);
            if (font) GUI.skin.font = font;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * ui);
            // The finally block puts back the matrix and font for any other IMGUI drawing in the
            // same frame.
            try
            {
                // Styles are built lazily because GUI.skin is only usable inside OnGUI.
                if (titleStyle == null)
                {
                    titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                    caption = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                    value = new GUIStyle(caption) { alignment = TextAnchor.MiddleCenter };
                }
                // A change of resolution or scale reloads the saved position.
                if (lastWidth != Screen.width || lastHeight != Screen.height || !Mathf.Approximately(lastScale, ui))
                {
                    position = Plugin.WindowPosition.Value; lastWidth = Screen.width; lastHeight = Screen.height; lastScale = ui;
                }
                Rect rect = new Rect(Mathf.Clamp01(position.x) * maxX, Mathf.Clamp01(position.y) * maxY, width, height);
                GUI.Window(WindowId, rect, _ => Contents(height), "");
            }
            finally { GUI.matrix = previousMatrix; GUI.skin.font = originalFont; }
        }

        private void Contents(float height)
        {
            Color previousColor = GUI.color;
            GUI.color = new Color(0.065f, 0.075f, 0.080f, 0.90f);
            GUI.DrawTexture(new Rect(2f, 2f, width - 4f, height - 4f), Texture2D.whiteTexture);
            GUI.color = previousColor;
            GUI.Label(new Rect(16f, 6f, width - 116f, 32f), FairyWords.Ui("Title"), titleStyle);
            if (GUI.Button(new Rect(width - 100f, 9f, 85f, 27f), FairyWords.Ui("Close"))) SetOpen(false);
            DragTitle(height);
            float controlWidth = width - 52f;
            // Voice and accent rows depend on whether the Studio bank is chosen.
            bool fairyGames = Plugin.Bank.Value == VoiceBank.Studio;
            bool accents = fairyGames && FairyWords.Resolve(Plugin.VoiceLanguage.Value) == FairyLanguage.English;
            float top = 0f;
            // The accent row adds 38 to the content height, 568+38=606.
            scroll = GUI.BeginScrollView(new Rect(12f, 46f, width - 23f, height - 108f), scroll, new Rect(0f, 0f, controlWidth, accents ? 606f : 568f));
            try
            {
            Toggle(ref top, controlWidth, "Winged", Plugin.Winged);
            // The winged and wisp forms each have their own palette, context and wake entries.
            if (Plugin.Winged.Value) { Choice(ref top, controlWidth, "Palette", Plugin.Palette, p => FairyWords.Ui(p.ToString())); Toggle(ref top, controlWidth, "Context", Plugin.React); Choice(ref top, controlWidth, "Wake", Plugin.Wake, w => FairyWords.Ui(w.ToString())); }
            else { Choice(ref top, controlWidth, "WispPalette", Plugin.WispPalette, p => FairyWords.Ui(p.ToString())); Toggle(ref top, controlWidth, "Context", Plugin.WispReact); Choice(ref top, controlWidth, "Wake", Plugin.WispWake, w => FairyWords.Ui(w.ToString())); }
            Choice(ref top, controlWidth, "Placement", Plugin.Placement, p => FairyWords.Ui(p.ToString()));
            Toggle(ref top, controlWidth, "TargetSound", Plugin.TargetSound);
            Choice(ref top, controlWidth, "Captions", Plugin.TextLanguage, FairyWords.Label);
            Choice(ref top, controlWidth, "Bank", Plugin.Bank,
                b => FairyWords.Ui(b == VoiceBank.Studio ? "Studio" : "Official"), GameVoices.Banks);
            Choice(ref top, controlWidth, "Voice", Plugin.VoiceLanguage,
                fairyGames ? GameVoices.StudioLabel : FairyWords.Label);
            if (accents)
                Choice(ref top, controlWidth, "EnglishAccent", Plugin.EnglishAccent, a => FairyWords.Ui(a.ToString()));
            // The label shows the bank and language that GameVoices.Selection reports.
            var inUse = GameVoices.Selection();
            GUI.Label(new Rect(2f, top, controlWidth - 149f, 31f),
                FairyWords.Ui("Using") + "  ·  " + (inUse.bank == VoiceBank.Studio
                ? GameVoices.StudioLabel(inUse.lang)
                : FairyWords.Ui("Official") + "  ·  " + FairyWords.Label(inUse.lang)), caption);
            if (GUI.Button(new Rect(controlWidth - 145f, top, 145f, 30f), FairyWords.Ui("Play"))) Play();
            top += 40f;
            Slider(ref top, controlWidth, "Level", Plugin.VoiceVolume, 0f, 1f, Plugin.VoiceVolume.Value.ToString("P0"));
            Slider(ref top, controlWidth, "Interval", Plugin.CallInterval, 4f, 120f, Mathf.RoundToInt(Plugin.CallInterval.Value) + " s");
            Toggle(ref top, controlWidth, "Speech", Plugin.SpeechBubbles);
            Slider(ref top, controlWidth, "CombatChance", Plugin.CombatChance, 0f, 1f, Plugin.CombatChance.Value.ToString("P0"));
            Toggle(ref top, controlWidth, "CreatureTips", Plugin.CreatureTips);
            }
            finally { GUI.EndScrollView(); }
            // The Size slider sits in a fixed footer outside the scroll view, so it stays
            // reachable at any scale.
            GUI.BeginGroup(new Rect(15f, height - 50f, width - 30f, 43f));
            float footer = 0f; Slider(ref footer, width - 33f, "Size", Plugin.Scale, 0.65f, 1.7f, Plugin.Scale.Value.ToString("P0"));
            GUI.EndGroup();
        }

        /// <summary>
        /// The drag area stops 105 units from the right edge, leaving the Close button clickable.
        /// </summary>
        private void DragTitle(float height)
        {
            Rect area = new Rect(0f, 0f, width - 105f, 42f);
            Event current = Event.current;
            int id = GUIUtility.GetControlID(0x57535047, FocusType.Passive, area);
            EventType type = current.GetTypeForControl(id);
            if (type == EventType.MouseDown && current.button == 0 && area.Contains(current.mousePosition))
            {
                // Taking hotControl keeps drag and release events coming to this control.
                titleGrab = current.mousePosition; GUIUtility.hotControl = id; current.Use();
            }
            else if (GUIUtility.hotControl == id && (type == EventType.MouseDrag || type == EventType.MouseUp))
            {
                // Pixels are turned into a fraction of free space. With maxX=1400, a 70-pixel move
                // adds 0.05.
                Vector2 delta = current.mousePosition - titleGrab;
                float maxX = Screen.width / lastScale - width, maxY = Screen.height / lastScale - height;
                // Skipped when the window nearly fills that axis, to avoid dividing by almost
                // zero.
                if (maxX > .01f) position.x = Mathf.Clamp01(position.x + delta.x / maxX);
                if (maxY > .01f) position.y = Mathf.Clamp01(position.y + delta.y / maxY);
                // The position is saved only on release, not on every drag event.
                if (type == EventType.MouseUp) { GUIUtility.hotControl = 0; Plugin.WindowPosition.Value = position; }
                current.Use();
            }
        }

        private void Choice<T>(ref float y, float w, string key, ConfigEntry<T> entry, Func<T, string> label, T[] options = null) where T : struct, Enum
        {
            float labelWidth = Mathf.Floor(w * .4f);
            GUI.Label(new Rect(2f, y, labelWidth - 3f, 30f), FairyWords.Ui(key), caption);
            int step = GUI.Button(new Rect(labelWidth, y, 30f, 28f), "‹") ? -1 : 0;
            GUI.Label(new Rect(labelWidth + 31f, y, w - labelWidth - 62f, 29f), label(entry.Value), value);
            if (GUI.Button(new Rect(w - 30f, y, 30f, 28f), "›")) step = 1;
            if (step != 0)
            {
                // A value missing from the options gives index -1, treated as 0. Adding
                // values.Length wraps backward: with 3 options, index 0 and step -1 gives
                // (0-1+3)%3=2.
                T[] values = options ?? (T[])Enum.GetValues(typeof(T)); int current = Mathf.Max(0, Array.IndexOf(values, entry.Value));
                entry.Value = values[(current + step + values.Length) % values.Length];
            }
            y += 38f;
        }

        private void Slider(ref float y, float w, string key, ConfigEntry<float> entry, float min, float max, string current)
        {
            float labelWidth = Mathf.Floor(w * .4f);
            GUI.Label(new Rect(2f, y, labelWidth, 30f), FairyWords.Ui(key), caption);
            float next = GUI.HorizontalSlider(new Rect(labelWidth + 4f, y + 10f, w - labelWidth - 73f, 20f), entry.Value, min, max);
            // Writes only on a real change, rounded to two decimals, so the entry is not rewritten
            // every frame.
            if (!Mathf.Approximately(next, entry.Value)) entry.Value = (float)Math.Round(next, 2);
            GUI.Label(new Rect(w - 67f, y, 66f, 29f), current, value);
            y += 37f;
        }

        private void Toggle(ref float y, float w, string key, ConfigEntry<bool> entry)
        {
            bool next = GUI.Toggle(new Rect(3f, y + 2f, w - 5f, 28f), entry.Value, "  " + FairyWords.Ui(key));
            // Assigning only on change avoids needless setting writes.
            if (next != entry.Value) entry.Value = next;
            y += 36f;
        }

        private void Play()
        {
            // The preview source is created once, then reused without 3D positioning.
            if (!preview)
            {
                preview = FairyDialogue.CreateSource(gameObject);
                preview.spatialBlend = 0f;
            }
            preview.Stop();
            float volume = Plugin.VoiceVolume.Value;
            // Without an output group the preview bypasses the game's SFX mix, so apply that volume here.
            if (!preview.outputAudioMixerGroup && AudioMan.instance) volume *= AudioMan.GetSFXVolume();
            // A zero volume skips playback entirely.
            if (volume > 0f) preview.PlayOneShot(GameVoices.Clip(Call.HeyListen), volume);
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapture
        {
            /// <summary>
            /// Returning false skips the original method.
            /// </summary>
            private static bool Prefix()
            {
                // The camera must not capture the mouse while the menu is open.
                return !Open;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        private static class PauseMenu
        {
            private static bool Prefix()
            {
                // The key that closed the menu must not also open the pause menu in the same frame.
                return !Open && Time.frameCount != closedFrame;
            }
        }

        /// <summary>
        /// The same prefix patches both TakeInput methods.
        /// </summary>
        [HarmonyPatch]
        private static class InputCapture
        {
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerController), "TakeInput");
                yield return AccessTools.Method(typeof(Player), "TakeInput");
            }

            /// <summary>
            /// While open, the original is skipped and reports false, so no player input is taken.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Open) return true;
                __result = false;
                return false;
            }
        }
    }
}
