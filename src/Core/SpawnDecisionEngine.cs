/*
 * Decides whether a managed spawn is blocked. The checks run in a fixed order: disabled settings,
 * event spawner, unmanaged creature, disabled gate, native biome, and no nearby players. Each of
 * these allows the spawn with its own reason and tier None. Otherwise nearby tiers are reduced to
 * a single tier and compared with the rule's required tier.
 */
using System.Collections.Generic;

namespace WorldStageDirector.Core
{
    public sealed class SpawnDecision
    {
        public SpawnDecision(bool block, SpawnDecisionReason reason, ProgressionTier effectiveTier)
        {
            Block = block;
            Reason = reason;
            EffectiveTier = effectiveTier;
        }

        public bool Block { get; }
        public SpawnDecisionReason Reason { get; }
        public ProgressionTier EffectiveTier { get; }
    }

    public static class SpawnDecisionEngine
    {
        public static SpawnDecision Evaluate(SpawnRule rule, GateSettings settings,
            bool eventSpawner, bool inNativeBiome, IReadOnlyList<ProgressionTier> nearbyTiers)
        {
            // Event ancestry is checked before managed lookups: a player can deliberately start an event
            // in its native biome. Truly natural spawns remain on the biome/world-progression path.
            if (settings == null || !settings.Enabled)
            {
                return Allow(SpawnDecisionReason.AllowedDisabled);
            }

            if (eventSpawner)
            {
                return Allow(SpawnDecisionReason.AllowedEvent);
            }

            if (rule == null)
            {
                return Allow(SpawnDecisionReason.AllowedUnmanaged);
            }

            if (!SpawnRuleRegistry.IsGateEnabled(rule, settings))
            {
                return Allow(SpawnDecisionReason.AllowedGateDisabled);
            }

            if (inNativeBiome)
            {
                return Allow(SpawnDecisionReason.AllowedNativeBiome);
            }

            if (nearbyTiers == null || nearbyTiers.Count == 0)
            {
                return Allow(SpawnDecisionReason.AllowedNoNearbyPlayers);
            }

            // For example, tiers [Moder, Eikthyr] reduce to Eikthyr in lowest mode and Moder in
            // highest mode. A Yagluth rule is blocked in both modes.
            ProgressionTier nearbyTier = nearbyTiers[0];
            for (int i = 1; i < nearbyTiers.Count; i++)
            {
                ProgressionTier candidate = nearbyTiers[i];
                if (settings.UseLowestNearbyProgression)
                {
                    if (candidate < nearbyTier) nearbyTier = candidate;
                }
                else if (candidate > nearbyTier)
                {
                    nearbyTier = candidate;
                }
            }

            // A tie allows the spawn: a player exactly at the required tier qualifies.
            if (nearbyTier >= rule.RequiredTier)
            {
                return new SpawnDecision(false, SpawnDecisionReason.AllowedProgression, nearbyTier);
            }

            return new SpawnDecision(true, SpawnDecisionReason.BlockedProgression, nearbyTier);
        }

        private static SpawnDecision Allow(SpawnDecisionReason reason)
        {
            // Early allows report tier None because no nearby tier was computed.
            return new SpawnDecision(false, reason, ProgressionTier.None);
        }
    }
}
