/*
 * Checks the embedded word tables and the voice clips against every key and call the program uses.
 * Each test first plays an empty scene so that startup has run before FairyWords, GameVoices and
 * the Plugin settings are read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ellavex.WispFairy.Tests;

public class Resources
{
    /// <summary>
    /// Advice and health topics, used both as word-table keys and as the names looked up for advice
    /// clips.
    /// </summary>
    internal static readonly string[] Topics =
    {
        "TipBlunt", "TipPierce", "TipSlash", "TipFire", "TipFrost", "TipLightning", "TipSpirit", "TipPoison", "TipHuntBow",
        "TipPrepareBow", "TipQuiet", "TipTame", "TipFlame", "TipFlying", "TipWatch", "WoundedHealth", "CriticalHealth",
    };

    [Fact]
    public void TablesHaveOneColumnALanguageAndEveryKeyTheProgramAsksFor()
    {
        Jobs.Play("run 0");
        foreach (var table in new[] { "Fairy.words.tsv", "Fairy.original-lines.tsv" })
        {
            using var reader = new StreamReader(typeof(FairyWords).Assembly.GetManifestResourceStream(table));
            // TrimEnd drops the final newline so that no empty last row is checked. Every row
            // needs exactly ten tab-separated cells, none of them empty.
            foreach (var row in reader.ReadToEnd().TrimEnd('\n').Split('\n'))
                Assert.True(row.Split('\t').Length == 10 && !row.Split('\t').Contains(""), row);
        }
        var keys = "Title Close Winged Palette Context Wake WispPalette Placement TargetSound Captions Bank Studio Official Voice EnglishAccent Using Play Level Interval Speech CombatChance CreatureTips Size Game AIPrefix CampSubject WatchOut Left Right Behind Switch Mechanism Dungeon"
            .Split(' ').Concat(Topics).Concat(new[] { typeof(FairyPalette), typeof(WakeStyle), typeof(PlacementPreset), typeof(EnglishAccent) }.SelectMany(Enum.GetNames));
        foreach (var key in keys)
            Assert.True(FairyWords.Has(key), key);
        // Skip(1) leaves out the first FairyLanguage value, so only the others must have a
        // CampSubject holding a {1} placeholder.
        foreach (FairyLanguage language in Enum.GetValues<FairyLanguage>().Skip(1))
            Assert.Contains("{1}", FairyWords.Get("CampSubject", language));
    }

    [Fact]
    public void EveryCallTopicAndTheChimePlayInEveryVoiceOfBothBanks()
    {
        Jobs.Play("run 0");
        foreach (var bank in GameVoices.Banks)
            // Only the Studio bank has accents.
            foreach (var accent in bank == VoiceBank.Studio ? Enum.GetValues<EnglishAccent>() : new[] { EnglishAccent.British })
                foreach (var language in Enum.GetValues<FairyLanguage>().Skip(1))
                {
                    (Plugin.Bank.Value, Plugin.EnglishAccent.Value, Plugin.VoiceLanguage.Value) = (bank, accent, language);
                    foreach (var call in Enum.GetValues<Call>()) Assert.NotNull((object)GameVoices.Clip(call));
                    // Advice clips must exist for every Studio voice and for no Official one.
                    foreach (var topic in Topics) Assert.Equal(bank == VoiceBank.Studio, GameVoices.AdviceClip(topic, true) is not null);
                }
        Assert.NotEmpty(FairyAudio.ReadTargetSound().Samples);
    }
}
