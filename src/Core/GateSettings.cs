/*
 * Mutable set of gate, progression, trophy and logging options with their defaults. Clone copies
 * every property into a new instance, so a consumer can hold a snapshot that later edits to the
 * original do not change.
 */
namespace WorldStageDirector.Core
{
    /// <summary>
    /// Validated runtime options consumed by the pure spawn-decision service.
    /// </summary>
    public sealed class GateSettings
    {
        /// <summary>
        /// When false, SpawnDecisionEngine allows every spawn with AllowedDisabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Defaults to 100.
        /// </summary>
        public float NearbyPlayerRadius { get; set; } = 100f;
        public bool ProtectLeastProgressedOnline { get; set; } = true;
        /// <summary>
        /// SpawnDecisionEngine compares a rule against the lowest nearby tier when this is true and
        /// the highest when it is false.
        /// </summary>
        public bool UseLowestNearbyProgression { get; set; } = true;
        /// <summary>
        /// SpawnRuleRegistry.IsGateEnabled reads this for Yagluth-tier rules.
        /// </summary>
        public bool GateYagluthRoamers { get; set; } = true;
        /// <summary>
        /// Read for Queen-tier rules.
        /// </summary>
        public bool GateQueenRoamers { get; set; } = true;
        /// <summary>
        /// Read for Fader-tier rules.
        /// </summary>
        public bool GateFaderRoamers { get; set; } = true;
        /// <summary>
        /// Covers every rule tier other than Yagluth, Queen and Fader.
        /// </summary>
        public bool GateEarlyGameRoamers { get; set; } = true;
        public bool BlockTormentSpawnersOutsideAshlands { get; set; } = true;
        public bool LimitRaidsToOnlineProgression { get; set; } = true;
        public bool BossProgressionEnabled { get; set; } = true;
        public bool AutoEnablePlayerEvents { get; set; } = true;
        /// <summary>
        /// Defaults to 100.
        /// </summary>
        public float BossKillWitnessRadius { get; set; } = 100f;
        /// <summary>
        /// Defaults to 25.
        /// </summary>
        public float SacrificeTrophyRange { get; set; } = 25f;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool BossLootOnSacrifice { get; set; }

        /// <summary>Keep the item in the victim's drop (vanilla) or preserve it for the killer.</summary>
        public CreditedPlayerDropMode CreditedPlayerDeathDrops { get; set; } =
            CreditedPlayerDropMode.ReservedLoot;

        /// <summary>Hard ceiling used to discard delayed bonus rolls whose Trophy has expired.</summary>
        public float SacrificeLootDelaySeconds { get; set; } = 12f;

        /// <summary>Negative preserves the original Trophy weight.</summary>
        public float BossTrophyWeight { get; set; } = -1f;

        /// <summary>A valid value is 1..100; 1 preserves exact one-Trophy-per-stack semantics.</summary>
        public int BossTrophyMaxStackSize { get; set; } = 1;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool BossTrophyAutoPickup { get; set; }
        public TrophyPortalRestriction BossTrophyPortalRestriction { get; set; } =
            TrophyPortalRestriction.Vanilla;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool VerboseLogging { get; set; }
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool LogBlockedSpawns { get; set; } = true;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool LogAllowedProgressionSpawns { get; set; }

        /// <summary>
        /// Every property must be listed here. One left out would silently take its default in the
        /// clone.
        /// </summary>
        public GateSettings Clone() => new GateSettings
        {
            Enabled = Enabled,
            NearbyPlayerRadius = NearbyPlayerRadius,
            ProtectLeastProgressedOnline = ProtectLeastProgressedOnline,
            UseLowestNearbyProgression = UseLowestNearbyProgression,
            GateYagluthRoamers = GateYagluthRoamers,
            GateQueenRoamers = GateQueenRoamers,
            GateFaderRoamers = GateFaderRoamers,
            GateEarlyGameRoamers = GateEarlyGameRoamers,
            BlockTormentSpawnersOutsideAshlands = BlockTormentSpawnersOutsideAshlands,
            LimitRaidsToOnlineProgression = LimitRaidsToOnlineProgression,
            BossProgressionEnabled = BossProgressionEnabled,
            AutoEnablePlayerEvents = AutoEnablePlayerEvents,
            BossKillWitnessRadius = BossKillWitnessRadius,
            SacrificeTrophyRange = SacrificeTrophyRange,
            BossLootOnSacrifice = BossLootOnSacrifice,
            CreditedPlayerDeathDrops = CreditedPlayerDeathDrops,
            SacrificeLootDelaySeconds = SacrificeLootDelaySeconds,
            BossTrophyWeight = BossTrophyWeight,
            BossTrophyMaxStackSize = BossTrophyMaxStackSize,
            BossTrophyAutoPickup = BossTrophyAutoPickup,
            BossTrophyPortalRestriction = BossTrophyPortalRestriction,
            VerboseLogging = VerboseLogging,
            LogBlockedSpawns = LogBlockedSpawns,
            LogAllowedProgressionSpawns = LogAllowedProgressionSpawns
        };
    }
}
