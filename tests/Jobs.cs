/*
 * End-to-end tests that feed a scene script to Host.Run and check the text lines it emits. A scene
 * is a list of commands separated by newlines: 'at T' schedules a command at T seconds, and 'run
 * T' plays on to T. Play gathers the emitted lines, Said picks one wearer's bubble captions out of
 * them, and At finds one wearer's position report at a given stamp. Parallel test runs are turned
 * off for the assembly, because the tests write static state such as Plugin settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellavex.WispFairy.Tests;

// Each test plays a scene from the program's start through the stand-in host.
public class Jobs
{
    internal static List<string> Play(string scene)
    {
        var lines = new List<string>();
        Host.Run(scene, lines.Add);
        return lines;
    }

    /// <summary>
    /// Keeps only the bubble lines of the named wearer's fairy and takes the text between the first
    /// ': "' and the last quote. The +3 skips the colon, the space and the opening quote, and a
    /// trailing font tag such as ' [Noto SDF]' is left out. For example, 'bubble Ada's fairy:
    /// "Watch out!"' yields Watch out!.
    /// </summary>
    internal static string[] Said(List<string> lines, string who = "Ada") =>
        lines.Where(l => l.Contains($"bubble {who}'s fairy")).Select(l => l[(l.IndexOf(": \"") + 3)..l.LastIndexOf('"')]).ToArray();

    /// <summary>
    /// The time is right-aligned to six places to match the stamp, so "2.00" finds '[  2.00]'. The
    /// ': at' ending picks the position report over bubble and sound lines, and Single throws
    /// unless exactly one such line exists.
    /// </summary>
    private static string At(List<string> lines, string time, string who = "Ada") => lines.Single(l => l.StartsWith($"[{time,6}] {who}'s fairy: at"));

    [Fact]
    public void StartLoadsTheSettingsAndPutsAFairyOnEveryWispOrb()
    {
        // Ada, listed first, gets the wearer's fairy and Bo gets a bystander's. Cy has no wisp, so
        // no line may name his orb.
        var lines = Play("player Ada 0 0 0 wisp\nplayer Bo 5 0 0 wisp\nplayer Cy 9 0 0\nprint settings\nrun 0.1");
        Assert.Contains(lines, l => l.Contains("loaded Wisp Fairy 1.0.0 (ellavex.wispfairy) with 21 settings and 5 patched methods"));
        Assert.Contains(lines, l => l.EndsWith("a fairy appears on Ada's orb (wearer)"));
        Assert.Contains(lines, l => l.EndsWith("a fairy appears on Bo's orb (bystander)"));
        Assert.DoesNotContain(lines, l => l.Contains("Cy's orb"));
        Assert.Contains(lines, l => l.EndsWith("Calls.CallInterval = 10"));
    }

    [Fact]
    public void LookFollowsFormPaletteWakeHealthAndFocus()
    {
        var lines = Play(@"player Ada 0 0 0 wisp
monster Greyling 0 0 6 hunting
switch Lever 2 1 2
at 2 print fairy
at 2.5 kill Greyling
at 3 hover Ada Lever
at 4 print fairy
at 5 hover Ada none
at 5 set Palette Tatl
at 5 set Wake None
at 5 health Ada 20
at 7 print fairy
at 7.5 set Winged false
at 8 print fairy
at 8.5 set WispPalette Leaf
at 9 print fairy");
        Assert.Matches("focus Enemy.*winged, halo #FFD43B.*glints [1-9].*ribbon on", At(lines, "2.00"));
        Assert.Matches("focus Object.*halo #8FFF9", At(lines, "4.00"));
        // With health at 20, the halo colour carries a /0.46 suffix, and the glints and ribbon are
        // gone.
        Assert.Matches("halo #FFC738/0.46.*glints 0, ribbon off", At(lines, "7.00"));
        // WildWisp keeps the game's own light, dimmed with health.
        Assert.Contains("wisp, shell #699DD1, light #405D74", At(lines, "8.00"));
        Assert.Matches("wisp, shell #CF3E.*light #7323", At(lines, "9.00"));
    }

    [Fact]
    public void FlightPlacesTheFairyByPlacementCameraAndWalls()
    {
        var lines = Play(@"player Ada 0 0 0 wisp
at 2 print fairy
at 2.1 camera 90
at 2.12 print fairy
at 2.5 screen 200 1000
at 3 print fairy
at 3.02 screen 1280 720
at 3.1 set Placement Variable
at 5 print fairy
at 6 print fairy
at 6.1 set Placement Vanilla
at 8 print fairy
at 8.1 set Placement Shoulder
at 8.1 wall Wall 0.1 1.4 -0.35 1.5 1.5 0.1
at 10 print fairy");
        // Parses the signed number before 'right' in the 'from the eyes' clause, which is the
        // fairy's sideways offset.
        float Right(string time) => float.Parse(Regex.Match(At(lines, time), @"eyes (-?[\d.]+) right").Groups[1].Value);
        Assert.Contains("from the eyes 0.50 right 0.12 up 0.15 ahead", At(lines, "2.00"));
        // One frame after the camera turns, the fairy has turned with it.
        Assert.Contains("from the eyes 0.50 right 0.12 up 0.15 ahead", At(lines, "2.12"));
        // A narrow screen brings it in towards the middle of the view.
        Assert.InRange(Right("3.00"), 0f, 0.45f);
        // Dropping the first 20 characters, which hold the stamp and wearer prefix, compares only
        // the content: Variable placement must move the fairy between 5 and 6 s.
        Assert.NotEqual(At(lines, "5.00")[20..], At(lines, "6.00")[20..]);
        // Vanilla follows the game's own orb, above the right shoulder.
        Assert.Contains("at (0.60, 2.15, 0.00)", At(lines, "8.00"));
        Assert.InRange(Right("10.00"), 0f, 0.3f);
    }

    [Fact]
    public void EnemiesAreVisitedAndWarnedOfOncePerContactBySector()
    {
        // Ahead is met at the start, moves 40 m off at 3 and comes back at 16 as a new contact, so
        // it is called twice. Side and Back are each called once.
        var lines = Play(@"set CallInterval 4
player Ada 0 0 0 wisp
monster Ahead 0 0 6 hunting
at 2 print fairy
at 3 place Ahead 40 0 40
at 7 monster Side -6 0 0 hunting
at 12 monster Back 0 0 -6 hunting
at 15 set TargetSound false
at 15 kill Side
at 15 kill Back
at 16 place Ahead 0 0 6
run 18");
        Assert.Equal(new[] { "Watch out!", "On your left!", "Behind you!", "Watch out!" }, Said(lines));
        Assert.Contains("focus Enemy", At(lines, "2.00"));
        Assert.Equal(2, lines.Count(l => l.Contains("sound Ada's fairy: SE_Navi_LockOnEnemy")));
    }

    [Fact]
    public void ObjectsAndPlacesAreRemarkedOnButNotWhilePerched()
    {
        // Only the lever at 1, the chest at 6 and going indoors at 11 give calls. Every hover or
        // indoors change while Ada sits from 17 to 21 is dropped.
        var lines = Play(@"set CallInterval 4
player Ada 0 0 0 wisp
switch Lever 0 1 2
object Chest 1 0.4 2
at 1 hover Ada Lever
at 2 hover Ada none
at 6 hover Ada Chest
at 7 hover Ada none
at 11 indoors Ada on
at 16 indoors Ada off
at 17 sit Ada
at 18 hover Ada Lever
at 19 hover Ada Chest
at 19.5 hover Ada none
at 20 indoors Ada on
at 21 indoors Ada off
at 21 stand Ada
at 22 hover Ada Lever
at 22.24 sit Ada
run 24");
        // 22.24 is the scan that notices the lever: the wearer sits down on that very frame, so the
        // flight itself must drop the call.
        Assert.Equal(new[] { "A switch!", "What's this?", "This place feels dangerous..." }, Said(lines));
    }

    [Fact]
    public void CampPerchesOnTheShoulderAndCirclesADancer()
    {
        var lines = Play(@"player Ada 0 0 0 wisp
fire Campfire 2 0 0
at 1.5 print fairy
at 3 print fairy
at 3.5 walk Ada 10 0 0
at 6 sit Ada
at 6.2 print fairy
at 7 stand Ada
at 7 emote Ada dance
at 8 print fairy");
        Assert.Contains("pose Flying", At(lines, "1.50"));
        // The right shoulder bone, a little above and outside it.
        Assert.Contains("at (0.25, 1.54, 0.00)", At(lines, "3.00"));
        Assert.Contains("pose Perched", At(lines, "6.20"));
        Assert.Contains("pose Dancing", At(lines, "8.00"));
    }

    [Fact]
    public void HealthWarnsAtHalfAndQuarterOnceUntilRecovered()
    {
        // Full health at 10 must hold for 45 s to rearm the warnings, so the drop at 30, only 20 s
        // later, stays silent. The drop at 77 comes 46 s after the recovery at 31, so it warns
        // again.
        var lines = Play(@"set CallInterval 4
player Ada 0 0 0 wisp
at 1 health Ada 40
at 2 health Ada 20
at 10 health Ada 100
at 30 health Ada 40
at 31 health Ada 100
at 77 health Ada 40
run 78");
        Assert.Equal(new[] { "You're hurt!", "You're badly hurt! Heal!", "You're hurt!" }, Said(lines));
        Assert.Contains(lines, l => l.StartsWith("[ 77.02] sound Ada's fairy: Fairy.voices.en_WoundedHealth"));
    }

    [Fact]
    public void AdviceComesInTheFieldAndByTheFireAndCanBeTurnedOff()
    {
        // Looking at the deer gives the field tip, and walking to the fire at 20 gives the remark
        // about the deer by the fire.
        const string scene = @"player Ada 0 0 0 wisp
recipe Ada Bow
recipe Ada ArrowWood
animal Deer 0 0 6
fire Campfire 0 0 -30
at 1 look Ada Deer
at 20 walk Ada 0 0 -28
run 140";
        var lines = Play(scene);
        Assert.Equal(new[] { "Approach quietly, or it will run.", "About the Deer: Make a bow and arrows to hunt it." }, Said(lines));
        Assert.Equal(2, lines.Count(l => Regex.IsMatch(l, @"sound Ada's fairy: Fairy\.voices\.en_Tip\w+\.Listen")));
        Assert.Empty(Said(Play("set CreatureTips false\n" + scene)));
    }

    [Fact]
    public void VoiceAndCaptionsFollowLanguageBankAndDistance()
    {
        var lines = Play(@"set CallInterval 4
set Captions Chinese
player Ada 0 0 0 wisp
player Bo 30 0 0 wisp
monster A 0 0 6 hunting
monster B 30 0 6
at 0.1 hunt B on
at 3 set Bank Official
at 3 set Voice French
at 3 set Captions Russian
at 3 kill A
at 5 monster C 0 0 -6 hunting
at 7 place Bo 10 0 0
at 7 monster D 10 0 6 hunting
run 9");
        Assert.Contains(lines, l => l.EndsWith("bubble Ada's fairy: \"小心！\" [Noto SDF]"));
        Assert.Contains(lines, l => l.EndsWith("bubble Ada's fairy: \"Осторожно!\" [Noto SDF]"));
        Assert.Contains(lines, l => l.Contains("sound Ada's fairy: Official.fr.Behind"));
        // Bo's fairy is heard only once he is within 16 m.
        Assert.DoesNotContain(lines, l => l.CompareTo("[  7.00]") < 0 && l.Contains("Bo's fairy:"));
        Assert.Contains(lines, l => l.EndsWith("bubble Bo's fairy: \"Осторожно!\" [Noto SDF]"));
    }

    [Fact]
    public void MenuOpensChangesSettingsHoldsInputBackAndCloses()
    {
        // F7 is ignored while chat is open, so the menu first opens at 2. The click at 3 hits the
        // Colour row's › arrow, which moves Forest green on to Healing. Holding W while the menu
        // is open leaves Ada in place.
        var lines = Play(@"player Ada 0 0 0 wisp
at 1 chat on
at 1 key F7
at 1.1 print menu
at 1.2 chat off
at 2 key F7
at 2.1 print menu
at 2.2 print cursor
at 3 click 845 144
at 3 hold W
at 3.1 print players
at 5 key Escape
at 5.1 print cursor
at 5.5 print players");
        Assert.Contains(lines, l => l.StartsWith("[  1.10] menu closed"));
        Assert.Contains(lines, l => l.Contains("Colour  [‹]@594,144  Forest green  [›]@845,144"));
        Assert.Contains(lines, l => l.StartsWith("[  2.20] cursor None, visible True"));
        Assert.Contains(lines, l => l.StartsWith("[  3.00] setting Look.Palette = Healing"));
        Assert.Contains(lines, l => l == "[  3.10] Ada at (0.00, 0.00, 0.00)");
        Assert.Contains(lines, l => l.StartsWith("[  5.10] cursor Locked, visible False; pause menu closed"));
        // Once Escape has closed the menu, the W held since 3 moves Ada.
        Assert.DoesNotContain(lines, l => l.StartsWith("[  5.50] Ada at (0.00, 0.00, 0.00)"));
    }
}
