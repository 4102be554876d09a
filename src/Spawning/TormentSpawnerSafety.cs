/*
 * Keeps the event Monument of Torment out of biomes other than Ashlands when
 * BlockTormentSpawnersOutsideAshlands is set. TormentSpawnerSafety judges spawn entries as they
 * spawn. ExistingTormentSpawnerSafetyPatch removes spawn areas that are already placed, on Awake
 * or in SweepLoaded. Both match the normalized prefab name and share TryGetBlockReason, which
 * needs authoritative state and an enabled gate.
 */
using HarmonyLib;
using System;
using WorldStageDirector.Core;
using WorldStageDirector.Config;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Spawning
{
    // Only the exact event Monument of Torment prefab is gated; no other monument is altered.
    internal static class TormentSpawnerSafety
    {
        private const string EventPrefab = "spawnercharredstoneevent";

        internal static bool ShouldAllowSpawn(SpawnSystem.SpawnData spawn, UnityEngine.Vector3 spawnPoint)
        {
            // Anything that is not the event torment spawner passes untouched.
            if (spawn?.m_prefab == null || !IsEventTormentSpawner(spawn.m_prefab.name)) return true;
            if (!TryGetBlockReason(spawnPoint, out string reason)) return true;
            var effective = GetEffectiveSettings();
            if (effective.LogBlockedSpawns)
                Plugin.Log.LogInfo($"Blocked event Monument of Torment at {spawnPoint}: {reason}.");
            return false;
        }

        internal static bool IsEventTormentSpawner(string prefabName)
        {
            // Compared by case-sensitive ordinal equality after SpawnRuleRegistry.NormalizePrefab.
            return string.Equals(SpawnRuleRegistry.NormalizePrefab(prefabName), EventPrefab, StringComparison.Ordinal);
        }

        internal static bool TryGetBlockReason(UnityEngine.Vector3 position, out string reason)
        {
            reason = string.Empty;
            // No authoritative state, or a disabled gate, never blocks.
            if (!RuntimeSpawnValidator.HasAuthoritativeState()) return false;
            var effective = GetEffectiveSettings();
            if (!effective.Enabled) return false;

            if (effective.BlockTormentSpawnersOutsideAshlands)
            {
                bool biomeResolved = RuntimeSpawnValidator.TryGetBiome(position, out NativeBiome biome);
                // The position must be proven Ashlands, so an unresolved biome also blocks. For
                // example, a Mistlands result gives the reason "biome is Mistlands, not Ashlands".
                if (!biomeResolved || (biome & NativeBiome.Ashlands) == 0)
                {
                    reason = biomeResolved ? $"biome is {biome}, not Ashlands" : "biome could not be proven to be Ashlands";
                    return true;
                }
            }
            // With the Ashlands option off, nothing is ever blocked.
            return false;
        }

        private static GateSettings GetEffectiveSettings()
        {
            var server = ZNet.instance;
            // Same split as RuntimeSpawnValidator: the server uses live config, clients use the
            // settings the server synced.
            return server != null && server.IsServer() ? ModConfig.Snapshot() : ClientProgressionState.GetSettings();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SpawnArea), "Awake")]
    internal static class ExistingTormentSpawnerSafetyPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(SpawnArea __instance)
        {
            TryRemove(__instance);
        }

        internal static void SweepLoaded()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets; TryRemove skips those
            // without a valid, owned network view.
            foreach (var spawnArea in UnityEngine.Resources.FindObjectsOfTypeAll<SpawnArea>()) TryRemove(spawnArea);
        }

        private static void TryRemove(SpawnArea spawnArea)
        {
            try
            {
                if (spawnArea == null) return;
                // The network view may be on a parent object rather than on the spawn area itself.
                var networkView = spawnArea.GetComponent<ZNetView>() ?? spawnArea.GetComponentInParent<ZNetView>();
                if (networkView == null || !networkView.IsValid() || !networkView.IsOwner()) return;
                // Prefers the registered prefab name from the ZDO's prefab hash over the scene
                // object's name.
                string prefabName = ResolvePrefabName(networkView, spawnArea.gameObject.name);
                if (!TormentSpawnerSafety.IsEventTormentSpawner(prefabName)) return;
                if (!TormentSpawnerSafety.TryGetBlockReason(spawnArea.transform.position, out string reason)) return;
                Plugin.Log.LogWarning($"Removing event Monument of Torment '{prefabName}' at {spawnArea.transform.position}: {reason}.");
                // Only the owner reaches this point, so a single peer destroys the monument.
                networkView.Destroy();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Existing Monument of Torment safety check failed: {ex}");
            }
        }

        private static string ResolvePrefabName(ZNetView networkView, string fallback)
        {
            var zdo = networkView.GetZDO();
            if (zdo != null)
            {
                var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
                if (prefab != null) return prefab.name;
            }
            return networkView.gameObject.name ?? fallback;
        }
    }
}
