/*
 * Sets up and tears down a full plugin run for each test: a fresh temporary config folder, the
 * core mod and plugin loaded into a WorldHost, and a log listener. Tests then start a host or
 * client world and add peers, prefabs, bosses and altars through the helpers. They capture routed
 * RPCs with Sent and replay them with Deliver. Every helper works on the game's static singletons,
 * so parallel test runs are disabled for the assembly and Dispose resets that state roughly in
 * reverse order of setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameHost;
using JG224.ModCore.API;
using UnityEngine;
using WorldStageDirector.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldStageDirector.Tests;

/// <summary>
/// Loads the plug-in the way the start does (core mod first, then the plug-in's Awake) in a fresh
/// config folder, and tears everything down afterwards.
/// </summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// StartClient gives the server connection this uid, so Deliver with this sender counts as
    /// coming from the server.
    /// </summary>
    protected const long ServerUid = 900L;
    /// <summary>
    /// A new folder per test instance keeps saved world JSON and config files from leaking between
    /// tests.
    /// </summary>
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "wsd-test-" + Guid.NewGuid().ToString("N"));
    protected readonly WorldHost Host = new WorldHost();
    /// <summary>
    /// Every line logged through any ManualLogSource while this test runs; tests search it for
    /// rejection messages.
    /// </summary>
    protected readonly List<string> Log = new List<string>();
    /// <summary>
    /// Kept so Dispose can unsubscribe the same delegate.
    /// </summary>
    private readonly EventHandler<LogEventArgs> _listener;

    /// <summary>
    /// Passing false lets a derived test change state before it calls Load itself.
    /// </summary>
    protected PluginTest(bool load = true)
    {
        Directory.CreateDirectory(ConfigDir);
        // Log data that is null adds a null entry instead of throwing.
        _listener = (sender, line) => Log.Add(line.Data?.ToString());
        ManualLogSource.Listeners += _listener;
        if (load) Load();
    }

    protected void Load()
    {
        // The core mod is loaded before the plugin.
        WorldHost.LoadCoreMod();
        Host.LoadPlugin(ConfigDir);
    }

    public void Dispose()
    {
        // The world closes before the plugin unloads. Engine state and the core API are reset
        // next, and the folder is deleted last with its contents.
        Host.CloseWorld();
        Host.UnloadPlugin();
        StandInEngine.Clear();
        ModCoreApi.Shutdown();
        ManualLogSource.Listeners -= _listener;
        Directory.Delete(ConfigDir, true);
    }

    protected static ZNet Net => ZNet.instance;
    protected static ZRoutedRpc Rpc => ZRoutedRpc.instance;

    protected Player StartHost(long world = 1L, long player = 1L, string name = "Host")
    {
        Host.StartWorld(true, world, player, name);
        // Each world start adds another inactive Player prefab to the scene's prefab list.
        RegisterPlayerPrefab();
        return Host.LocalPlayer;
    }

    /// <summary>A client whose server peer is connected; its local player, if any, is spawned.</summary>
    protected Player StartClient(long player = 2L, string name = "Client")
    {
        // A client world uses world id 0. The server peer is connected right after, so routed
        // messages can arrive from ServerUid.
        Host.StartWorld(false, 0L, player, name);
        Net.OnNewConnection(new ZNetPeer(ServerUid, "server", server: true));
        RegisterPlayerPrefab();
        return Host.LocalPlayer;
    }

    private static void RegisterPlayerPrefab()
    {
        GameObject prefab = new GameObject("Player", active: false);
        prefab.AddComponent<Player>();
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    /// <summary>The snapshot this world's server sends client 2's character; the world is closed again.</summary>
    protected byte[] ServerSnapshot(long world, Action onServer = null)
    {
        // Runs a host for the given world and lets onServer adjust it. It then connects peer 7 as
        // player 2 and keeps the last SyncState sent. The world is closed again, so this must be
        // called before the test starts its own world.
        StartHost(world: world);
        onServer?.Invoke();
        ConnectPeer(7L, 2L, "Client", Vector3.zero);
        byte[] snapshot = Sent("SyncState").Last().Data;
        Host.CloseWorld();
        return snapshot;
    }

    /// <summary>A connected peer whose character ZDO has replicated to this server.</summary>
    protected ZNetPeer ConnectPeer(long uid, long playerId, string name, Vector3 position, bool sendCharacter = true)
    {
        ZNetPeer peer = new ZNetPeer(uid, name);
        Net.OnNewConnection(peer);
        // A peer added without a character is connected but has no character ZDO.
        if (!sendCharacter) return peer;
        // The character ZDO is owned by the peer's uid and carries its player id and name.
        // RPC_CharacterID then records it as that peer's character.
        ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        character.SetOwner(uid);
        character.Set(ZDOVars.s_playerID, playerId);
        character.Set(ZDOVars.s_playerName, name);
        Net.RPC_CharacterID(peer.m_rpc, character.m_uid);
        return peer;
    }

    /// <summary>
    /// Filters the host's recorded routed RPCs down to one of the plugin's methods, adding the
    /// plugin prefix to the name.
    /// </summary>
    protected static List<ZRoutedRpc.Message> Sent(string method) =>
        Rpc.m_sent.Where(m => m.Method == "jg224.worldstagedirector." + method).ToList();

    /// <summary>
    /// Hands the bytes to the routed RPC handler as if the given uid sent them, so sender checks
    /// see that uid.
    /// </summary>
    protected static void Deliver(long sender, string method, byte[] data) =>
        Rpc.HandleRoutedRPC(sender, "jg224.worldstagedirector." + method, data);

    protected static ZPackage Package(Action<ZPackage> write)
    {
        ZPackage package = new ZPackage();
        write(package);
        return package;
    }

    protected static BossDefinition Boss(ProgressionTier tier)
    {
        // For an unknown tier, the returned definition is whatever TryFromTier leaves in its out
        // parameter.
        BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition);
        return definition;
    }

    protected static GameObject TrophyPrefab(ProgressionTier tier) => ObjectDB.instance.GetItemPrefab(Boss(tier).TrophyPrefabName);

    protected static ItemDrop.ItemData GiveTrophy(Player player, ProgressionTier tier)
    {
        GameObject prefab = TrophyPrefab(tier);
        // A clone of the prefab's item data, with m_dropPrefab set so that CountItems and the
        // prefab-name checks can identify it.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        player.GetInventory().AddItem(item);
        return item;
    }

    protected static int CountItems(Player player, string prefab) =>
        player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>A boss prefab in the scene with its drop table: coins and its trophy.</summary>
    protected static GameObject BossPrefab(ProgressionTier tier)
    {
        BossDefinition definition = Boss(tier);
        // A boss prefab already in the scene is reused, so repeated spawns share one drop table.
        GameObject existing = ZNetScene.instance.GetPrefab(definition.BossPrefabName);
        if (existing != null) return existing;
        GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
        // A Coins item is added to the object database only when none is loaded.
        if (coins == null) ObjectDB.instance.m_items.Add(coins = WorldHost.ItemPrefab("Coins", 0.01f, 50, true));
        GameObject prefab = new GameObject(definition.BossPrefabName, active: false);
        prefab.AddComponent<ZNetView>();
        Character boss = prefab.AddComponent<Character>();
        boss.m_boss = true;
        boss.m_defeatSetGlobalKey = definition.DefeatKey;
        CharacterDrop drops = prefab.AddComponent<CharacterDrop>();
        // Exactly 120 coins, neither scaled nor multiplied by level, so coin totals are fixed. The
        // trophy entry keeps the default amounts.
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_amountMin = 120, m_amountMax = 120, m_dontScale = true, m_levelMultiplier = false });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = TrophyPrefab(tier), m_dontScale = true });
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    protected static Character SpawnBoss(ProgressionTier tier, Vector3 position) =>
        UnityEngine.Object.Instantiate(BossPrefab(tier), position, Quaternion.identity).GetComponent<Character>();

    protected static void Hit(Character target, Character attacker, float damage, float fire = 0f, float spirit = 0f, float poison = 0f)
    {
        // Each damage type is set separately, so a test can hit with only fire, spirit or poison.
        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage, m_fire = fire, m_spirit = spirit, m_poison = poison } };
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>A boss altar as the game builds it: the stone with its network view, the item stand as a child.</summary>
    protected static BossStone SpawnAltar(ProgressionTier tier, Vector3 position)
    {
        BossDefinition definition = Boss(tier);
        string name = "BossStone_" + definition.BossPrefabName;
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null)
        {
            // Built once per boss and cached in the scene. The item stand is a child hook that
            // uses the stone's ZNetView through m_netViewOverride, accepts only this tier's trophy
            // and names its guardian power.
            prefab = new GameObject(name, active: false);
            ZNetView view = prefab.AddComponent<ZNetView>();
            BossStone stone = prefab.AddComponent<BossStone>();
            stone.m_mesh = prefab.AddComponent<MeshRenderer>();
            // A single material, whose emission colour the altar tests read to see the glow.
            stone.m_mesh.materials = new[] { new Material("_EmissionColor") };
            stone.m_activeEffect = new GameObject("activeEffect");
            stone.m_activeEffect.transform.SetParent(prefab.transform);
            GameObject hook = new GameObject("itemstand");
            hook.transform.SetParent(prefab.transform);
            stone.m_itemStand = hook.AddComponent<ItemStand>();
            stone.m_itemStand.m_netViewOverride = view;
            stone.m_itemStand.m_guardianPower = new StatusEffect { name = definition.GuardianPowerName };
            stone.m_itemStand.m_supportedItems.Add(TrophyPrefab(tier).GetComponent<ItemDrop>());
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
        return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<BossStone>();
    }

    protected static GameObject CreaturePrefab(string name)
    {
        // Returns the prefab already registered under this name. Otherwise it builds an inactive
        // creature with a network view, Character and MonsterAI.
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab != null) return prefab;
        prefab = new GameObject(name, active: false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>();
        prefab.AddComponent<MonsterAI>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// Adds a circular area of the given biome to the world generator's area list.
    /// </summary>
    protected static void SetBiome(Vector3 center, float radius, Heightmap.Biome biome) =>
        WorldGenerator.instance.m_areas.Add((center, radius, biome));
}
