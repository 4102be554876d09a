/*
 * Decides whether an ambient spawn may happen and whether an existing monster should be removed.
 * It matches the spawn's required global key and prefab name to a SpawnRule, then passes the rule,
 * a biome match and the relevant player tiers to SpawnDecisionEngine. The server uses its own
 * config and registry, while clients use the server snapshot held in ClientProgressionState.
 * Without authoritative state nothing is enforced. AmbientSpawnPatch runs the torment-spawner
 * check first and this gate only for non-event spawns.
 */
using System;
using System.Collections.Generic;
using WorldStageDirector.Core;
using WorldStageDirector.Config;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Spawning
{
    internal static class RuntimeSpawnValidator
    {
        /// <summary>
        /// ZDO keys used to recognize arena-session enemies, which ShouldRemoveExisting never
        /// removes.
        /// </summary>
        private const string SkaldHallEnemyTagKey = "arenaguard.enemy_tag";
        private const string SkaldHallArenaIdKey = "arenaguard.arena_id";
        private const string SkaldHallSessionIdKey = "arenaguard.session_id";
        private const string SkaldHallEnemyIdKey = "arenaguard.enemy_id";

        internal static bool ShouldAllow(SpawnSystem.SpawnData spawn, UnityEngine.Vector3 spawnPoint, bool eventSpawner)
        {
            // Every early return here allows the spawn: no authoritative state, no prefab, or no
            // rule for the key and prefab pair.
            if (!HasAuthoritativeState()) return true;
            if (spawn == null || spawn.m_prefab == null) return true;
            if (!SpawnRuleRegistry.TryGet(spawn.m_requiredGlobalKey, spawn.m_prefab.name, out SpawnRule rule)) return true;

            var settings = GetEffectiveSettings();
            // The spawn is also allowed when the gate is off, for event spawns, or when this
            // rule's gate is disabled in settings.
            if (!settings.Enabled || eventSpawner || !SpawnRuleRegistry.IsGateEnabled(rule, settings)) return true;

            bool biomeResolved = TryGetBiome(spawnPoint, out var biome);
            // A rule whose NativeBiome is Unknown never matches, and neither does a biome that
            // cannot be resolved.
            bool biomeMatches = biomeResolved && rule.NativeBiome != NativeBiome.Unknown && (rule.NativeBiome & biome) != 0;
            var tiers = GetRelevantTiers(spawnPoint, settings);
            var decision = SpawnDecisionEngine.Evaluate(rule, settings, false, biomeMatches, tiers);
            if (decision.Block)
            {
                if (settings.LogBlockedSpawns)
                {
                    Plugin.Log.LogInfo(
                        $"Blocked ambient {spawn.m_prefab.name} at " +
                        $"{(biomeResolved ? biome.ToString() : "unresolved biome")}: " +
                        $"effective safety tier {decision.EffectiveTier}, required {rule.RequiredTier}.");
                }
                return false;
            }

            // Allowed spawns are logged only for the progression-allowed reason, and only when
            // that option is on.
            if (decision.Reason == SpawnDecisionReason.AllowedProgression && settings.LogAllowedProgressionSpawns)
            {
                Plugin.Log.LogInfo(
                    $"Allowed ambient {spawn.m_prefab.name} at {biome}: " +
                    $"effective safety tier {decision.EffectiveTier}, required {rule.RequiredTier}.");
            }
            return true;
        }

        internal static bool ShouldRemoveExisting(MonsterAI monster)
        {
            // The opposite default from ShouldAllow: each early return keeps the creature.
            if (!HasAuthoritativeState()) return false;
            if (monster == null || monster.IsEventCreature()) return false;
            if (IsSkaldHallArenaEnemy(monster)) return false;
            var character = monster.GetComponent<Character>();
            // Bosses and tamed creatures are never removed.
            if (character == null || character.IsBoss() || character.IsTamed()) return false;
            if (!SpawnRuleRegistry.TryGetCreatureSafetyRule(monster.gameObject.name, out SpawnRule rule)) return false;

            var settings = GetEffectiveSettings();
            if (!settings.Enabled || !SpawnRuleRegistry.IsGateEnabled(rule, settings)) return false;
            bool biomeMatches = TryGetBiome(monster.transform.position, out var biome) && (rule.NativeBiome & biome) != 0;
            var tiers = GetRelevantTiers(monster.transform.position, settings);
            return SpawnDecisionEngine.Evaluate(rule, settings, false, biomeMatches, tiers).Block;
        }

        private static bool IsSkaldHallArenaEnemy(MonsterAI monster)
        {
            var networkView = monster == null ? null : monster.GetComponent<ZNetView>();
            if (networkView == null || !networkView.IsValid()) return false;
            var zdo = networkView.GetZDO();
            return zdo != null && ArenaEnemyExemptionPolicy.IsSkaldHallArenaEnemy(
                zdo.GetInt(SkaldHallEnemyTagKey, 0), zdo.GetString(SkaldHallArenaIdKey, string.Empty),
                zdo.GetString(SkaldHallSessionIdKey, string.Empty), zdo.GetString(SkaldHallEnemyIdKey, string.Empty));
        }

        internal static bool HasAuthoritativeState()
        {
            var server = ZNet.instance;
            bool networkAvailable = server != null;
            bool isServer = networkAvailable && server.IsServer();
            return AuthoritativeStatePolicy.CanEnforce(
                networkAvailable, isServer, ClientProgressionState.HasServerSnapshot);
        }

        private static GateSettings GetEffectiveSettings()
        {
            var server = ZNet.instance;
            // The server reads live config; a client reads the settings last sent by the server.
            return server != null && server.IsServer() ? ModConfig.Snapshot() : ClientProgressionState.GetSettings();
        }

        private static List<ProgressionTier> GetRelevantTiers(UnityEngine.Vector3 spawnPoint, GateSettings settings)
        {
            // With ProtectLeastProgressedOnline, the single least-progressed online tier is used
            // for every spawn point; otherwise each nearby player contributes their own tier.
            if (settings.ProtectLeastProgressedOnline)
            {
                var server = ZNet.instance;
                var onlineWide = server != null && server.IsServer()
                    ? ProgressionSync.GetOnlineSafetyTier()
                    : ClientProgressionState.OnlineSafetyTier;
                return new List<ProgressionTier> { onlineWide };
            }

            return GetNearbyTiers(spawnPoint, settings.NearbyPlayerRadius);
        }

        private static List<ProgressionTier> GetNearbyTiers(UnityEngine.Vector3 spawnPoint, float radius)
        {
            var result = new List<ProgressionTier>();
            // Squared horizontal distance avoids a square root. For example, radius 50 gives 2500,
            // and a player 30 east and 40 north sits at 900+1600=2500, which is not greater, so it
            // counts.
            float radiusSq = radius * radius;
            var server = ZNet.instance;
            bool authoritative = server != null && server.IsServer();

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                var delta = player.transform.position - spawnPoint;
                // Height is ignored, so players above or below the point still count.
                if (delta.x * delta.x + delta.z * delta.z > radiusSq) continue;

                long playerId = player.GetPlayerID();
                var tier = authoritative
                    ? WorldStageDirector.Progression.ProgressionRegistry.GetTier(playerId)
                    : ClientProgressionState.GetTier(playerId);
                result.Add(tier);
            }
            // Empty when no player is in range; the list is passed to the decision engine as is.
            return result;
        }

        internal static bool TryGetBiome(UnityEngine.Vector3 spawnPoint, out NativeBiome biome)
        {
            biome = NativeBiome.Unknown;
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null)
            {
                try
                {
                    // Copied because GetGroundData takes the position by ref.
                    var sampledPoint = spawnPoint;
                    zoneSystem.GetGroundData(ref sampledPoint, out _, out var zoneBiome, out _, out _);
                    biome = ConvertBiome(zoneBiome);
                    // An Unknown result from loaded ground data falls through to the world
                    // generator.
                    if (biome != NativeBiome.Unknown) return true;
                }
                catch (Exception ex) { Plugin.Debug("Loaded-zone biome resolution failed: " + ex.Message); }
            }

            var generator = WorldGenerator.instance;
            if (generator == null) return false;
            try
            {
                // Fallback that reads the biome from the world generator at the same point.
                biome = ConvertBiome(generator.GetBiome(spawnPoint));
                return biome != NativeBiome.Unknown;
            }
            catch (Exception ex)
            {
                Plugin.Debug("World biome resolution failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps each game biome flag to the NativeBiome flag of the same name, so combined inputs
        /// give combined results, such as Meadows plus Swamp giving Meadows|Swamp. Biomes not
        /// listed give Unknown.
        /// </summary>
        private static NativeBiome ConvertBiome(Heightmap.Biome biome)
        {
            var result = NativeBiome.Unknown;
            if ((biome & Heightmap.Biome.Meadows) != 0) result |= NativeBiome.Meadows;
            if ((biome & Heightmap.Biome.BlackForest) != 0) result |= NativeBiome.BlackForest;
            if ((biome & Heightmap.Biome.Swamp) != 0) result |= NativeBiome.Swamp;
            if ((biome & Heightmap.Biome.Mountain) != 0) result |= NativeBiome.Mountain;
            if ((biome & Heightmap.Biome.Plains) != 0) result |= NativeBiome.Plains;
            if ((biome & Heightmap.Biome.Mistlands) != 0) result |= NativeBiome.Mistlands;
            if ((biome & Heightmap.Biome.AshLands) != 0) result |= NativeBiome.Ashlands;
            return result;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SpawnSystem), "Spawn",
        new[] { typeof(SpawnSystem.SpawnData), typeof(UnityEngine.Vector3), typeof(bool) })]
    internal static class AmbientSpawnPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(SpawnSystem.SpawnData critter, UnityEngine.Vector3 spawnPoint, bool eventSpawner)
        {
            // The torment check applies even to event spawns; after it, event spawns are always
            // allowed.
            if (!TormentSpawnerSafety.ShouldAllowSpawn(critter, spawnPoint)) return false;
            if (eventSpawner) return true;
            return RuntimeSpawnValidator.ShouldAllow(critter, spawnPoint, false);
        }
    }
}
