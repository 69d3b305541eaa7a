/*
 * Sets up the fairy when the loader creates this component: Awake binds every setting into static
 * entries that other classes can read, then applies this assembly's Harmony patches and adds the
 * settings menu. Binding comes first, so each entry already holds its saved or default value
 * before any patched code or the menu runs. The nested patch hooks the wisp's orb creation and
 * attaches a FairyOrb to each new orb, handing it the orb's wearer.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.WispFairy;

/// <summary>
/// What the loader creates: it binds the settings, applies this assembly's patches, adds the menu and
/// gives every wisp orb its fairy.
/// </summary>
[BepInPlugin(Guid, "Wisp Fairy", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also serves as the Harmony id in Awake, so the patches are recorded under the plug-in's own
    /// id.
    /// </summary>
    internal const string Guid = "ellavex.wispfairy";
    /// <summary>
    /// Static, so other classes reach the settings without holding the plug-in; each stays null
    /// until Awake binds it.
    /// </summary>
    internal static ConfigEntry<bool> Winged, React, WispReact, TargetSound, SpeechBubbles, CreatureTips;
    internal static ConfigEntry<FairyPalette> Palette, WispPalette;
    internal static ConfigEntry<WakeStyle> Wake, WispWake;
    internal static ConfigEntry<PlacementPreset> Placement;
    internal static ConfigEntry<float> CallInterval, CombatChance, VoiceVolume, Scale;
    internal static ConfigEntry<FairyLanguage> TextLanguage, VoiceLanguage;
    internal static ConfigEntry<VoiceBank> Bank;
    // The field shares its name with the enum, so the enum is named through its namespace here.
    internal static ConfigEntry<WispFairy.EnglishAccent> EnglishAccent;
    internal static ConfigEntry<KeyboardShortcut> MenuKey;
    internal static ConfigEntry<Vector2> WindowPosition;

    private void Awake()
    {
        Winged = Config.Bind("Look", "Winged", true, "Draw the winged fairy; off recolours the game's own wisp instead.");
        Palette = Config.Bind("Look", "Palette", FairyPalette.Kokiri, "The winged fairy's colour.");
        // Keys need not match field names: this entry is stored as Context, TextLanguage as
        // Captions, VoiceVolume as Level and Scale as Size. Changing a key makes a new entry and
        // leaves a player's saved value under the old one.
        React = Config.Bind("Look", "Context", true, "The winged fairy turns gold at an enemy and green at an object.");
        Wake = Config.Bind("Look", "Wake", WakeStyle.Both, "What the winged fairy leaves behind as it flies.");
        WispPalette = Config.Bind("Look", "WispPalette", FairyPalette.WildWisp, "The wisp's colour; WildWisp keeps the game's own light.");
        WispReact = Config.Bind("Look", "WispContext", true, "The wisp turns gold at an enemy and green at an object.");
        WispWake = Config.Bind("Look", "WispWake", WakeStyle.None, "What the wisp leaves behind as it flies.");
        Placement = Config.Bind("Flight", "Placement", PlacementPreset.Shoulder, "Where the fairy flies: the game's own place, at the shoulder, or roaming about it.");
        TargetSound = Config.Bind("Calls", "TargetSound", true, "Chime when the fairy locks on to a new enemy.");
        CallInterval = Config.Bind("Calls", "CallInterval", 10f, "The least time in seconds between the fairy's calls.");
        // Bound without a range, so a value outside 0 to 1 read from the file is kept as it
        // stands.
        CombatChance = Config.Bind("Calls", "CombatChance", 0.35f, "During combat, the chance that a new enemy ahead or aside is called out.");
        CreatureTips = Config.Bind("Calls", "CreatureTips", true, "Advice about creatures, in the field and by the fire.");
        TextLanguage = Config.Bind("Voice", "Captions", FairyLanguage.Game, "The language of the fairy's captions and this menu.");
        SpeechBubbles = Config.Bind("Voice", "SpeechBubbles", true, "Show what the fairy says in a speech bubble.");
        Bank = Config.Bind("Voice", "Bank", VoiceBank.Studio, "Which set of voices the fairy speaks with.");
        VoiceLanguage = Config.Bind("Voice", "Voice", FairyLanguage.Game, "The language the fairy speaks.");
        EnglishAccent = Config.Bind("Voice", "EnglishAccent", WispFairy.EnglishAccent.British, "The accent of the Studio bank's English voice.");
        VoiceVolume = Config.Bind("Voice", "Level", 0.8f, "The fairy's voice volume.");
        MenuKey = Config.Bind("Menu", "MenuKey", new KeyboardShortcut(KeyCode.F7), "Opens and closes the settings menu.");
        WindowPosition = Config.Bind("Menu", "WindowPosition", new Vector2(0.5f, 0.3f), "Where the menu stands, as a fraction of the free space.");
        Scale = Config.Bind("Menu", "Size", 1f, "The menu's size.");
        // PatchAll finds every HarmonyPatch class in the assembly, the nested GiveOrbFairy among
        // them, so it needs no separate registration.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        gameObject.AddComponent<FairyMenu>();
    }

    [HarmonyPatch(typeof(WispEffect), "CreateOrb")]
    private static class GiveOrbFairy
    {
        /// <summary>
        /// As a postfix it runs after m_orb is made. Every orb gets a fairy, not only the local
        /// player's, and the cast gives a null Owner when the wearer is not a Player.
        /// </summary>
        private static void Postfix(WispEffect __instance) =>
            __instance.m_orb.AddComponent<FairyOrb>().Owner = __instance.m_character as Player;
    }
}
