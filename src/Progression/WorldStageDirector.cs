/*
 * Keeps per-world player progression (tier, kill receipts and boss credits) plus an offering
 * ledger, stored as one JSON registry in the BepInEx config folder. ProgressionPersistence reads
 * and validates that file as a whole and writes it through a temporary file and replace.
 * ProgressionRegistry holds the live copy behind one lock and keeps a committed snapshot.
 * LoadForWorld must run first, mutators only change memory, and Save either commits or rolls back
 * every unsaved change. ClientProgressionState is a separate client-side mirror that is swapped
 * wholesale when a server snapshot arrives and cleared on Reset.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using WorldStageDirector.Core;
using WorldStageDirector.Bosses;
using WorldStageDirector.Progression;
namespace WorldStageDirector.Progression
{
    /// <summary>
    /// Converts between the JSON registry file and PlayerProgressRecord lists. Load also publishes
    /// the offering ledger through the static LoadedOfferings field, so callers must read that
    /// field right after Load returns.
    /// </summary>
    internal static class ProgressionPersistence
    {
        /// <summary>
        /// Written into every save; Load accepts versions 1 through this value and rejects anything
        /// newer.
        /// </summary>
        private const int SchemaVersion = 3;

        /// <summary>
        /// Set when the last Load hit an unreadable or invalid file, and cleared at the start of
        /// each Load. While it is set, Save refuses to write, so the damaged file is never
        /// overwritten with an empty registry.
        /// </summary>
        internal static bool RecoveryRequired { get; private set; }

        /// <summary>
        /// Returns an empty list both when no file exists and when loading fails; only
        /// RecoveryRequired tells those two cases apart.
        /// </summary>
        internal static List<PlayerProgressRecord> Load(long worldUid)
        {
            RecoveryRequired = false;
            // Reset first so a failed or player-less load never leaves the previous world's
            // offerings visible.
            LoadedOfferings = new List<OfferingRecord>();
            string path = GetPath(worldUid);
            string legacy = GetLegacyPath(worldUid);
            // When IdentityPaths.ShouldMigrate approves, the legacy file is copied rather than
            // moved, so the legacy registry stays on disk.
            if (IdentityPaths.ShouldMigrate(File.Exists(path), File.Exists(legacy)))
            {
                try
                {
                    File.Copy(legacy, path, overwrite: false);
                    Plugin.Log.LogInfo("Copied legacy progression registry from '" + legacy + "' to '" + path + "'.");
                }
                catch (Exception ex)
                {
                    // Falls back to reading the legacy file in place, which also means a later
                    // corrupt-copy in the catch block is taken from the legacy path.
                    path = legacy;
                    Plugin.Log.LogWarning("Could not copy legacy progression registry to its new filename. Loading the preserved legacy file instead. " + ex.Message);
                }
            }
            if (!File.Exists(path))
            {
                return new List<PlayerProgressRecord>();
            }
            try
            {
                using (FileStream input = File.OpenRead(path))
                {
                    // Checked on the stream length before deserializing, so an oversized file is
                    // rejected without being parsed.
                    if (input.Length > 32 * 1024 * 1024)
                    {
                        throw new SerializationException("Registry exceeds 32 MiB.");
                    }

                    RegistryFile registry = (RegistryFile)new DataContractJsonSerializer(typeof(RegistryFile)).ReadObject(input);
                    // A registry written for another world UID is treated as corrupt rather than
                    // silently adopted.
                    if (registry == null || registry.SchemaVersion < 1 || registry.SchemaVersion > SchemaVersion || registry.WorldUid != worldUid)
                    {
                        throw new SerializationException("Registry schema or world UID does not match.");
                    }
                    if (registry.Offerings != null)
                    {
                        HashSet<string> offeringIds = new HashSet<string>();
                        // This limit matches the cap in ProgressionRegistry.RecordOffering, so any
                        // ledger the game can save can be loaded again.
                        if (registry.Offerings.Count > 100000)
                        {
                            throw new SerializationException("Offering ledger exceeds its safe limit.");
                        }
                        foreach (OfferingRecord record in registry.Offerings)
                        {
                            // HashSet.Add returns false on a repeated Id, so one duplicate
                            // offering rejects the whole file rather than being dropped.
                            if (record == null || !record.IsValid() || !offeringIds.Add(record.Id))
                            {
                                throw new SerializationException("Invalid or duplicate offering record.");
                            }
                        }
                        LoadedOfferings = registry.Offerings;
                    }

                    List<PlayerProgressRecord> records = new List<PlayerProgressRecord>();
                    if (registry.Players == null)
                    {
                        // Offerings validated above are kept even when the players list is
                        // missing.
                        return records;
                    }
                    if (registry.Players.Count > 10000)
                    {
                        throw new SerializationException("Registry exceeds 10000 players.");
                    }

                    HashSet<long> ids = new HashSet<long>();
                    foreach (PlayerRecord player in registry.Players)
                    {
                        // Every player must have a valid and unique id, a tier from 0 up to Fader,
                        // and a name of at most 256 characters. Any single failure rejects the
                        // entire registry, so a partial load cannot happen.
                        if (player == null || !PlayerIdentityRules.IsValid(player.PlayerId) || !ids.Add(player.PlayerId) ||
                            player.Tier < 0 || player.Tier > (int)ProgressionTier.Fader ||
                            (player.PlayerName?.Length ?? 0) > 256)
                        {
                            throw new SerializationException("Invalid or duplicate player record.");
                        }
                        ProgressionTier tier = (ProgressionTier)player.Tier;
                        // Schema versions 2 and 3 are both passed as 2, so the flag normalization
                        // rules for version 2 cover current files too. Version 1 keeps its own
                        // value.
                        if (!BossProgressionMigration.TryNormalize(Math.Min(2, registry.SchemaVersion), tier, player.KillReceipts, player.BossCredits, out BossCreditFlags receipts, out BossCreditFlags credits))
                        {
                            throw new SerializationException("Invalid boss flags.");
                        }
                        records.Add(new PlayerProgressRecord(player.PlayerId, player.PlayerName, tier, receipts, credits));
                    }
                    return records;
                }
            }
            catch (Exception exception)
            {
                RecoveryRequired = true;
                LoadedOfferings.Clear();
                // The copy is named after the loaded path plus a UTC timestamp in yyyyMMdd-HHmmss
                // form. Overwrite is off, so an existing copy with the same stamp is left alone.
                string preserved = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                // Best effort: a failed copy is ignored so that the error is still logged and the
                // empty list is returned.
                try { File.Copy(path, preserved, overwrite: false); } catch { }
                Plugin.Log.LogError($"Could not load progression registry '{path}'. Progression writes are blocked; restore a validated world backup and run wsd reload. Preserved copy: '{preserved}'. {exception}");
                return new List<PlayerProgressRecord>();
            }
        }

        /// <summary>
        /// Writes the whole registry from the given collections. It throws IOException on any
        /// failure, including a blocked state, so ProgressionRegistry.Save can roll back.
        /// </summary>
        internal static void Save(long worldUid, IReadOnlyCollection<PlayerProgressRecord> records, IReadOnlyCollection<OfferingRecord> offerings)
        {
            // A zero UID or a pending recovery blocks all writes, so a registry that failed to
            // load cannot be replaced.
            if (worldUid == 0 || RecoveryRequired)
            {
                throw new System.IO.IOException("Progression storage is unavailable; recover the world registry before changing progression.");
            }
            string path = GetPath(worldUid);
            string temporary = path + ".tmp";
            string backup = path + ".bak";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The offerings are copied into a new list, so later changes to the caller's
                // collection do not alter what is serialized.
                RegistryFile registry = new RegistryFile { SchemaVersion = SchemaVersion, WorldUid = worldUid, Offerings = new List<OfferingRecord>(offerings) };
                foreach (PlayerProgressRecord record in records)
                {
                    registry.Players.Add(new PlayerRecord
                    {
                        PlayerId = record.PlayerId, PlayerName = record.PlayerName, Tier = (int)record.Tier,
                        KillReceipts = (int)record.KillReceipts, BossCredits = (int)record.BossCredits
                    });
                }
                using (FileStream output = File.Create(temporary))
                {
                    new DataContractJsonSerializer(typeof(RegistryFile)).WriteObject(output, registry);
                    // Flush(true) asks the OS to push the data to disk before the swap, so the
                    // replace step never promotes a half-written temp file.
                    output.Flush(true);
                }
                if (File.Exists(path))
                {
                    // File.Replace swaps the temp file into place and keeps the previous registry
                    // as the .bak file. The first save has no target yet, so it uses a plain Move
                    // instead.
                    File.Replace(temporary, path, backup);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not save progression registry '{path}': {exception}");
                // The partial temp file is removed; the live registry and .bak are untouched
                // because the failure happened before or during the swap.
                try { if (File.Exists(temporary)) { File.Delete(temporary); } } catch { }
                throw new IOException("Progression was not committed. Existing registry and backup were preserved.", exception);
            }
        }

        /// <summary>
        /// The file name comes from IdentityPaths with the current plugin GUID and the world UID;
        /// GetLegacyPath uses the same scheme with the legacy GUID.
        /// </summary>
        internal static string GetPath(long worldUid)
        {
            return Path.Combine(Paths.ConfigPath, IdentityPaths.RegistryFileName(IdentityPaths.CurrentPluginGuid, worldUid));
        }

        internal static string GetLegacyPath(long worldUid)
        {
            return Path.Combine(Paths.ConfigPath, IdentityPaths.RegistryFileName(IdentityPaths.LegacyPluginGuid, worldUid));
        }
        /// <summary>
        /// Side channel filled by Load and read by ProgressionRegistry.LoadForWorld. It is
        /// reassigned on each Load rather than shared across worlds.
        /// </summary>
        internal static List<OfferingRecord> LoadedOfferings = new List<OfferingRecord>();

        /// <summary>
        /// JSON shape of the registry file. The DataMember names are the on-disk keys, so renaming
        /// them would make existing files unreadable.
        /// </summary>
        [DataContract] private sealed class RegistryFile
        {
            [DataMember(Name = "schemaVersion", Order = 1)] public int SchemaVersion;
            [DataMember(Name = "worldUid", Order = 2)] public long WorldUid;
            [DataMember(Name = "players", Order = 3)] public List<PlayerRecord> Players = new List<PlayerRecord>();
            [DataMember(Name = "offerings", Order = 4)] public List<OfferingRecord> Offerings = new List<OfferingRecord>();
        }

        /// <summary>
        /// Tier and both flag sets are stored as plain ints; Load range-checks the tier and
        /// normalizes the flags before converting them back.
        /// </summary>
        [DataContract] private sealed class PlayerRecord
        {
            [DataMember(Name = "playerId", Order = 1)] public long PlayerId;
            [DataMember(Name = "name", Order = 2)] public string PlayerName = string.Empty;
            [DataMember(Name = "tier", Order = 3)] public int Tier;
            [DataMember(Name = "killReceipts", Order = 4)] public int KillReceipts;
            [DataMember(Name = "bossCredits", Order = 5)] public int BossCredits;
        }
    }
    /// <summary>
    /// In-memory, lock-guarded progression for the currently loaded world. Mutators always replace
    /// a PlayerProgressRecord with a new instance instead of editing it, which lets the committed
    /// lists share instances safely and makes RollbackPending a simple rebuild.
    /// </summary>
    internal static class ProgressionRegistry
    {
        /// <summary>
        /// Single lock guarding every field below, including the committed snapshots.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<long, PlayerProgressRecord> Records = new Dictionary<long, PlayerProgressRecord>();
        private static readonly Dictionary<string, OfferingRecord> Offerings = new Dictionary<string, OfferingRecord>();
        /// <summary>
        /// Last state known to be on disk (or just loaded). RollbackPending rebuilds the live
        /// dictionaries from these lists.
        /// </summary>
        private static List<PlayerProgressRecord> _committedRecords = new List<PlayerProgressRecord>();
        private static List<OfferingRecord> _committedOfferings = new List<OfferingRecord>();
        /// <summary>
        /// Zero means no world is loaded, and Save then does nothing.
        /// </summary>
        private static long _worldUid;

        internal static long WorldUid
        {
            get
            {
                lock (Sync)
                {
                    return _worldUid;
                }
            }
        }

        /// <summary>
        /// Replaces all live and committed state with the file's contents. The Load call and the
        /// read of LoadedOfferings happen under the same lock, so another LoadForWorld on this
        /// class cannot interleave between them.
        /// </summary>
        internal static void LoadForWorld(long worldUid)
        {
            if (worldUid == 0) { throw new ArgumentOutOfRangeException(nameof(worldUid), "The authoritative world is not ready."); }
            lock (Sync)
            {
                // The UID is set even if Load fails, so EnsureLoadedForWorld will not retry the
                // same world until the UID changes or Clear runs.
                _worldUid = worldUid;
                Records.Clear();
                foreach (PlayerProgressRecord record in ProgressionPersistence.Load(worldUid))
                {
                    if (PlayerIdentityRules.IsValid(record.PlayerId)) { Records[record.PlayerId] = record; }
                }
                Offerings.Clear();
                // Dictionary.Add is safe here because Load already rejected duplicate offering
                // Ids.
                foreach (OfferingRecord offering in ProgressionPersistence.LoadedOfferings) { Offerings.Add(offering.Id, offering); }
                _committedRecords = Records.Values.ToList();
                _committedOfferings = Offerings.Values.ToList();
            }
            Plugin.Log.LogInfo($"Progression registry loaded for world {worldUid}: {Count} player(s).");
        }

        /// <summary>
        /// Reloads only when the requested world differs from the loaded one. It returns false for
        /// UID 0 or while the registry needs recovery, telling callers not to change progression.
        /// </summary>
        internal static bool EnsureLoadedForWorld(long worldUid)
        {
            if (worldUid == 0) { return false; }
            if (WorldUid != worldUid) { LoadForWorld(worldUid); }
            return !ProgressionPersistence.RecoveryRequired;
        }

        /// <summary>
        /// Expands a tier into the credit flags for every boss through that tier and merges them
        /// like a legacy import.
        /// </summary>
        internal static bool Promote(long playerId, string playerName, ProgressionTier tier)
        {
            return ImportLegacy(playerId, playerName, BossDefinitionRegistry.AllThrough(tier));
        }

        /// <summary>
        /// Merges imported credits into a player's record and returns true only when something
        /// changed. Example: an existing record with a higher tier keeps that tier, and the credits
        /// become the union of old and imported flags.
        /// </summary>
        internal static bool ImportLegacy(long playerId, string playerName, BossCreditFlags importedCredits)
        {
            if (!PlayerIdentityRules.IsValid(playerId) || importedCredits == BossCreditFlags.None || !BossDefinitionRegistry.IsValid(importedCredits))
            {
                return false;
            }
            // The imported tier is derived from the highest boss in the imported flags, not passed
            // in.
            ProgressionTier importedTier = BossDefinitionRegistry.HighestTier(importedCredits);
            lock (Sync)
            {
                if (Records.TryGetValue(playerId, out PlayerProgressRecord existing))
                {
                    ProgressionTier resultingTier = existing.Tier > importedTier ? existing.Tier : importedTier;
                    // A blank incoming name never overwrites a stored one.
                    string mergedLegacyIdentityName = string.IsNullOrWhiteSpace(playerName) ? existing.PlayerName : playerName;
                    BossCreditFlags resultingCredits = existing.BossCredits | importedCredits;
                    // Receipts are recomputed against the merged credits through
                    // BossProgressionRules.OpenReceipts rather than kept as-is.
                    BossCreditFlags resultingReceipts = BossProgressionRules.OpenReceipts(existing.KillReceipts, resultingCredits);
                    // Nothing changed, so it returns false and callers can skip a save.
                    if (resultingTier == existing.Tier && resultingReceipts == existing.KillReceipts && resultingCredits == existing.BossCredits &&
                        string.Equals(mergedLegacyIdentityName, existing.PlayerName, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    Records[playerId] = new PlayerProgressRecord(playerId, mergedLegacyIdentityName, resultingTier, resultingReceipts, resultingCredits);
                    return true;
                }
                // A new player gets no kill receipts, only the imported credits.
                Records[playerId] = new PlayerProgressRecord(playerId, playerName, importedTier, BossCreditFlags.None, importedCredits);
                return true;
            }
        }

        /// <summary>
        /// Adds a kill receipt for the boss of this tier. The player's tier and credits stay the
        /// same; GrantBossCredit is the step that turns a receipt into credit.
        /// </summary>
        internal static bool RecordKill(long playerId, string playerName, ProgressionTier tier)
        {
            if (!PlayerIdentityRules.IsValid(playerId) || !BossDefinitionRegistry.TryFromTier(tier, out _))
            {
                return false;
            }
            lock (Sync)
            {
                BossCreditFlags flag = BossDefinitionRegistry.FlagFor(tier);
                if (Records.TryGetValue(playerId, out PlayerProgressRecord existing))
                {
                    string mergedExistingName = string.IsNullOrWhiteSpace(playerName) ? existing.PlayerName : playerName;
                    // Once the boss is credited, further kills of it record nothing.
                    if (BossDefinitionRegistry.Contains(existing.BossCredits, tier))
                    {
                        return false;
                    }
                    // A receipt that is already present changes the record only when a new
                    // non-blank name arrives.
                    if ((existing.KillReceipts & flag) == flag && string.Equals(mergedExistingName, existing.PlayerName, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    Records[playerId] = new PlayerProgressRecord(playerId, mergedExistingName, existing.Tier, existing.KillReceipts | flag, existing.BossCredits);
                    return true;
                }
                // An unknown player is created at tier None holding just this receipt.
                Records[playerId] = new PlayerProgressRecord(playerId, playerName, ProgressionTier.None, flag, BossCreditFlags.None);
                return true;
            }
        }

        /// <summary>
        /// Converts an existing kill receipt into boss credit. It returns false when the player or
        /// the receipt is missing, so RecordKill must have succeeded for this player and tier
        /// first.
        /// </summary>
        internal static bool GrantBossCredit(long playerId, string playerName, ProgressionTier tier)
        {
            if (!PlayerIdentityRules.IsValid(playerId) || !BossDefinitionRegistry.TryFromTier(tier, out _))
            {
                return false;
            }
            lock (Sync)
            {
                BossCreditFlags flag = BossDefinitionRegistry.FlagFor(tier);
                if (!Records.TryGetValue(playerId, out PlayerProgressRecord existing) || (existing.KillReceipts & flag) != flag)
                {
                    return false;
                }
                string mergedName = string.IsNullOrWhiteSpace(playerName) ? existing.PlayerName : playerName;
                // The tier only rises: crediting a lower boss keeps the player's higher tier.
                ProgressionTier effectiveTier = existing.Tier > tier ? existing.Tier : tier;
                if ((existing.BossCredits & flag) == flag && effectiveTier == existing.Tier && string.Equals(mergedName, existing.PlayerName, StringComparison.Ordinal))
                {
                    return false;
                }
                BossCreditFlags credits = existing.BossCredits | flag;
                // Receipts are passed through OpenReceipts with the new credits, the same rule
                // ImportLegacy applies.
                Records[playerId] = new PlayerProgressRecord(playerId, mergedName, effectiveTier, BossProgressionRules.OpenReceipts(existing.KillReceipts, credits), credits);
                return true;
            }
        }

        internal static bool HasKillReceipt(long playerId, ProgressionTier tier)
        {
            lock (Sync)
            {
                // Asks BossProgressionRules.HasOpenReceipt, which is given both flag sets, rather
                // than testing the raw receipt bit.
                return PlayerIdentityRules.IsValid(playerId) && Records.TryGetValue(playerId, out PlayerProgressRecord existing) &&
                    BossProgressionRules.HasOpenReceipt(existing.KillReceipts, existing.BossCredits, tier);
            }
        }

        internal static bool HasBossCredit(long playerId, ProgressionTier tier)
        {
            lock (Sync)
            {
                return PlayerIdentityRules.IsValid(playerId) && Records.TryGetValue(playerId, out PlayerProgressRecord existing) && BossDefinitionRegistry.Contains(existing.BossCredits, tier);
            }
        }

        internal static PlayerProgressRecord Get(long playerId)
        {
            lock (Sync)
            {
                // Returns null both for invalid ids and for unknown players.
                return PlayerIdentityRules.IsValid(playerId) && Records.TryGetValue(playerId, out PlayerProgressRecord existing) ? existing : null;
            }
        }

        /// <summary>
        /// Replaces the record outright with one built from only the id, name and tier, after
        /// checking the tier lies between None and Fader.
        /// </summary>
        internal static bool Set(long playerId, string playerName, ProgressionTier tier)
        {
            if (!PlayerIdentityRules.IsValid(playerId) || tier < ProgressionTier.None || tier > ProgressionTier.Fader)
            {
                return false;
            }
            lock (Sync)
            {
                Records[playerId] = new PlayerProgressRecord(playerId, playerName, tier);
                return true;
            }
        }

        /// <summary>
        /// Returns false when no record existed. Like the other mutators, the removal stays in
        /// memory until Save.
        /// </summary>
        internal static bool Reset(long playerId)
        {
            lock (Sync)
            {
                return Records.Remove(playerId);
            }
        }

        internal static ProgressionTier GetTier(long playerId)
        {
            lock (Sync)
            {
                return PlayerIdentityRules.IsValid(playerId) && Records.TryGetValue(playerId, out PlayerProgressRecord existing) ? existing.Tier : ProgressionTier.None;
            }
        }

        /// <summary>
        /// Returns a new list ordered by name ignoring case, then by id, so entries with equal
        /// names keep a stable order.
        /// </summary>
        internal static List<PlayerProgressRecord> Snapshot()
        {
            lock (Sync)
            {
                return Records.Values.OrderBy(r => r.PlayerName, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.PlayerId).ToList();
            }
        }

        /// <summary>
        /// A numeric argument is tried as a player id first. If no record has that id, the same
        /// text is matched as a name ignoring case, and the first match in dictionary order is
        /// returned.
        /// </summary>
        internal static PlayerProgressRecord Find(string playerIdOrName)
        {
            if (string.IsNullOrWhiteSpace(playerIdOrName))
            {
                return null;
            }
            lock (Sync)
            {
                if (long.TryParse(playerIdOrName, out long parsedId) && Records.TryGetValue(parsedId, out PlayerProgressRecord byId))
                {
                    return byId;
                }
                return Records.Values.FirstOrDefault(record => string.Equals(record.PlayerName, playerIdOrName, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal static int Count
        {
            get
            {
                lock (Sync)
                {
                    return Records.Count;
                }
            }
        }

        internal static OfferingRecord FindOffering(string id)
        {
            lock (Sync)
            {
                return id != null && Offerings.TryGetValue(id, out OfferingRecord record) ? record : null;
            }
        }

        /// <summary>
        /// Throws rather than returning false, for a null or invalid record, a repeated Id, or a
        /// ledger already at 100000 entries. That limit keeps the ledger within what Load accepts.
        /// </summary>
        internal static void RecordOffering(OfferingRecord record)
        {
            lock (Sync)
            {
                if (record == null || !record.IsValid() || Offerings.ContainsKey(record.Id) || Offerings.Count >= 100000)
                {
                    throw new InvalidOperationException("Invalid, duplicate or full offering ledger.");
                }
                Offerings.Add(record.Id, record);
            }
        }

        internal static List<OfferingRecord> OfferingHistory(long playerId)
        {
            lock (Sync)
            {
                // Newest first, ordered by the record's UtcTicks.
                return Offerings.Values.Where(r => r.PlayerId == playerId).OrderByDescending(r => r.UtcTicks).ToList();
            }
        }

        /// <summary>
        /// Reads the live ledger, so unsaved offerings are included. Only accepted, non-recovery
        /// offerings count, and each tier appears once.
        /// </summary>
        internal static List<ProgressionTier> CommittedOfferingTiers()
        {
            lock (Sync)
            {
                return Offerings.Values.Where(r => r.Accepted && !r.Recovery).Select(r => r.Tier).Distinct().ToList();
            }
        }

        /// <summary>
        /// Commits every pending change under the lock. On success the committed snapshots are
        /// refreshed; on any failure the live state is rolled back to them and the exception is
        /// rethrown.
        /// </summary>
        internal static void Save()
        {
            lock (Sync)
            {
                // With no world loaded there is nothing to write, and this returns silently.
                if (_worldUid == 0) { return; }
                try
                {
                    ProgressionPersistence.Save(_worldUid, Records.Values.ToList(), Offerings.Values.ToList());
                    _committedRecords = Records.Values.ToList(); _committedOfferings = Offerings.Values.ToList();
                }
                catch { RollbackPending(); throw; }
            }
        }

        /// <summary>
        /// Discards every change made since the last load or successful save by rebuilding both
        /// dictionaries from the committed lists.
        /// </summary>
        internal static void RollbackPending()
        {
            lock (Sync)
            {
                Records.Clear(); foreach (PlayerProgressRecord record in _committedRecords) { Records.Add(record.PlayerId, record); }
                Offerings.Clear(); foreach (OfferingRecord record in _committedOfferings) { Offerings.Add(record.Id, record); }
            }
        }

        /// <summary>
        /// Drops all state and sets the world UID to 0, so Save becomes a no-op and the next
        /// EnsureLoadedForWorld call reloads.
        /// </summary>
        internal static void Clear()
        {
            lock (Sync)
            {
                Records.Clear(); Offerings.Clear(); _committedRecords.Clear(); _committedOfferings.Clear(); _worldUid = 0;
            }
        }
    }
}
namespace WorldStageDirector.Networking
{
    /// <summary>
    /// Client-side copy of the server's progression snapshot, replaced whole on each update and
    /// read through lock-guarded getters that return None for unknown or invalid players.
    /// </summary>
    internal static class ClientProgressionState
    {
        private static readonly object Sync = new object();
        private static Dictionary<long, ProgressionTier> _tiers = new Dictionary<long, ProgressionTier>();
        private static Dictionary<long, BossCreditFlags> _killReceipts = new Dictionary<long, BossCreditFlags>();
        private static Dictionary<long, BossCreditFlags> _bossCredits = new Dictionary<long, BossCreditFlags>();
        private static GateSettings _settings = new GateSettings();
        internal static long WorldUid { get; private set; }
        /// <summary>
        /// Holds the tier value received with the server snapshot; it returns to None on Reset.
        /// </summary>
        internal static ProgressionTier OnlineSafetyTier { get; private set; } = ProgressionTier.None;
        /// <summary>
        /// Set by Replace and cleared by Reset, so callers can tell server data apart from the
        /// empty defaults.
        /// </summary>
        internal static bool HasServerSnapshot { get; private set; }

        /// <summary>
        /// Null arguments become empty defaults, so the getters never see a null dictionary.
        /// </summary>
        internal static void Replace(long worldUid, GateSettings settings, ProgressionTier onlineSafetyTier, Dictionary<long, ProgressionTier> tiers, Dictionary<long, BossCreditFlags> killReceipts, Dictionary<long, BossCreditFlags> bossCredits)
        {
            lock (Sync)
            {
                WorldUid = worldUid;
                // Settings are stored as a Clone, and GetSettings hands out another Clone, so
                // callers never hold the shared instance.
                _settings = settings?.Clone() ?? new GateSettings();
                OnlineSafetyTier = onlineSafetyTier;
                _tiers = tiers ?? new Dictionary<long, ProgressionTier>();
                _killReceipts = killReceipts ?? new Dictionary<long, BossCreditFlags>();
                _bossCredits = bossCredits ?? new Dictionary<long, BossCreditFlags>();
                HasServerSnapshot = true;
            }
            // These refreshes run after the lock is released and the new snapshot is fully in
            // place, so each one reads the updated state.
            WorldStageDirector.Spawning.ExistingCreatureSafetyPatch.SweepLoaded();
            WorldStageDirector.Spawning.ExistingTormentSpawnerSafetyPatch.SweepLoaded();
            TrophyRules.ApplyLoadedPrefabs();
            BossStonePresentation.RefreshLoadedStones();
        }

        internal static GateSettings GetSettings()
        {
            lock (Sync)
            {
                return _settings.Clone();
            }
        }

        internal static ProgressionTier GetTier(long playerId)
        {
            lock (Sync)
            {
                return PlayerIdentityRules.IsValid(playerId) && _tiers.TryGetValue(playerId, out ProgressionTier tier) ? tier : ProgressionTier.None;
            }
        }

        internal static BossCreditFlags GetKillReceipts(long playerId)
        {
            lock (Sync)
            {
                return PlayerIdentityRules.IsValid(playerId) && _killReceipts.TryGetValue(playerId, out BossCreditFlags flags) ? flags : BossCreditFlags.None;
            }
        }

        internal static BossCreditFlags GetBossCredits(long playerId)
        {
            lock (Sync)
            {
                return PlayerIdentityRules.IsValid(playerId) && _bossCredits.TryGetValue(playerId, out BossCreditFlags flags) ? flags : BossCreditFlags.None;
            }
        }

        /// <summary>
        /// False when there is no local player. Otherwise it tests the raw receipt flags for this
        /// tier's boss; HasLocalBossCredit does the same with credits.
        /// </summary>
        internal static bool HasLocalKillReceipt(ProgressionTier tier)
        {
            Player player = Player.m_localPlayer;
            return player != null && BossDefinitionRegistry.Contains(GetKillReceipts(player.GetPlayerID()), tier);
        }

        internal static bool HasLocalBossCredit(ProgressionTier tier)
        {
            Player player = Player.m_localPlayer;
            return player != null && BossDefinitionRegistry.Contains(GetBossCredits(player.GetPlayerID()), tier);
        }

        /// <summary>
        /// Restores every default and clears HasServerSnapshot, then clears boss stone presentation
        /// outside the lock.
        /// </summary>
        internal static void Reset()
        {
            lock (Sync)
            {
                WorldUid = 0;
                OnlineSafetyTier = ProgressionTier.None;
                _settings = new GateSettings();
                _tiers = new Dictionary<long, ProgressionTier>();
                _killReceipts = new Dictionary<long, BossCreditFlags>();
                _bossCredits = new Dictionary<long, BossCreditFlags>();
                HasServerSnapshot = false;
            }
            BossStonePresentation.Clear();
        }
    }
}
