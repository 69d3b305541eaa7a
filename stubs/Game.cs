// Stand-in for the game's own API (global namespace): characters, AI, items, profile, network ids, chat,
// audio, localisation, camera, menus and the wisp's status effect that makes the "demister_ball" orb.
// Each member does the plain work its name says; the host builds the world from a scene file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public interface Interactable { }
public class Switch : MonoBehaviour, Interactable { }
public class Container : MonoBehaviour, Interactable { }

public class HitData
{
    public enum DamageType { Blunt, Pierce, Slash, Fire, Frost, Lightning, Spirit, Poison }
    /// <summary>
    /// This stub's enum lacks the game's Immune, Ignore, VeryResistant and SlightlyResistant
    /// modifiers.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, Weak, VeryWeak, SlightlyWeak }

    /// <summary>
    /// The game's damage struct also has m_damage, m_chop and m_pickaxe, which this stub leaves
    /// out.
    /// </summary>
    public struct DamageTypes { public float m_blunt, m_pierce, m_slash, m_fire, m_frost, m_lightning, m_spirit, m_poison; }

    public class DamageModifiers
    {
        public readonly Dictionary<DamageType, DamageModifier> Of = new();
        public DamageModifier GetModifier(DamageType type) => Of.TryGetValue(type, out var m) ? m : DamageModifier.Normal;
    }
}

public enum Faction { Players, Monsters, Animals }

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new();
    public string m_name = "";
    public Faction m_faction = Faction.Monsters;
    public HitData.DamageModifiers m_damageModifiers = new();
    public Transform m_eye;
    public float m_health = 100f, m_maxHealth = 100f, m_radius = 0.5f, m_height = 1.8f, m_speed = 4f;
    public bool m_tamed;
    /// <summary>Where the character walks to, or null; players also walk by their move direction.</summary>
    public Vector3? m_goal;
    public Vector3 m_moveDir, m_velocity;

    public static List<Character> GetAllCharacters() => s_characters;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public float GetRadius() => m_radius;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height / 2f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : GetTopPoint();
    public Vector3 GetVelocity() => m_velocity;
    public Vector3 GetMoveDir() => m_moveDir;

    protected virtual void Update()
    {
        Vector3 way = m_goal is Vector3 goal ? Vector3.ProjectOnPlane(goal - transform.position, Vector3.up) : m_moveDir;
        if (m_goal != null && way.magnitude < m_speed * Time.deltaTime) { transform.position = m_goal.Value; m_goal = null; way = Vector3.zero; }
        m_velocity = IsDead() ? Vector3.zero : (m_goal != null ? way.normalized : m_moveDir) * m_speed;
        transform.position += m_velocity * Time.deltaTime;
        if (m_goal != null) transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg, 0f);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public readonly Inventory m_inventory = new();
    public readonly HashSet<string> m_knownRecipes = new(), m_knownMaterials = new();
    public bool m_sitting, m_inEmote, m_teleporting, m_swimming, m_drawingBow, m_blocking, m_interior, m_targeted, m_pvp, m_onGround = true;
    public float m_attackUntil = -1f;
    public Vector3 m_lookDir = Vector3.forward;
    public GameObject m_hovering;

    public override bool IsPlayer() => true;
    public bool IsSitting() => m_sitting;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSwimming() => m_swimming;
    public bool InAttack() => Time.time < m_attackUntil;
    public bool IsDrawingBow() => m_drawingBow;
    public bool IsBlocking() => m_blocking;
    public bool InEmote() => m_inEmote;
    public bool IsOnGround() => m_onGround;
    public bool IsRecipeKnown(string itemName) => m_knownRecipes.Contains(itemName);
    /// <summary>A material is known once it was learned or is carried.</summary>
    public bool IsKnownMaterial(string itemName) => m_knownMaterials.Contains(itemName) || m_inventory.m_items.Any(i => i.m_shared.m_name == itemName);
    public Inventory GetInventory() => m_inventory;
    public Vector3 GetLookDir() => m_lookDir;
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hovering ? m_hovering.GetComponent<Character>() : null;
    public bool IsTargeted() => m_targeted;
    /// <summary>PvP can't be switched while fighting with it on.</summary>
    public bool CanSwitchPVP() => !m_pvp;
    public bool InInterior() => m_interior;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !(Chat.instance && Chat.instance.HasFocus());

    protected override void Update()
    {
        // A left click swings the weapon when the player takes input.
        if (this == m_localPlayer && TakeInput() && Input.GetKeyDown(KeyCode.Mouse0)) m_attackUntil = Time.time + 0.6f;
        base.Update();
        if (m_velocity.sqrMagnitude > 0.01f && m_inEmote) { m_inEmote = false; GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_emote, ""); }
    }
}

/// <summary>Turns WASD, relative to the camera, into the local player's move direction.</summary>
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !(Chat.instance && Chat.instance.HasFocus()) && !(Menu.instance && Menu.instance.m_open);

    private void Update()
    {
        var player = GetComponent<Player>();
        var view = GameCamera.instance ? GameCamera.instance.transform : player.transform;
        Vector3 ahead = Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized, side = Vector3.ProjectOnPlane(view.right, Vector3.up).normalized;
        float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
        player.m_moveDir = TakeInput() ? (ahead * Axis(KeyCode.W, KeyCode.S) + side * Axis(KeyCode.D, KeyCode.A)).normalized : Vector3.zero;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_afraidOfFire, m_randomFly;
    /// <summary>
    /// A tamed creature is never an enemy here, unlike the game, where a tamed creature and a wild
    /// monster are enemies.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction && !a.IsTamed() && !b.IsTamed();
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new();
    public bool m_sleeping, m_alerted;
    public Character m_target;
    public bool IsSleeping() => m_sleeping;
    public Character GetTargetCreature() => m_target;
    public bool HaveTarget() => m_target;
    public bool IsAlerted() => m_alerted;
}

public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, TwoHandedWeapon, Bow, Ammo, Torch }
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Torch;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public class SharedData
        {
            public string m_name = "", m_ammoType = "";
            public ItemType m_itemType;
            public bool m_useDurability;
            public HitData.DamageTypes m_damages;
        }
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly Dictionary<string, GameObject> m_items = new();
    public GameObject GetItemPrefab(string name) => m_items.TryGetValue(name, out var prefab) ? prefab : null;
}

public class PlayerStats { public Dictionary<string, float> m_enemyStats = new(); }
public class PlayerProfile { public PlayerStats m_playerStats = new(); }

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly PlayerProfile m_profile = new();
    public PlayerProfile GetPlayerProfile() => m_profile;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long m_userID;
    public uint m_id;
    public ZDOID(long user, uint id) { m_userID = user; m_id = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object o) => o is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    private readonly Dictionary<int, string> strings = new();
    public ZDOID m_uid;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var s) ? s : defaultValue;
    public void Set(int hash, string value) => strings[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_emote = "emote".Aggregate(17, (h, c) => h * 31 + c);
}

public class ZNetView : MonoBehaviour
{
    private static uint next;
    private readonly ZDO zdo = new() { m_uid = new ZDOID(1, ++next) };
    public ZDO GetZDO() => zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_prefabs = new();
    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out var prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) =>
        UnityEngine.Object.All.OfType<ZNetView>().FirstOrDefault(v => v && v.GetZDO().m_uid == id) is { } view ? view.gameObject : null;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public class NpcText
    {
        public GameObject m_gui;
        public TMP_Text m_textField;
        public string m_text;
        public float m_timeout;
    }

    public readonly List<NpcText> m_npcTexts = new();
    public TMP_FontAsset m_font;
    public bool m_focus;

    public bool HasFocus() => m_focus;

    /// <summary>One bubble a talker: a new text replaces the old one and restarts its time.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float range, float duration, string topic, string text, bool large)
    {
        // This stub ignores offset, range, topic and large, whereas the game places the bubble at
        // the offset above the talker and hides it beyond the range.
        var bubble = FindNpcText(talker);
        if (bubble == null)
        {
            var field = new GameObject("npc text").AddComponent<TMP_Text>();
            field.font = m_font;
            m_npcTexts.Add(bubble = new NpcText { m_gui = talker, m_textField = field });
        }
        bubble.m_text = bubble.m_textField.text = text;
        bubble.m_timeout = Time.time + duration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private NpcText FindNpcText(GameObject talker) => m_npcTexts.Find(t => t.m_gui == talker);

    private void Update() => m_npcTexts.RemoveAll(t => Time.time >= t.m_timeout || !t.m_gui);
}

public class Hud : MonoBehaviour { public static Hud instance; }

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public static float m_sfxVolume = 1f;
    public AudioMixer m_masterMixer;
    public static float GetSFXVolume() => m_sfxVolume;
}

public class Localization
{
    public static Localization instance;
    public string m_language = "English";
    /// <summary>Translations of $-tokens, by token and language.</summary>
    public readonly Dictionary<(string Token, string Language), string> m_words = new();
    public string GetSelectedLanguage() => m_language;
    public string TranslateSingleId(string token, string language) => m_words.TryGetValue((token, language), out var s) ? s : "";
    /// <summary>
    /// Only a whole text that is one known token is translated, unlike the game, which replaces
    /// each $-token inside a longer text.
    /// </summary>
    public string Localize(string text) => m_words.TryGetValue((text, m_language), out var s) ? s : text.TrimStart('$');
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { Heat = 1, Fire = 2 }
    public static readonly List<EffectArea> s_all = new();
    public Type m_type;
    public float m_radius = 3f;
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius) =>
        s_all.FirstOrDefault(a => a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

/// <summary>A ball of mist that hides what lies behind it.</summary>
public class ParticleMist : MonoBehaviour
{
    public static readonly List<ParticleMist> s_all = new();
    public float m_radius = 2f;
    public static bool IsMistBlocked(Vector3 from, Vector3 to) => s_all.Any(m =>
    {
        Vector3 path = to - from, p = m.transform.position;
        float t = Mathf.Clamp01(Vector3.Dot(p - from, path) / Mathf.Max(path.sqrMagnitude, 1e-6f));
        return Vector3.Distance(from + path * t, p) < m.m_radius;
    });
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
}

/// <summary>The third-person camera: behind the local player, turned by yaw and pitch.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_yaw, m_pitch = 12f, m_distance = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.instance && Menu.instance.m_open;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        if (!Player.m_localPlayer) return;
        transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        transform.position = Player.m_localPlayer.GetEyePoint() + Vector3.up * 0.3f - transform.forward * m_distance;
    }
}

/// <summary>The pause menu, which Escape opens and closes.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        m_open = !m_open;
        Debug.Log(m_open ? "pause menu opened" : "pause menu closed");
    }
}

/// <summary>The wisp's status effect: it makes the glowing orb and moves it after its wearer each frame.</summary>
public class WispEffect
{
    public Character m_character;
    public GameObject m_orb;
    private Vector3 velocity;

    public void Setup(Character wearer)
    {
        m_character = wearer;
        CreateOrb();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateOrb()
    {
        m_orb = new GameObject("demister_ball");
        m_orb.transform.position = Target();
        var shell = m_orb.AddComponent<MeshRenderer>();
        shell.sharedMaterial = new Material("demister");
        shell.sharedMaterial.SetColor(Shader.PropertyToID("_Color"), new Color(0.6f, 0.85f, 1f));
        shell.sharedMaterial.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0.9f, 1.35f, 1.8f));
        var light = new GameObject("light");
        light.transform.SetParent(m_orb.transform, false);
        light.AddComponent<Light>().color = new Color(0.55f, 0.8f, 1f);
        var sparks = new GameObject("sparks");
        sparks.transform.SetParent(m_orb.transform, false);
        sparks.AddComponent<ParticleSystem>();
        var dots = sparks.GetComponent<ParticleSystemRenderer>();
        dots.sharedMaterial = new Material("sparks");
        dots.sharedMaterial.SetColor(Shader.PropertyToID("_TintColor"), new Color(0.5f, 0.8f, 1f, 0.6f));
    }

    private Vector3 Target() => m_character.GetTopPoint() + Vector3.up * 0.35f + m_character.transform.right * 0.6f;

    /// <summary>Eases the orb from where it stands towards a point above the wearer's right shoulder.</summary>
    public void UpdateStatusEffect(float dt)
    {
        if (m_orb) m_orb.transform.position = Vector3.SmoothDamp(m_orb.transform.position, Target(), ref velocity, 0.35f, 20f, dt);
    }
}
