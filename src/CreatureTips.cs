/*
 * Yields tip tokens with an importance for one creature, judged from its AI component, the
 * player's inventory and known recipes and, for the local player, their kill tally. Animals get
 * hunting advice and return early. Other creatures are checked for food they accept, fear of fire,
 * flying, and each weakness the player can exploit with a usable weapon or with ammo whose bow is
 * carried. Eligible is a lazy iterator, so none of these checks run until the caller enumerates
 * it. Importance is 2 for concrete advice, 1 for the quiet approach and 0 for the general watch
 * tip.
 */
namespace Ellavex.WispFairy;

using System.Collections.Generic;
using UnityEngine;

// Tips about a creature, each with an importance: how to hunt, tame, scare or
// hurt it with what the player carries or knows how to make.
internal static class CreatureTips
{
    /// <summary>
    /// The order here fixes the order in which weakness tips are yielded.
    /// </summary>
    private static readonly (HitData.DamageType Type, string Token)[] Weaknesses =
    {
        (HitData.DamageType.Blunt, "TipBlunt"),
        (HitData.DamageType.Pierce, "TipPierce"),
        (HitData.DamageType.Slash, "TipSlash"),
        (HitData.DamageType.Fire, "TipFire"),
        (HitData.DamageType.Frost, "TipFrost"),
        (HitData.DamageType.Lightning, "TipLightning"),
        (HitData.DamageType.Spirit, "TipSpirit"),
        (HitData.DamageType.Poison, "TipPoison"),
    };

    /// <summary>
    /// An item counts only with shared data and a positive stack, and, if it wears, with durability
    /// above zero, so a broken weapon is ignored.
    /// </summary>
    private static bool Usable(ItemDrop.ItemData item) =>
        item?.m_shared != null && item.m_stack > 0 &&
        (!item.m_shared.m_useDurability || item.m_durability > 0f);

    private static bool KnowsRecipe(Player player, string prefab)
    {
        // With no ObjectDB, no such prefab or no ItemDrop on it, the recipe counts as unknown.
        var obj = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return obj && obj.TryGetComponent(out ItemDrop drop) && player.IsRecipeKnown(drop.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// Any damage type not listed reads as 0, so it can never produce a weakness tip.
    /// </summary>
    private static float Damage(HitData.DamageTypes damage, HitData.DamageType type) => type switch
    {
        HitData.DamageType.Blunt => damage.m_blunt,
        HitData.DamageType.Pierce => damage.m_pierce,
        HitData.DamageType.Slash => damage.m_slash,
        HitData.DamageType.Fire => damage.m_fire,
        HitData.DamageType.Frost => damage.m_frost,
        HitData.DamageType.Lightning => damage.m_lightning,
        HitData.DamageType.Spirit => damage.m_spirit,
        HitData.DamageType.Poison => damage.m_poison,
        _ => 0f,
    };

    internal static IEnumerable<(string Token, int Importance)> Eligible(Player player, Character subject, bool camp)
    {
        var ai = subject.GetBaseAI();
        // A creature without any BaseAI yields no tips at all.
        if (!ai) ai = subject.GetComponent<BaseAI>();
        if (!ai) yield break;

        // The local player's own tally for this creature; at three or more it
        // needs no introduction.
        var enemyStats = player == Player.m_localPlayer && Game.instance
            ? Game.instance.GetPlayerProfile()?.m_playerStats?.m_enemyStats
            : null;
        // Kills are keyed by the creature's name token, so a creature with an empty name never
        // counts as known.
        bool knownKiller = enemyStats != null && !string.IsNullOrEmpty(subject.m_name) &&
            enemyStats.TryGetValue(subject.m_name, out float kills) && kills >= 3f;

        var items = player.GetInventory().GetAllItems();
        // A bow is ready only when it is usable and a usable ammo stack of the same ammo type is
        // carried.
        bool ReadyBow(ItemDrop.ItemData bow) =>
            Usable(bow) && bow.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
            items.Exists(ammo => Usable(ammo) && ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
                ammo.m_shared.m_ammoType == bow.m_shared.m_ammoType);
        bool bowReady = items.Exists(ReadyBow);

        if (ai is AnimalAI)
        {
            // A well-known animal gets nothing, not even the quiet-approach tip.
            if (knownKiller) yield break;
            // Preparing a bow is suggested only at camp and only when both the bow and the arrow
            // recipe are known.
            if (bowReady)
                yield return ("TipHuntBow", 2);
            else if (camp && KnowsRecipe(player, "Bow") && KnowsRecipe(player, "ArrowWood"))
                yield return ("TipPrepareBow", 2);
            yield return ("TipQuiet", 1);
            yield break;
        }

        // Taming needs a Tameable, a MonsterAI with a food list, and at least one of those foods
        // already known to the player as a material.
        if (subject.GetComponent<Tameable>() &&
            ai is MonsterAI monster && monster.m_consumeItems != null &&
            monster.m_consumeItems.Exists(food => food && player.IsKnownMaterial(food.m_itemData.m_shared.m_name)))
            yield return ("TipTame", 2);
        if (ai.m_afraidOfFire && (KnowsRecipe(player, "Torch") || items.Exists(i => Usable(i) && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)))
            yield return ("TipFlame", 2);
        if (ai.m_randomFly && bowReady)
            yield return ("TipFlying", 2);

        foreach (var (type, token) in Weaknesses)
        {
            var modifier = subject.m_damageModifiers.GetModifier(type);
            // Only the three weak modifiers pass; any other modifier skips this damage type.
            if (modifier is not (HitData.DamageModifier.Weak or HitData.DamageModifier.VeryWeak or HitData.DamageModifier.SlightlyWeak))
                continue;
            foreach (var item in items)
            {
                if (!Usable(item)) continue;
                var shared = item.m_shared;
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                {
                    // Ammo counts only alongside a usable bow of its ammo type, mirroring ReadyBow
                    // from the ammo's side.
                    if (!items.Exists(bow => Usable(bow) && bow.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                        bow.m_shared.m_ammoType == shared.m_ammoType)) continue;
                }
                else if (!item.IsWeapon() || (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && !ReadyBow(item)))
                    continue;
                // The first qualifying item yields the tip and breaks, so each weak type produces
                // at most one tip however many items qualify.
                if (Damage(item.GetDamage(), type) > 0f)
                { yield return (token, 2); break; }
            }
        }

        // The watch tip is offered only in the field, and only for creatures the player has not
        // killed three times.
        if (!camp && !knownKiller) yield return ("TipWatch", 0);
    }
}
