/*
 * Tests that drive the rules directly: language and voice-bank resolution, per-contact enemy
 * announcements, health warnings, camp poses and direction sectors, with a few scene checks
 * through Jobs.Play. EnemyAnnouncements and FairyHealth take explicit times, while CampFlight is
 * stepped by Run, which also moves Time.time forward. Tests that need a Player or Localization
 * first play a short scene so that these exist.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Ellavex.WispFairy.Tests;

// The rules the fairy's behaviour rests on, part by part.
public class Rules
{
    [Fact]
    public void LanguagesResolveFromTheGameAndBanksFallBack()
    {
        Jobs.Play("player Ada 0 0 0\nrun 0");
        // Game locale names and codes map onto languages, and an unknown or null name falls back
        // to English.
        Assert.Equal(FairyLanguage.Portuguese, FairyWords.FromGame("pt-BR"));
        Assert.Equal(FairyLanguage.Portuguese, FairyWords.FromGame("Brazilian"));
        Assert.Equal(FairyLanguage.Chinese, FairyWords.FromGame("zh_CN"));
        Assert.Equal(FairyLanguage.English, FairyWords.FromGame("Swahili"));
        Assert.Equal(FairyLanguage.English, FairyWords.FromGame(null));
        Localization.instance.m_language = "German";
        Assert.Equal(FairyLanguage.German, FairyWords.Resolve(FairyLanguage.Game));
        Assert.Equal("Spielsprache", FairyWords.Label(FairyLanguage.Game));

        (Plugin.Bank.Value, Plugin.VoiceLanguage.Value) = (VoiceBank.Official, FairyLanguage.Russian);
        // Official has no Russian voice, so Selection falls back to English.
        Assert.Equal((VoiceBank.Official, FairyLanguage.English), GameVoices.Selection());
        // Call.Arrived has no Official clip of its own and plays WatchOut.
        Assert.Equal("Official.en.WatchOut", GameVoices.Clip(Call.Arrived).name);
        Assert.Equal("Official.en.Stealth", GameVoices.Clip(Call.Stealth).name);
        Assert.Null(GameVoices.AdviceClip("TipQuiet", true));

        Plugin.Bank.Value = VoiceBank.Studio;
        Assert.Equal((VoiceBank.Studio, FairyLanguage.Russian), GameVoices.Selection());
        (Plugin.VoiceLanguage.Value, Plugin.EnglishAccent.Value) = (FairyLanguage.Game, EnglishAccent.American);
        Assert.Equal("Studio.de.Danger", GameVoices.Clip(Call.Danger).name);
        Plugin.VoiceLanguage.Value = FairyLanguage.English;
        // English with the American accent picks the 'us' clips.
        Assert.Equal("Studio.us.Left", GameVoices.Clip(Call.Left).name);
        Assert.Equal("Fairy.voices.us_TipQuiet", GameVoices.AdviceClip("TipQuiet", false).name);
    }

    [Fact]
    public void AnnouncementsComeOncePerContactWithVoiceAndChimeApart()
    {
        var heard = new EnemyAnnouncements();
        var id = new ZDOID(1, 99);
        Assert.True(heard.Claim(id, 0f, false, false, false));
        // The same id, claimed again within its contact, is refused.
        Assert.False(heard.Claim(id, 1f, false, false, false));
        // With the fourth argument true, the same contact is granted one more claim, kept apart
        // from the first.
        Assert.True(heard.Claim(id, 1f, true, false, false));
        Assert.False(heard.Claim(id, 2f, true, false, false));
        // By 5.5 s the contact has lapsed, so the same id counts as new.
        Assert.True(heard.Claim(id, 5.5f, false, false, false));
        Assert.False(new EnemyAnnouncements().Claim(id, 0f, true, true, false));
        // ZDOID.None is never remembered, so every claim for it succeeds.
        Assert.True(heard.Claim(ZDOID.None, 6f, false, false, false));
        Assert.True(heard.Claim(ZDOID.None, 6f, false, false, false));
    }

    [Fact]
    public void RearApproachesAnnounceAgainAtMostEveryThreeSeconds()
    {
        var heard = new EnemyAnnouncements();
        var id = new ZDOID(1, 7);
        heard.Claim(id, 0f, false, false, false);
        // With the last argument true, the contact is granted again at 1 s, refused at 2 s and
        // granted at 4 s, three seconds after the last grant.
        Assert.True(heard.Claim(id, 1f, false, false, true));
        Assert.False(heard.Claim(id, 2f, false, false, true));
        Assert.True(heard.Claim(id, 4f, false, false, true));
    }

    [Fact]
    public void TouchKeepsAContactAndDropsAStaleOne()
    {
        var kept = new EnemyAnnouncements();
        var id = new ZDOID(1, 8);
        kept.Claim(id, 0f, false, false, false);
        kept.Touch(id, 2f);
        kept.Touch(id, 4.9f);
        // Touches 2 s and 2.9 s apart keep the contact alive, so 7 s is still the same contact.
        Assert.False(kept.Claim(id, 7f, false, false, false));
        var stale = new EnemyAnnouncements();
        stale.Claim(id, 0f, false, false, false);
        stale.Touch(id, 3.5f);
        // The 3.5 s gap before the touch lets the contact lapse, so the claim at 4 s is new.
        Assert.True(stale.Claim(id, 4f, false, false, false));
    }

    [Fact]
    public void HealthWarnsOnceADropAndRearmsAfterFortyFiveSecondsAbove()
    {
        var health = new FairyHealth();
        health.Update(0.6f, 0f);
        Assert.Null(health.Take());
        health.Update(0.5f, 1f);
        // Exactly half counts as hurt.
        Assert.Equal("WoundedHealth", health.Take());
        health.Update(0.45f, 2f);
        Assert.Null(health.Take());
        health.Update(0.2f, 3f);
        Assert.Equal("CriticalHealth", health.Take());
        Assert.Null(health.Take());
        // Back above before it is taken, a call is dropped; a dip restarts the 45 s.
        foreach (var (value, now) in new[] { (0.9f, 10f), (0.9f, 54f), (0.4f, 54.5f), (0.9f, 55f), (0.9f, 99f) }) health.Update(value, now);
        Assert.Null(health.Take());
        health.Update(0.9f, 100f);
        health.Update(0.1f, 101f);
        // 55 s to 100 s is 45 s above, so the warnings rearm, and a drop straight past a quarter
        // gives only the critical call.
        Assert.Equal("CriticalHealth", health.Take());
        Assert.Null(health.Take());
        // Time suspended does not count towards rearming.
        health.Update(0.9f, 102f);
        health.Suspend();
        foreach (var now in new[] { 150f, 160f }) health.Update(0.9f, now);
        health.Update(0.4f, 161f);
        Assert.Null(health.Take());
    }

    /// <summary>
    /// Steps frames of 0.02 s, moving Time.time on by the same amount. The 1e-4 slack keeps float
    /// drift from adding a frame, so 1.9 s is 95 frames.
    /// </summary>
    private static void Run(CampFlight camp, Player player, float seconds, bool threatened = false)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += 0.02f) { Time.time += 0.02f; camp.Update(player, 0.02f, threatened); }
    }

    [Fact]
    public void CampPerchesAfterTwoStillSecondsInHeatAndFliesAtAnyDisturbance()
    {
        Jobs.Play("player Ada 0 0 0\nfire Campfire 1 0 0\nrun 0");
        var ada = Player.m_localPlayer;
        var camp = new CampFlight();
        // At 1.9 s still by the fire, the fairy has not yet perched.
        Run(camp, ada, 1.9f);
        Assert.Equal(CampPose.Flying, camp.Pose);
        Run(camp, ada, 0.2f);
        Assert.True(camp.RestingByFire);
        // One threatened frame sends the fairy back to flight.
        Run(camp, ada, 0.02f, threatened: true);
        Assert.Equal(CampPose.Flying, camp.Pose);
        Run(camp, ada, 2.1f);
        ada.m_attackUntil = Time.time + 1f;
        Run(camp, ada, 0.02f);
        Assert.Equal(CampPose.Flying, camp.Pose);
        ada.m_onGround = false;
        Run(camp, ada, 3f);
        Assert.Equal(CampPose.Flying, camp.Pose);
        (ada.m_onGround, ada.m_sitting) = (true, true);
        ada.transform.position = new Vector3(20f, 0f, 0f);
        Run(camp, ada, 0.4f);
        Assert.Equal(CampPose.Perched, camp.Pose);
        Assert.False(camp.RestingByFire);
    }

    [Fact]
    public void DancingNeedsTheDanceEmoteAndADanceClipStillPlaying()
    {
        Jobs.Play("player Ada 0 0 0\nrun 0");
        var ada = Player.m_localPlayer;
        var rig = ada.GetComponentInChildren<Animator>();
        ada.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_emote, "dance");
        var camp = new CampFlight();
        Run(camp, ada, 0.1f);
        Assert.Equal(CampPose.Flying, camp.Pose);
        ada.m_inEmote = true;
        rig.Play("Dance_Short", false, 1f);
        Run(camp, ada, 0.5f);
        Assert.Equal(CampPose.Dancing, camp.Pose);
        // At 1.1 s the Dance_Short clip started at 446 no longer plays, so the dance ends although
        // m_inEmote stays true.
        Run(camp, ada, 0.6f);
        Assert.Equal(CampPose.Flying, camp.Pose);
        rig.Play("Wave", true, 1f);
        Run(camp, ada, 0.1f);
        Assert.Equal(CampPose.Flying, camp.Pose);
    }

    [Fact]
    public void DirectionSplitsAheadSidesAndBehindAtFiftyFiveDegrees()
    {
        var wearer = new GameObject("wearer").transform;
        wearer.rotation = Quaternion.Euler(0f, 90f, 0f);
        // The wearer faces +x, so the point sits 5 m out at the given angle from that facing, 3 m
        // up. For example, 54° counts as ahead and 56° as right.
        Vector3 At(float degrees) => new(Mathf.Sin((90f + degrees) * Mathf.Deg2Rad) * 5f, 3f, Mathf.Cos((90f + degrees) * Mathf.Deg2Rad) * 5f);
        Assert.Equal(new[] { Call.WatchOut, Call.Right, Call.Right, Call.Behind, Call.Left },
            new[] { 54f, 56f, 124f, 126f, -100f }.Select(d => FairyFlight.Direction(wearer, At(d))));
        // A point almost straight below the wearer counts as ahead.
        Assert.Equal(Call.WatchOut, FairyFlight.Direction(wearer, new Vector3(0.05f, -2f, 0f)));
        wearer.rotation = Quaternion.Euler(-90f, 0f, 0f);
        // Even when the wearer is pitched to look straight up, this point still counts as ahead.
        Assert.Equal(Call.WatchOut, FairyFlight.Direction(wearer, new Vector3(0f, 0f, 5f)));
    }

    [Fact]
    public void InCombatANewcomerAheadIsCalledOnlyByChanceButOneBehindAlways()
    {
        const string scene = @"set CallInterval 4
player Ada 0 0 0 wisp
monster A 0 0 6 hunting
at 1 attack Ada
at 1.2 monster B 3 0 6 hunting
at 6 monster C 0 0 -6 hunting
run 8";
        // B arrives at 1.2, just after Ada attacks, so it is called only when CombatChance allows,
        // while C behind is always called.
        Assert.Equal(new[] { "Watch out!", "Behind you!" }, Jobs.Said(Jobs.Play("set CombatChance 0\n" + scene)));
        Assert.Equal(new[] { "Watch out!", "Watch out!", "Behind you!" }, Jobs.Said(Jobs.Play("set CombatChance 1\n" + scene)));
    }

    [Fact]
    public void AnAmbushIsCalledFirstThenSidesThenAhead()
    {
        var lines = Jobs.Play(@"set CallInterval 4
player Ada 0 0 0 wisp
monster Ahead 0 0 3 hunting
monster Side -6 0 0 hunting
monster Back 0 0 -9 hunting
run 10");
        Assert.Equal(new[] { "Behind you!", "On your left!", "Watch out!" }, Jobs.Said(lines));
    }

    [Fact]
    public void FocusOnAnObjectLastsAWhileAndOnAnEnemyUntilItDies()
    {
        var lines = Jobs.Play(@"player Ada 0 0 0 wisp
switch Lever 0 1 2
at 1 hover Ada Lever
at 3.5 print fairy
at 4.5 print fairy
at 5 hover Ada none
at 5 monster Greyling 0 0 6 hunting
at 7 print fairy
at 7.5 kill Greyling
at 7.6 print fairy");
        // Takes the focus word, the text after 'focus ' up to the next comma.
        string Focus(string time) => lines.Single(l => l.StartsWith($"[{time,6}] Ada's fairy")).Split("focus ")[1].Split(',')[0];
        // Focus on the lever is gone by 4.5 s although it is still hovered, while focus on the
        // enemy lasts until it dies.
        Assert.Equal(new[] { "Object", "None", "Enemy", "None" }, new[] { "3.50", "4.50", "7.00", "7.60" }.Select(Focus));
    }

    [Fact]
    public void MenuDragsAndKeepsItsPlaceScalesStepsBackAndStopsVoices()
    {
        var lines = Jobs.Play(@"player Ada 0 0 0 wisp
monster G 0 0 6 hunting
at 0.5 key F7
at 0.66 click 788 483
at 0.68 click 788 483
at 0.7 click 845 368
at 1 drag 700 71 600 91
at 1.1 key F7
at 1.2 key F7
at 1.3 print menu
at 1.5 click 494 164
at 2 click 540 598
at 2.1 print menu");
        // Play previews; a second press stops the first; a new bank stops the preview and the fairy alike.
        Assert.Contains(lines, l => l.StartsWith("[  0.66] sound BepInEx_Manager: Studio.en.HeyListen"));
        Assert.Equal(new[] { "voice stopped: BepInEx_Manager", "sound BepInEx_Manager: Studio.en.HeyListen" },
            lines.Where(l => l.StartsWith("[  0.68]")).Select(l => l[9..].Split(" (")[0]));
        Assert.Equal(new[] { "voice stopped: BepInEx_Manager", "voice stopped: Ada's fairy", "setting Voice.Bank = Official" },
            lines.Where(l => l.StartsWith("[  0.70]")).Select(l => l[9..]));
        Assert.Contains("[  1.00] setting Menu.WindowPosition = (0.37, 0.43)", lines);
        // After closing and reopening at 1.1 and 1.2, the title row is still drawn where the drag
        // left it.
        Assert.Contains("[  1.30]   Wisp Fairy  [Close]@743,91", lines);
        // ‹ wraps from the first colour to the last; the smaller size draws the row closer together.
        Assert.Contains("[  2.00] setting Menu.Size = 0.87", lines);
        Assert.Contains("[  2.10]   Colour  [‹]@491,182  Wild wisp  [›]@709,182", lines);
    }

    [Fact]
    public void TheGamesOrbGetsItsOwnLookBackWhenTheFairyOrTheTintLetsGo()
    {
        var lines = Jobs.Play(@"set Winged false
set WispPalette Leaf
player Ada 0 0 0 wisp
at 1 set Winged true
at 1.5 set Winged false
at 1.5 set WispPalette WildWisp
at 2 print fairy
at 2.5 set WispPalette Leaf
at 3 health Ada 30
at 3.5 set WispPalette WildWisp
at 4 print fairy");
        // The third '; '-separated part of the report is the look.
        string Look(string time) => lines.Single(l => l.StartsWith($"[{time,6}] Ada's fairy: at")).Split("; ")[2];
        // When the wings come and go and the tint goes back to WildWisp, the orb shows the game's
        // undimmed colours.
        Assert.StartsWith("wisp, shell #E6FFFF, light #8CCCFF", Look("2.00"));
        // The tint ends while the wearer is hurt: the game's own colours, dimmed.
        Assert.StartsWith("wisp, shell #78B4F1, light #496B86", Look("4.00"));
    }

    [Fact]
    public void AFairyOutOfEarshotDoesNotSpeakForAnEnemy()
    {
        const string scene = @"player Ada 0 0 0
player Bo 17 0 0 wisp
wisp Ada
monster G 8.5 0 5 hunting
run 4";
        var far = Jobs.Play(scene);
        // Bo, 17 m away, is out of earshot, so only Ada's fairy calls G and chimes.
        Assert.Equal(new[] { "On your right!" }, Jobs.Said(far));
        Assert.Contains(far, l => l.Contains("sound Ada's fairy: SE_Navi_LockOnEnemy"));
        // With Bo at 10 m, the whole log still holds exactly one bubble line.
        Assert.Single(Jobs.Play(scene.Replace("Bo 17", "Bo 10")), l => l.Contains("bubble "));
    }
}
