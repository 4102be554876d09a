/*
 * Carries boss-progression events between clients and the server over named routed RPCs. Clients
 * submit damage observations, boss deaths, trophy-sacrifice requests and reconciliation requests.
 * The server handlers check the sender peer, the boss ZDO owner, the tier and the positions before
 * they touch the progression registry. A death is settled at most once per boss through the fight
 * ledger: in-range players who did damage get kill receipts, the registry is saved, and then
 * reserved trophies, loot and notices go out. A sacrifice grants credit, stores the offering under
 * its request ID, saves, sets the world defeat key and answers the requester; failed requests
 * store a refused offering, and a known ID replays its stored outcome. On the host the same
 * processing runs directly with sender 0, and the static rate tables and registration are cleared
 * by Shutdown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;
using WorldStageDirector.Progression;

namespace WorldStageDirector.Bosses
{
    // Routed authority and presentation for damage participation, normal deaths
    // and boss-trophy sacrifice. Server mutations validate sender, network owner
    // and an actual positioned boss; clients receive non-authoritative effects.
    internal static class BossProgressionRpc
    {
        /// <summary>
        /// These names are the keys used by both Register and InvokeRoutedRPC, so every peer must
        /// use identical strings or the calls are never matched to a handler.
        /// </summary>
        internal const string BossDamageRpc = "jg224.worldstagedirector.BossDamage";
        internal const string BossDeathRpc = "jg224.worldstagedirector.BossDeath";
        internal const string PlayerNoticeRpc = "jg224.worldstagedirector.BossPlayerNotice";
        internal const string SacrificeRequestRpc = "jg224.worldstagedirector.BossSacrificeRequest";
        internal const string SacrificeResultRpc = "jg224.worldstagedirector.BossSacrificeResult";
        internal const string SacrificeEventRpc = "jg224.worldstagedirector.BossSacrificeEvent";
        /// <summary>
        /// Remembers the instance handlers were added to, so a repeat Register on the same instance
        /// does nothing while a new instance, or one seen after Shutdown nulls this, gets
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        internal const string ReconcileOfferingRpc = "jg224.worldstagedirector.BossOfferingReconcile";

        /// <summary>
        /// Payload order is boss ID, tier as an int, attacker ID, and it must match the reads in
        /// OnBossDamage.
        /// </summary>
        internal static void SubmitDamageObservation(ZDOID bossId, ProgressionTier tier,
            ZDOID attackerId)
        {
            if (!Plugin.IsActive || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(bossId); package.Write((int)tier); package.Write(attackerId);
            // The writes left the package position at its end, so SetPos(0) rewinds it before the
            // host calls the handler directly with its own UID; the host then passes the owner
            // check only for bosses its own node owns.
            if (ZNet.instance.IsServer()) { package.SetPos(0); OnBossDamage(ZNet.GetUID(), package); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(BossDamageRpc, package);
        }

        /// <summary>
        /// Server-side intake of damage reports: it rate-limits each sender and resolves the
        /// attacker to a player ID for ServerBossFightLedger.RecordDamage. Every rejection is
        /// silent.
        /// </summary>
        private static void OnBossDamage(long sender, ZPackage package)
        {
            ZNet znet = ZNet.instance;
            if (!Plugin.IsActive || znet == null || !znet.IsServer()
                || !BossProgressionRuntime.IsEnabled() || package == null || package.Size() > 64) return;
            // A sender must be the server itself or a currently connected peer, so reports from
            // unknown UIDs never create a rate entry.
            if (sender != ZNet.GetUID() && znet.GetPeer(sender) == null) return;
            DamageReportRate senderRate;
            // Pruning only starts once 128 senders are tracked and only removes disconnected UIDs,
            // so the table can stay above 128 while they are all still connected.
            if (DamageReportRates.Count >= 128)
            {
                List<long> stale = new List<long>();
                foreach (long uid in DamageReportRates.Keys)
                    if (uid != ZNet.GetUID() && znet.GetPeer(uid) == null) stale.Add(uid);
                foreach (long uid in stale) DamageReportRates.Remove(uid);
            }
            if (!DamageReportRates.TryGetValue(sender, out senderRate))
                DamageReportRates[sender] = senderRate = new DamageReportRate { Start = Time.time };
            // This is a fixed one-second window, not a sliding one: a window started at 10.0
            // resets at the first report at or after 11.0.
            if (Time.time - senderRate.Start >= 1f) { senderRate.Start = Time.time; senderRate.Count = 0; }
            // The count rises before parsing, so malformed or rejected reports also use up the 256
            // allowed per window; the 257th and later are dropped until the window resets.
            if (++senderRate.Count > 256) return;
            try
            {
                ZDOID bossId = package.ReadZDOID();
                ProgressionTier tier = (ProgressionTier)package.ReadInt();
                ZDOID attackerId = package.ReadZDOID();
                if (bossId == ZDOID.None || attackerId == ZDOID.None
                    || !BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)) return;
                ZDO zdo = ZDOMan.instance?.GetZDO(bossId);
                // Only the network owner of the boss ZDO may report damage on it, and the ZDO's
                // prefab must resolve to the same tier the report claims.
                if (zdo == null || zdo.GetOwner() != sender || !ZdoMatchesBoss(zdo, definition)) return;

                // The host's own character is matched first through its ZDO uid, and only then are
                // connected peers searched by m_characterID. An attacker that matches nobody
                // records nothing.
                Player local = Player.m_localPlayer;
                if (local != null
                    && local.GetComponent<ZNetView>()?.GetZDO()?.m_uid == attackerId)
                {
                    ServerBossFightLedger.RecordDamage(bossId, local.GetPlayerID());
                    return;
                }
                foreach (ZNetPeer peer in znet.GetConnectedPeers())
                    if (peer.m_characterID == attackerId
                        && PeerCharacterIdentity.TryResolve(peer, out long attackerPlayer, out _))
                    { ServerBossFightLedger.RecordDamage(bossId, attackerPlayer); return; }
            }
            catch (Exception exception)
            {
                // Exceptions from truncated or malformed reads are only logged at debug level.
                Plugin.Debug("Rejected boss damage observation: " + exception.Message);
            }
        }

        /// <summary>
        /// Every handler added here must also have its constant defined above; the instance is
        /// recorded only after all seven are registered.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null || ReferenceEquals(_registeredInstance, rpc)) return;
            rpc.Register<ZPackage>(BossDeathRpc, OnBossDeath);
            rpc.Register<ZPackage>(BossDamageRpc, OnBossDamage);
            rpc.Register<ZPackage>(PlayerNoticeRpc, OnPlayerNotice);
            rpc.Register<ZPackage>(SacrificeRequestRpc, OnSacrificeRequest);
            rpc.Register<ZPackage>(SacrificeResultRpc, OnSacrificeResult);
            rpc.Register<ZPackage>(SacrificeEventRpc, OnSacrificeEvent);
            rpc.Register<ZPackage>(ReconcileOfferingRpc, OnReconcileOffering);
            _registeredInstance = rpc;
            Plugin.Debug("Registered damage participation, boss-death and personal trophy-sacrifice RPCs.");
        }

        /// <summary>
        /// The client payload is written as tier, boss ID, position, which differs from the damage
        /// payload order, and OnBossDeath reads it in that order.
        /// </summary>
        internal static void SubmitDeathObservation(BossDeathObservation observation)
        {
            if (!Plugin.IsActive) return;
            ZNet znet = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (znet == null || rpc == null || observation.BossId == ZDOID.None) return;
            if (znet.IsServer())
            {
                try
                {
                    // The host passes sender 0 and its own reported position straight to
                    // processing, skipping the owner and distance checks that OnBossDeath applies
                    // to remote reports.
                    ProcessBossDeath(0L, observation.BossId, observation.Tier,
                        observation.DeathPosition);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Rejected local boss death: " + exception.Message);
                }
                return;
            }
            ZPackage package = new ZPackage();
            package.Write((int)observation.Tier);
            package.Write(observation.BossId);
            package.Write(observation.DeathPosition);
            rpc.InvokeRoutedRPC(BossDeathRpc, package);
        }

        internal static void SubmitSacrifice(string requestId, ZDOID bossStoneId,
            BossDefinition definition, string trophyPrefabName)
        {
            if (!Plugin.IsActive) return;
            ZNet znet = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            Player local = Player.m_localPlayer;
            if (znet == null || rpc == null || local == null || definition == null) return;

            if (znet.IsServer())
            {
                try
                {
                    // The host requester's identity comes from the local player object, not from
                    // any packet.
                    ProcessSacrifice(0L, requestId, bossStoneId, definition.Tier, trophyPrefabName,
                        local.GetPlayerID(), local.GetPlayerName(), local.transform.position);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Rejected local boss trophy sacrifice: "
                        + exception.Message);
                    // A failed host-side sacrifice still records a refused offering, so the
                    // pending stone request receives a result.
                    ReconcileFailure(0L, requestId, trophyPrefabName, exception.Message);
                }
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(requestId); package.Write(bossStoneId);
            package.Write((int)definition.Tier); package.Write(trophyPrefabName ?? string.Empty);
            rpc.InvokeRoutedRPC(SacrificeRequestRpc, package);
        }

        /// <summary>
        /// Clears the registration marker, the pending stone requests, the fight ledger and the
        /// damage rate table together, so the next session starts with none of the old state.
        /// </summary>
        internal static void Shutdown()
        {
            _registeredInstance = null;
            BossStonePatches.ResetPendingRequests();
            ServerBossFightLedger.Clear();
            DamageReportRates.Clear();
        }

        /// <summary>
        /// Every validation failure throws, so one catch logs all rejected remote death reports as
        /// warnings.
        /// </summary>
        private static void OnBossDeath(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return;
            try
            {
                ProgressionTier tier = (ProgressionTier)package.ReadInt();
                ZDOID bossId = package.ReadZDOID();
                Vector3 reportedPosition = package.ReadVector3();
                if (!BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)
                    || bossId == ZDOID.None || !IsFinite(reportedPosition))
                    throw new InvalidOperationException("Invalid boss-death payload.");
                ZDO zdo = ZDOMan.instance?.GetZDO(bossId);
                if (zdo == null || !ZdoMatchesBoss(zdo, definition))
                    throw new InvalidOperationException("The dying boss could not be resolved or did not match its tier.");
                if (zdo.GetOwner() != sender)
                    throw new InvalidOperationException("The death report did not come from the boss network owner.");
                Vector3 actualPosition = zdo.GetPosition();
                // Horizontal tolerance is 10 units: a report 6 east and 8 north of the ZDO
                // position is exactly 10 and is accepted. The ZDO position, not the reported one,
                // is used from here on.
                if (BossProgressionRuntime.HorizontalDistance(actualPosition, reportedPosition) > 10f)
                    throw new InvalidOperationException("The reported boss-death position was inconsistent.");
                ProcessBossDeath(sender, bossId, tier, actualPosition);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Rejected boss death from peer {sender}: {exception.Message}");
            }
        }

        /// <summary>
        /// Throws rather than returns when recovery is pending or the save fails, so callers must
        /// catch and log; plain ineligibility returns quietly.
        /// </summary>
        private static void ProcessBossDeath(long sender, ZDOID bossId, ProgressionTier tier, Vector3 deathPosition)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || !BossProgressionRuntime.IsEnabled()
                || !BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)) return;
            EnsureRegistry(znet);
            // Throwing here is caught and logged by OnBossDeath or, on the host, by
            // SubmitDeathObservation, so no receipts are recorded while the registry needs recovery.
            if (ProgressionPersistence.RecoveryRequired)
                throw new InvalidOperationException("Progression registry requires recovery.");

            // When TrySettle returns false nothing further happens, which keeps a boss from paying
            // out twice. Retry below reopens it after a failed save, and Complete closes it after
            // a successful save.
            if (!ServerBossFightLedger.TrySettle(bossId, tier)) return;
            GateSettings settings = BossProgressionRuntime.GetSettings();
            List<Witness> witnesses = new List<Witness>();
            HashSet<long> seen = new HashSet<long>();
            // The host's player goes in first with Peer 0, so its notices are shown directly
            // instead of routed.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && PlayerIdentityRules.IsValid(localPlayer.GetPlayerID()))
                witnesses.Add(new Witness { Id = localPlayer.GetPlayerID(),
                    Name = localPlayer.GetPlayerName(), Position = localPlayer.transform.position, Peer = 0L });
            foreach (ZNetPeer peer in znet.GetConnectedPeers())
            {
                if (PeerCharacterIdentity.TryResolve(peer, out long playerId,
                    out string playerName, out Vector3 position))
                    witnesses.Add(new Witness { Id = playerId, Name = playerName,
                        Position = position, Peer = peer.m_uid });
            }
            // seen.Add keeps only the first entry per player ID, so the host entry wins over a
            // peer with the same ID. Survivors must have damaged this boss and stand within the
            // witness radius of the death position.
            witnesses.RemoveAll(w => !seen.Add(w.Id) || !BossProgressionRules.CanRecordParticipatingKill(
                ServerBossFightLedger.HasDamaged(bossId, w.Id),
                BossProgressionRuntime.HorizontalDistance(w.Position, deathPosition),
                settings.BossKillWitnessRadius));
            int newReceipts = 0;
            foreach (Witness witness in witnesses)
            {
                PlayerProgressRecord progress = ProgressionRegistry.Get(witness.Id);
                // Credited and the loot eligibility are both read from the record before
                // RecordKill changes it.
                witness.Credited = BossDefinitionRegistry.Contains(progress?.BossCredits ?? BossCreditFlags.None, tier);
                witness.Trophy = NeedsPersonalDrops(witness.Id, tier);
                bool receivesDeathLoot = BossProgressionRules.CanReceivePersonalDeathLoot(
                    progress?.KillReceipts ?? BossCreditFlags.None,
                    progress?.BossCredits ?? BossCreditFlags.None,
                    tier, settings.BossLootOnSacrifice, settings.CreditedPlayerDeathDrops);
                bool newReceipt = ProgressionRegistry.RecordKill(witness.Id, witness.Name, tier);
                if (newReceipt) newReceipts++;
                // Loot needs eligibility plus either a new receipt or existing credit; an
                // uncredited player who already held this tier's receipt gets no second death
                // loot.
                witness.Loot = receivesDeathLoot && (newReceipt || witness.Credited);
            }
            // Saving before any spawning means a failed save spawns nothing; Retry reopens the
            // boss and the rethrown exception reaches the caller's log.
            try { ProgressionRegistry.Save(); }
            catch { ServerBossFightLedger.Retry(bossId); throw; }
            ServerBossFightLedger.Complete(bossId);
            int spawnedTrophies = 0, spawnedLoot = 0;
            foreach (Witness witness in witnesses)
            {
                // The counter only counts trophies that actually spawned.
                if (witness.Trophy && TrophyRules.SpawnReservedTrophy(definition, witness.Id, witness.Name, witness.Position) != null) spawnedTrophies++;
                if (witness.Loot)
                {
                    int spawned = BossLootService.SpawnReservedDeathLoot(definition, witness.Id, witness.Name, witness.Position);
                    spawnedLoot += spawned;
                    // The CreditedLoot notice needs both existing credit and at least one spawned
                    // item.
                    if (witness.Credited && spawned > 0)
                        SendPlayerNotice(witness.Peer, PlayerGuidanceNotice.CreditedLoot, tier, string.Empty);
                }
                // KillReceipt is sent whenever a trophy was due, even if the trophy spawn returned
                // null.
                if (witness.Trophy)
                    SendPlayerNotice(witness.Peer, PlayerGuidanceNotice.KillReceipt, tier, string.Empty);
            }
            ProgressionSync.BroadcastState();
            Plugin.Log.LogInfo($"Settled participated {tier} death for boss {bossId}: in-range players={witnesses.Count}, reserved trophies={spawnedTrophies}, reserved death-loot items={spawnedLoot}, new receipts={newReceipts}, reporter={sender}.");
        }

        /// <summary>
        /// Personal drops are due until the player holds boss credit for this tier.
        /// </summary>
        private static bool NeedsPersonalDrops(long playerId, ProgressionTier tier)
        {
            return !ProgressionRegistry.HasBossCredit(playerId, tier);
        }

        /// <summary>
        /// The ID and trophy start empty so the catch can still reconcile when a read fails partway
        /// through.
        /// </summary>
        private static void OnSacrificeRequest(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return;
            string requestId = string.Empty, trophyPrefabName = string.Empty;
            try
            {
                if (package.Size() > 1024) throw new InvalidOperationException("Offering payload exceeds 1 KiB.");
                requestId = package.ReadString();
                ZDOID stoneId = package.ReadZDOID();
                ProgressionTier tier = (ProgressionTier)package.ReadInt();
                trophyPrefabName = package.ReadString();
                // The requester's ID, name and position come from the peer's resolved character,
                // never from the packet.
                if (!PeerCharacterIdentity.TryResolve(znet.GetPeer(sender), out long requesterId,
                    out string requesterName, out Vector3 requesterPosition))
                    throw new InvalidOperationException("The requesting peer has no resolved character.");
                ProcessSacrifice(sender, requestId, stoneId, tier, trophyPrefabName,
                    requesterId, requesterName, requesterPosition);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Rejected boss trophy sacrifice from peer {sender}: {exception.Message}");
                ReconcileFailure(sender, requestId, trophyPrefabName, exception.Message);
            }
        }

        /// <summary>
        /// Order: validate identity and trophy tier, replay a known offering, resolve the altar,
        /// check receipt and range, grant credit, record the offering, save, set the world key,
        /// then notify. A throw anywhere reaches the caller's ReconcileFailure.
        /// </summary>
        private static void ProcessSacrifice(long sender, string requestId, ZDOID stoneId,
            ProgressionTier tier, string trophyPrefabName, long requesterId,
            string requesterName, Vector3 requesterPosition)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || !BossProgressionRuntime.IsEnabled())
                throw new InvalidOperationException("Boss progression is not enabled on the server.");
            if (!PlayerIdentityRules.IsValid(requesterId) || (requesterName?.Length ?? 0) > 256)
                throw new InvalidOperationException("The offering character identity is invalid.");
            if (!BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)
                || !BossDefinitionRegistry.TryFromTrophy(trophyPrefabName, out BossDefinition trophyDefinition)
                || trophyDefinition.Tier != tier)
                throw new InvalidOperationException("The trophy does not match the requested boss tier.");
            EnsureRegistry(znet);
            // An already recorded request ID is answered from its stored result and stops here,
            // before any altar or range checks.
            if (ReplayOffering(sender, requestId, requesterId, tier, trophyPrefabName)) return;
            if (!TryResolveStone(stoneId, definition, out Vector3 stonePosition))
                throw new InvalidOperationException("The Forsaken altar could not be resolved or does not match the trophy.");
            EnsureRegistry(znet);
            GateSettings settings = BossProgressionRuntime.GetSettings();
            float distance = BossProgressionRuntime.HorizontalDistance(requesterPosition, stonePosition);
            PlayerProgressRecord receiptRecord = ProgressionRegistry.Get(requesterId);
            // The player needs an open receipt for this tier and must stand within
            // SacrificeTrophyRange horizontally of the altar.
            if (!BossProgressionRules.HasOpenReceipt(receiptRecord?.KillReceipts ?? BossCreditFlags.None,
                    receiptRecord?.BossCredits ?? BossCreditFlags.None, tier)
                || !BossProgressionRules.CanRequestSacrifice(receiptRecord.KillReceipts, tier, true, distance,
                    settings.SacrificeTrophyRange))
                throw new InvalidOperationException("You must participate in this boss kill and stand within the altar range.");
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null) throw new InvalidOperationException("The world progression service is unavailable.");

            // Credit the player before the world key so a retried request can
            // never strand the player.
            if (!ProgressionRegistry.GrantBossCredit(requesterId, requesterName, tier))
                throw new InvalidOperationException("Your boss credit could not be granted.");
            // Read before SetGlobalKey, so this is true only when this offering is the one that
            // first sets the defeat key; it is used only in the log line.
            bool worldAdvanced = !zoneSystem.GetGlobalKey(definition.DefeatKey);

            ProgressionRegistry.RecordOffering(new OfferingRecord { Id = requestId,
                PlayerId = requesterId, Tier = tier, Accepted = true, UtcTicks = DateTime.UtcNow.Ticks });
            // Saving happens before the world key is set, so a failed save leaves the key
            // untouched and the caller's ReconcileFailure calls RollbackPending.
            ProgressionRegistry.Save();
            zoneSystem.SetGlobalKey(definition.DefeatKey);
            SendPlayerNotice(sender, PlayerGuidanceNotice.BossCredit, tier, string.Empty);
            ProgressionSync.BroadcastState();
            BroadcastSacrifice(stoneId, tier, requesterId, requesterName);
            SendSacrificeResult(sender, requestId, true, trophyPrefabName,
                string.Empty);
            Plugin.Log.LogInfo($"Committed {tier} trophy sacrifice by '{requesterName}' ({requesterId}): " +
                $"world advanced={worldAdvanced}, credited offering players=1, " +
                "receipts consumed=1.");
        }

        /// <summary>
        /// Sends the altar effect to everyone with target 0L. The server plays it locally first
        /// because OnSacrificeEvent ignores the event on the server.
        /// </summary>
        private static void BroadcastSacrifice(ZDOID stoneId, ProgressionTier tier,
            long playerId, string playerName)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()
                && BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition))
                BossStonePresentation.PlaySacrifice(stoneId, definition, playerId, playerName);
            ZPackage package = new ZPackage();
            package.Write(stoneId); package.Write((int)tier); package.Write(playerId);
            package.Write(playerName ?? string.Empty);
            rpc.InvokeRoutedRPC(0L, SacrificeEventRpc, package);
        }

        /// <summary>
        /// Clients only act on events that come from the server peer, are at most 2048 bytes and
        /// carry a valid tier, player ID and a name of at most 256 characters.
        /// </summary>
        private static void OnSacrificeEvent(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            if (!IsServerSender(sender)) return;
            if (package == null || package.Size() > 2048) return;
            try
            {
                ZDOID stoneId = package.ReadZDOID();
                ProgressionTier tier = (ProgressionTier)package.ReadInt();
                long actorId = package.ReadLong();
                string actorName = package.ReadString();
                if (stoneId == ZDOID.None
                    || !BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)
                    || !PlayerIdentityRules.IsValid(actorId) || actorName.Length > 256) return;
                BossStonePresentation.PlaySacrifice(stoneId, definition, actorId, actorName);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not play boss sacrifice event: " + exception.Message);
            }
        }

        /// <summary>
        /// Peer 0 on the server means the host itself, because local calls use sender 0, so the
        /// result resolves the stone request directly. The payload order must match the reads in
        /// OnSacrificeResult.
        /// </summary>
        private static void SendSacrificeResult(long peerUid, string requestId, bool success,
            string trophyPrefabName, string message)
        {
            if (peerUid == 0L && ZNet.instance != null && ZNet.instance.IsServer())
            { BossStonePatches.ResolveRequest(requestId, success, trophyPrefabName, message); return; }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ZPackage package = new ZPackage();
            package.Write(requestId); package.Write(success);
            package.Write(trophyPrefabName ?? string.Empty); package.Write(message ?? string.Empty);
            rpc.InvokeRoutedRPC(peerUid, SacrificeResultRpc, package);
        }

        private static void OnSacrificeResult(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            if (!IsServerSender(sender)) return;
            // Arguments are evaluated left to right, so the reads follow the write order: ID,
            // success, trophy, message.
            BossStonePatches.ResolveRequest(package.ReadString(), package.ReadBool(),
                package.ReadString(), package.ReadString());
        }

        /// <summary>
        /// Uses the same peer-0 shortcut as SendSacrificeResult, so the host's own notices skip the
        /// network.
        /// </summary>
        private static void SendPlayerNotice(long peerUid, PlayerGuidanceNotice notice,
            ProgressionTier tier, string actorName)
        {
            if (peerUid == 0L && ZNet.instance != null && ZNet.instance.IsServer())
            { PlayerGuidance.ShowNotice(notice, tier, actorName); return; }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ZPackage package = new ZPackage();
            package.Write((int)notice); package.Write((int)tier); package.Write(actorName ?? string.Empty);
            rpc.InvokeRoutedRPC(peerUid, PlayerNoticeRpc, package);
        }

        /// <summary>
        /// This handler does not return early on the server, but IsServerSender is false there, so
        /// the host only shows notices through the direct path in SendPlayerNotice.
        /// </summary>
        private static void OnPlayerNotice(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            if (!IsServerSender(sender)) return;
            try
            {
                PlayerGuidanceNotice notice = (PlayerGuidanceNotice)package.ReadInt();
                ProgressionTier tier = (ProgressionTier)package.ReadInt();
                string actorName = package.ReadString();
                // Only KillReceipt through CreditedLoot are shown. Other values are dropped without
                // logging.
                if (notice < PlayerGuidanceNotice.KillReceipt
                    || notice > PlayerGuidanceNotice.CreditedLoot
                    || !BossDefinitionRegistry.TryFromTier(tier, out _)) return;
                PlayerGuidance.ShowNotice(notice, tier, actorName);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not display boss progression notice: " + exception.Message);
            }
        }

        /// <summary>
        /// Looks for the BossStone on the ZDO's prefab itself, then its parents, then its children.
        /// The altar must carry a guardian power whose name maps to the same tier; the position
        /// comes from the ZDO.
        /// </summary>
        private static bool TryResolveStone(ZDOID stoneId, BossDefinition definition, out Vector3 position)
        {
            position = Vector3.zero;
            ZDO zdo = ZDOMan.instance?.GetZDO(stoneId);
            ZNetScene scene = ZNetScene.instance;
            if (zdo == null || scene == null) return false;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            BossStone stone = prefab == null ? null
                : prefab.GetComponent<BossStone>()
                    ?? prefab.GetComponentInParent<BossStone>()
                    ?? prefab.GetComponentInChildren<BossStone>();
            StatusEffect power = stone?.m_itemStand?.m_guardianPower;
            if (power == null || !BossDefinitionRegistry.TryFromGuardianPower(power.name, out BossDefinition stoneDefinition)
                || stoneDefinition.Tier != definition.Tier) return false;
            position = zdo.GetPosition();
            return true;
        }

        /// <summary>
        /// Checks the registered prefab for the ZDO's prefab hash rather than a live instance, so
        /// it works even when the boss is not loaded on the server.
        /// </summary>
        private static bool ZdoMatchesBoss(ZDO zdo, BossDefinition expected)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            Character character = prefab == null ? null : prefab.GetComponent<Character>();
            return character != null && BossProgressionRuntime.TryGetDefinition(character, out BossDefinition ownerDefinition)
                && ownerDefinition.Tier == expected.Tier;
        }

        /// <summary>
        /// Always false on the server itself, so every handler guarded by it is client-only.
        /// </summary>
        private static bool IsServerSender(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || znet.IsServer()) return false;
            ZNetPeer server = znet.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        /// <summary>
        /// Loads the registry for the current world lazily whenever no world UID has been loaded
        /// yet.
        /// </summary>
        private static void EnsureRegistry(ZNet znet)
        {
            if (ProgressionRegistry.WorldUid == 0L) ProgressionRegistry.LoadForWorld(znet.GetWorldUID());
        }

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // Offering IDs are stored durably. A retried/recovered request can
        // therefore receive its earlier result again.
        private static bool ReplayOffering(long sender, string id, long playerId, ProgressionTier tier, string trophy)
        {
            // A request ID must parse in GUID "N" format, 32 hex digits without hyphens, or the
            // request throws before any lookup.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidOperationException("Invalid offering ID.");
            OfferingRecord record = ProgressionRegistry.FindOffering(id);
            if (record == null) return false;
            // Reusing an ID for a different player or tier is rejected rather than replayed.
            if (!record.Matches(playerId, tier)) throw new InvalidOperationException("Offering identity does not match.");
            // A replayed acceptance sets the defeat key again, so an acceptance whose key-setting
            // step was interrupted still advances the world.
            if (record.Accepted && BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition))
                ZoneSystem.instance?.SetGlobalKey(definition.DefeatKey);
            SendSacrificeResult(sender, id, record.Accepted, trophy,
                record.Accepted ? "Previously accepted offering reconciled." : "Offering cancelled; trophy returned.");
            return true;
        }

        internal static void RequestReconciliation(string id, ProgressionTier tier)
        {
            if (!Plugin.IsActive) return;
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            ZPackage package = new ZPackage(); package.Write(id); package.Write((int)tier);
            // On the host the package is rewound and handled at once with sender 0, which
            // ResolveOfferingPlayer maps to the local player.
            if (ZNet.instance.IsServer()) { package.SetPos(0); OnReconcileOffering(0L, package); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ReconcileOfferingRpc, package);
        }

        /// <summary>
        /// Sender 0 stands for the host's local player; any other sender must be a connected peer
        /// with a resolved character.
        /// </summary>
        private static bool ResolveOfferingPlayer(long sender, out long playerId)
        {
            playerId = 0L;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (sender == 0L && Player.m_localPlayer != null) { playerId = Player.m_localPlayer.GetPlayerID(); return PlayerIdentityRules.IsValid(playerId); }
            return PeerCharacterIdentity.TryResolve(ZNet.instance.GetPeer(sender), out playerId, out _);
        }

        private static void OnReconcileOffering(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            if (!ResolveOfferingPlayer(sender, out long playerId) || package == null || package.Size() > 128) return;
            // Each sender gets one attempt per second, and the time is stored before parsing, so
            // malformed requests also start the cooldown.
            if (LastReconcile.TryGetValue(sender, out float last) && Time.time - last < 1f) return;
            LastReconcile[sender] = Time.time;
            try
            {
                string id = package.ReadString(); ProgressionTier tier = (ProgressionTier)package.ReadInt();
                if (!BossDefinitionRegistry.TryFromTier(tier, out BossDefinition definition)) return;
                // The tier's own trophy prefab is used for the returned trophy, not a name from
                // the client.
                Reconcile(sender, id, playerId, tier, definition.TrophyPrefabName, "Offering did not commit; trophy returned.");
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Offering reconciliation retained for retry: " + exception.Message); }
        }

        /// <summary>
        /// RollbackPending runs first, even when the player or trophy cannot be resolved below; in
        /// that case no offering is recorded and no result is sent.
        /// </summary>
        private static void ReconcileFailure(long sender, string id, string trophy, string message)
        {
            ProgressionRegistry.RollbackPending();
            if (!ResolveOfferingPlayer(sender, out long playerId)
                || !BossDefinitionRegistry.TryFromTrophy(trophy, out BossDefinition definition)) return;
            try { Reconcile(sender, id, playerId, definition.Tier, trophy, message); }
            catch (Exception exception) { Plugin.Log.LogWarning("Offering result retained for retry: " + exception.Message); }
        }

        /// <summary>
        /// A known ID replays its stored outcome; otherwise a refused offering is saved before the
        /// failure result is sent, so a failed save sends nothing and the caller logs it for retry.
        /// </summary>
        private static void Reconcile(long sender, string id, long playerId, ProgressionTier tier, string trophy, string message)
        {
            EnsureRegistry(ZNet.instance);
            if (ReplayOffering(sender, id, playerId, tier, trophy)) return;
            ProgressionRegistry.RecordOffering(new OfferingRecord { Id = id,
                PlayerId = playerId, Tier = tier, Accepted = false, UtcTicks = DateTime.UtcNow.Ticks });
            ProgressionRegistry.Save();
            SendSacrificeResult(sender, id, false, trophy, message);
        }
        /// <summary>
        /// Keyed by sender UID; pruned only in OnBossDamage when it is full, and cleared by
        /// Shutdown.
        /// </summary>
        private static readonly Dictionary<long, DamageReportRate> DamageReportRates = new Dictionary<long, DamageReportRate>();
        /// <summary>
        /// Keyed by sender UID (0 for the host) and never pruned here.
        /// </summary>
        private static readonly Dictionary<long, float> LastReconcile = new Dictionary<long, float>();
        /// <summary>
        /// Start is the Time.time when the current one-second window began; Count is the number of
        /// reports received in it.
        /// </summary>
        private sealed class DamageReportRate { internal float Start; internal int Count; }
        /// <summary>
        /// Per-player working state for one death settlement: the flags are computed before the
        /// save and acted on after it, and Peer 0 marks the host player.
        /// </summary>
        private sealed class Witness
        {
            internal long Id, Peer;
            internal string Name;
            internal Vector3 Position;
            internal bool Trophy, Loot, Credited;
        }
    }
}
