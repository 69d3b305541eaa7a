/*
 * Picks a voice bank and language from the plugin settings and builds AudioClips, either from
 * Studio recordings or from the game's own voice lines through FairyAudio. Built clips are cached,
 * keyed by bank, language code and call, so a settings change builds new clips while earlier ones
 * stay cached. Spoken advice exists only for the Studio bank.
 */
using System.Collections.Generic;

namespace Ellavex.WispFairy;

internal static class GameVoices
{
    internal static readonly VoiceBank[] Banks = { VoiceBank.Official, VoiceBank.Studio };
    /// <summary>
    /// Cache of call clips, keyed by bank, language code and call.
    /// </summary>
    private static readonly Dictionary<(VoiceBank, string, Call), UnityEngine.AudioClip> Clips = new();
    /// <summary>
    /// Cache of advice clips, keyed by full resource name and whether the intro is prepended.
    /// </summary>
    private static readonly Dictionary<(string key, bool intro), UnityEngine.AudioClip> spokenTips = new();

    internal static (VoiceBank bank, FairyLanguage lang) Selection()
    {
        var bank = Plugin.Bank.Value;
        var lang = FairyWords.Resolve(Plugin.VoiceLanguage.Value);
        if (bank == VoiceBank.Studio) return (bank, lang);
        // The Official bank falls back to English for Chinese and Russian.
        return lang is FairyLanguage.Chinese or FairyLanguage.Russian ? (VoiceBank.Official, FairyLanguage.English) : (VoiceBank.Official, lang);
    }

    /// <summary>
    /// American-accented English uses the code "us"; other languages use their Codes entry.
    /// </summary>
    internal static string StudioCode(FairyLanguage lang) => lang == FairyLanguage.English && Plugin.EnglishAccent.Value == EnglishAccent.American ? "us" : FairyWords.Codes[(int)lang];
    internal static bool HasSpokenAdvice() => Plugin.Bank.Value == VoiceBank.Studio;
    internal static UnityEngine.AudioClip AdviceClip(string topic, bool introduce)
    {
        if (!HasSpokenAdvice()) return null;
        string code = StudioCode(FairyWords.Resolve(Plugin.VoiceLanguage.Value));
        string name = "Fairy.voices." + code + "_" + topic;
        if (spokenTips.TryGetValue((name, introduce), out var clip)) return clip;
        FairyAudio speech = FairyAudio.Studio(name);
        // With introduce set, the HeyListen call is played before the advice, and the result is
        // cached under a separate key.
        if (introduce) speech = FairyAudio.Studio(code, Call.HeyListen).Then(speech);
        return spokenTips[(name, introduce)] = speech.Clip(name + (introduce ? ".Listen" : ""));
    }

    internal static string StudioLabel(FairyLanguage lang)
    {
        var resolved = FairyWords.Resolve(lang);
        // English shows the accent name, other languages their upper-case code, for example "FR".
        string code = resolved == FairyLanguage.English ? Plugin.EnglishAccent.Value.ToString() : FairyWords.Codes[(int)resolved].ToUpperInvariant();
        return FairyWords.Ui("AIPrefix") + " " + code + " · " + FairyWords.Label(lang);
    }

    internal static UnityEngine.AudioClip Clip(Call call)
    {
        var (bank, requested) = Selection();
        // On the Official bank, every call whose enum value lies from Danger to Arrived collapses
        // to WatchOut, so this depends on the enum's declaration order.
        if (bank == VoiceBank.Official && call is >= Call.Danger and <= Call.Arrived) call = Call.WatchOut;
        string code = bank == VoiceBank.Studio ? StudioCode(requested) : FairyWords.Codes[(int)requested];
        var key = (bank, code, call);
        if (Clips.TryGetValue(key, out var clip)) return clip;
        // Studio loads one recording per call. Official maps calls to game lines, joining two
        // lines for HeyListen; any other call, WatchOut included, uses LockOnEnemy02.
        FairyAudio speech = bank == VoiceBank.Studio
            ? FairyAudio.Studio(code, call)
            : call switch
            {
                Call.HeyListen => FairyAudio.ReadGameVoice(requested, "Greeting01").Then(FairyAudio.ReadGameVoice(requested, "Attention00")),
                Call.Look => FairyAudio.ReadGameVoice(requested, "LockOnEnemy01"),
                Call.Mechanism => FairyAudio.ReadGameVoice(requested, "Discover01"),
                Call.Concern => FairyAudio.ReadGameVoice(requested, "TalkToLink00"),
                Call.Dungeon => FairyAudio.ReadGameVoice(requested, "Notice00"),
                _ => FairyAudio.ReadGameVoice(requested, "LockOnEnemy02"),
            };
        return Clips[key] = speech.Clip(bank + "." + code + "." + call);
    }
}
