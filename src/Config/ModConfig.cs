/*
 * Binds every setting of the mod to the BepInEx config file, grouped into sections, with allowed
 * ranges on the numeric entries. Snapshot copies the current values into a GateSettings object for
 * the rest of the mod. Bind must run before Snapshot, because the static entries stay null until
 * Bind assigns them. Every entry is subscribed to one shared handler, so changing any setting
 * reapplies trophy rules to loaded prefabs, refreshes loaded boss stones and broadcasts state to
 * clients. Of the two entries described as legacy, Snapshot overrides only BossLootOnSacrifice,
 * always to false.
 */
using BepInEx.Configuration;
using WorldStageDirector.Bosses;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Config
{
    internal static class ModConfig
    {
        /// <summary>
        /// These entries are read elsewhere through .Value; until Bind runs they are null, and
        /// reading them throws.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> NearbyPlayerRadius;
        internal static ConfigEntry<bool> ProtectLeastProgressedOnline;
        internal static ConfigEntry<bool> UseLowestNearbyProgression;
        internal static ConfigEntry<bool> GateYagluthRoamers;
        internal static ConfigEntry<bool> GateQueenRoamers;
        internal static ConfigEntry<bool> GateFaderRoamers;
        internal static ConfigEntry<bool> GateEarlyGameRoamers;
        internal static ConfigEntry<bool> BlockTormentSpawnersOutsideAshlands;
        internal static ConfigEntry<bool> LimitRaidsToOnlineProgression;
        internal static ConfigEntry<bool> BossProgressionEnabled;
        internal static ConfigEntry<bool> AutoEnablePlayerEvents;
        internal static ConfigEntry<float> BossKillWitnessRadius;
        internal static ConfigEntry<float> SacrificeTrophyRange;
        internal static ConfigEntry<bool> BossLootOnSacrifice;
        internal static ConfigEntry<CreditedPlayerDropMode> CreditedPlayerDeathDrops;
        internal static ConfigEntry<float> SacrificeLootDelaySeconds;
        internal static ConfigEntry<float> BossTrophyWeight;
        internal static ConfigEntry<int> BossTrophyMaxStackSize;
        internal static ConfigEntry<bool> BossTrophyAutoPickup;
        internal static ConfigEntry<TrophyPortalRestriction> BossTrophyPortalRestriction;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> LogBlockedSpawns;
        internal static ConfigEntry<bool> LogAllowedProgressionSpawns;

        internal static void Bind(ConfigFile config)
        {
            // Section and key together identify an entry, so General/Enabled is separate from the
            // Boss Progression/Enabled entry bound below.
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch. The server value is authoritative and is synchronized to clients.");
            // With AcceptableValueRange, BepInEx keeps the value within 10 to 300, so a file value
            // of 500 is clamped to 300.
            NearbyPlayerRadius = config.Bind("Progression", "NearbyPlayerRadius", 100f,
                new ConfigDescription("Players within this horizontal distance of an ambient spawn influence its progression gate.",
                    new AcceptableValueRange<float>(10f, 300f)));
            ProtectLeastProgressedOnline = config.Bind("Progression", "ProtectLeastProgressedOnline", true,
                "When true, the least-progressed currently connected character is the server-wide safety ceiling for boss-key ambient roamers.");
            // Both this and ProtectLeastProgressedOnline are always copied into the snapshot; how
            // they combine is decided by the code that reads GateSettings.
            UseLowestNearbyProgression = config.Bind("Progression", "UseLowestNearbyProgression", true,
                "Used only when ProtectLeastProgressedOnline is false. Chooses the least- or most-progressed nearby character.");
            GateYagluthRoamers = config.Bind("Spawn Gates", "GateYagluthRoamers", true,
                "Gate post-Yagluth Fulings outside the Plains.");
            GateQueenRoamers = config.Bind("Spawn Gates", "GateQueenRoamers", true,
                "Gate post-Queen Seekers, Seeker Broods, and Ticks outside the Mistlands.");
            GateFaderRoamers = config.Bind("Spawn Gates", "GateFaderRoamers", true,
                "Gate post-Fader Charred outside the Ashlands.");
            GateEarlyGameRoamers = config.Bind("Spawn Gates", "GateEarlyGameRoamers", true,
                "Gate the Eikthyr, Elder, Bonemass, and Moder boss-key ambient-roamer families.");
            BlockTormentSpawnersOutsideAshlands = config.Bind("Raid Safety", "BlockTormentSpawnersOutsideAshlands", true,
                "Prevent event Monuments of Torment from spawning outside the Ashlands and remove loaded event monuments found there.");
            LimitRaidsToOnlineProgression = config.Bind("Raid Safety", "LimitRaidsToOnlineProgression", true,
                "Allow a managed random raid only when every connected character has turned in at least the boss trophy tier that unlocks it. The Monument of Torment raid is always allowed in the Ashlands.");
            // This key, Enabled, belongs to the Boss Progression section, so it is a separate
            // entry from the master switch above.
            BossProgressionEnabled = config.Bind("Boss Progression", "Enabled", true,
                "Delay personal and world boss progression until a participating player sacrifices the matching trophy at its Forsaken altar.");
            AutoEnablePlayerEvents = config.Bind("Boss Progression", "AutoEnablePlayerEvents", true,
                "Enable Valheim's PlayerEvents world modifier on server startup, preserving per-player raid requirement behavior.");
            // Limited to 10 to 300, the same bounds as NearbyPlayerRadius, and clamped the same
            // way.
            BossKillWitnessRadius = config.Bind("Boss Progression", "BossKillWitnessRadius", 100f,
                new ConfigDescription("Every connected player who damaged this boss and is within this horizontal distance when it dies receives a kill receipt, a personally reserved trophy, and a personal normal loot roll, unless that character already completed the boss offering.",
                    new AcceptableValueRange<float>(10f, 300f)));
            // This range is narrower, 10 to 50, so a value above 50 in the file becomes 50.
            SacrificeTrophyRange = config.Bind("Boss Progression", "SacrificeTrophyRange", 25f,
                new ConfigDescription("The offering player must be within this horizontal distance of the matching altar to receive their own personal boss credit.",
                    new AcceptableValueRange<float>(10f, 50f)));
            // Still bound so the key stays in the file, but Snapshot does not read it: the copy
            // always holds false.
            BossLootOnSacrifice = config.Bind("Boss Progression", "BossLootOnSacrifice", false,
                "Legacy setting retained for compatibility; ignored. Boss loot drops at death, including when an older configuration saved true.");
            // An enum entry is stored in the file by its value name, such as ReservedLoot, and
            // only a valid name of CreditedPlayerDropMode can be loaded.
            CreditedPlayerDeathDrops = config.Bind("Boss Progression", "CreditedPlayerDeathDrops", CreditedPlayerDropMode.ReservedLoot,
                "Controls later boss kills for players who already completed that offering. Nothing gives no drop. ReservedLoot (default) gives one normal personally reserved loot roll, but no trophy or receipt.");
            // Unlike BossLootOnSacrifice, this value is still copied into the snapshot as
            // configured, within 0 to 30.
            SacrificeLootDelaySeconds = config.Bind("Boss Progression", "SacrificeLootDelaySeconds", 12f,
                new ConfigDescription("Legacy setting retained for compatibility; ignored. Trophy offerings do not award loot.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // -1 is the bottom of the allowed range and, per its description, marks "keep the
            // prefab's own weight" rather than a real weight, so the consuming code must treat it
            // as a special case.
            BossTrophyWeight = config.Bind("Boss Trophies", "Weight", -1f,
                new ConfigDescription("Weight of managed boss trophies. -1 preserves each trophy's loaded vanilla weight; an older configured value remains compatible.",
                    new AcceptableValueRange<float>(-1f, 3000f)));
            // Limited to 1 to 99, so a configured 0 becomes 1.
            BossTrophyMaxStackSize = config.Bind("Boss Trophies", "MaxStackSize", 1,
                new ConfigDescription("Maximum stack size of managed boss trophies.",
                    new AcceptableValueRange<int>(1, 99)));
            BossTrophyAutoPickup = config.Bind("Boss Trophies", "AutoPickup", false,
                "Allow managed boss trophies to be collected by automatic pickup.");
            // Stored by enum name, like CreditedPlayerDeathDrops. Vanilla is the default, and the
            // other names select portal blocking as the description lists.
            BossTrophyPortalRestriction = config.Bind("Boss Trophies", "PortalRestriction", TrophyPortalRestriction.Vanilla,
                "Vanilla preserves each trophy's loaded teleport behavior. None allows every portal, WoodOnly blocks wooden portals, and WoodAndStone blocks every portal. Older configured values remain compatible.");
            VerboseLogging = config.Bind("Debug", "VerboseLogging", false,
                "Log protocol, discovery, and validation detail at Info level.");
            LogBlockedSpawns = config.Bind("Debug", "LogBlockedSpawns", true,
                "Log each managed ambient spawn blocked for progression.");
            LogAllowedProgressionSpawns = config.Bind("Debug", "LogAllowedProgressionSpawns", false,
                "Log managed ambient spawns allowed by nearby progression. This can be noisy.");

            // Every entry bound above is subscribed, including the debug and legacy ones, so a
            // change to any of them runs the full refresh in OnSettingChanged. A newly added entry
            // needs its own Subscribe call to trigger it.
            Subscribe(Enabled);
            Subscribe(NearbyPlayerRadius);
            Subscribe(ProtectLeastProgressedOnline);
            Subscribe(UseLowestNearbyProgression);
            Subscribe(GateYagluthRoamers);
            Subscribe(GateQueenRoamers);
            Subscribe(GateFaderRoamers);
            Subscribe(GateEarlyGameRoamers);
            Subscribe(BlockTormentSpawnersOutsideAshlands);
            Subscribe(LimitRaidsToOnlineProgression);
            Subscribe(BossProgressionEnabled);
            Subscribe(AutoEnablePlayerEvents);
            Subscribe(BossKillWitnessRadius);
            Subscribe(SacrificeTrophyRange);
            Subscribe(BossLootOnSacrifice);
            Subscribe(CreditedPlayerDeathDrops);
            Subscribe(SacrificeLootDelaySeconds);
            Subscribe(BossTrophyWeight);
            Subscribe(BossTrophyMaxStackSize);
            Subscribe(BossTrophyAutoPickup);
            Subscribe(BossTrophyPortalRestriction);
            Subscribe(VerboseLogging);
            Subscribe(LogBlockedSpawns);
            Subscribe(LogAllowedProgressionSpawns);
        }

        internal static GateSettings Snapshot()
        {
            // A new GateSettings is built on every call, so callers hold values that later setting
            // changes do not alter. BossLootOnSacrifice is written as false, whatever the config
            // file holds.
            return new GateSettings
            {
                Enabled = Enabled.Value,
                NearbyPlayerRadius = NearbyPlayerRadius.Value,
                ProtectLeastProgressedOnline = ProtectLeastProgressedOnline.Value,
                UseLowestNearbyProgression = UseLowestNearbyProgression.Value,
                GateYagluthRoamers = GateYagluthRoamers.Value,
                GateQueenRoamers = GateQueenRoamers.Value,
                GateFaderRoamers = GateFaderRoamers.Value,
                GateEarlyGameRoamers = GateEarlyGameRoamers.Value,
                BlockTormentSpawnersOutsideAshlands = BlockTormentSpawnersOutsideAshlands.Value,
                LimitRaidsToOnlineProgression = LimitRaidsToOnlineProgression.Value,
                BossProgressionEnabled = BossProgressionEnabled.Value,
                AutoEnablePlayerEvents = AutoEnablePlayerEvents.Value,
                BossKillWitnessRadius = BossKillWitnessRadius.Value,
                SacrificeTrophyRange = SacrificeTrophyRange.Value,
                BossLootOnSacrifice = false,
                CreditedPlayerDeathDrops = CreditedPlayerDeathDrops.Value,
                SacrificeLootDelaySeconds = SacrificeLootDelaySeconds.Value,
                BossTrophyWeight = BossTrophyWeight.Value,
                BossTrophyMaxStackSize = BossTrophyMaxStackSize.Value,
                BossTrophyAutoPickup = BossTrophyAutoPickup.Value,
                BossTrophyPortalRestriction = BossTrophyPortalRestriction.Value,
                VerboseLogging = VerboseLogging.Value,
                LogBlockedSpawns = LogBlockedSpawns.Value,
                LogAllowedProgressionSpawns = LogAllowedProgressionSpawns.Value
            };
        }

        /// <summary>
        /// Generic so that bool, float, int and enum entries can share the one non-generic handler.
        /// </summary>
        private static void Subscribe<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// The handler ignores sender and args, so it does the same work whichever setting changed.
        /// Loaded prefabs and boss stones are updated locally first, and then the broadcast sends
        /// the state to clients.
        /// </summary>
        private static void OnSettingChanged(object sender, System.EventArgs args)
        {
            TrophyRules.ApplyLoadedPrefabs();
            BossStonePresentation.RefreshLoadedStones();
            ProgressionSync.BroadcastState();
        }
    }
}
