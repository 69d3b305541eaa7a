/*
 * Tracks, per network object id, whether a target has already been announced by voice and by
 * chime. Touch refreshes a live entry's timestamp and, at most once a second, prunes entries
 * unseen for longer than LostContact. Claim reuses or creates an entry, records the kind of
 * announcement, and decides whether it may play. An entry older than LostContact is treated as a
 * new acquisition, so its flags start over.
 */
namespace Ellavex.WispFairy;

using System.Collections.Generic;
using UnityEngine;

internal sealed class EnemyAnnouncements
{
    internal const float LostContact = 3f;

    private sealed class Encounter
    {
        internal bool Voice;
        internal bool Chime;
        internal float Seen;
        /// <summary>
        /// Starts at negative infinity so the first rear approach always passes the window test.
        /// </summary>
        internal float LastRear = float.NegativeInfinity;
    }

    private readonly Dictionary<ZDOID, Encounter> encounters = new();
    private readonly List<ZDOID> expired = new();
    private float nextCleanup;

    internal void Touch(ZDOID target, float now)
    {
        if (target != ZDOID.None && encounters.TryGetValue(target, out var found))
        {
            // A stale entry is dropped here rather than revived.
            if (now - found.Seen <= LostContact) found.Seen = now;
            else encounters.Remove(target);
        }
        if (now < nextCleanup) return;
        nextCleanup = now + 1f;
        expired.Clear();
        foreach (var pair in encounters)
            if (now - pair.Value.Seen > LostContact) expired.Add(pair.Key);
        foreach (var id in expired) encounters.Remove(id);
    }

    // A voice and a chime announce the same target once per acquisition; a rear
    // approach may announce again, at most once per contact window.
    internal bool Claim(ZDOID target, float now, bool chime, bool markedEarlier, bool newRearApproach)
    {
        // A target with no id is always announced and never recorded.
        if (target == ZDOID.None) return true;
        if (!encounters.TryGetValue(target, out var encounter) || now - encounter.Seen > LostContact)
        {
            encounter = new Encounter();
            encounters[target] = encounter;
        }
        bool generalEarlier = (chime ? encounter.Chime : encounter.Voice) || markedEarlier;
        encounter.Seen = now;
        if (chime) encounter.Chime = true;
        else encounter.Voice = true;
        // For example, a rear claim at t=10 followed by another at t=12 fails the window (2 < 3)
        // and falls back to the earlier flags.
        if (newRearApproach && now - encounter.LastRear >= LostContact)
        {
            encounter.LastRear = now;
            return true;
        }
        return !generalEarlier;
    }
}
