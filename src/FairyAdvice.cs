/*
 * Picks the creature the player is looking at and hands out at most one creature tip per sighting
 * in the field and one per stay by a fire. Observe is polled and throttles itself to a look every
 * quarter second; it chooses the subject, arms the field and fireside timers, and records each
 * species' first sighting in the player's custom data. Take reads that state, checks a cooldown
 * shared by all tips plus a five-minute repeat block per tip, both kept as Unix seconds in the
 * same custom data, and returns the localized line. Suspend clears only the in-memory state.
 */
namespace Ellavex.WispFairy;

using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

internal sealed class FairyAdvice
{
    /// <summary>
    /// These keys live in the player's custom data as strings, so they outlast this object.
    /// </summary>
    internal const string Observed = "Ellavex.WispFairy.Observed.";          // +prefab
    internal const string NextAdvice = "Ellavex.WispFairy.NextAdviceUtc";
    internal const string Heard = "Ellavex.WispFairy.Heard.";                // +tip token
    private const string LastSubject = "Ellavex.WispFairy.LastSubject";      // prefab name
    /// <summary>
    /// A static cache keyed by token and output language, shared by every instance and never
    /// cleared.
    /// </summary>
    private static readonly Dictionary<(string Token, FairyLanguage Output), string> speciesNames = new();

    private readonly List<(string Token, string Name)> choices = new();
    private Character watching;
    private float nextLook, since, fieldAt, nextAttempt;
    private float campAt = -1f;   // earliest fireside tip; -1 while away from a fire
    private bool observed;          // commentary already allowed for watching
    private bool toldInField;       // field commentary spent; fireside still possible
    private bool toldAtFire;

    internal void Suspend()
    {
        watching = null;
        observed = toldInField = toldAtFire = false;
        campAt = -1f;
        nextAttempt = 0f;
    }

    internal void Observe(Player player, Character focus, bool byFire, float now)
    {
        if (!Plugin.CreatureTips.Value)
        { Suspend(); return; }
        if (!byFire)
        {
            campAt = -1f;
            toldAtFire = false;
        }
        else if (campAt < 0f)
        {
            // Rest first, then the fire has a moment before anything is said.
            campAt = now + Random.Range(12f, 26f);
            // Resetting the retry time lets the fireside check run as soon as campAt arrives.
            nextAttempt = 0f;
        }
        if (now < nextLook) return;
        nextLook = now + 0.25f;
        var subject = FindSubject(player, focus);
        // A new subject restarts the field clock; for example, a switch at t=100 puts the first
        // field tip somewhere in 105–112.
        if (subject != watching)
        {
            watching = subject;
            observed = toldInField = false;
            since = now;
            fieldAt = now + Random.Range(5f, 12f);
            nextAttempt = 0f;
        }
        // The subject must stay the same for three seconds before it counts as observed.
        if (!subject || observed || now - since < 3f) return;
        observed = true;

        // The first look at a species says which kind it is and remembers the name.
        string prefab = Utils.GetPrefabName(subject.gameObject);
        // Only the first ever sighting writes the record: the kind token and the name token,
        // separated by a newline.
        if (!player.m_customData.ContainsKey(Observed + prefab))
        {
            string kind = subject.GetBaseAI() is AnimalAI ? "TipQuiet" : "TipWatch";
            player.m_customData[Observed + prefab] = kind + "\n" + NameToken(subject, prefab);
        }
        player.m_customData[LastSubject] = prefab;
    }

    // The hovered creature first, then the given focus, then the one already
    // watched while it stays roughly in view; otherwise the visible creature
    // closest to the line of sight within ten metres.
    private Character FindSubject(Player player, Character focus)
    {
        var eyes = player.GetEyePoint();
        var look = player.GetLookDir();
        var aimed = player.GetHoverCreature();
        if (Visible(aimed, eyes)) return aimed;
        if (Visible(focus, eyes)) return focus;
        // A dot product of 0.57 with the look direction is a cone of about 55 degrees.
        if (Visible(watching, eyes) && Vector3.Dot(look, (watching.GetCenterPoint() - eyes).normalized) >= 0.57f)
            return watching;
        Character near = null;
        float best = 0.57f;
        foreach (var creature in Character.GetAllCharacters())
        {
            if (!creature || creature.IsPlayer()) continue;
            var offset = creature.GetCenterPoint() - eyes;
            // 100 is ten metres squared.
            if (offset.sqrMagnitude > 100f) continue;
            float dot = Vector3.Dot(look, offset.normalized);
            // A strictly greater dot is required, so on a tie the creature found first stays.
            if (dot <= best || !Visible(creature, eyes)) continue;
            near = creature;
            best = dot;
        }
        return near;
    }

    private static bool Visible(Character subject, Vector3 eyes) =>
        subject && !subject.IsPlayer() && !subject.IsDead() && !subject.IsTamed() &&
        subject.GetBaseAI() && FairyFlight.InSight(eyes, subject);

    internal (string Token, string Body)? Take(Player player, float now)
    {
        // Fireside mode holds while campAt is set, that is, while Observe was last told the player
        // is by a fire.
        bool camp = campAt >= 0f;
        if (!Plugin.CreatureTips.Value || now < nextAttempt ||
            (camp ? toldAtFire || now < campAt : toldInField || !observed || !watching || now < fieldAt))
            return null;
        nextAttempt = now + 2f;

        long utc = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long gap = Stamp(player, NextAdvice) - utc;
        // Only a pending wait of up to 120 seconds blocks; a missing stamp reads as 0, giving a
        // negative gap, and a stamp further ahead is ignored.
        if (gap > 0L && gap <= 120L)
            return null;

        choices.Clear();
        int best = -1;
        // Keeps only the highest-ranked tips not heard in the last five minutes.
        void Consider(Character creature, string prefab, int recency)
        {
            foreach (var (token, importance) in CreatureTips.Eligible(player, creature, camp))
            {
                // For example, importance 2 gives band 5 for the newest subject and 4 otherwise,
                // while importance 1 gives at most 3, so importance always outranks recency.
                int band = importance * 2 + recency;
                long sinceHeard = utc - Stamp(player, Heard + token);
                // A stamp in the future gives a negative sinceHeard and does not block the tip.
                if (band < best || (sinceHeard >= 0L && sinceHeard < 300L))
                    continue;
                if (band > best) { choices.Clear(); best = band; }
                choices.Add((token, NameToken(creature, prefab)));
            }
        }

        if (camp && ZNetScene.instance)
        {
            // Creatures seen before are all candidates; the latest one ranks higher.
            player.m_customData.TryGetValue(LastSubject, out string newest);
            foreach (string key in player.m_customData.Keys)
            {
                if (!key.StartsWith(Observed, System.StringComparison.Ordinal)) continue;
                // The rest of the key after the prefix is the prefab name.
                string prefab = key[Observed.Length..];
                var toldPrefab = ZNetScene.instance.GetPrefab(prefab);
                // A stored prefab that no longer exists, or has no Character, is skipped.
                if (toldPrefab && toldPrefab.TryGetComponent(out Character creature))
                    Consider(creature, prefab, prefab == newest ? 1 : 0);
            }
        }
        else if (!camp && Visible(watching, player.GetEyePoint()))
            Consider(watching, Utils.GetPrefabName(watching.gameObject), 0);
        // Nothing eligible pushes the next attempt twelve seconds out.
        if (choices.Count == 0)
        { nextAttempt = now + 12f; return null; }

        var picked = choices[Random.Range(0, choices.Count)];
        if (camp) toldAtFire = true; else toldInField = true;

        // The wait is 60–100 seconds or the call interval rounded up, whichever is larger; an
        // interval of 150.2 gives 151.
        int wait = Mathf.Max(Random.Range(60, 101), Mathf.CeilToInt(Plugin.CallInterval.Value));
        player.m_customData[NextAdvice] = (utc + wait).ToString(CultureInfo.InvariantCulture);
        // Stamping the tip starts its five-minute repeat block.
        player.m_customData[Heard + picked.Token] = utc.ToString(CultureInfo.InvariantCulture);

        string ui = FairyWords.Ui(picked.Token);
        if (camp) ui = string.Format(FairyWords.Ui("CampSubject"), SpeciesName(picked.Name), ui);
        return (picked.Token, ui);
    }

    // Creature names follow the fairy's text language, which may differ from
    // the language the game itself is set to.
    internal static string SpeciesName(string token)
    {
        var target = FairyWords.Resolve(Plugin.TextLanguage.Value);
        if (speciesNames.TryGetValue((token, target), out var name)) return name;
        if (Localization.instance is not { } localization) return token;
        name = localization.Localize(token);
        // Only $-tokens are translated separately, and only when the text language differs from
        // the game's.
        if (token.StartsWith("$", System.StringComparison.Ordinal) && target != FairyWords.FromGame(localization.GetSelectedLanguage()))
        {
            string translated = localization.TranslateSingleId(token, target.ToString());
            if (!string.IsNullOrWhiteSpace(translated)) name = translated;
        }
        // The fallback result is cached too, so a failed translation is not retried.
        return speciesNames[(token, target)] = name;
    }

    private static long Stamp(Player player, string key) =>
        player.m_customData.TryGetValue(key, out string value) &&
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long stamp) ? stamp : 0;

    /// <summary>
    /// Line breaks are removed because the stored record uses a newline as its separator; angle
    /// brackets become single guillemets.
    /// </summary>
    private static string NameToken(Character subject, string fallback) =>
        (string.IsNullOrWhiteSpace(subject.m_name) ? fallback : subject.m_name)
            .Replace('\n', ' ').Replace('\r', ' ')
            .Replace('<', '‹').Replace('>', '›');
}
