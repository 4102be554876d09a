// Stand-in for the game's world: global keys and biomes, spawn systems and spawn areas, random events,
// wards, the console, the HUD, the boss altars and the game object itself. The world generator is a plain map of
// biome areas, not the game's terrain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            // One running value is folded over every character, while the game's own stable hash
            // keeps two interleaved running values and combines them at the end, so the same
            // string gives a different number here than in the game.
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public enum BiomeArea { Edge = 1, Median = 2 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Circles of biome, first match wins; elsewhere the default biome.</summary>
    public readonly List<(Vector3 center, float radius, Heightmap.Biome biome)> m_areas = new List<(Vector3, float, Heightmap.Biome)>();
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        foreach ((Vector3 center, float radius, Heightmap.Biome biome) in m_areas)
        {
            float dx = point.x - center.x, dz = point.z - center.z;
            if (dx * dx + dz * dz <= radius * radius) return biome;
        }
        return m_defaultBiome;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>Flat ground at height 0 over the generated biomes.</summary>
    public bool GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        // The game samples the real terrain and returns its height, normal, edge or median area
        // and heightmap; here the ground is always flat at height zero, the area is always Median
        // and the heightmap is always null.
        p.y = 0f;
        normal = new Vector3(0f, 1f, 0f);
        biome = WorldGenerator.instance?.GetBiome(p) ?? Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = string.Empty;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = string.Empty;
    }

    public class SpawnSystemList
    {
        public List<SpawnData> m_spawners = new List<SpawnData>();
    }

    private static readonly List<SpawnSystem> s_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Creates the creature at the spawn point; an event's creature is marked as such.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject spawned = Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        if (eventSpawner) spawned.GetComponent<MonsterAI>()?.SetEventCreature(true);
        return spawned;
    }
}

public class SpawnArea : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class RandomEvent
{
    public string m_name = string.Empty;
    public bool m_random = true;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        if (ev != null) ev.m_pos = pos;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public void ResetRandomEvent() => m_randomEvent = null;
}

/// <summary>A ward: inside its radius only its creator and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    /// <summary>
    /// The flash and wardCheck arguments are ignored, and every ward counts whether or not it is
    /// switched on, where the game skips disabled wards and flashes a ward that refuses access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in Object.FindObjectsByType<PrivateArea>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            float dx = point.x - area.transform.position.x, dz = point.z - area.transform.position.z;
            float reach = area.m_radius + radius;
            if (dx * dx + dz * dz <= reach * reach && area.m_creator != player && !area.m_permitted.Contains(player)) return false;
        }
        return true;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public TMPro.TextMeshProUGUI m_hoverName = new TMPro.TextMeshProUGUI();

    private void Update()
    {
        if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    /// <summary>Shows the hover text of what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // Only an item stand's text is ever shown here; the game shows the hover text of whatever
        // hoverable object the player looks at.
        GameObject hover = player.GetHoverObject();
        ItemStand stand = hover == null ? null : hover.GetComponentInParent<ItemStand>();
        m_hoverName.text = stand != null ? stand.GetHoverText() : string.Empty;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The drop argument is ignored and nothing is scaled: the result is a plain roll from min to
    /// max, both inclusive, where the game scales the amount.
    /// </summary>
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => UnityEngine.Random.Range(amountMin, amountMax + 1);
}

/// <summary>An item stand: a hook that holds one supported item, shown as its visual.</summary>
public class ItemStand : MonoBehaviour
{
    public string m_name = "$piece_itemstand";
    public StatusEffect m_guardianPower;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public ZNetView m_netViewOverride;
    public int m_orientation;
    private ZNetView m_nview;
    private GameObject m_visualItem;
    private int m_visualItemHash;

    private void Awake() => m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        string prefab = item?.m_dropPrefab == null ? string.Empty : item.m_dropPrefab.name;
        if (HaveAttachment() || !m_supportedItems.Exists(s => s.name == prefab))
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set("item", prefab);
        UpdateVisual();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveAttachment() => !string.IsNullOrEmpty(m_nview?.GetZDO()?.GetString("item", string.Empty));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (HaveAttachment() ? "\n[E] Take" : "\n[1-8] Attach");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual()
    {
        string item = m_nview?.GetZDO()?.GetString("item", string.Empty) ?? string.Empty;
        SetVisualItem(item.Length == 0 ? 0 : item.GetStableHashCode(), 0, 1, GetOrientation());
    }

    private int GetOrientation() => m_orientation;

    private void SetVisualItem(int itemHash, int variant, int quality, int orientation)
    {
        if (m_visualItemHash == itemHash) return;
        m_visualItemHash = itemHash;
        if (m_visualItem != null) Object.Destroy(m_visualItem);
        m_visualItem = null;
        GameObject prefab = itemHash == 0 ? null : ObjectDB.instance?.GetItemPrefab(itemHash);
        if (prefab == null) return;
        // Only an empty, named object is parented here, and variant, quality and orientation are
        // ignored; the game instantiates the item's attach model using them.
        m_visualItem = new GameObject(prefab.name + "_visual");
        m_visualItem.transform.SetParent(transform);
    }

    /// <summary>The name of the item shown on the hook, or null.</summary>
    public string GetVisualName() => m_visualItem == null ? null : m_visualItem.name;
}

/// <summary>A boss altar: its item stand holds the trophy; when activated it glows and plays its effects.</summary>
public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
    public MeshRenderer m_mesh;
    public int m_emissiveMaterialIndex;
    public Color m_activeEmissiveColor = new Color(1f, 1f, 1f);
    /// <summary>How often the activation effects have played.</summary>
    public int m_activationEffectsPlayed;
    private bool m_active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => SetActivated(m_itemStand.HaveAttachment(), false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActivated(bool active, bool triggerEffect)
    {
        m_active = active;
        if (m_activeEffect != null) m_activeEffect.SetActive(active);
        if (m_mesh != null && m_mesh.materials.Length > m_emissiveMaterialIndex)
            m_mesh.materials[m_emissiveMaterialIndex].SetColor("_EmissionColor", active ? m_activeEmissiveColor : Color.black);
        if (active && triggerEffect) m_activationEffectsPlayed++;
    }

    public bool IsActivated() => m_active;
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;

        public ConsoleEventArgs(string line, Terminal context)
        {
            m_args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public Terminal Context { get; }
        public int Length => m_args.Length;
        public string this[int i] => m_args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            // Only the name, description and action are kept; the cheat, server, admin, network,
            // secret and tab-option settings are ignored, so every command runs for everyone.
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs one line typed into the console.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }
}
