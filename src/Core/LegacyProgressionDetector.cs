/*
 * Builds boss-credit flags from a collection of unique keys by matching known Guardian Power names
 * case-insensitively. Each match adds its boss's flag. DetectHighest reduces the combined flags to
 * a single top tier through the registry.
 */
using System;
using System.Collections.Generic;

namespace WorldStageDirector.Core
{
    public static class LegacyProgressionDetector
    {
        /// <summary>
        /// Two keys map to Fader, and either sets the same bit. The array order does not affect the
        /// result because flags are OR-ed together.
        /// </summary>
        private static readonly KeyValuePair<string, ProgressionTier>[] GuardianPowerKeys =
            {
                new KeyValuePair<string, ProgressionTier>("GP_Eikthyr", ProgressionTier.Eikthyr),
                new KeyValuePair<string, ProgressionTier>("GP_TheElder", ProgressionTier.Elder),
                new KeyValuePair<string, ProgressionTier>("GP_Bonemass", ProgressionTier.Bonemass),
                new KeyValuePair<string, ProgressionTier>("GP_Moder", ProgressionTier.Moder),
                new KeyValuePair<string, ProgressionTier>("GP_Yagluth", ProgressionTier.Yagluth),
                new KeyValuePair<string, ProgressionTier>("GP_Queen", ProgressionTier.Queen),
                new KeyValuePair<string, ProgressionTier>("GP_Fader", ProgressionTier.Fader),
                new KeyValuePair<string, ProgressionTier>("GP_Ashlands", ProgressionTier.Fader),
            };

        /// <summary>
        /// Detects boss credits from recognized Guardian Power keys. GP_Ashlands also counts as a Fader signal.
        /// </summary>
        public static BossCreditFlags DetectFlags(IEnumerable<string> uniqueKeys)
        {
            // A null collection yields no flags instead of throwing.
            if (uniqueKeys == null) return BossCreditFlags.None;

            // The set removes duplicates and ignores case, so "gp_eikthyr" matches too.
            var seen = new HashSet<string>(uniqueKeys, StringComparer.OrdinalIgnoreCase);
            var flags = BossCreditFlags.None;
            foreach (var pair in GuardianPowerKeys)
            {
                if (seen.Contains(pair.Key)) flags |= BossDefinitionRegistry.FlagFor(pair.Value);
            }

            return flags;
        }

        public static ProgressionTier DetectHighest(IEnumerable<string> uniqueKeys)
        {
            return BossDefinitionRegistry.HighestTier(DetectFlags(uniqueKeys));
        }
    }
}
