/*
 * Checks that creatures, torment spawners and raids tied to a "defeated_" global key are blocked
 * or removed when the players who decide lack that progression. Native biomes and exempt creatures
 * are spared. Spawns go through a SpawnSystem on a zone controller and return null when blocked.
 * Loaded creatures are swept on the next Host.Step. Config toggles are flipped mid-test to show
 * what each setting changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using Xunit;

namespace WorldStageDirector.Tests;

public class SpawnAndRaidTests : PluginTest
{
    /// <summary>
    /// Meadows is never set explicitly: the origin falls back to the world generator's default
    /// biome, which one test changes.
    /// </summary>
    private static readonly Vector3 Meadows = new Vector3(0, 0, 0);
    private static readonly Vector3 Plains = new Vector3(1000, 0, 0);
    private static readonly Vector3 Ashlands = new Vector3(-1000, 0, 0);

    private SpawnSystem _spawner;

    /// <summary>
    /// Starts a host, marks the biome areas and, when hostTier is not None, sets player 1 to that
    /// tier through the console.
    /// </summary>
    private void StartWorld(ProgressionTier hostTier = ProgressionTier.None)
    {
        StartHost();
        PrepareWorld();
        if (hostTier != ProgressionTier.None) Host.Run("wsd set 1 " + hostTier + " Host");
    }

    private void PrepareWorld()
    {
        // Marks a radius of 200 around each point as its biome, so creatures native there pass the
        // gate.
        SetBiome(Plains, 200, Heightmap.Biome.Plains);
        SetBiome(Ashlands, 200, Heightmap.Biome.AshLands);
        _spawner = Host.Add(new GameObject("_ZoneCtrl")).AddComponent<SpawnSystem>();
    }

    /// <summary>
    /// Returns the spawned object, or null when the gate blocked it. eventSpawner marks spawns that
    /// come from events.
    /// </summary>
    private GameObject Spawn(string prefab, string key, Vector3 at, bool eventSpawner = false) =>
        _spawner.Spawn(new SpawnSystem.SpawnData { m_prefab = CreaturePrefab(prefab), m_requiredGlobalKey = key }, at, eventSpawner);

    [Fact]
    public void Ambient_roamer_outside_its_biome_waits_for_the_least_progressed_online_player()
    {
        StartWorld();
        // With nobody progressed, a Goblin is blocked in Meadows but allowed in its native Plains.
        // Event spawns, rules with no key and the unmanaged Odin prefab pass.
        Assert.Null(Spawn("Goblin", "defeated_goblinking", Meadows));
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Plains));
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Meadows, eventSpawner: true));
        Assert.NotNull(Spawn("Boar", string.Empty, Meadows));
        Assert.NotNull(Spawn("Odin", "defeated_goblinking", Meadows));
        Host.Run("wsd set 1 Yagluth Host");
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Meadows));
        // A newcomer with no progress, even 5000 units away, blocks the Goblin again, because the
        // least progressed online player decides.
        ConnectPeer(7L, 70L, "Newcomer", new Vector3(5000, 0, 0));
        Assert.Null(Spawn("Goblin", "defeated_goblinking", Meadows));
        ModConfig.GateYagluthRoamers.Value = false;
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Meadows));
        ModConfig.GateYagluthRoamers.Value = true;
        // Turning off the master Enabled setting lets the spawn through even with the roamer gate
        // on.
        ModConfig.Enabled.Value = false;
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Meadows));
    }

    [Fact]
    public void Without_online_protection_the_lowest_or_highest_nearby_player_decides()
    {
        // With online protection off, players near the spawn decide: the lowest tier when
        // UseLowestNearbyProgression is on, otherwise the highest.
        ModConfig.ProtectLeastProgressedOnline.Value = false;
        StartWorld(ProgressionTier.Queen);
        Player local = Host.LocalPlayer;
        Host.SpawnPlayer(3L, "Novice").transform.position = new Vector3(30, 0, 40);
        // Restores the host as local player after spawning the Novice.
        local.SetLocalPlayer();
        Assert.Null(Spawn("Seeker", "defeated_queen", Meadows));
        ModConfig.UseLowestNearbyProgression.Value = false;
        Assert.NotNull(Spawn("Seeker", "defeated_queen", Meadows));
        // At radius 10 the Novice, 50 units from the spawn point, no longer counts and the spawn
        // passes. It also passes with the host moved 500 units away.
        ModConfig.NearbyPlayerRadius.Value = 10f;
        ModConfig.UseLowestNearbyProgression.Value = true;
        Host.LocalPlayer.transform.position = new Vector3(0, 50, 5);
        Assert.NotNull(Spawn("Seeker", "defeated_queen", Meadows));
        Host.LocalPlayer.transform.position = new Vector3(500, 0, 0);
        Assert.NotNull(Spawn("Seeker", "defeated_queen", Meadows));
    }

    [Fact]
    public void Client_gates_only_after_a_server_snapshot()
    {
        byte[] snapshot = ServerSnapshot(4L);
        StartClient();
        PrepareWorld();
        // Before any snapshot the client lets the spawn through. Gating begins only once the
        // server snapshot arrives.
        Assert.NotNull(Spawn("Goblin", "defeated_goblinking", Meadows));
        Deliver(ServerUid, "SyncState", snapshot);
        Assert.Null(Spawn("Goblin", "defeated_goblinking", Meadows));
    }

    /// <summary>
    /// Instantiates the creature directly, bypassing SpawnSystem, so only the removal on start can
    /// affect it.
    /// </summary>
    private MonsterAI Load(string prefab, Vector3 at) =>
        Object.Instantiate(CreaturePrefab(prefab), at, Quaternion.identity).GetComponent<MonsterAI>();

    [Fact]
    public void Out_of_progression_creatures_are_removed_when_they_start_except_exempt_ones()
    {
        StartWorld();
        MonsterAI roamer = Load("Goblin", Meadows);
        MonsterAI eventCreature = Load("Goblin", Meadows);
        eventCreature.SetEventCreature(true);
        MonsterAI arena = Load("Goblin", Meadows);
        ZDO arenaZdo = arena.GetComponent<ZNetView>().GetZDO();
        // An arena creature is marked by the tag plus three id keys on its ZDO.
        arenaZdo.Set("arenaguard.enemy_tag", 1);
        foreach (string key in new[] { "arenaguard.arena_id", "arenaguard.session_id", "arenaguard.enemy_id" })
            arenaZdo.Set(key, System.Guid.NewGuid().ToString());
        MonsterAI boss = Load("Goblin", Meadows);
        boss.GetComponent<Character>().m_boss = true;
        MonsterAI tamed = Load("Goblin", Meadows);
        tamed.GetComponent<Character>().m_tamed = true;
        MonsterAI native = Load("Goblin", Plains);
        Host.Step();
        // Unity objects test false once destroyed. Only the plain roamer is removed; event, arena,
        // boss, tamed and native creatures remain.
        Assert.False(roamer);
        Assert.True(eventCreature && arena && boss && tamed && native);
    }

    [Fact]
    public void The_sweep_after_a_snapshot_removes_creatures_loaded_before_it()
    {
        byte[] snapshot = ServerSnapshot(4L);
        StartClient();
        PrepareWorld();
        MonsterAI roamer = Load("Seeker", Meadows);
        Host.Step();
        // A creature loaded before the snapshot survives. The snapshot triggers a sweep on the
        // next step that removes it.
        Assert.True(roamer);
        Deliver(ServerUid, "SyncState", snapshot);
        Host.Step();
        Assert.False(roamer);
    }

    [Fact]
    public void Event_torment_monument_is_blocked_and_removed_outside_the_ashlands()
    {
        StartWorld(ProgressionTier.Fader);
        // Even at Fader tier, the event torment spawner is blocked outside Ashlands. The non-event
        // variant is not.
        Assert.Null(Spawn("Spawner_CharredStone_Event", string.Empty, Meadows, eventSpawner: true));
        Assert.NotNull(Spawn("Spawner_CharredStone_Event", string.Empty, Ashlands, eventSpawner: true));
        Assert.NotNull(Spawn("Spawner_CharredStone", string.Empty, Meadows));
        WorldGenerator.instance.m_defaultBiome = Heightmap.Biome.None;
        // An unknown biome (default None) is treated as outside Ashlands and blocks the spawner
        // too.
        Assert.Null(Spawn("Spawner_CharredStone_Event", string.Empty, Meadows, eventSpawner: true));
        WorldGenerator.instance.m_defaultBiome = Heightmap.Biome.Meadows;

        // An inactive prefab registered in ZNetScene stands for a spawner loaded from the world.
        // Its instance in Meadows is removed on the next step.
        GameObject prefab = new GameObject("Spawner_CharredStone_Event", active: false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<SpawnArea>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        GameObject spawned = Object.Instantiate(prefab, Meadows, Quaternion.identity);
        Host.Step();
        Assert.False(spawned);
        // With blocking off, a new instance survives instantiation. Switching it back on removes
        // it at the next step, while the Ashlands one stays.
        ModConfig.BlockTormentSpawnersOutsideAshlands.Value = false;
        GameObject loaded = Object.Instantiate(prefab, Meadows, Quaternion.identity);
        GameObject inAshlands = Object.Instantiate(prefab, Ashlands, Quaternion.identity);
        Assert.True(loaded);
        ModConfig.BlockTormentSpawnersOutsideAshlands.Value = true;
        Host.Step();
        Assert.False(loaded);
        Assert.True(inAshlands);

        // Here the SpawnArea sits on a child object. The copy placed in Ashlands must survive the
        // step.
        GameObject nested = new GameObject("Spawner_CharredStone_Event", active: false);
        nested.AddComponent<ZNetView>();
        GameObject area = new GameObject("spawnarea");
        area.transform.SetParent(nested.transform);
        area.AddComponent<SpawnArea>();
        GameObject nestedInAshlands = Object.Instantiate(nested, Ashlands, Quaternion.identity);
        Host.Step();
        Assert.True(nestedInAshlands);
    }

    private static RandomEvent Raid(string name, params string[] keys) =>
        new RandomEvent { m_name = name, m_requiredGlobalKeys = new List<string>(keys) };

    [Fact]
    public void Random_raids_wait_for_online_progression_and_stop_when_it_drops()
    {
        StartWorld();
        RandEventSystem events = RandEventSystem.instance;
        // Raids need their keys covered: the Goblin raid is blocked in Meadows. The
        // charred-spawner raid runs in Ashlands and is blocked in Meadows.
        events.SetRandomEvent(Raid("army_goblin", "defeated_goblinking"), Meadows);
        Assert.Null(events.GetCurrentRandomEvent());
        events.SetRandomEvent(Raid("army_charredspawners", "defeated_fader"), Ashlands);
        Assert.NotNull(events.GetCurrentRandomEvent());
        events.SetRandomEvent(Raid("army_charredspawners", "defeated_fader"), Meadows);
        Assert.Null(events.GetCurrentRandomEvent());
        // hildirboss3 is blocked even with no required keys, while army_boar runs.
        events.SetRandomEvent(Raid("hildirboss3"), Meadows);
        Assert.Null(events.GetCurrentRandomEvent());
        events.SetRandomEvent(Raid("army_boar"), Meadows);
        Assert.NotNull(events.GetCurrentRandomEvent());

        Host.Run("wsd set 1 Yagluth Host");
        events.SetRandomEvent(Raid("army_goblin", "defeated_bonemass", "defeated_goblinking"), Meadows);
        Assert.NotNull(events.GetCurrentRandomEvent());
        // Once the host reaches Yagluth the raid starts. A peer with no character connecting
        // lowers online progression, which stops it and logs the stop.
        ConnectPeer(7L, 70L, "Newcomer", Vector3.zero, sendCharacter: false);
        Assert.Null(events.GetCurrentRandomEvent());
        Assert.Contains(Log, line => line.StartsWith("Stopped random raid 'army_goblin'"));
    }

    [Fact]
    public void Discovery_logs_each_defeated_key_spawn_rule_once_when_verbose()
    {
        // Two zone controllers share one spawn list, yet each defeated-key rule is logged once.
        // Rules without a key are never logged.
        ModConfig.VerboseLogging.Value = true;
        StartHost();
        SpawnSystem.SpawnSystemList list = new SpawnSystem.SpawnSystemList();
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = CreaturePrefab("Tick"), m_requiredGlobalKey = "defeated_queen", m_biome = Heightmap.Biome.Meadows });
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = CreaturePrefab("Odin"), m_requiredGlobalKey = "defeated_gdking", m_biome = Heightmap.Biome.Meadows });
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = CreaturePrefab("Boar"), m_biome = Heightmap.Biome.Meadows });
        for (int i = 0; i < 2; i++)
        {
            GameObject zone = Host.Add(new GameObject("_ZoneCtrl", active: false));
            zone.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
            zone.SetActive(true);
        }
        Assert.Single(Log, line => line == "[debug] Discovered managed spawn rule defeated_queen|Tick|1 => Queen, native Mistlands.");
        Assert.Single(Log, line => line == "[debug] Discovered unmanaged defeated-key spawn rule defeated_gdking|Odin|1; it remains fail-open.");
        Assert.DoesNotContain(Log, line => line.Contains("Boar"));
    }
}
