/*
 * Steers the fairy's position around the wearer each frame and picks the callouts it makes about
 * nearby danger and interactable objects. Step is the per-frame entry point. On a reset, and every
 * 0.25 s after that, it runs Notice, which tracks hostile creatures in sight and chooses a focus.
 * Step then picks a goal from enemy visits, camp behaviour, object inspection or shoulder flight,
 * in that order of priority. Every goal and step is pulled back from solid geometry by ClearPath.
 * DisplayPosition may then rotate the simulated point for drawing without changing the stored
 * flight state.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Ellavex.WispFairy;

internal sealed class FairyFlight
{
    /// <summary>
    /// Layers treated as solid for line of sight and for keeping the fairy out of walls.
    /// </summary>
    private static readonly int Solid = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "vehicle");
    internal const float ThreatRange = 10f;

    /// <summary>
    /// Per-creature tracking of what has been announced, keyed by the creature. Entries unseen for
    /// 15 s, dead or destroyed are dropped after each scan.
    /// </summary>
    private readonly Dictionary<Character, Threat> threats = new();
    /// <summary>
    /// Reused scratch list so the dictionary is not changed while it is being enumerated.
    /// </summary>
    private readonly List<Character> expired = new();
    private Transform lastTarget;
    private Character enemy;
    private Threat flightTarget;
    private readonly ShoulderFlight shoulder = new();
    private readonly CampFlight camp = new();
    private Collider surface;
    private bool started, remarkedOnDungeon, sawHostile;
    /// <summary>
    /// shoulderRight holds the wearer's right vector from the last free shoulder-flight frame, and
    /// zero in any other mode.
    /// </summary>
    private Vector3 position, speed, lastCenter, shoulderRight;
    private float nextScan, lastSeen, focusUntil, entryAngle, combatUntil;
    internal FocusKind Focus { get; private set; }
    internal bool AcquiredEnemy { get; private set; }
    internal Character WarningTarget { get; private set; }
    internal bool NewRearApproach { get; private set; }
    internal Character ObservedEnemy => Focus == FocusKind.Enemy ? enemy : null;
    internal CampPose Pose => camp.Pose;
    internal bool RestingByFire => camp.RestingByFire;
    /// <summary>
    /// A hostile in sight during the last scan, or the 6-second combat window, counts as danger.
    /// </summary>
    internal bool DangerNearby => sawHostile || Time.time < combatUntil;

    /// <summary>Whether a recently seen enemy behind this id was left unannounced.</summary>
    internal bool IgnoredInCombat(ZDOID target)
    {
        GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(target) : null;
        return instance && instance.TryGetComponent(out Character character) &&
            threats.TryGetValue(character, out Threat threat) && !threat.Accepted && Time.time - threat.Seen < 1.25f;
    }

    /// <summary>
    /// True only for a tracked creature that was accepted for announcement and seen within the last
    /// 1.25 s.
    /// </summary>
    internal bool HasSpotted(Character creature) =>
        creature && threats.TryGetValue(creature, out Threat threat) && threat.Accepted && Time.time - threat.Seen < 1.25f;

    /// <summary>
    /// The outputs are reset on every call, so each flag and the noticed call describe only this
    /// frame. Scans happen every 0.25 s, and noticed stays null between them.
    /// </summary>
    internal Vector3 Step(Player player, float dt, float phase, Vector3 vanillaPosition, bool canWarn,
        bool canSpeak, out Call? noticed, float tempo = 1f)
    {
        noticed = null;
        AcquiredEnemy = false;
        NewRearApproach = false;
        WarningTarget = null;
        Vector3 center = player.GetCenterPoint(), eyes = player.GetEyePoint();
        float now = Time.time;
        // Treats the first call as a reset. So is a jump of the wearer's centre by more than 5 m
        // in one frame, or the fairy falling more than 15 m behind, as after a respawn or
        // teleport.
        bool respawned = !started || (center - lastCenter).sqrMagnitude > 25f ||
            (center - position).sqrMagnitude > 225f;
        lastCenter = center;
        if (respawned)
        {
            lastTarget = null; enemy = null; flightTarget = null; threats.Clear(); sawHostile = false;
            // The first scan after a reset waits 0.65 s.
            combatUntil = 0f; Focus = FocusKind.None; speed = Vector3.zero; nextScan = now + 0.65f;
        }
        if (now >= nextScan)
        {
            nextScan = now + 0.25f;
            noticed = Notice(player, eyes, now, canWarn, canSpeak);
        }
        // Object focus ends when its 2.8 s window runs out or the object is gone. Enemy focus ends
        // when the creature is gone or dead.
        if (Focus == FocusKind.Object && (now >= focusUntil || !lastTarget) ||
            Focus == FocusKind.Enemy && (!enemy || enemy.IsDead())) Focus = FocusKind.None;
        // Camp behaviour is told there is danger when hostiles were seen or an enemy is being
        // visited.
        camp.Update(player, dt, sawHostile || Focus == FocusKind.Enemy);
        // Resting or perching overrides object inspection, and its just-raised Switch or Mechanism
        // callout is withdrawn with it.
        if (camp.Pose != CampPose.Flying && Focus == FocusKind.Object)
        {
            Focus = FocusKind.None;
            if (noticed is Call.Switch or Call.Mechanism) noticed = null;
        }
        PlacementPreset preset = Plugin.Placement.Value;
        Camera camera = Utils.GetMainCamera();
        Vector3 right = ShoulderFlight.Right(player, camera);
        // Free shoulder flight turns along with the wearer's facing.
        bool shoulderNow = preset != PlacementPreset.Vanilla && Focus == FocusKind.None && camp.Pose == CampPose.Flying;
        // Rotates the stored offset and velocity by the change in the wearer's right vector since
        // last frame. Shoulder flight therefore swings round with the wearer instead of lagging
        // behind a turn.
        if (shoulderNow && !respawned && shoulderRight != Vector3.zero)
        {
            Quaternion turned = ShoulderFlight.Turn(shoulderRight, right);
            position = center + turned * (position - center);
            speed = turned * speed;
        }
        shoulderRight = shoulderNow ? right : Vector3.zero;
        Vector3 goal = preset == PlacementPreset.Vanilla ? vanillaPosition :
            shoulder.Goal(player, camera, right, dt, phase, preset == PlacementPreset.Variable);
        if (Focus == FocusKind.Enemy)
        {
            Vector3 visited = VisitEnemy(dt * tempo, phase);
            // Enemy visits never go more than 13 m from the wearer's centre.
            goal = center + Vector3.ClampMagnitude(visited - center, 13f);
        }
        else if (camp.Pose != CampPose.Flying)
        {
            goal = camp.Goal(player, dt, tempo);
        }
        else if (Focus == FocusKind.Object)
        {
            // Hover a short distance in front of the object's surface with a small circling motion.
            Vector3 surfacePoint = SurfacePoint(eyes), toObject = surfacePoint - eyes;
            // Gives up on an object whose surface is more than 7 m from the eyes.
            if (toObject.sqrMagnitude > 7f * 7f) Focus = FocusKind.None;
            else
            {
                float inspectX = 0.14f * Mathf.Cos(phase * 4f);
                // Stops 0.32 m short of the surface, at most 2.35 m out, about 0.24 m up, and bobs
                // up and down and side to side.
                goal = eyes + Vector3.ClampMagnitude(toObject - toObject.normalized * 0.32f, 2.35f) +
                    Vector3.up * (0.24f + 0.08f * Mathf.Sin(phase * 5f)) + player.transform.right * inspectX;
            }
        }
        // The goal is pulled back along the line from the wearer's centre to where the sphere cast
        // first touches solid geometry.
        goal = ClearPath(center, goal);
        // A reset snaps to the goal. Vanilla placement in free flight lerps by tempo, which snaps
        // at a tempo of 1, and has no momentum.
        if (respawned || preset == PlacementPreset.Vanilla && Focus == FocusKind.None && camp.Pose == CampPose.Flying)
        {
            position = respawned ? goal : Vector3.Lerp(position, goal, tempo);
            speed = Vector3.zero;
        }
        else
        {
            // A perch settles fastest, focused flight faster than free flight.
            float time = camp.Pose == CampPose.Perched ? 0.065f : (Focus == FocusKind.None ? 0.19f : 0.135f);
            // Tempo shortens the smoothing time and raises the 14 m/s speed cap together.
            Vector3 desired = Vector3.SmoothDamp(position, goal, ref speed, time / tempo, 14f * tempo, dt);
            position = ClearPath(center, desired);
            // A step cut short by geometry kills the stored velocity, so the fairy does not keep
            // pressing into the obstacle.
            if ((position - desired).sqrMagnitude > .001f) speed = Vector3.zero;
        }
        started = true;
        return position;
    }

    /// <summary>Project only the already-simulated offset about the wearer. The natural body path remains untouched.</summary>
    internal Vector3 DisplayPosition(Player player, Camera camera, Vector3 simulated)
    {
        // Focused and camp positions remain world-fixed, while ordinary shoulder flight can rotate about the wearer.
        if (Focus != FocusKind.None || camp.Pose != CampPose.Flying) return simulated;
        // Replays the heading change since the last Step, then keeps the point within the camera
        // view.
        Vector3 center = player.GetCenterPoint(), output = simulated;
        if (shoulderRight != Vector3.zero) output = center + ShoulderFlight.Turn(shoulderRight, ShoulderFlight.Right(player, camera)) * (output - center);
        output = ShoulderFlight.KeepInView(player, camera, output);
        // Changes of 1 mm or less return the simulated point unchanged and skip the extra sphere
        // cast.
        return (output - simulated).sqrMagnitude <= 1e-6f ? simulated : ClearPath(center, output);
    }

    /// <summary>
    /// Runs in three phases kept in the creature's Threat entry. It flies to an entry point on a
    /// horizontal circle around the target, circles once, then settles near the head on the entry
    /// side. For a radius of 0.5 the circle is 0.96 m.
    /// </summary>
    private Vector3 VisitEnemy(float dt, float phase)
    {
        // A palm-sized fairy should visit the target, never arrive at its feet.
        float orbit = Mathf.Clamp(enemy.GetRadius() + 0.46f, 0.76f, 3.2f);
        // The hover height is 0.31 m above the higher of the eye and top points. The circle is
        // centred halfway between the body centre and that point.
        Vector3 top = enemy.GetTopPoint();
        Vector3 head = enemy.m_eye ? enemy.GetEyePoint() : top;
        head.y = Mathf.Max(head.y, top.y) + 0.31f;
        Vector3 impact = Vector3.Lerp(enemy.GetCenterPoint(), head, 0.5f);
        Vector3 entry = new(Mathf.Cos(entryAngle), 0f, Mathf.Sin(entryAngle));
        // Reaching the entry point means coming within about 0.49 m, the square root of 0.24.
        if (!flightTarget.ReachedOrbit)
        {
            Vector3 entryPoint = impact + entry * orbit;
            flightTarget.ReachedOrbit = (position - entryPoint).sqrMagnitude < 0.24f;
            if (!flightTarget.ReachedOrbit) return entryPoint;
        }
        if (flightTarget.Sweep < Mathf.PI * 2f)
        {
            // One full circle around the target, slower for larger ones.
            float angularSpeed = Mathf.Min(2.7f, 3.8f / orbit);
            // Angular speed is capped at 2.7 rad/s, so a 0.96 m circle takes about 2.3 s. A 3.2 m
            // circle turns at about 1.19 rad/s and takes about 5.3 s.
            flightTarget.Sweep = Mathf.Min(Mathf.PI * 2f, flightTarget.Sweep + dt * angularSpeed);
            float angle = entryAngle + flightTarget.Sweep;
            Vector3 orbitPoint = new(Mathf.Cos(angle) * orbit, 0.095f * Mathf.Sin(phase * 3.6f), Mathf.Sin(angle) * orbit);
            return impact + orbitPoint;
        }
        // Linger at the front of the target. The tiny S keeps the fairy in motion without sweeping behind.
        float hoverTime = flightTarget.HoverTime += dt;
        // side is perpendicular to entry in the horizontal plane and carries the left–right
        // glides.
        Vector3 side = new(-entry.z, 0f, entry.x);
        // Glides start 2.3 s into the hover and repeat in 4.6 s cycles.
        float glideTime = Mathf.Max(0f, hoverTime - 2.3f) / 4.6f;
        // turning rises from 0 to 1 over the first 1.22 s of each cycle and then holds at 1. So
        // steer, the squared sine, swells and returns to zero within those 1.22 s and stays zero
        // for the rest of the cycle.
        float turning = Mathf.Clamp01((glideTime - Mathf.Floor(glideTime)) * 4.6f / 1.22f);
        float steer = Mathf.Sin(Mathf.PI * turning);
        steer *= steer; // start and finish deliberately straight
        // Alternate cycles glide to opposite sides.
        float direction = (Mathf.FloorToInt(glideTime) & 1) == 0 ? 1f : -1f;
        Vector3 glide = side * (0.065f * Mathf.Sin(hoverTime * 1.6f) + direction * 0.38f * steer) +
            entry * (0.065f + 0.04f * Mathf.Sin(hoverTime * 2.1f) + 0.12f * steer * Mathf.Sin(turning * 2f * Mathf.PI)) +
            Vector3.up * (0.075f * Mathf.Sin(hoverTime * 2.8f) + 0.08f * steer);
        // Blends over 0.72 s from the circle's entry point to the hover point, so the move from
        // circling to hovering has no jump.
        return Vector3.Lerp(impact + entry * orbit, head + glide, Mathf.SmoothStep(0f, 1f, hoverTime / 0.72f));
    }

    /// <summary>
    /// Updates threat tracking and focus from one scan and returns the call to announce, if any.
    /// Enemy focus follows the closest accepted threat. The announced threat is chosen separately
    /// by sector priority. Interactable and dungeon remarks are only considered when no accepted
    /// threat is in sight.
    /// </summary>
    private Call? Notice(Player player, Vector3 eyes, float now, bool canWarn, bool canSpeak)
    {
        Character combatThreat = null, warningThreat = null;
        float bestDistance = float.MaxValue, bestPriority = float.NegativeInfinity;
        // Only count combat after an actual swing. Vanilla auto-target and PvP state both linger after danger.
        if (sawHostile && player.InAttack()) combatUntil = now + 6f;
        // Being targeted or unable to switch PvP counts as combat only while hostiles were seen in
        // the previous scan. sawHostile is then rebuilt below for this scan.
        bool inCombat = now < combatUntil || sawHostile && (player.IsTargeted() || !player.CanSwitchPVP());
        sawHostile = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == player) continue;
            Vector3 delta = other.transform.position - player.transform.position;
            float distance = delta.sqrMagnitude;
            // Creatures more than 10 m away, not hostile, or out of sight are skipped and keep
            // their existing entry until it expires.
            if (distance > ThreatRange * ThreatRange || !IsThreat(player, other) || !InSight(eyes, other)) continue;
            sawHostile = true;
            Call sector = Direction(player.transform, other.transform.position);
            if (!threats.TryGetValue(other, out Threat threat))
            {
                float chance = Plugin.CombatChance.Value;
                // During combat, a new enemy is reported only from behind or by the configured chance.
                bool react = !inCombat || sector == Call.Behind || chance >= 1f || chance > 0f && Random.value < chance;
                // A creature that is not accepted stays tracked but silent. IgnoredInCombat
                // reports this case.
                threat = new() { Accepted = react, Pending = react, Ambush = sector == Call.Behind };
                threats.Add(other, threat);
            }
            else
            {
                // A creature unseen for more than 1.25 s counts as a new arrival again.
                bool fresh = now - threat.Seen > 1.25f;
                // Detects a creature that has just moved into the rear sector, from both the
                // stored sector and the wearer's current view of its last position.
                bool newRear = threat.Sector != Call.Behind && sector == Call.Behind &&
                    Direction(player.transform, threat.LastPosition) != Call.Behind;
                // Announce a rear approach again after it was out of sight, or when it newly moves behind.
                if (sector == Call.Behind &&
                    (fresh || newRear && (threat.LastSectorAnnounced != Call.Behind || now - threat.LastWarning >= 3f)))
                    threat.Accepted = threat.Pending = threat.Ambush = threat.NewRearApproach = true;
                else if (fresh) threat.Pending = threat.Accepted;
            }
            // Seen, sector and position are updated for every tracked creature in sight, accepted
            // or not.
            threat.Seen = now;
            threat.Sector = sector;
            threat.LastPosition = other.transform.position;
            if (!threat.Accepted) continue;
            // distance is a squared length. Comparing squares still picks the closest creature.
            if (distance < bestDistance) { combatThreat = other; bestDistance = distance; }
            // An ambush or new-rear flag only holds while the creature stays behind.
            if (sector != Call.Behind) threat.Ambush = threat.NewRearApproach = false;
            // Warn again when the enemy reaches a side or rear sector not yet announced, at most every 5 seconds.
            if (sector != Call.WatchOut && sector != threat.LastSectorAnnounced && now - threat.LastWarning >= 5f)
                threat.Pending = true;
            // When warnings are disallowed, only ambushes get through.
            if (!canWarn && !threat.Ambush) continue;
            if (!threat.Pending) continue;
            // Among unresolved background arrivals, report the most dangerous sector rather than only the closest one.
            float priority = (threat.Ambush ? 600f : sector == Call.Behind ? 300f : sector == Call.WatchOut ? 0f : 150f) - distance;
            // The sector weight minus the squared distance decides. A side threat at 4 m scores
            // 150 − 16 = 134 and loses to a rear threat at 9 m, which scores 300 − 81 = 219.
            if (priority <= bestPriority) continue;
            bestPriority = priority; warningThreat = other;
        }
        expired.Clear();
        // Destroyed, dead, and unseen for more than 15 s all expire. Their next sighting is then
        // treated as new.
        foreach (var pair in threats) if (!pair.Key || pair.Key.IsDead() || now - pair.Value.Seen > 15f) expired.Add(pair.Key);
        foreach (Character other in expired) threats.Remove(other);

        if (combatThreat)
        {
            // On a target switch, continue that target's sweep from the current side.
            if (combatThreat != enemy)
            {
                // Sets entryAngle so that entryAngle + Sweep equals the fairy's current bearing
                // around the new target. A half-finished circle therefore resumes from where the
                // fairy already is.
                Vector3 offset = position - combatThreat.GetCenterPoint();
                flightTarget = threats[combatThreat];
                // Flags a fresh acquisition only if this creature was not focused during the last
                // second, so quick flips between two nearby enemies stay quiet.
                AcquiredEnemy = now - flightTarget.LastFocused > 1f;
                entryAngle = Mathf.Atan2(offset.z, offset.x) - flightTarget.Sweep;
            }
            flightTarget.LastFocused = now;
            enemy = combatThreat;
            lastTarget = null;
            Focus = FocusKind.Enemy;
            // With no pending warning, the enemy focus still applies but nothing is said.
            if (!warningThreat) return null;
            Threat warning = threats[warningThreat];
            // Announcing consumes the warning's flags and restarts its 5-second and 3-second
            // throttles. The returned call is the threat's sector.
            NewRearApproach = warning.NewRearApproach;
            warning.NewRearApproach = false;
            warning.Pending = false;
            warning.Ambush = false;
            warning.LastWarning = now;
            warning.LastSectorAnnounced = warning.Sector;
            WarningTarget = warningThreat;
            return warning.Sector;
        }
        // No accepted hostile in sight ends any enemy visit, and object or dungeon remarks may
        // follow.
        if (Focus == FocusKind.Enemy) Focus = FocusKind.None;
        enemy = null;
        flightTarget = null;
        bool inside = player.InInterior();
        // The dungeon remark is allowed once per stay inside and re-armed on leaving.
        if (!inside) remarkedOnDungeon = false;
        Component candidate = null;
        Collider candidateSurface = null;
        GameObject hover = player.GetHoverObject();
        // Only interactables outside the wearer's own hierarchy count. The collider taken is the
        // one on the hovered object itself.
        if (hover && hover.GetComponentInParent<Interactable>() is Component part &&
            !part.transform.IsChildOf(player.transform))
        {
            candidate = part;
            candidateSurface = hover.GetComponent<Collider>();
        }
        Transform target = candidate ? candidate.transform : null;
        if (!target)
        {
            // Object focus survives a hover gap of up to 0.65 s.
            if (now - lastSeen > 0.65f) { lastTarget = null; Focus = FocusKind.None; }
            // The dungeon remark is only made when nothing interactable is hovered.
            if (canSpeak && inside && !remarkedOnDungeon) { remarkedOnDungeon = true; return Call.Dungeon; }
            return null;
        }
        lastSeen = now;
        // Hovering the same object again neither repeats the callout nor extends its focus.
        if (target == lastTarget) return null;
        lastTarget = target;
        surface = candidateSurface;
        Focus = FocusKind.Object;
        focusUntil = now + 2.8f;
        return candidate is Switch ? Call.Switch : Call.Mechanism;
    }

    private static bool IsThreat(Player player, Character other)
    {
        // Only creatures with MonsterAI that are alive, untamed, awake and hostile to the player
        // count.
        if (other.GetBaseAI() is not MonsterAI ai || other.IsDead() || other.IsTamed() || ai.IsSleeping() ||
            !BaseAI.IsEnemy(player, other)) return false;
        // The creature must also be engaged, by having a target or being alerted.
        return ai.GetTargetCreature() || ai.HaveTarget() || ai.IsAlerted();
    }

    /// <summary>Horizontal sector around the wearer: ahead within about 55°, rear beyond about 125°, otherwise a side.</summary>
    internal static Call Direction(Transform wearer, Vector3 threatPosition)
    {
        Vector3 toThreat = Vector3.ProjectOnPlane(threatPosition - wearer.position, Vector3.up);
        // A threat within 0.08 m horizontally counts as ahead.
        if (toThreat.sqrMagnitude < 0.0064f) return Call.WatchOut;
        Vector3 forward = Vector3.ProjectOnPlane(wearer.forward, Vector3.up);
        // Falls back to a heading built from the right vector when the forward vector is nearly
        // vertical.
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.Cross(wearer.right, Vector3.up);
        forward.Normalize();
        float dot = Vector3.Dot(toThreat.normalized, forward);
        // 0.57 is about cos 55°, which splits the circle into front, rear and two side sectors.
        if (dot < -0.57f) return Call.Behind;
        if (dot > 0.57f) return Call.WatchOut;
        // Cross(up, forward) points to the wearer's right, so a negative projection means the left
        // side.
        return Vector3.Dot(toThreat, Vector3.Cross(Vector3.up, forward)) < 0f ? Call.Left : Call.Right;
    }

    internal static bool InSight(Vector3 eyes, Character other)
    {
        Vector3 target = other.GetCenterPoint();
        // Fails early beyond ThreatRange or when mist blocks the view.
        if ((eyes - target).sqrMagnitude > ThreatRange * ThreatRange ||
            ParticleMist.IsMistBlocked(eyes, target)) return false;
        // The line runs from the eyes to the creature's centre against the solid layers, ignoring
        // triggers.
        return !Physics.Linecast(eyes, target, Solid, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Uses the nearest point of the collider's world bounding box to the eyes, or the object's
    /// origin when no collider was hovered.
    /// </summary>
    private Vector3 SurfacePoint(Vector3 eyes) =>
        !surface ? lastTarget.position : surface.bounds.ClosestPoint(eyes);

    private static Vector3 ClearPath(Vector3 origin, Vector3 destination)
    {
        Vector3 path = destination - origin;
        float length = path.magnitude;
        // Casts a 0.115 m sphere from the origin and stops 0.025 m before the first hit. A hit at
        // 0.02 m keeps the fairy at the origin.
        if (length > 1e-3f && Physics.SphereCast(origin, 0.115f, path / length, out RaycastHit hit, length, Solid, QueryTriggerInteraction.Ignore))
            return origin + (path / length) * Mathf.Max(0f, hit.distance - 0.025f);
        return destination;
    }

    /// <summary>
    /// Tracking state for one creature. Announcement flags, last sighting, and the progress of the
    /// visit to it are all kept here.
    /// </summary>
    private sealed class Threat
    {
        /// <summary>
        /// LastWarning and LastFocused start at −100 so the first warning and the first acquisition
        /// are never held back by their time throttles.
        /// </summary>
        internal float Seen, LastWarning = -100f, LastFocused = -100f;
        internal Call Sector, LastSectorAnnounced;
        internal bool Pending, Accepted, Ambush, NewRearApproach, ReachedOrbit;
        internal Vector3 LastPosition;
        internal float Sweep, HoverTime;
    }
}
