using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.WispFairy;

/// <summary>
/// The fairy on one wisp orb. After the game has moved the orb each frame, it flies the fairy on from
/// there, draws it, and says what its flight, health watch and advice report. The local player's orb
/// speaks as the wearer's; another player's orb as a bystander's.
/// </summary>
internal sealed class FairyOrb : MonoBehaviour
{
    private static readonly List<FairyOrb> Orbs = new();
    private static AudioClip chime;
    internal Player Owner;
    private readonly FairyFlight flight = new();
    private readonly FairyHealth health = new();
    private readonly FairyAdvice advice = new();
    private readonly EnemyAnnouncements announcements = new();
    private FairySkin skin;
    private AudioSource source;
    private Vector3 vanilla;
    private bool placed;
    private float phase, nextCall, captionUntil;
    private Chat.NpcText bubble;
    private System.Func<string> caption;

    private void Awake()
    {
        skin = new FairySkin(gameObject);
        source = FairyDialogue.CreateSource(gameObject);
        // A random start keeps two fairies from flapping in step.
        phase = Random.Range(0f, 100f);
        Orbs.Add(this);
    }

    private void OnDestroy() => Orbs.Remove(this);

    // The game moves the orb on from where it stands, so its own position is put back first.
    private void Update() { if (placed) transform.position = vanilla; }

    private void LateUpdate()
    {
        if (!Owner) return;
        float now = Time.time, dt = Time.deltaTime;
        phase += dt;
        vanilla = transform.position;
        placed = true;
        bool wearer = Owner == Player.m_localPlayer, ready = now >= nextCall;
        // Remarks also wait while danger is near or the fairy is perched or dancing.
        bool canSpeak = ready && !flight.DangerNearby && flight.Pose == CampPose.Flying;
        Camera camera = Utils.GetMainCamera();
        Vector3 simulated = flight.Step(Owner, dt, phase, vanilla, ready, canSpeak, out Call? noticed);
        // Only the wearer looks through this camera, so only the wearer's fairy is kept in its view.
        transform.position = flight.DisplayPosition(Owner, wearer ? camera : null, simulated);
        bool winged = Plugin.Winged.Value;
        FocusKind focus = (winged ? Plugin.React : Plugin.WispReact).Value ? flight.Focus : FocusKind.None;
        skin.Animate(camera, phase, focus, (winged ? Plugin.Palette : Plugin.WispPalette).Value,
            (winged ? Plugin.Wake : Plugin.WispWake).Value, !winged, Owner.GetHealthPercentage(), flight.Pose);

        Character enemy = flight.ObservedEnemy;
        announcements.Touch(Id(enemy), now);
        if (flight.AcquiredEnemy && Plugin.TargetSound.Value && Plugin.VoiceVolume.Value > 0f && Audible(wearer) &&
            announcements.Claim(Id(enemy), now, true, MarkedElsewhere(enemy), false))
        {
            if (!chime) chime = FairyAudio.ReadTargetSound();
            float volume = Plugin.VoiceVolume.Value;
            // Without the SFX mixer group the game's SFX volume applies directly, as for the voice.
            if (!source.outputAudioMixerGroup && AudioMan.instance) volume *= AudioMan.GetSFXVolume();
            source.PlayOneShot(chime, volume);
        }
        if (noticed is Call call) Notice(call, wearer, canSpeak, now);
        if (wearer) Personal(now);
        // A call or health warning still showing follows the caption language when it changes; a
        // tip's text is fixed when it is taken.
        if (bubble != null && now < captionUntil) FairyDialogue.ReplaceCaption(gameObject, caption());
        else bubble = null;
    }

    private void Notice(Call call, bool wearer, bool canSpeak, float now)
    {
        if (call is Call.WatchOut or Call.Left or Call.Right or Call.Behind)
        {
            Character target = flight.WarningTarget;
            if (!announcements.Claim(Id(target), now, false, MarkedElsewhere(target), flight.NewRearApproach)) return;
        }
        // An object is inspected even when the fairy may not remark on it.
        else if (!canSpeak) return;
        caption = () => FairyWords.Ui(call.ToString());
        captionUntil = now + FairyDialogue.BubbleDuration;
        FairyDialogue.Show(gameObject, source, call, wearer);
        nextCall = now + Plugin.CallInterval.Value;
    }

    // The wearer's own health and the creature advice are told by the wearer's fairy alone.
    private void Personal(float now)
    {
        if (Owner.IsDead()) { health.Suspend(); advice.Suspend(); return; }
        health.Update(Owner.GetHealthPercentage(), now);
        advice.Observe(Owner, flight.ObservedEnemy, flight.RestingByFire, now);
        if (now < nextCall) return;
        // A health warning stays a second longer than a call's bubble; a tip is a whole sentence, so it
        // stays long enough to be read.
        if (health.Take() is string warning)
            Speak(() => FairyWords.Ui(warning), Call.Concern, 4f, GameVoices.AdviceClip(warning, false), now);
        else if (!flight.DangerNearby && advice.Take(Owner, now) is var (token, body))
        {
            bool listen = FairyDialogue.TakeListen(Owner);
            Speak(() => body, listen ? Call.HeyListen : null, 7f, GameVoices.AdviceClip(token, listen), now);
        }
    }

    private void Speak(System.Func<string> words, Call? sound, float duration, AudioClip narration, float now)
    {
        caption = words;
        captionUntil = now + duration;
        FairyDialogue.Personal(gameObject, source, words(), sound, duration, narration);
        nextCall = now + Plugin.CallInterval.Value;
    }

    private bool Audible(bool wearer) => wearer || Player.m_localPlayer &&
        (transform.position - Player.m_localPlayer.GetCenterPoint()).sqrMagnitude <= FairyDialogue.Range * FairyDialogue.Range;

    // Another fairy that already marks this enemy, or that chose to leave it unannounced in combat,
    // speaks for it, but only where the local player can hear it.
    private bool MarkedElsewhere(Character enemy) => Orbs.Exists(o => o != this && o && o.Audible(o.Owner == Player.m_localPlayer) &&
        (o.flight.HasSpotted(enemy) || o.flight.IgnoredInCombat(Id(enemy))));

    private static ZDOID Id(Character character)
    {
        ZNetView view = character ? character.GetComponent<ZNetView>() : null;
        return view && view.GetZDO() is { } zdo ? zdo.m_uid : ZDOID.None;
    }

    internal void TrackBubble(Chat.NpcText shown) => bubble = shown;

    internal static void StopVoices()
    {
        foreach (var orb in Orbs) if (orb && orb.source) orb.source.Stop();
    }
}
