// Stand-in for the mod loader and the game around the plug-in: it loads the core mod, then the plug-in as the
// loader does (its object is created and Awake runs), opens a world as a server or a client, steps frames so
// Update and coroutines run, runs console lines, and closes the world and unloads the plug-in.
using System.Collections.Generic;
using BepInEx;
using JG224.ModCore.API;
using UnityEngine;

namespace GameHost
{
    public sealed class WorldHost
    {
        public const float FrameSeconds = 0.05f;
        private readonly List<GameObject> _world = new List<GameObject>();
        private GameObject _loader;

        public Terminal Console { get; } = new Terminal();
        public WorldStageDirector.Plugin Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }

        public static void LoadCoreMod() => ModCoreApi.Initialize();

        /// <summary>Creates the plug-in's object as the mod loader does; its Awake runs here.</summary>
        public void LoadPlugin(string configPath)
        {
            Paths.ConfigPath = configPath;
            _loader = new GameObject("BepInEx_Manager");
            Plugin = _loader.AddComponent<WorldStageDirector.Plugin>();
        }

        public void UnloadPlugin()
        {
            Object.DestroyImmediate(_loader);
            Plugin = null;
        }

        /// <summary>Opens a world: the game's systems, the network, then the local player when there is one.</summary>
        public void StartWorld(bool server, long worldUid, long playerId, string playerName)
        {
            ZNet.SetServer(server, worldUid);
            WorldGenerator.instance = new WorldGenerator();
            GameObject main = Add(new GameObject("_GameMain"));
            main.AddComponent<Game>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZNet>();
            main.AddComponent<Hud>();
            foreach (var boss in WorldStageDirector.Core.BossDefinitionRegistry.All)
                ObjectDB.instance.m_items.Add(ItemPrefab(boss.TrophyPrefabName, 2f, 1, teleportable: true));
            Step();
            if (playerId != 0L) LocalPlayer = SpawnPlayer(playerId, playerName);
            Step();
        }

        /// <summary>A prefab of a dropped item, kept inactive like a loaded asset.</summary>
        public static GameObject ItemPrefab(string name, float weight, int maxStack, bool teleportable)
        {
            GameObject prefab = new GameObject(name, active: false);
            prefab.AddComponent<ZNetView>();
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_autoPickup = false;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_weight = weight, m_maxStackSize = maxStack, m_teleportable = teleportable };
            drop.m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        public Player SpawnPlayer(long playerId, string playerName)
        {
            GameObject body = Add(new GameObject("Player", active: false));
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            player.m_playerID = playerId;
            player.m_playerName = playerName;
            body.SetActive(true);
            player.SetLocalPlayer();
            player.OnSpawned(false);
            return player;
        }

        public GameObject Add(GameObject gameObject)
        {
            _world.Add(gameObject);
            return gameObject;
        }

        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) StandInEngine.Step(FrameSeconds);
        }

        public void StepSeconds(float seconds) => Step((int)System.Math.Ceiling(seconds / FrameSeconds));

        /// <summary>Runs one console line and returns what it printed.</summary>
        public List<string> Run(string line)
        {
            int before = Console.m_chatBuffer.Count;
            Console.TryRunCommand(line);
            return Console.m_chatBuffer.GetRange(before, Console.m_chatBuffer.Count - before);
        }

        /// <summary>Leaves the world: the game object goes first, as when the game scene unloads.</summary>
        public void CloseWorld()
        {
            foreach (GameObject gameObject in _world) Object.DestroyImmediate(gameObject);
            _world.Clear();
            LocalPlayer = null;
            WorldGenerator.instance = null;
        }
    }
}
