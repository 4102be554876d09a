/*
 * Defines the shared rules for boss progression. A fixed table links each of seven bosses to a
 * progression tier, a defeat key, a guardian power, a trophy and a boss prefab. Any of those names
 * can be looked up ignoring case, and tiers convert to and from a bit-flag set of boss credits.
 * Each tier owns one bit in table order, so flag arithmetic stays consistent with the table. Two
 * small policies decide arena-enemy exemption and whether authoritative state exists and can be
 * enforced.
 */
namespace WorldStageDirector.Core
{
    /// <summary>
    /// An exemption needs all four conditions at once; because &amp;&amp; short-circuits, a wrong
    /// tag skips GUID parsing entirely, and a single malformed identifier is enough to refuse.
    /// </summary>
    public static class ArenaEnemyExemptionPolicy
    {
        /// <summary>
        /// An arena enemy carries tag 1 and valid GUID identifiers for its arena, session
        /// and enemy. Malformed partial identity never becomes an exemption.
        /// </summary>
        public static bool IsSkaldHallArenaEnemy(
            int enemyTag,
            string arenaId,
            string sessionId,
            string enemyId)
        {
            return enemyTag == 1 &&
                IsGuid(arenaId) &&
                IsGuid(sessionId) &&
                IsGuid(enemyId);
        }

        /// <summary>
        /// Null, empty and whitespace-only input is rejected before parsing; any other text must
        /// parse as a GUID in a format Guid.TryParse accepts.
        /// </summary>
        private static bool IsGuid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                System.Guid.TryParse(value, out _);
        }
    }

    internal static class AuthoritativeStatePolicy
    {
        /// <summary>
        /// Zero is the absent-registry sentinel and never counts as a world snapshot.
        /// </summary>
        internal static bool IsValidWorldSnapshot(long worldUid)
        {
            return worldUid != 0;
        }

        /// <summary>
        /// Enforcement requires an available network and either server authority or a
        /// received server snapshot.
        /// </summary>
        internal static bool CanEnforce(bool networkAvailable, bool isServer, bool hasServerSnapshot)
        {
            // A client holding a server snapshot may enforce without being the server, but with no
            // network available nothing is enforced, whatever the other two flags say.
            return networkAvailable && (isServer || hasServerSnapshot);
        }
    }

    /// <summary>
    /// Immutable record of one boss's identifiers; the registry holds exactly one instance per boss
    /// tier.
    /// </summary>
    public sealed class BossDefinition
    {
        public BossDefinition(
            ProgressionTier tier,
            string defeatKey,
            string guardianPowerName,
            string trophyPrefabName,
            string bossPrefabName)
        {
            Tier = tier;
            DefeatKey = defeatKey;
            GuardianPowerName = guardianPowerName;
            TrophyPrefabName = trophyPrefabName;
            BossPrefabName = bossPrefabName;
        }

        public ProgressionTier Tier { get; }
        public string DefeatKey { get; }
        public string GuardianPowerName { get; }
        public string TrophyPrefabName { get; }
        public string BossPrefabName { get; }
    }

    public static class BossDefinitionRegistry
    {
        /// <summary>
        /// Order matters: TryFromTier and the credit-flag arithmetic treat position i as the boss
        /// for tier value i + 1, so entries must stay in tier order from Eikthyr to Fader with no
        /// gaps.
        /// </summary>
        private static readonly BossDefinition[] Definitions =
        {
            new BossDefinition(
                ProgressionTier.Eikthyr,
                "defeated_eikthyr",
                "GP_Eikthyr",
                "TrophyEikthyr",
                "Eikthyr"),
            new BossDefinition(
                ProgressionTier.Elder,
                "defeated_gdking",
                "GP_TheElder",
                "TrophyTheElder",
                "gd_king"),
            new BossDefinition(
                ProgressionTier.Bonemass,
                "defeated_bonemass",
                "GP_Bonemass",
                "TrophyBonemass",
                "Bonemass"),
            new BossDefinition(
                ProgressionTier.Moder,
                "defeated_dragon",
                "GP_Moder",
                "TrophyDragonQueen",
                "Dragon"),
            new BossDefinition(
                ProgressionTier.Yagluth,
                "defeated_goblinking",
                "GP_Yagluth",
                "TrophyGoblinKing",
                "GoblinKing"),
            new BossDefinition(
                ProgressionTier.Queen,
                "defeated_queen",
                "GP_Queen",
                "TrophySeekerQueen",
                "SeekerQueen"),
            new BossDefinition(
                ProgressionTier.Fader,
                "defeated_fader",
                "GP_Ashlands",
                "TrophyFader",
                "Fader")
        };

        /// <summary>
        /// Static field initializers run in textual order, so Definitions is already filled when
        /// these four lookup maps are built from it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BossDefinition> ByDefeatKey =
            Build(definition => definition.DefeatKey);
        private static readonly System.Collections.Generic.Dictionary<string, BossDefinition> ByGuardianPower =
            Build(definition => definition.GuardianPowerName);
        private static readonly System.Collections.Generic.Dictionary<string, BossDefinition> ByTrophy =
            Build(definition => definition.TrophyPrefabName);
        private static readonly System.Collections.Generic.Dictionary<string, BossDefinition> ByBossPrefab =
            Build(definition => definition.BossPrefabName);

        /// <summary>
        /// Runs after every field initializer, so ByGuardianPower already exists; it adds a second
        /// guardian-power name that resolves to the Fader entry alongside GP_Ashlands.
        /// </summary>
        static BossDefinitionRegistry()
        {
            ByGuardianPower["GP_Fader"] = Definitions[6];
        }

        public static System.Collections.Generic.IReadOnlyList<BossDefinition> All => Definitions;

        public static bool TryFromDefeatKey(string defeatKey, out BossDefinition definition)
        {
            return TryGet(ByDefeatKey, defeatKey, out definition);
        }

        public static bool TryFromGuardianPower(string guardianPowerName, out BossDefinition definition)
        {
            return TryGet(ByGuardianPower, guardianPowerName, out definition);
        }

        public static bool TryFromTrophy(string trophyPrefabName, out BossDefinition definition)
        {
            return TryGet(ByTrophy, trophyPrefabName, out definition);
        }

        public static bool TryFromBossPrefab(string bossPrefabName, out BossDefinition definition)
        {
            return TryGet(ByBossPrefab, bossPrefabName, out definition);
        }

        /// <summary>
        /// Indexes the table directly by tier value minus one; None and any value past Fader return
        /// false with a null definition.
        /// </summary>
        public static bool TryFromTier(ProgressionTier tier, out BossDefinition definition)
        {
            if (tier > ProgressionTier.None && tier <= ProgressionTier.Fader)
            {
                definition = Definitions[(int)tier - 1];
                return true;
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Each boss tier owns one bit shifted by its table position: if Eikthyr is 1, Eikthyr
        /// gives 1 and Bonemass (3) gives 1 &lt;&lt; 2 = 4. Out-of-range tiers give None instead of
        /// a stray bit.
        /// </summary>
        public static BossCreditFlags FlagFor(ProgressionTier tier)
        {
            return tier >= ProgressionTier.Eikthyr && tier <= ProgressionTier.Fader
                ? (BossCreditFlags)(1 << ((int)tier - 1))
                : BossCreditFlags.None;
        }

        /// <summary>
        /// Builds the mask of every tier up to and including the given one: tier 3 gives (1
        /// &lt;&lt; 3) - 1 = 7, the bits for the first three bosses. Tiers at or past Fader return
        /// All directly rather than shifting past the defined bits.
        /// </summary>
        public static BossCreditFlags AllThrough(ProgressionTier tier)
        {
            if (tier <= ProgressionTier.None) return BossCreditFlags.None;
            return tier >= ProgressionTier.Fader
                ? BossCreditFlags.All
                : (BossCreditFlags)((1 << (int)tier) - 1);
        }

        public static bool Contains(BossCreditFlags flags, ProgressionTier tier)
        {
            var required = FlagFor(tier);
            // Checking for None first keeps an out-of-range tier from counting as present, since
            // any flags ANDed with None equal None.
            return required != BossCreditFlags.None && (flags & required) == required;
        }

        public static bool IsValid(BossCreditFlags flags)
        {
            // Valid only means no bit lies outside All; an empty set passes, so callers needing at
            // least one credit test None separately.
            return (flags & ~BossCreditFlags.All) == 0;
        }

        /// <summary>
        /// The highest boss tier whose credit flag is set.
        /// </summary>
        public static ProgressionTier HighestTier(BossCreditFlags flags)
        {
            // Scans downward so the first hit is the highest; flags 5 (first and third bits)
            // return the third tier, and an empty set returns None.
            for (var tier = ProgressionTier.Fader; tier >= ProgressionTier.Eikthyr; tier--)
            {
                if (Contains(flags, tier)) return tier;
            }

            return ProgressionTier.None;
        }

        private static System.Collections.Generic.Dictionary<string, BossDefinition> Build(
            System.Func<BossDefinition, string> keySelector)
        {
            // Keys compare ignoring case; if two definitions shared a key, the later one would
            // replace the earlier in the map.
            var map = new System.Collections.Generic.Dictionary<string, BossDefinition>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var definition in Definitions)
                map[keySelector(definition)] = definition;
            return map;
        }

        private static bool TryGet(
            System.Collections.Generic.Dictionary<string, BossDefinition> map,
            string key,
            out BossDefinition definition)
        {
            // Null and whitespace keys fail before lookup, and surrounding spaces are trimmed, so
            // " trophyeikthyr " still finds the Eikthyr entry through the trophy map.
            if (!string.IsNullOrWhiteSpace(key) && map.TryGetValue(key.Trim(), out definition))
                return true;

            definition = null;
            return false;
        }
    }
}
