/*
 * Finds the progression tier a raid needs, first from its required global keys and then from a
 * short table of event names. It also exempts the charred-spawner event when its biome includes
 * Ashlands.
 */
using System;
using System.Collections.Generic;

namespace WorldStageDirector.Core
{
    public static class RaidRuleRegistry
    {
        private static readonly Dictionary<string, ProgressionTier> ExplicitTiers =
            new Dictionary<string, ProgressionTier>(StringComparer.OrdinalIgnoreCase)
            {
                ["army_eikthyr"] = ProgressionTier.None,
                ["hildirboss1"] = ProgressionTier.Eikthyr,
                ["hildirboss2"] = ProgressionTier.Bonemass,
                ["hildirboss3"] = ProgressionTier.Moder
            };

        public static bool TryGetRequiredTier(string eventName, IEnumerable<string> requiredGlobalKeys,
            out ProgressionTier tier)
        {
            // The highest recognized key wins. For example, defeated_gdking together with
            // defeated_bonemass gives Bonemass.
            bool found = false;
            tier = ProgressionTier.None;

            if (requiredGlobalKeys != null)
            {
                foreach (string globalKey in requiredGlobalKeys)
                {
                    if (!SpawnRuleRegistry.TryGetRequiredTier(globalKey, out var keyTier)) continue;
                    if (!found || keyTier > tier) tier = keyTier;
                    found = true;
                }
            }

            if (found) return true;
            // Used only when no key was recognized. army_eikthyr still returns true, with tier
            // None.
            return ExplicitTiers.TryGetValue((eventName ?? string.Empty).Trim(), out tier);
        }

        public static bool IsProgressionExempt(string eventName, NativeBiome eventBiome) =>
            string.Equals((eventName ?? string.Empty).Trim(), "army_charredspawners",
                StringComparison.OrdinalIgnoreCase) &&
            (eventBiome & NativeBiome.Ashlands) != 0;
    }
}
