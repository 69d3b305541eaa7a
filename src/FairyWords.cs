/*
 * Loads every translatable string from two embedded tab-separated tables into one dictionary keyed
 * by each row's first column. The remaining columns follow Codes order, so a FairyLanguage cast to
 * int picks a column. The Game choice is resolved to a concrete language from the game's selected
 * language name before lookup.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace Ellavex.WispFairy;

internal static class FairyWords
{
    /// <summary>
    /// Codes and Names are parallel and indexed by FairyLanguage as int; index 0 lines up with the
    /// key column of each row.
    /// </summary>
    internal static readonly string[] Codes = { "", "en", "fr", "es", "de", "zh", "ru", "ja", "it", "pt" };
    internal static readonly string[] Names = { "", "English", "Français", "Español", "Deutsch", "中文", "Русский", "日本語", "Italiano", "Português" };
    /// <summary>
    /// Filled by the static initializer, so a malformed table throws on first use of the class.
    /// </summary>
    private static readonly Dictionary<string, string[]> Rows = Load();

    private static Dictionary<string, string[]> Load()
    {
        var rows = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (string resource in new[] { "Fairy.words.tsv", "Fairy.original-lines.tsv" })
        using (Stream stream = typeof(FairyWords).Assembly.GetManifestResourceStream(resource))
        using (var reader = new StreamReader(stream))
        {
            // Skips the header row.
            reader.ReadLine();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');
                // Each row must have exactly one field per Codes entry; a repeated key in either
                // file makes Add throw.
                if (fields.Length != Codes.Length)
                    throw new InvalidDataException("Invalid fairy translation: " + fields[0]);
                rows.Add(fields[0], fields);
            }
        }
        return rows;
    }

    /// <summary>
    /// Keeps only the text before the first '-' or '_', lowercased, so "pt-BR" matches "pt"; null
    /// or unknown names give English.
    /// </summary>
    internal static FairyLanguage FromGame(string name) => (name ?? "").Split('-', '_')[0].ToLowerInvariant() switch
    {
        "french" or "fr" => FairyLanguage.French,
        "es" or "spanish" => FairyLanguage.Spanish,
        "german" or "de" => FairyLanguage.German,
        "zh" or "chinese" => FairyLanguage.Chinese,
        "ru" or "russian" => FairyLanguage.Russian,
        "ja" or "japanese" => FairyLanguage.Japanese,
        "it" or "italian" => FairyLanguage.Italian,
        "pt" or "portuguese" or "brazilian" => FairyLanguage.Portuguese,
        _ => FairyLanguage.English,
    };

    internal static FairyLanguage Resolve(FairyLanguage choice) =>
        choice == FairyLanguage.Game ? FromGame(Localization.instance?.GetSelectedLanguage()) : choice;

    /// <summary>
    /// Throws for an unknown key; Has lets callers check first.
    /// </summary>
    internal static string Get(string key, FairyLanguage lang) => Rows[key][(int)Resolve(lang)];
    internal static bool Has(string key) => Rows.ContainsKey(key);
    internal static string Ui(string key) => Get(key, Plugin.TextLanguage.Value);

    internal static string Label(FairyLanguage lang) => lang == FairyLanguage.Game ? Ui("Game") : Names[(int)lang];
}
