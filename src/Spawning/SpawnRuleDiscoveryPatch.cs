/*
 * Records, through debug logging only, each distinct spawn entry that has a required global key,
 * noting whether a managed rule covers it. It changes no spawn data and no spawn decision.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using WorldStageDirector.Core;

namespace WorldStageDirector.Spawning
{
    // SpawnSystem.Awake exposes the fully initialized spawn lists used by ambient
    // creatures. Scanning here is intentional: scene assets are not guaranteed to
    // be populated during plugin Awake.
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SpawnRuleDiscoveryPatch
    {
        /// <summary>
        /// Static, so an entry is logged once per process even when several SpawnSystem instances
        /// wake with the same lists.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

        [HarmonyPostfix]
        private static void Postfix(SpawnSystem __instance)
        {
            if (__instance?.m_spawnLists == null) return;
            foreach (var list in __instance.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (var spawn in list.m_spawners)
                {
                    // Entries without a prefab or required global key are skipped, because rules
                    // are looked up by that pair.
                    if (spawn?.m_prefab == null || string.IsNullOrEmpty(spawn.m_requiredGlobalKey)) continue;
                    // Key is required global key, prefab name and the biome's integer value joined
                    // by "|", so the same prefab under another key or biome is logged separately.
                    string seenKey = spawn.m_requiredGlobalKey + "|" + spawn.m_prefab.name + "|" + ((int)spawn.m_biome).ToString();
                    if (!Seen.Add(seenKey)) continue;
                    if (SpawnRuleRegistry.TryGet(spawn.m_requiredGlobalKey, spawn.m_prefab.name, out var rule))
                    {
                        Plugin.Debug($"Discovered managed spawn rule {seenKey} => {rule.RequiredTier}, native {rule.NativeBiome}.");
                    }
                    else if (spawn.m_requiredGlobalKey.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase))
                    {
                        Plugin.Debug($"Discovered unmanaged defeated-key spawn rule {seenKey}; it remains fail-open.");
                    }
                }
            }
        }
    }
}
