/*
 * Backs the console commands for progression administration and the per-character boss journal.
 * Register installs the wsd command and its pg alias, and both go through Run. Run sends the
 * second token to one handler, and each handler answers through Reply, which writes to the console
 * and to the plugin log. Handlers that change the registry end in Commit, which saves and then
 * broadcasts the new state to clients. BossJournal adds a journal command for players and the
 * audited trophy recovery. Recovery checks the caller, the reason, the receipt, the character's
 * connection, existing trophies and a daily limit, then records the recovery and spawns a reserved
 * trophy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using WorldStageDirector.Bosses;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;
using WorldStageDirector.Progression;

namespace WorldStageDirector.Commands
{
    internal static class AdminCommands
    {
        /// <summary>
        /// Set only after both commands and the journal register without throwing; once it is set,
        /// later calls return at once.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            // A failure during registration is logged as a warning instead of being propagated,
            // and the flag stays unset.
            try
            {
                RegisterCommand("wsd", "WorldStageDirector admin: wsd audit | list | get <id|name> | set <id> <tier> [name] | reset <id> | reload | recover-trophy <id> <tier> <reason>");
                RegisterCommand("pg", "Legacy alias for the WorldStageDirector wsd command.");
                BossJournal.Register();
                _registered = true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not register WorldStageDirector admin command: " + exception.Message);
            }
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // While the plugin is inactive the command prints nothing at all, not even the usage
            // text.
            if (!Plugin.IsActive)
            {
                return;
            }

            // Exceptions from any handler are caught below and shown as their message, including
            // the InvalidOperationException that Reload and RecoverTrophy throw on purpose.
            try
            {
                if (args.Length < 2)
                {
                    Reply(args, "Usage: wsd audit | list | get <id|name> | set <id> <tier> [name] | reset <id> | reload | recover-trophy <id> <tier> <reason>");
                    return;
                }

                // Only the subcommand is lowercased. Ids and names keep their case, and tier names
                // are matched without case by TryParseTier.
                string subcommand = args[1].ToLowerInvariant();
                switch (subcommand)
                {
                    case "audit": Audit(args); break;
                    case "list": List(args); break;
                    case "get": Get(args); break;
                    case "set": Set(args); break;
                    case "reset": Reset(args); break;
                    case "reload": Reload(args); break;
                    // The audit reason is every token from the fifth on, joined with single
                    // spaces. For example, "wsd recover-trophy 42 Elder lost in lava" gives id 42,
                    // tier Elder and the reason "lost in lava". Fewer than five tokens, or an id
                    // or tier that does not parse, prints the hint instead. RecoverTrophy applies
                    // its own permission and reason checks.
                    case "recover-trophy": long recoverId; ProgressionTier recoverTier;
                        if (args.Length >= 5 && long.TryParse(args[2], out recoverId) && TryParseTier(args[3], out recoverTier))
                            Reply(args, BossJournal.RecoverTrophy(recoverId, recoverTier, string.Join(" ", Enumerable.Range(4, args.Length - 4).Select(i => args[i]))));
                        else Reply(args, "wsd recover-trophy <playerID> <tier> <audit reason>; verify missing inventory and unloaded drops first"); break;
                    default: Reply(args, "Unknown subcommand '" + subcommand + "'."); break;
                }
            }
            catch (Exception exception)
            {
                Reply(args, "WorldStageDirector command failed: " + exception.Message);
            }
        }

        private static void Audit(Terminal.ConsoleEventArgs args)
        {
            // The audit reads peer connections, which only the server holds, so a client gets a
            // refusal.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Reply(args, "Migration audit is server-only.");
                return;
            }

            List<string> rows = new List<string>();
            // The host's own character comes first when there is one; a dedicated server has no
            // local player and lists only peers.
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                rows.Add(FormatAudit(local.GetPlayerID(), local.GetPlayerName()));
            }

            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                long id;
                string name;
                // A peer whose character identity cannot be resolved yet is still listed, marked
                // WAITING, so every connection shows up even while a player is joining.
                if (PeerCharacterIdentity.TryResolve(peer, out id, out name))
                {
                    rows.Add(FormatAudit(id, name));
                }
                else
                {
                    rows.Add("WAITING | " + (peer?.m_playerName ?? "unknown") + " | character identity has not replicated yet");
                }
            }

            Reply(args, rows.Count == 0
                ? "No connected player characters are available to audit."
                : "Connected-player migration audit:\n" + string.Join("\n", rows));
        }

        private static void List(Terminal.ConsoleEventArgs args)
        {
            // An empty snapshot gets its own message instead of an empty reply.
            List<PlayerProgressRecord> records = ProgressionRegistry.Snapshot();
            Reply(args, records.Count == 0 ? "WorldStageDirector registry is empty." : string.Join("\n", records.Select(FormatRecord)));
        }

        private static void Get(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                Reply(args, "Usage: wsd get <playerID|name>");
                return;
            }

            // The raw argument is passed on, and the usage text allows either a player id or a
            // name.
            PlayerProgressRecord record = ProgressionRegistry.Find(args[2]);
            Reply(args, record == null ? "No progression record for '" + args[2] + "'." : FormatRecord(record));
        }

        private static void Set(Terminal.ConsoleEventArgs args)
        {
            long id;
            ProgressionTier tier;
            // The id is parsed with the invariant culture, and the tier may be a name or a number
            // (see TryParseTier). Any failure prints the full usage line.
            if (args.Length < 4 ||
                !long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ||
                !TryParseTier(args[3], out tier))
            {
                Reply(args, "Usage: wsd set <playerID> <None|Eikthyr|Elder|Bonemass|Moder|Yagluth|Queen|Fader|0-7> [name]");
                return;
            }

            // Without a fifth token the existing record's name is kept, and a new id with no name
            // gets an empty string. Only the fifth token is used, so a name given with spaces
            // keeps just its first word.
            string name = args.Length >= 5
                ? args[4]
                : (ProgressionRegistry.Find(args[2])?.PlayerName ?? string.Empty);
            // When the registry rejects the change, nothing is saved or broadcast.
            if (!ProgressionRegistry.Set(id, name, tier))
            {
                Reply(args, "Invalid player ID or tier.");
                return;
            }

            Commit();
            Reply(args, string.Format("Set {0} ({1}) to {2}.", id, name, tier));
        }

        private static void Reset(Terminal.ConsoleEventArgs args)
        {
            long id;
            if (args.Length < 3 || !long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                Reply(args, "Usage: wsd reset <playerID>");
                return;
            }

            // Commit runs whether or not a record was removed, so every valid reset saves and
            // broadcasts.
            bool removed = ProgressionRegistry.Reset(id);
            Commit();
            Reply(args, removed
                ? string.Format("Reset progression for {0}.", id)
                : string.Format("No record existed for {0}.", id));
        }

        private static void Reload(Terminal.ConsoleEventArgs args)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Reply(args, "Registry reload is server-only.");
                return;
            }

            // The registry is reloaded for the current world id. If persistence still reports
            // RecoveryRequired afterwards, the throw reaches Run's catch and the admin sees the
            // message; nothing is broadcast in that case.
            ProgressionRegistry.LoadForWorld(ZNet.instance.GetWorldUID());
            if (ProgressionPersistence.RecoveryRequired)
            {
                throw new InvalidOperationException(
                    "Registry is still invalid. Preserve the primary and restore its same-world .bak before retrying reload.");
            }

            // Clients receive the reloaded state only after a load that left no recovery pending.
            ProgressionSync.BroadcastState();
            Reply(args, string.Format("Reloaded {0} progression record(s).", ProgressionRegistry.Count));
        }

        private static void Commit()
        {
            // The save comes before the broadcast, so if Save throws, the broadcast is skipped and
            // Run reports the error.
            ProgressionRegistry.Save();
            ProgressionSync.BroadcastState();
        }

        private static void RegisterCommand(string name, string description)
        {
            // Both names share Run, which reads only args[1] onward, so wsd and pg behave the
            // same.
            new Terminal.ConsoleCommand(name, description, Run,
                false, false, true, false, false, false, null, false, true, true);
        }

        private static bool TryParseTier(string value, out ProgressionTier tier)
        {
            // Enum.TryParse accepts names in any case and also numeric strings, so the range check
            // is needed to reject a number that parses but lies outside None through Fader. For
            // example, "moder" gives Moder.
            if (Enum.TryParse(value, true, out tier) && tier >= ProgressionTier.None && tier <= ProgressionTier.Fader)
                return true;
            int raw;
            // This is the fallback for numeric input outside the enum path. "-1" fails the lower
            // bound and is rejected.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw) && raw >= 0 && raw <= (int)ProgressionTier.Fader)
            {
                tier = (ProgressionTier)raw;
                return true;
            }
            // On failure the tier is reset to None, because Enum.TryParse may have left an
            // out-of-range value in it.
            tier = ProgressionTier.None;
            return false;
        }

        private static string FormatRecord(PlayerProgressRecord record)
        {
            // Produces one pipe-separated line per record, such as "42 | <name> | tier=Elder |
            // kills=... | credits=...". Receipts and credits are printed with their default string
            // form.
            return string.Format(
                "{0} | {1} | tier={2} | ", record.PlayerId, record.PlayerName, record.Tier) +
                string.Format("kills={0} | credits={1}", record.KillReceipts, record.BossCredits);
        }

        private static string FormatAudit(long playerId, string playerName)
        {
            // PRESERVED means the registry already holds a record for this id. MISSING means it
            // holds none, and the text tells the admin the character must reconnect to import its
            // keys.
            PlayerProgressRecord record = ProgressionRegistry.Get(playerId);
            return record != null
                ? string.Format("PRESERVED | {0} ({1}) | tier={2} | credits={3}", playerName, playerId, record.Tier, record.BossCredits)
                : string.Format("MISSING | {0} ({1}) | reconnect with WorldStageDirector 0.2 to import character boss keys", playerName, playerId);
        }

        private static void Reply(Terminal.ConsoleEventArgs args, string message)
        {
            // The console context can be null; then only the log line is written. Every reply is
            // logged either way.
            args.Context?.AddString(message);
            Plugin.Log.LogInfo("[admin] " + message);
        }
    }

    /// <summary>
    /// The journal command and admin recovery share the receipt, credit and offering data kept by
    /// ProgressionRegistry and LocalOfferingRecovery.
    /// </summary>
    internal static class BossJournal
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("wsd_journal",
                "Show personal boss receipts; acknowledge <exact pending ID> archives an interrupted journal after inventory review",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || ZNet.instance == null)
                    {
                        args.Context.AddString("Enter a world to read your boss journal.");
                        return;
                    }
                    // A client waits until a snapshot from the server has arrived. The host reads
                    // the registry directly instead of the client's cached state.
                    if (!ZNet.instance.IsServer() && !ClientProgressionState.HasServerSnapshot)
                    {
                        args.Context.AddString("Waiting for authoritative progression.");
                        return;
                    }

                    long playerId = p.GetPlayerID();
                    bool serverAuthority = ZNet.instance.IsServer();
                    // Each boss shows one of three states, checked in this order: credit unlocked,
                    // kill receipt waiting for an offering, or neither.
                    foreach (BossDefinition d in BossDefinitionRegistry.All)
                    {
                        bool credited = serverAuthority
                            ? ProgressionRegistry.HasBossCredit(playerId, d.Tier)
                            : ClientProgressionState.HasLocalBossCredit(d.Tier);
                        bool receipt = serverAuthority
                            ? ProgressionRegistry.HasKillReceipt(playerId, d.Tier)
                            : ClientProgressionState.HasLocalKillReceipt(d.Tier);
                        args.Context.AddString(d.Tier + ": " + (credited ? "Unlocked" : receipt
                            ? "Kill recorded — offer your own trophy at the matching altar"
                            : "Damage this boss and stay within range when it dies"));
                    }
                    var settings = BossProgressionRuntime.GetSettings();
                    args.Context.AddString(string.Format("Kill range: {0:0.#} m. Offering range: {1:0.#} m. Damage the boss and remain connected and in range at death. Each character offers their own trophy.", settings.BossKillWitnessRadius, settings.SacrificeTrophyRange));
                    // The pending-offering part has its own try, so an error here, such as a
                    // failed file move, is printed after the boss lines already shown.
                    try
                    {
                        var pending = LocalOfferingRecovery.Current();
                        // Acknowledging needs exactly three tokens and an id that exactly matches
                        // the current pending journal, and the phase must be Prepared or
                        // Refunding. A Removed phase is left to the automatic retries.
                        if (args.Length == 3 && args[1] == "acknowledge")
                        {
                            if (pending == null || pending.Id != args[2] ||
                                (pending.Phase != OfferingPhase.Prepared && pending.Phase != OfferingPhase.Refunding))
                            {
                                throw new InvalidOperationException("Only an exact interrupted prepared/refund journal may be acknowledged after review.");
                            }
                            string path = LocalOfferingRecovery.PathFor(pending.World, pending.Player);
                            // The journal is renamed, not deleted, with the pending id appended,
                            // so the file stays on disk for review and its original path becomes
                            // free. Nothing is granted.
                            File.Move(path, path + ".reviewed-" + pending.Id);
                            args.Context.AddString("Archived the interrupted journal. This did not award any item or progression; an administrator can recover a confirmed lost trophy from an open receipt.");
                        }
                        else
                        {
                            // Without acknowledge, the command only describes the pending
                            // offering, its phase and its journal path.
                            args.Context.AddString(pending == null ? "No pending trophy offering." :
                                string.Format("Offering {0}: {1}, {2}. ", pending.Id, pending.Tier, pending.Phase) +
                                (pending.Phase == OfferingPhase.Removed ? "Reconciliation retries automatically every ten seconds." : "An interrupted inventory operation requires administrator review; no automatic refund will be duplicated.") +
                                " Journal: " + LocalOfferingRecovery.PathFor(pending.World, pending.Player));
                        }
                    }
                    catch (Exception ex) { args.Context.AddString(ex.Message); }
                }, false, false, false, false, false, false, null, false, false, false);
        }

        internal static string RecoverTrophy(long id, ProgressionTier tier, string reason)
        {
            ZNet zNet = ZNet.instance;
            // Allowed from a dedicated server console, which has no local player, or from a host
            // whose local player passes LocalPlayerIsAdminOrHost. Clients are refused.
            if (zNet == null || !zNet.IsServer() || (Player.m_localPlayer != null && !zNet.LocalPlayerIsAdminOrHost()))
                throw new InvalidOperationException("Trophy recovery requires the server console or administrator host.");
            // The reason must be 1 to 120 characters with no control characters, because it is
            // stored in the offering history and written to the log on one line.
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 120 || reason.Any(char.IsControl))
                throw new ArgumentException("Provide an audit reason of 1–120 characters.");
            BossDefinition definition;
            // Recovery needs an open kill receipt for this exact tier; a tier with no boss
            // definition also fails here.
            if (!BossDefinitionRegistry.TryFromTier(tier, out definition) || !ProgressionRegistry.HasKillReceipt(id, tier))
                throw new InvalidOperationException("Recovery requires this character's open kill receipt.");

            Vector3 spawnPosition = Vector3.zero;
            string playerName = null;
            Player localPlayer = Player.m_localPlayer;
            // The target can be the host's own character or any connected peer. A matching peer
            // found in the loop overwrites the host values, and the trophy spawns at the position
            // resolved for the character.
            if (localPlayer != null && localPlayer.GetPlayerID() == id)
            {
                playerName = localPlayer.GetPlayerName();
                spawnPosition = localPlayer.transform.position;
            }
            foreach (ZNetPeer peer in zNet.GetConnectedPeers())
            {
                long peerId;
                string peerName;
                Vector3 position;
                if (PeerCharacterIdentity.TryResolve(peer, out peerId, out peerName, out position) && peerId == id)
                {
                    playerName = peerName;
                    spawnPosition = position;
                }
            }
            // A null name means the id matched neither the host nor any resolvable peer, so there
            // is nowhere to spawn the trophy.
            if (playerName == null)
                throw new InvalidOperationException("The character must be connected and network-ready.");
            // Only the host's own inventory is checked here; a peer's inventory is not inspected.
            if (localPlayer != null && localPlayer.GetPlayerID() == id &&
                localPlayer.GetInventory().GetAllItems().Any(item => TrophyRules.GetPrefabName(item) == definition.TrophyPrefabName))
                throw new InvalidOperationException("The host character already carries this trophy.");
            // Scans active ItemDrops in loaded areas for this trophy prefab reserved to this id.
            // Drops in unloaded areas are not found, which the error text asks the admin to
            // account for.
            if (UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Any(drop =>
                TrophyRules.GetPrefabName(drop.m_itemData) == definition.TrophyPrefabName &&
                TrophyRules.TryGetReservation(drop.m_itemData, out long owner, out _) && owner == id))
            {
                throw new InvalidOperationException("A loaded reserved trophy already exists for this character. Locate it before authorizing a replacement.");
            }
            // For example, a recovery for this tier recorded 23 hours ago has ticks above the
            // cutoff of now minus one day, so this request is refused. One recorded 25 hours ago
            // falls before the cutoff and does not block it.
            long cutoff = DateTime.UtcNow.AddDays(-1).Ticks;
            if (ProgressionRegistry.OfferingHistory(id).Any(r => r.Recovery && r.Tier == tier && r.UtcTicks > cutoff))
                throw new InvalidOperationException("This character already received an audited replacement for this tier in the last 24 hours.");
            // The prefab is checked before anything is recorded, so an unavailable prefab leaves
            // no audit entry.
            if (ObjectDB.instance?.GetItemPrefab(definition.TrophyPrefabName)?.GetComponent<ItemDrop>() == null)
                throw new InvalidOperationException("The trophy prefab is unavailable.");

            // Stored as a recovery already marked accepted, under a fresh id. The kill receipt
            // stays open, as the log line states.
            var recovery = new OfferingRecord { Id = Guid.NewGuid().ToString("N"), PlayerId = id, Tier = tier,
                UtcTicks = DateTime.UtcNow.Ticks, Reason = reason, Recovery = true, Accepted = true };
            // The record is saved before the spawn, so a failed spawn still leaves the audit entry
            // and counts toward the 24-hour limit. The error then asks the admin to keep the
            // recovery id.
            ProgressionRegistry.RecordOffering(recovery);
            ProgressionRegistry.Save();
            Plugin.Log.LogWarning(string.Format("Audited trophy recovery {0}: player={1}, tier={2}, reason={3}; open receipt retained, no extra boss loot.", recovery.Id, id, tier, reason));
            if (TrophyRules.SpawnReservedTrophy(definition, id, playerName, spawnPosition) == null)
                throw new InvalidOperationException("The audited recovery could not spawn. Preserve the recovery ID and log for manual review.");
            return string.Format("Reserved {0} trophy recovered for {1}. Audit ID: {2}.", tier, id, recovery.Id);
        }
    }
}
