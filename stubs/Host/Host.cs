// The stand-in host: plays the game's and the loader's part and no more. It builds a small world from a
// scene file that a person writes, loads the plug-in as the loader does (each BaseUnityPlugin type in its
// assembly becomes a component on a manager object), runs frames (Update, the game's own orb movement,
// LateUpdate, OnGUI) and prints what a player would see and hear.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host
{
    public const float Step = 0.02f;
    // The game's text font covers Latin only; the fallback also has Cyrillic and the CJK scripts.
    private static readonly TMP_FontAsset Latin = new("Latin SDF", (0x20, 0x24F), (0x2000, 0x206F));
    private static readonly TMP_FontAsset Fallback = new("Noto SDF", (0x20, 0x24F), (0x2000, 0x206F), (0x400, 0x4FF), (0x3000, 0x30FF), (0x4E00, 0x9FFF), (0xFF00, 0xFFEF));
    private readonly Action<string> output;
    private readonly Dictionary<string, GameObject> named = new();
    private readonly Dictionary<GameObject, string> orbOwners = new();
    private readonly List<WispEffect> wisps = new();
    private readonly HashSet<GameObject> announced = new();
    private readonly Dictionary<Chat.NpcText, string> bubbles = new();
    private readonly List<Event> mouse = new();
    private ConfigFile config;
    private static DateTimeOffset started;
    private static readonly HashSet<string> Loaded = new() { "host" };

    private Host(Action<string> output) => this.output = output;

    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: Host <scene file>"); return 2; }
        Run(File.ReadAllText(args[0]), Console.WriteLine);
        return 0;
    }

    /// <summary>Plays a scene from a fresh world and sends each printed line to the output.</summary>
    public static void Run(string scene, Action<string> output) => new Host(output).Play(scene);

    private void Say(string line) => output($"[{Time.time,6:0.00}] {line}");

    private void Play(string scene)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Reset();
        // Lines run in time order; the sort is stable, so lines at one time keep the file's order.
        var lines = scene.Split('\n').Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0)
            .Select(l => l.StartsWith("at ") ? (float.Parse(l.Split(' ')[1]), string.Join(' ', l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(2))) : (0f, l))
            .OrderBy(l => l.Item1).ToList();
        float end = lines.Where(l => l.Item2.StartsWith("run ")).Select(l => float.Parse(l.Item2[4..])).DefaultIfEmpty(lines.Max(l => l.Item1) + 1f).Max();
        Load();
        int next = 0;
        while (Time.time <= end + 1e-4f)
        {
            for (; next < lines.Count && lines[next].Item1 <= Time.time + 1e-4f; next++) Do(lines[next].Item2.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Frame();
            // Each frame advances the clock by exactly Step, 0.02 s, unlike Unity, where frame
            // times vary.
            Time.time += Step; Time.frameCount++;
        }
        new HarmonyLib.Harmony("host").UnpatchAll("host");
    }

    private void Reset()
    {
        // The last scene's world goes; assets such as clips and fonts live on, as in one game process.
        foreach (var o in Object.All) if (o is GameObject or Component) Object.Destroy(o);
        Object.All.RemoveAll(o => !o);
        var harmony = new HarmonyLib.Harmony("host");
        // A new game process starts without the patches of plug-ins loaded before.
        foreach (var id in Loaded) harmony.UnpatchAll(id);
        // The world's clock runs as fast as the frames do, and the wall clock keeps pace with it.
        started = DateTimeOffset.UtcNow;
        harmony.Patch(typeof(DateTimeOffset).GetProperty("UtcNow").GetMethod, postfix: new HarmonyLib.HarmonyMethod(typeof(Host), nameof(WorldClock)));
        Collider.Every.Clear(); Character.s_characters.Clear(); EffectArea.s_all.Clear(); ParticleMist.s_all.Clear();
        Input.Down.Clear(); Input.Held.Clear();
        Time.time = 0f; Time.deltaTime = Step; Time.frameCount = 1;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        Screen.width = 1280; Screen.height = 720;
        GUI.matrix = Matrix4x4.identity; GUIUtility.hotControl = 0; GUI.Record.Clear();
        UnityEngine.Random.InitState(1);
        Player.m_localPlayer = null; AudioMan.m_sfxVolume = 1f;
        Debug.Sink = Say;
        var main = new GameObject("_GameMain");
        Chat.instance = main.AddComponent<Chat>(); Chat.instance.m_font = Latin;
        Hud.instance = main.AddComponent<Hud>(); AudioMan.instance = main.AddComponent<AudioMan>();
        Game.instance = main.AddComponent<Game>(); ObjectDB.instance = main.AddComponent<ObjectDB>();
        ZNetScene.instance = main.AddComponent<ZNetScene>(); Menu.instance = main.AddComponent<Menu>();
        Localization.instance = new Localization();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        GameCamera.instance = camera.AddComponent<GameCamera>();
    }

    /// <summary>Loads the plug-in as the loader does: each BaseUnityPlugin type becomes a component.</summary>
    private void Load()
    {
        AudioSource.Played += (source, clip, volume) => Say($"sound {Who(source.gameObject)}: {clip.name} ({clip.Samples.Length} samples @{clip.frequency} Hz, peak {clip.Samples.Select(Math.Abs).DefaultIfEmpty().Max():0.00}) volume {volume:0.00}");
        AudioSource.Stopped += source => Say($"voice stopped: {Who(source.gameObject)}");
        var manager = new GameObject("BepInEx_Manager");
        foreach (var type in Assembly.Load("Ellavex.WispFairy").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
        {
            // A BaseUnityPlugin type without BepInPlugin gives null here and fails on info.GUID,
            // unlike the BepInEx loader, which skips such a type. Only this one assembly is
            // searched, whereas the loader scans every plug-in file.
            var info = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(manager, null);
            Loaded.Add(info.GUID);
            config = plugin.Config;
            config.SettingChanged += (entry, _) => Say($"setting {Setting((ConfigEntryBase)entry)}");
            Say($"loaded {info.Name} {info.Version} ({info.GUID}) with {config.Entries.Count} settings and {HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(info.GUID))} patched methods");
        }
    }

    /// <summary>
    /// UtcNow therefore reads the start time plus the simulated seconds: after 150 frames of 0.02 s
    /// it has moved 3 s, however long the run took, unlike .NET, where it follows the system clock.
    /// </summary>
    private static void WorldClock(ref DateTimeOffset __result) => __result = started + TimeSpan.FromSeconds(Time.time);

    private static string Setting(ConfigEntryBase e) => $"{e.Section}.{e.Key} = {e.BoxedValue}";

    private string Who(GameObject go) => orbOwners.TryGetValue(go, out var owner) ? owner + "'s fairy" : go.name;

    private void Frame()
    {
        foreach (var b in MonoBehaviour.Live()) b.Send("Update");
        foreach (var wisp in wisps) wisp.UpdateStatusEffect(Step);
        foreach (var b in MonoBehaviour.Live()) b.Send("LateUpdate");
        // Unity runs OnGUI with a Layout event ahead of each input and repaint event. The host
        // sends no Layout events, only the queued mouse events and one Repaint a frame.
        foreach (var e in mouse.Append(new Event { type = EventType.Repaint }))
        {
            GUI.BeginPass(e);
            foreach (var b in MonoBehaviour.Live()) b.Send("OnGUI");
        }
        mouse.Clear(); Input.Down.Clear();
        foreach (var orb in orbOwners.Keys.Where(o => !announced.Contains(o) && o.GetComponentsInChildren<MonoBehaviour>().Any(b => b.GetType().Name == "FairyOrb")))
        {
            announced.Add(orb);
            Say($"a fairy appears on {orbOwners[orb]}'s orb ({(orbOwners[orb] == Player.m_localPlayer.m_name ? "wearer" : "bystander")})");
        }
        foreach (var bubble in Chat.instance.m_npcTexts)
        {
            string shown = $"\"{bubble.m_text}\" [{bubble.m_textField.font.name}]";
            if (bubbles.TryGetValue(bubble, out var last) && last == shown) continue;
            bubbles[bubble] = shown;
            Say($"bubble {Who(bubble.m_gui)}: {shown}");
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 V(string[] a, int i) => new(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    private static Dictionary<string, string> Options(string[] a) => a.Where(w => w.Contains('=')).ToDictionary(w => w.Split('=')[0], w => w.Split('=')[1]);
    private T Get<T>(string name) => named[name].GetComponent<T>();

    private GameObject Thing(string name, Vector3 at)
    {
        var go = named[name] = new GameObject(name);
        go.transform.position = at;
        return go;
    }

    private void Do(string[] a)
    {
        var opt = Options(a);
        switch (a[0])
        {
            case "run": break;
            case "seed": UnityEngine.Random.InitState(int.Parse(a[1])); break;
            case "screen": Screen.width = int.Parse(a[1]); Screen.height = int.Parse(a[2]); break;
            case "language": Localization.instance.m_language = a[1]; break;
            case "word": Localization.instance.m_words[(a[1], a[2])] = string.Join(' ', a.Skip(3)); break;
            case "set": config.Entries.First(e => e.Key == a[1]).SetSerializedValue(string.Join(' ', a.Skip(2))); break;
            case "player": AddPlayer(a[1], V(a, 2), opt, a.Contains("wisp")); break;
            case "monster": case "animal": AddCreature(a[0] == "monster", a[1], V(a, 2), opt, a); break;
            case "item": Get<Player>(a[1]).m_inventory.m_items.Add(Item(a[2], opt)); break;
            case "recipe": Item(a[2], opt); Get<Player>(a[1]).m_knownRecipes.Add(Shared(a[2])); break;
            case "knows": Item(a[2], opt); Get<Player>(a[1]).m_knownMaterials.Add(Shared(a[2])); break;
            case "kills": Game.instance.m_profile.m_playerStats.m_enemyStats[Get<Character>(a[2]).m_name] = F(a[3]); break;
            case "fire":
                var heat = Thing(a[1], V(a, 2)).AddComponent<EffectArea>();
                heat.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire; EffectArea.s_all.Add(heat); break;
            case "mist":
                var mist = Thing(a[1], V(a, 2)).AddComponent<ParticleMist>();
                mist.m_radius = F(a[5]); ParticleMist.s_all.Add(mist); break;
            case "wall": Solid(a[1], V(a, 2), V(a, 5), "static_solid"); break;
            case "switch": Solid(a[1], V(a, 2), Vector3.one * 0.4f, "piece").AddComponent<Switch>(); break;
            case "object": Solid(a[1], V(a, 2), Vector3.one * 0.8f, "piece").AddComponent<Container>(); break;
            case "wisp": Equip(Get<Player>(a[1])); break;
            case "walk": Get<Character>(a[1]).m_goal = V(a, 2); break;
            case "place": named[a[1]].transform.position = V(a, 2); break;
            case "face": Face(Get<Character>(a[1]), F(a[2])); break;
            case "look":
                var looker = Get<Player>(a[1]);
                var seen = (named[a[2]].GetComponent<Character>() is { } c ? c.GetCenterPoint() : named[a[2]].transform.position) - looker.GetEyePoint();
                looker.m_lookDir = seen.normalized;
                Face(looker, Mathf.Atan2(seen.x, seen.z) * Mathf.Rad2Deg); break;
            case "hover": Get<Player>(a[1]).m_hovering = a[2] == "none" ? null : named[a[2]]; break;
            case "sit": Get<Player>(a[1]).m_sitting = true; break;
            case "stand": Get<Player>(a[1]).m_sitting = false; break;
            case "emote":
                var dancer = Get<Player>(a[1]);
                dancer.m_inEmote = a[2] != "none";
                dancer.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_emote, a[2] == "none" ? "" : a[2]);
                dancer.GetComponentInChildren<Animator>().Play(a[2] == "dance" ? "Dance" : null, true, 2f); break;
            case "health": Get<Character>(a[1]).m_health = F(a[2]); break;
            case "kill": Get<Character>(a[1]).m_health = 0f; break;
            case "attack": Get<Player>(a[1]).m_attackUntil = Time.time + 0.6f; break;
            case "indoors": Get<Player>(a[1]).m_interior = a[2] == "on"; break;
            case "hunt":
                var ai = Get<MonsterAI>(a[1]);
                ai.m_alerted = a[2] == "on"; ai.m_target = ai.m_alerted ? Player.m_localPlayer : null; break;
            case "chat": Chat.instance.m_focus = a[1] == "on"; break;
            case "camera": GameCamera.instance.m_yaw = F(a[1]); if (a.Length > 2) GameCamera.instance.m_pitch = F(a[2]); break;
            case "key": Input.Down.Add(Enum.Parse<KeyCode>(a[1])); break;
            case "hold": Input.Held.Add(Enum.Parse<KeyCode>(a[1])); break;
            case "release": Input.Held.Remove(Enum.Parse<KeyCode>(a[1])); break;
            case "click":
                Input.Down.Add(KeyCode.Mouse0);
                mouse.Add(Event.Mouse(EventType.MouseDown, F(a[1]), F(a[2]))); mouse.Add(Event.Mouse(EventType.MouseUp, F(a[1]), F(a[2]))); break;
            case "drag":
                mouse.Add(Event.Mouse(EventType.MouseDown, F(a[1]), F(a[2]))); mouse.Add(Event.Mouse(EventType.MouseDrag, F(a[3]), F(a[4])));
                mouse.Add(Event.Mouse(EventType.MouseUp, F(a[3]), F(a[4]))); break;
            case "scroll": mouse.Add(Event.Mouse(EventType.ScrollWheel, F(a[1]), F(a[2]), F(a[3]))); break;
            case "print" when a[1] == "data": foreach (var pair in Get<Player>(a[2]).m_customData) Say($"  {pair.Key} = {pair.Value.Replace("\n", " | ")}"); break;
            case "print": Print(a[1]); break;
            default: throw new InvalidDataException("unknown scene line: " + string.Join(' ', a));
        }
    }

    private static void Face(Character c, float yaw)
    {
        c.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (c == Player.m_localPlayer) GameCamera.instance.m_yaw = yaw;
    }

    private GameObject Solid(string name, Vector3 at, Vector3 size, string layer)
    {
        var go = Thing(name, at);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static string Shared(string item) => "$item_" + item.ToLowerInvariant();

    /// <summary>The item's prefab in the object database, made on first mention; returns a carried copy.</summary>
    private ItemDrop.ItemData Item(string name, Dictionary<string, string> opt)
    {
        float D(string key) => opt.TryGetValue(key, out var v) ? F(v) : 0f;
        if (ObjectDB.instance.GetItemPrefab(name) is not { } prefab)
        {
            var drop = (ObjectDB.instance.m_items[name] = prefab = new GameObject(name)).AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = Shared(name);
            shared.m_itemType = opt.TryGetValue("type", out var type) ? Enum.Parse<ItemDrop.ItemData.ItemType>(type) : ItemDrop.ItemData.ItemType.Material;
            shared.m_ammoType = opt.GetValueOrDefault("ammo", "");
            shared.m_useDurability = opt.ContainsKey("durability");
            shared.m_damages = new() { m_blunt = D("blunt"), m_pierce = D("pierce"), m_slash = D("slash"), m_fire = D("fire"), m_frost = D("frost"), m_lightning = D("lightning"), m_spirit = D("spirit"), m_poison = D("poison") };
        }
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        return new() { m_shared = data.m_shared, m_stack = opt.TryGetValue("stack", out var stack) ? int.Parse(stack) : 1, m_durability = opt.ContainsKey("durability") ? D("durability") : 100f };
    }

    private void AddPlayer(string name, Vector3 at, Dictionary<string, string> opt, bool wisp)
    {
        var go = Thing(name, at);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.m_name = name; player.m_faction = Faction.Players;
        player.m_health = opt.TryGetValue("health", out var h) ? F(h) : 100f;
        var eye = new GameObject("eye").transform;
        eye.SetParent(go.transform, false); eye.localPosition = new(0f, 1.6f, 0f);
        player.m_eye = eye;
        var shoulder = new GameObject("RightShoulder").transform;
        shoulder.SetParent(go.transform, false); shoulder.localPosition = new(0.2f, 1.42f, 0f);
        go.AddComponent<Animator>().Bones[HumanBodyBones.RightShoulder] = shoulder;
        Character.s_characters.Add(player);
        if (!Player.m_localPlayer) { Player.m_localPlayer = player; go.AddComponent<PlayerController>(); }
        Face(player, opt.TryGetValue("yaw", out var yaw) ? F(yaw) : 0f);
        if (wisp) Equip(player);
    }

    private void Equip(Player player)
    {
        var effect = new WispEffect();
        effect.Setup(player);
        wisps.Add(effect);
        orbOwners[effect.m_orb] = player.m_name;
    }

    /// <summary>A creature in the world, and its prefab in the scene's registry for what is remembered of it.</summary>
    private void AddCreature(bool monster, string name, Vector3 at, Dictionary<string, string> opt, string[] words)
    {
        GameObject Build(GameObject go)
        {
            var c = go.AddComponent<Character>();
            c.m_name = opt.GetValueOrDefault("token", name);
            c.m_faction = monster ? Faction.Monsters : Faction.Animals;
            if (opt.TryGetValue("radius", out var r)) c.m_radius = F(r);
            if (opt.TryGetValue("height", out var h)) c.m_height = F(h);
            foreach (var (key, modifier) in new[] { ("weak", HitData.DamageModifier.Weak), ("veryweak", HitData.DamageModifier.VeryWeak), ("slightlyweak", HitData.DamageModifier.SlightlyWeak), ("resists", HitData.DamageModifier.Resistant) })
                if (opt.TryGetValue(key, out var types)) foreach (var t in types.Split(',')) c.m_damageModifiers.Of[Enum.Parse<HitData.DamageType>(t)] = modifier;
            BaseAI ai = monster ? go.AddComponent<MonsterAI>() : go.AddComponent<AnimalAI>();
            ai.m_afraidOfFire = words.Contains("firefear"); ai.m_randomFly = words.Contains("flies");
            if (ai is MonsterAI m)
            {
                m.m_sleeping = words.Contains("asleep");
                if (opt.TryGetValue("eats", out var food))
                    foreach (var f in food.Split(',')) { Item(f, new()); m.m_consumeItems.Add(ObjectDB.instance.GetItemPrefab(f).GetComponent<ItemDrop>()); }
            }
            if (words.Contains("tameable")) go.AddComponent<Tameable>();
            return go;
        }
        if (ZNetScene.instance.GetPrefab(name) == null) ZNetScene.instance.m_prefabs[name] = Build(new GameObject(name));
        var live = Build(named[name] = new GameObject(name + "(Clone)"));
        live.transform.position = at;
        live.layer = LayerMask.NameToLayer("character");
        live.AddComponent<ZNetView>();
        var creature = live.GetComponent<Character>();
        Character.s_characters.Add(creature);
        Face(creature, opt.TryGetValue("yaw", out var yaw) ? F(yaw) : 180f);
        if (words.Contains("hunting")) Do(new[] { "hunt", name, "on" });
    }

    private void Print(string what)
    {
        switch (what)
        {
            case "settings": foreach (var e in config.Entries) Say("  " + Setting(e)); break;
            case "cursor": Say($"cursor {Cursor.lockState}, visible {Cursor.visible}; pause menu {(Menu.instance.m_open ? "open" : "closed")}"); break;
            case "players":
                foreach (var p in Character.s_characters.OfType<Player>()) Say($"{p.m_name} at {p.transform.position}{(p.InAttack() ? ", attacking" : "")}");
                break;
            case "menu":
                if (GUI.Record.Count == 0) { Say("menu closed"); break; }
                Say("menu:");
                var rows = new List<List<GUI.Drawn>>();
                foreach (var d in GUI.Record.Where(d => d.Kind is not ("texture" or "window")).OrderBy(d => d.Screen.y))
                    if (rows.Count > 0 && d.Screen.y - rows[^1][0].Screen.y < 14f) rows[^1].Add(d); else rows.Add(new() { d });
                foreach (var row in rows)
                    Say("  " + string.Join("  ", row.OrderBy(d => d.Screen.x).Select(d => d.Kind == "label" ? d.Text.Trim()
                        : $"{(d.Kind == "button" ? $"[{d.Text}]" : d.Kind == "slider" ? $"<{d.Text}>" : d.Text.Trim())}@{d.Screen.x + d.Screen.width / 2:0},{d.Screen.y + d.Screen.height / 2:0}")));
                break;
            case "fairy":
                foreach (var wisp in wisps)
                {
                    var orb = wisp.m_orb;
                    var fairy = orb.GetComponentsInChildren<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "FairyOrb");
                    if (fairy == null) { Say($"{Who(orb)}: none at {orb.transform.position}"); continue; }
                    var flight = fairy.GetType().GetField("flight", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fairy);
                    object Read(string p) => flight.GetType().GetProperty(p, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(flight);
                    var view = GameCamera.instance.transform;
                    var offset = orb.transform.position - wisp.m_character.GetEyePoint();
                    var halo = orb.GetComponentsInChildren<SpriteRenderer>().First(s => s.gameObject.name == "Halo");
                    var shell = orb.GetComponent<MeshRenderer>();
                    var trail = orb.GetComponentInChildren<TrailRenderer>();
                    Say($"{Who(orb)}: at {orb.transform.position}, from the eyes {Vector3.Dot(offset, view.right):0.00} right {offset.y:0.00} up {Vector3.Dot(offset, Vector3.Cross(view.right, Vector3.up)):0.00} ahead; " +
                        $"focus {Read("Focus")}, pose {Read("Pose")}; " +
                        (halo.enabled ? $"winged, halo {halo.color}" : $"wisp, shell {shell.Shown(Shader.PropertyToID("_EmissionColor"))}") +
                        $", light {orb.GetComponentInChildren<Light>().color}; glints {orb.GetComponentsInChildren<ParticleSystem>().Sum(s => s.gameObject.name == "Fairy sparkles" ? s.particleCount : 0)}, ribbon {(trail.enabled && trail.emitting ? "on" : "off")}");
                }
                break;
            default: throw new InvalidDataException("unknown print: " + what);
        }
    }
}
