/*
 * Holds a fixed table of spawn rules keyed by global key and normalized prefab. The key is trimmed
 * and lowercased. The prefab keeps only letters and digits, lowercased, with a trailing "clone"
 * removed. For a prefab not in the table, a recognized defeated_* key still yields a rule with an
 * unknown native biome, except for Odin. A second index by prefab alone serves creature safety,
 * and IsGateEnabled maps rule tiers to the settings toggles.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WorldStageDirector.Core
{
    public sealed class SpawnRule
    {
        public SpawnRule(string requiredGlobalKey, string prefabName, ProgressionTier requiredTier,
            NativeBiome nativeBiome)
        {
            RequiredGlobalKey = requiredGlobalKey;
            PrefabName = prefabName;
            RequiredTier = requiredTier;
            NativeBiome = nativeBiome;
        }

        public string RequiredGlobalKey { get; }
        public string PrefabName { get; }
        public ProgressionTier RequiredTier { get; }
        public NativeBiome NativeBiome { get; }
    }

    public static class SpawnRuleRegistry
    {
        /// <summary>
        /// Static initializers run in textual order, so Rules is built before the safety index
        /// reads it. Reordering these fields would leave Rules null during
        /// BuildCreatureSafetyRules.
        /// </summary>
        private static readonly Dictionary<string, SpawnRule> Rules = BuildRules();
        private static readonly Dictionary<string, SpawnRule> CreatureSafetyRules =
            BuildCreatureSafetyRules();

        public static bool TryGet(string requiredGlobalKey, string prefabName, out SpawnRule rule)
        {
            string key = BuildKey(requiredGlobalKey, prefabName);
            if (Rules.TryGetValue(key, out rule)) return true;

            // Odin is never treated as a progression-managed creature.
            string normalizedPrefab = NormalizePrefab(prefabName);
            // This runs after the exact lookup but before the fallback, so Odin never receives a
            // rule built from its global key.
            if (normalizedPrefab == "odin")
            {
                rule = null;
                return false;
            }

            if (TryGetRequiredTier(requiredGlobalKey, out var tier))
            {
                // The fallback rule carries NativeBiome.Unknown.
                rule = new SpawnRule(requiredGlobalKey, prefabName, tier, NativeBiome.Unknown);
                return true;
            }

            rule = null;
            return false;
        }

        /// <summary>Resolves only verified progression-managed creatures for combat-entry immunity.</summary>
        public static bool TryGetCreatureSafetyRule(string prefabName, out SpawnRule rule)
        {
            return CreatureSafetyRules.TryGetValue(NormalizePrefab(prefabName), out rule);
        }

        public static bool TryGetRequiredTier(string requiredGlobalKey, out ProgressionTier tier)
        {
            // Null becomes empty and falls to the default case, giving None and false.
            switch ((requiredGlobalKey ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "defeated_eikthyr":
                    tier = ProgressionTier.Eikthyr;
                    return true;
                case "defeated_gdking":
                    tier = ProgressionTier.Elder;
                    return true;
                case "defeated_bonemass":
                    tier = ProgressionTier.Bonemass;
                    return true;
                case "defeated_dragon":
                    tier = ProgressionTier.Moder;
                    return true;
                case "defeated_goblinking":
                    tier = ProgressionTier.Yagluth;
                    return true;
                case "defeated_queen":
                    tier = ProgressionTier.Queen;
                    return true;
                case "defeated_fader":
                    tier = ProgressionTier.Fader;
                    return true;
                default:
                    tier = ProgressionTier.None;
                    return false;
            }
        }

        /// <summary>Returns whether a rule belongs to an enabled gate toggle.</summary>
        public static bool IsGateEnabled(SpawnRule rule, GateSettings settings)
        {
            if (rule == null || settings == null) return false;

            // Eikthyr, Elder, Bonemass, Moder and None all fall to the early-game toggle.
            switch (rule.RequiredTier)
            {
                case ProgressionTier.Yagluth:
                    return settings.GateYagluthRoamers;
                case ProgressionTier.Queen:
                    return settings.GateQueenRoamers;
                case ProgressionTier.Fader:
                    return settings.GateFaderRoamers;
                default:
                    return settings.GateEarlyGameRoamers;
            }
        }

        public static string NormalizePrefab(string value)
        {
            // Null, empty or whitespace input normalizes to an empty string.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Punctuation is dropped. For example, "Greydwarf_Elite(Clone)" becomes
                // "greydwarfeliteclone".
                if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            }

            string normalized = builder.ToString();
            const string cloneSuffix = "clone";
            if (normalized.Length >= cloneSuffix.Length && normalized.EndsWith(cloneSuffix, StringComparison.Ordinal))
            {
                // Only a trailing "clone" is removed, so "greydwarfeliteclone" becomes
                // "greydwarfelite".
                normalized = normalized.Substring(0, normalized.Length - cloneSuffix.Length);
            }

            return normalized;
        }

        private static Dictionary<string, SpawnRule> BuildRules()
        {
            // Ordinal comparison is enough because BuildKey already lowercases both parts.
            var rules = new Dictionary<string, SpawnRule>(StringComparer.Ordinal);

            Add(rules, "defeated_eikthyr", "Greydwarf", ProgressionTier.Eikthyr, NativeBiome.BlackForest);
            Add(rules, "defeated_gdking", "Draugr", ProgressionTier.Elder, NativeBiome.Swamp);
            Add(rules, "defeated_gdking", "Greydwarf_Elite", ProgressionTier.Elder, NativeBiome.BlackForest);
            Add(rules, "defeated_gdking", "Greydwarf_Shaman", ProgressionTier.Elder, NativeBiome.BlackForest);
            Add(rules, "defeated_bonemass", "Skeleton", ProgressionTier.Bonemass,
                NativeBiome.BlackForest | NativeBiome.Swamp);
            Add(rules, "defeated_goblinking", "Goblin", ProgressionTier.Yagluth, NativeBiome.Plains);
            Add(rules, "defeated_queen", "Seeker", ProgressionTier.Queen, NativeBiome.Mistlands);
            Add(rules, "defeated_queen", "SeekerBrood", ProgressionTier.Queen, NativeBiome.Mistlands);
            Add(rules, "defeated_queen", "Tick", ProgressionTier.Queen, NativeBiome.Mistlands);
            Add(rules, "defeated_fader", "Charred_Archer", ProgressionTier.Fader, NativeBiome.Ashlands);
            Add(rules, "defeated_fader", "Charred_Melee", ProgressionTier.Fader, NativeBiome.Ashlands);

            return rules;
        }

        private static Dictionary<string, SpawnRule> BuildCreatureSafetyRules()
        {
            var rules = new Dictionary<string, SpawnRule>(StringComparer.Ordinal);
            foreach (var rule in Rules.Values)
            {
                // The indexer lets a later rule overwrite one with the same normalized prefab.
                // Every prefab in the current table normalizes differently, so each gets its own
                // entry.
                rules[NormalizePrefab(rule.PrefabName)] = rule;
            }

            return rules;
        }

        private static void Add(Dictionary<string, SpawnRule> rules, string globalKey,
            string prefab, ProgressionTier tier, NativeBiome biome)
        {
            var rule = new SpawnRule(globalKey, prefab, tier, biome);
            // Add throws on a repeated key-and-prefab pair, which would fail the type's static
            // initialization.
            rules.Add(BuildKey(globalKey, prefab), rule);
        }

        private static string BuildKey(string globalKey, string prefab)
        {
            // For example, ("defeated_gdking", "Greydwarf_Elite") gives
            // "defeated_gdking|greydwarfelite".
            return (globalKey ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                NormalizePrefab(prefab);
        }
    }
}
