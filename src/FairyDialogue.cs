/*
 * Shows the fairy's lines as NPC speech bubbles and plays matching voice clips from an audio
 * source attached to the fairy's orb. CreateSource must have given the orb its source before Show
 * or Personal are called. Both of those go through Present, which checks range, places the bubble,
 * fixes its font and then plays the sound. ReplaceCaption later rewrites an existing bubble's text
 * in place. TakeListen is a separate per-wearer cooldown kept in the player's custom data.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace Ellavex.WispFairy;
internal static class FairyDialogue
{
    /// <summary>
    /// Delegate to Chat's non-public FindNpcText, used to reach the bubble that SetNpcText creates
    /// for the orb.
    /// </summary>
    private static readonly System.Func<Chat, GameObject, Chat.NpcText> FindBubble =
        AccessTools.MethodDelegate<System.Func<Chat, GameObject, Chat.NpcText>>(AccessTools.Method(typeof(Chat), "FindNpcText"));
    internal const float Range = 16f, BubbleDuration = 3f, LocalRange = 13f;
    internal const string LastListen = "Ellavex.WispFairy.LastListenUtc";
    /// <summary>
    /// Every loaded TMP font, gathered on the first caption that the current font cannot render,
    /// and reused afterwards.
    /// </summary>
    private static TMP_FontAsset[] fonts;

    /// <summary>Allows one listen per minute, remembered in the wearer's custom data.</summary>
    internal static bool TakeListen(Player wearer)
    {
        long seconds = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Refuses only when the stored time parses, is not in the future, and lies within the last
        // 60 seconds. With a stored 1000, a call at 1059 is refused and one at 1060 is allowed. A
        // missing, unparsable or future value is replaced.
        if (wearer.m_customData.TryGetValue(LastListen, out string previous) &&
            long.TryParse(previous, NumberStyles.Integer, CultureInfo.InvariantCulture, out long stored) &&
            stored <= seconds && stored > seconds - 60) return false;
        wearer.m_customData[LastListen] = seconds.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    internal static AudioSource CreateSource(GameObject orb)
    {
        AudioSource source = orb.AddComponent<AudioSource>();
        // Mostly 3D, with no pitch shift from motion. Volume falls linearly from full at 2 m to
        // silent at Range.
        source.playOnAwake = false; source.spatialBlend = 0.85f; source.dopplerLevel = 0f;
        source.minDistance = 2f; source.maxDistance = Range; source.rolloffMode = AudioRolloffMode.Linear;
        // Routes the source into the mixer group named exactly "SFX", ignoring case, when the
        // game's master mixer exposes it. Present checks this routing later.
        if (AudioMan.instance && AudioMan.instance.m_masterMixer)
            foreach (var group in AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX"))
                if (string.Equals(group.name, "SFX", System.StringComparison.OrdinalIgnoreCase)) { source.outputAudioMixerGroup = group; break; }
        return source;
    }

    /// <summary>
    /// Shows the call's localized text for the standard bubble duration and voices the call itself.
    /// </summary>
    internal static void Show(GameObject orb, AudioSource source, Call call, bool wearer = false) =>
        Present(orb, source, FairyWords.Ui(call.ToString()), call, wearer, BubbleDuration);

    /// <summary>
    /// Always treated as the wearer's own line, so it skips the range check. The words and sound
    /// can differ, and a narration clip takes priority over the call's voice.
    /// </summary>
    internal static void Personal(GameObject orb, AudioSource source, string words, Call? sound, float duration,
        AudioClip narration = null) => Present(orb, source, words, sound, true, duration, narration);

    private static void Present(GameObject orb, AudioSource source, string words, Call? sound, bool wearer,
        float duration, AudioClip narration = null)
    {
        Player player = Player.m_localPlayer;
        // Lines spoken by other players' fairies are dropped entirely when their orb is more than
        // Range from the local player's centre. The check compares squared distances.
        if (!player || (!wearer && (orb.transform.position - player.GetCenterPoint()).sqrMagnitude > Range * Range)) return;
        if (Plugin.SpeechBubbles.Value && Chat.instance && Hud.instance)
        {
            // The wearer's own bubble stays visible out to Range + LocalRange, which is 29 m.
            Chat.instance.SetNpcText(orb, Vector3.up * 0.35f, wearer ? Range + LocalRange : Range, duration, "", words, false);
            var bubble = FindBubble(Chat.instance, orb);
            if (bubble != null)
            {
                EnsureGlyphs(bubble.m_textField, words);
                // Only the local wearer's orb is told about its bubble, presumably so it can be
                // updated later.
                if (wearer && orb.TryGetComponent(out FairyOrb localOrb)) localOrb.TrackBubble(bubble);
            }
        }
        float volume = Plugin.VoiceVolume.Value;
        // The bubble above is still shown when there is nothing to play or the configured volume
        // is zero.
        if ((!sound.HasValue && !narration) || volume <= 0f) return;
        // Without the SFX mixer group, apply the game's SFX volume directly.
        if (!source.outputAudioMixerGroup && AudioMan.instance) volume *= AudioMan.GetSFXVolume();
        // The wearer hears their own fairy closer to the centre of the mix than others' fairies.
        source.spatialBlend = wearer ? 0.52f : 0.95f;
        source.PlayOneShot(narration ? narration : GameVoices.Clip(sound.Value), volume);
    }

    internal static void ReplaceCaption(GameObject orb, string words)
    {
        var bubble = Chat.instance ? FindBubble(Chat.instance, orb) : null;
        // Leaves things alone when the orb has no live bubble or the text is already the same, so
        // no font search or text rebuild happens.
        if (bubble == null || bubble.m_text == words) return;
        EnsureGlyphs(bubble.m_textField, words);
        bubble.m_text = words; bubble.m_textField.text = words;
    }

    private static void EnsureGlyphs(TMP_Text field, string words)
    {
        // Keeps the current font when it covers every character, searching fallback fonts as well.
        if (field.font.HasCharacters(words, out _, true, true)) return;
        fonts ??= Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        // Switches to the first other font that covers all the characters. If none does, the field
        // keeps its font.
        foreach (var font in fonts) if (font && font != field.font && font.HasCharacters(words, out _, true, true)) { field.font = font; return; }
    }
}
