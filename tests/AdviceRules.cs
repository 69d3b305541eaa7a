/*
 * Drives CreatureTips.Eligible and FairyAdvice against a world set up by Jobs.Play scripts. The
 * tests check which tips a player's gear, known recipes, known materials and kill counts allow,
 * and when advice may be taken after watching a creature or sitting at a fire. They also check how
 * recently heard tips and stored waits in the player's custom data hold advice back, and that
 * species names follow the caption language. The helpers register creatures and recipes and swap
 * the whole carried inventory before each Eligible call, so every assertion sees exactly the items
 * passed to it.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Modifier = HitData.DamageModifier;
using DamageType = HitData.DamageType;
using Damage = HitData.DamageTypes;

namespace Ellavex.WispFairy.Tests;

public class AdviceRules
{
    static Player Ada() { Jobs.Play("player Ada 0 0 0\nrun 0"); return Player.m_localPlayer; }

    /// <summary>
    /// Zero durability only matters when wear is set: the bow tests show an item at dur 0 still
    /// qualifies if it uses no durability.
    /// </summary>
    static ItemDrop.ItemData Item(ItemType type, string ammo = "", int stack = 1, bool wear = false, float dur = 100f, Damage hit = default) =>
        new() { m_stack = stack, m_durability = dur, m_shared = new() { m_itemType = type, m_ammoType = ammo, m_useDurability = wear, m_damages = hit } };

    static Character Creature<TAI>(string name) where TAI : BaseAI
    {
        var go = ZNetScene.instance.m_prefabs[name] = new GameObject(name);
        go.AddComponent<TAI>();
        var c = go.AddComponent<Character>();
        c.m_name = name;
        return c;
    }

    /// <summary>
    /// Marks a recipe known by its shared name and registers a matching item in ObjectDB; for
    /// example, "ArrowWood" becomes "$item_arrowwood".
    /// </summary>
    static ItemDrop Recipe(Player p, string prefab)
    {
        string shared = "$item_" + prefab.ToLowerInvariant();
        p.m_knownRecipes.Add(shared);
        var drop = (ObjectDB.instance.m_items[prefab] = new GameObject(prefab)).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = shared;
        return drop;
    }

    /// <summary>
    /// Tokens lose their first three characters, so "TipQuiet" reads as "Quiet".
    /// </summary>
    static string Tips(Player p, Character c, bool camp, params ItemDrop.ItemData[] items)
    {
        var carried = p.m_inventory.m_items;
        carried.Clear();
        carried.AddRange(items);
        return string.Join(" ", CreatureTips.Eligible(p, c, camp).Select(t => t.Token[3..]));
    }

    /// <summary>
    /// Observes at second 0 and again at the given second, so the creature counts as watched for
    /// that long.
    /// </summary>
    static FairyAdvice Watch(Player p, Character c, float at = 3f)
    {
        var advice = new FairyAdvice();
        advice.Observe(p, c, false, 0f);
        advice.Observe(p, c, false, at);
        return advice;
    }

    /// <summary>
    /// Unix seconds, the same scale the tests write into custom-data timestamps.
    /// </summary>
    static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void BowNeedsItsOwnUsableAmmoAndWeaknessTipsAUsableWeapon()
    {
        var p = Ada();
        var drake = Creature<MonsterAI>("Drake");
        drake.GetBaseAI().m_randomFly = true;
        foreach (var (type, modifier) in new[] { (DamageType.Pierce, Modifier.Weak), (DamageType.Fire, Modifier.VeryWeak), (DamageType.Frost, Modifier.SlightlyWeak), (DamageType.Slash, Modifier.Resistant) })
            drake.m_damageModifiers.Of[type] = modifier;
        var pierce = new Damage { m_pierce = 9f };
        var fire = new Damage { m_fire = 4f };
        ItemDrop.ItemData Bow(bool wear = false, float dur = 100f) => Item(ItemType.Bow, "arrow", 1, wear, dur, pierce);
        ItemDrop.ItemData Arrows(string ammo = "arrow", int stack = 20) => Item(ItemType.Ammo, ammo, stack, hit: fire);
        Assert.Equal("Flying Pierce Fire", Tips(p, drake, true, Bow(), Arrows()));
        Assert.Equal("Flying Pierce Fire", Tips(p, drake, true, Bow(false, 0f), Arrows()));
        // A bow at zero durability is dropped only when it uses durability. An empty arrow stack,
        // or arrows of another ammo type, drop every tip including Flying.
        Assert.Empty(Tips(p, drake, true, Bow(true, 0f), Arrows()));
        Assert.Empty(Tips(p, drake, true, Bow(), Arrows(stack: 0)));
        Assert.Empty(Tips(p, drake, true, Bow(), Arrows("bolt")));
        // Frost comes from the two-hander. The broken pierce weapon and the fire on a material
        // give nothing, and Slash, which is resisted, is not tipped.
        Assert.Equal("Frost", Tips(p, drake, true, Item(ItemType.TwoHandedWeapon, hit: new() { m_frost = 3f, m_slash = 5f, m_blunt = 5f }),
            Item(ItemType.OneHandedWeapon, wear: true, dur: 0f, hit: pierce), Item(ItemType.Material, hit: fire)));
    }

    [Fact]
    public void AnimalsGetAHuntOrAtCampABowToMakeUnlessKilledThrice()
    {
        var p = Ada();
        var deer = Creature<AnimalAI>("Deer");
        deer.m_name = "$enemy_deer";
        var ready = new[] { Item(ItemType.Bow, "arrow"), Item(ItemType.Ammo, "arrow") };
        Recipe(p, "Bow");
        Assert.Equal("Quiet", Tips(p, deer, true));
        Recipe(p, "ArrowWood");
        // PrepareBow needs both the bow and the arrow recipe, and appears only at camp.
        Assert.Equal("PrepareBow Quiet", Tips(p, deer, true));
        Assert.Equal("Quiet", Tips(p, deer, false));
        var kills = Game.instance.m_profile.m_playerStats.m_enemyStats;
        kills["$enemy_deer"] = 2f;
        // A usable bow in hand gives HuntBow while the deer has fewer than three kills. A player
        // other than the local one still gets it at three.
        Assert.Equal("HuntBow Quiet", Tips(p, deer, true, ready));
        kills["$enemy_deer"] = 3f;
        Assert.Empty(Tips(p, deer, true, ready));
        Assert.Equal("HuntBow Quiet", Tips(new GameObject("Bo").AddComponent<Player>(), deer, true, ready));
    }

    [Fact]
    public void MonstersAreTamedScaredAndWatchedInTheFieldUnlessKnown()
    {
        var p = Ada();
        var grey = Creature<MonsterAI>("Greyling");
        var ai = (MonsterAI)grey.GetBaseAI();
        ai.m_consumeItems.Add(Recipe(p, "Berries"));
        var tameable = grey.gameObject.AddComponent<Tameable>();
        // Away from camp an unknown creature gives Watch. A torch gives no Flame while the
        // creature is not afraid of fire.
        Assert.Equal("Watch", Tips(p, grey, false, Item(ItemType.Torch)));
        p.m_knownMaterials.Add("$item_berries");
        // Tame needs the food the creature eats to be a known material.
        Assert.Equal("Tame", Tips(p, grey, true));
        Object.Destroy(tameable);
        ai.m_afraidOfFire = true;
        Assert.Empty(Tips(p, grey, true, Item(ItemType.Torch, wear: true, dur: 0f)));
        Assert.Equal("Flame", Tips(p, grey, true, Item(ItemType.Torch)));
        // Knowing the torch recipe is enough for Flame without carrying a torch.
        Recipe(p, "Torch");
        Assert.Equal("Flame Watch", Tips(p, grey, false, Item(ItemType.Bow, "arrow"), Item(ItemType.Ammo, "arrow")));
        Game.instance.m_profile.m_playerStats.m_enemyStats["Greyling"] = 3f;
        // Three kills under the prefab name remove Watch.
        Assert.Equal("Flame", Tips(p, grey, false));
    }

    [Fact]
    public void TipsWaitForThreeSecondsWatchingThenFiveToTwelveOrTheFiresRest()
    {
        var p = Ada();
        var data = p.m_customData;
        var deer = Creature<AnimalAI>("Deer");
        // Watching for under three seconds yields nothing, even at second 12.
        Assert.Null(Watch(p, deer, 2.9f).Take(p, 12f));
        data.Clear();
        var field = Watch(p, deer);
        var fire = new FairyAdvice();
        fire.Observe(p, null, true, 0f);
        // The field tip waits past 5 seconds and the fire tip past 12.
        Assert.Null(field.Take(p, 4.99f) ?? fire.Take(p, 11.99f));
        Assert.Equal("TipQuiet", field.Take(p, 12f)?.Token);
        // Setting both the pending wait and the heard time to 0 makes them old enough to free the
        // tip again.
        data[FairyAdvice.NextAdvice] = data[FairyAdvice.Heard + "TipQuiet"] = "0";
        Assert.Equal("TipQuiet", fire.Take(p, 26f)?.Token);
    }

    [Fact]
    public void RecentlyHeardTipsAndAPendingAdviceWaitBlock()
    {
        var p = Ada();
        var deer = Creature<AnimalAI>("Deer");
        string With(string key, long offset)
        {
            p.m_customData.Clear();
            p.m_customData[key] = (Now + offset).ToString();
            return Watch(p, deer).Take(p, 12f)?.Token;
        }
        string heard = FairyAdvice.Heard + "TipQuiet", next = FairyAdvice.NextAdvice;
        // A tip heard 295 s ago is held back and one heard 305 s ago is not. A stored wait 115 s
        // ahead blocks, while one 125 s ahead or 30 s past does not.
        Assert.Null(With(heard, -295));
        Assert.Equal("TipQuiet", With(heard, -305));
        Assert.Null(With(next, 115));
        Assert.Equal("TipQuiet", With(next, 125));
        Assert.Equal("TipQuiet", With(next, -30));
    }

    [Fact]
    public void FiresideRanksImportanceThenRecencyAndListenIsOncePerMinute()
    {
        var p = Ada();
        var data = p.m_customData;
        Recipe(p, "Torch");
        Creature<MonsterAI>("Troll").GetBaseAI().m_afraidOfFire = true;
        foreach (var name in new[] { "Boar", "Hare", "Fox", "Deer" }) Creature<AnimalAI>(name);
        // Every registered creature is marked as observed, so all of them are candidates at the
        // fire.
        foreach (var name in ZNetScene.instance.m_prefabs.Keys) data[FairyAdvice.Observed + name] = "";
        data["Ellavex.WispFairy.LastSubject"] = "Deer";
        string Fire()
        {
            data.Remove(FairyAdvice.NextAdvice);
            var advice = new FairyAdvice();
            advice.Observe(p, null, true, 0f);
            return advice.Take(p, 30f)?.Body;
        }
        data[FairyAdvice.Heard + "TipFlame"] = data[FairyAdvice.Heard + "TipQuiet"] = "0";
        // With both tips heard long ago, the Troll comes first by importance, then the Deer as the
        // last subject.
        Assert.StartsWith("About the Troll:", Fire());
        Assert.StartsWith("About the Deer:", Fire());
        // An unreadable LastListen allows one listen, which then blocks a second.
        data[FairyDialogue.LastListen] = "soon";
        Assert.True(FairyDialogue.TakeListen(p));
        Assert.False(FairyDialogue.TakeListen(p));
        // A listen is free 65 s after the last one but not 55 s after, and a time 100 s in the
        // future does not block.
        foreach (var (ago, free) in new[] { (55L, false), (65L, true), (-100L, true) })
        {
            data[FairyDialogue.LastListen] = (Now - ago).ToString();
            Assert.Equal(free, FairyDialogue.TakeListen(p));
        }
    }

    [Fact]
    public void CreatureNamesFollowTheCaptionLanguageRatherThanTheGames()
    {
        Jobs.Play("word $enemy_neck English Neck\nword $enemy_neck German Wassernix\nplayer Ada 0 0 0\nrun 0");
        Assert.Equal("Neck", FairyAdvice.SpeciesName("$enemy_neck"));
        // Switching only the caption language changes the returned name.
        Plugin.TextLanguage.Value = FairyLanguage.German;
        Assert.Equal("Wassernix", FairyAdvice.SpeciesName("$enemy_neck"));
    }
}
