/*
 * Carries boss progression between server and clients over the game's routed RPCs. When a local
 * player spawns, legacy boss-stone credits are detected and either applied at once on the server
 * or sent repeatedly from a client until the server acknowledges them; the server reads the
 * sender's PlayerID from its owned character ZDO, merges the credits into the registry and saves.
 * Harmony postfixes on ZNet and Game lifecycle methods reset state, register RPCs and push the
 * full progression snapshot to every peer when world state or membership changes. Clients accept
 * snapshots only from the server peer, validate each field and replace their state, or reset it on
 * a malformed packet.
 */
namespace WorldStageDirector.Networking
{
    /// <summary>
    /// Drives the migration of legacy credits into the server registry; the acknowledgement flag is
    /// the only state shared between the client retry coroutine and the ack handler.
    /// </summary>
    internal static class LegacyProgressionImport
    {
        internal const string ImportRpcName =
            "jg224.worldstagedirector.ImportLegacyProgression";
        internal const string ImportAckRpcName =
            "jg224.worldstagedirector.ImportLegacyProgressionAck";

        /// <summary>
        /// With these values a client sends roughly 2, 4, 6 … 20 seconds after spawn: one initial 2
        /// s wait, then up to ten sends with 2 s between them and no wait after the last.
        /// </summary>
        private const int ImportAttempts = 10;
        private const float InitialReplicationDelaySeconds = 2.0f;
        private const float RetryDelaySeconds = 2.0f;
        /// <summary>
        /// Static, so it tracks one pending import at a time; Submit clears it and
        /// OnImportAcknowledged sets it.
        /// </summary>
        private static bool _importAcknowledged;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(ImportRpcName, OnImportRequest);
            rpc.Register<ZPackage>(ImportAckRpcName, OnImportAcknowledged);
        }

        /// <summary>
        /// Only the local player submits, and nothing happens when no legacy credits are found. The
        /// flag is cleared before the network check so each new spawn starts a fresh retry cycle
        /// instead of inheriting an earlier acknowledgement.
        /// </summary>
        internal static void Submit(Player player)
        {
            if (!Plugin.IsActive) return;
            if (player == null || player != Player.m_localPlayer) return;

            var credits = Core.LegacyProgressionDetector.DetectFlags(player.GetUniqueKeys());
            if (credits == Core.BossCreditFlags.None) return;

            _importAcknowledged = false;
            var network = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (network == null || rpc == null) return;

            // A server or integrated host owns the registry, so its own character's credits are
            // applied immediately with no RPC round trip.
            if (network.IsServer())
            {
                Apply(player, credits);
                return;
            }

            // The coroutine runs on the player's own component, so Unity stops it if that player
            // object is destroyed.
            player.StartCoroutine(SubmitAfterReplication(player, credits));
        }

        private static System.Collections.IEnumerator SubmitAfterReplication(
            Player player,
            Core.BossCreditFlags credits)
        {
            // The player's character ZDO is spawned slightly before the link to the
            // server is ready. The migration is retried until the server acknowledges it.
            yield return new UnityEngine.WaitForSeconds(InitialReplicationDelaySeconds);
            for (var attempt = 1; attempt <= ImportAttempts; attempt++)
            {
                // Every attempt rechecks the mod state, the ack, the local player and the network,
                // so a disconnect, a different local character or becoming the server ends the
                // loop without sending.
                if (!Plugin.IsActive || _importAcknowledged) yield break;
                if (player == null || player != Player.m_localPlayer) yield break;
                var network = ZNet.instance;
                var rpc = ZRoutedRpc.instance;
                if (network == null || rpc == null || network.IsServer()) yield break;
                // The payload is only the credit bitmask as an int; the server works out whose
                // credits they are from the routed sender id.
                var package = new ZPackage();
                package.Write((int)credits);
                rpc.InvokeRoutedRPC(ImportRpcName, package);
                Plugin.Debug(
                    $"Submitted exact legacy boss-stone credits {credits} for local character " +
                    $"{player.GetPlayerID()} (migration attempt {attempt}/{ImportAttempts}).");
                if (attempt < ImportAttempts) yield return new UnityEngine.WaitForSeconds(RetryDelaySeconds);
            }
        }

        /// <summary>
        /// Server side: credits are range-checked before any identity lookup, so an empty set or
        /// one with bits outside the defined bosses is logged and dropped.
        /// </summary>
        private static void OnImportRequest(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            var network = ZNet.instance;
            if (network == null || !network.IsServer()) return;
            var credits = (Core.BossCreditFlags)package.ReadInt();
            if (credits == Core.BossCreditFlags.None ||
                !Core.BossDefinitionRegistry.IsValid(credits))
            {
                Plugin.Log.LogWarning(
                    $"Rejected invalid legacy boss credits {(int)credits} from peer {sender}.");
                return;
            }

            try
            {
                // The PlayerID comes from the sender's owned character ZDO rather than from the
                // packet, so the credits are applied to that peer's own character.
                if (!PeerCharacterIdentity.TryResolve(
                        network.GetPeer(sender), out var playerId, out var playerName))
                {
                    Plugin.Log.LogWarning(
                        $"Rejected legacy progression import from unresolved peer {sender}.");
                    return;
                }

                // The ack echoes the credits and goes only to the sender; it is sent whether or
                // not the registry changed, so a client repeating an already-imported set still
                // stops retrying.
                Apply(playerId, playerName, credits);
                var response = new ZPackage();
                response.Write((int)credits);
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ImportAckRpcName, response);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError(
                    $"Legacy progression import failed for peer {sender}: {error}");
            }
        }

        /// <summary>
        /// Accepted only on a client, only from the current server peer and only with a non-empty
        /// valid bitmask; setting the flag ends the retry loop at its next check.
        /// </summary>
        private static void OnImportAcknowledged(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            var network = ZNet.instance;
            if (network == null || network.IsServer()) return;
            var server = network.GetServerPeer();
            if (server == null || server.m_uid != sender) return;
            var credits = (Core.BossCreditFlags)package.ReadInt();
            if (credits == Core.BossCreditFlags.None ||
                !Core.BossDefinitionRegistry.IsValid(credits))
            {
                return;
            }

            _importAcknowledged = true;
            Plugin.Debug($"Server acknowledged preserved legacy boss credits: {credits}.");
        }

        private static void Apply(Player player, Core.BossCreditFlags credits)
        {
            if (player == null) return;
            Apply(player.GetPlayerID(), player.GetPlayerName(), credits);
        }

        /// <summary>
        /// Both the host path and the RPC path end here; it refuses to run off-server and rejects
        /// an invalid PlayerID before touching the registry.
        /// </summary>
        private static void Apply(
            long playerId,
            string playerName,
            Core.BossCreditFlags credits)
        {
            var network = ZNet.instance;
            if (network == null || !network.IsServer()) return;
            if (!Core.PlayerIdentityRules.IsValid(playerId))
            {
                Plugin.Log.LogWarning(
                    $"Rejected legacy progression import for invalid PlayerID {playerId}.");
                return;
            }

            // A WorldUid of 0 is the absent-registry sentinel, so this world's registry is loaded
            // first rather than importing into an empty one.
            if (Progression.ProgressionRegistry.WorldUid == 0)
                Progression.ProgressionRegistry.LoadForWorld(network.GetWorldUID());

            // ImportLegacy reports whether the stored record changed; saving only then avoids
            // rewriting the durable registry for a repeated import.
            var changed = Progression.ProgressionRegistry.ImportLegacy(
                playerId,
                playerName,
                credits);
            if (changed) Progression.ProgressionRegistry.Save();
            // Re-broadcast even when the exact flags already exist.
            ProgressionSync.BroadcastState();
            if (changed)
            {
                Plugin.Log.LogInfo(
                    $"Imported legacy boss-stone progression for " +
                    $"'{playerName}' ({playerId}): {credits} " +
                    $"(highest {Core.BossDefinitionRegistry.HighestTier(credits)}).");
            }
        }
    }

    /// <summary>
    /// Fires after every spawn of any Player, respawns included; Submit itself filters down to the
    /// local player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned", new System.Type[] { typeof(bool) })]
    internal static class PlayerSpawnedLegacyImportPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            LegacyProgressionImport.Submit(__instance);
        }
    }

    /// <summary>
    /// Runs whenever a ZNet comes up, clearing state left from an earlier session before
    /// registering RPCs on the new routed-RPC instance.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            ClientProgressionState.Reset();
            Bosses.ServerBossFightLedger.Clear();
            Bosses.PlayerGuidance.Reset();
            ProgressionSync.Register(ZRoutedRpc.instance);
        }
    }

    /// <summary>
    /// On the server, optionally sets the playerevents global key, then loads this world's
    /// registry; trophy rules and the first broadcast happen only when that load succeeds.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Start")]
    internal static class ZNetStartPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            var network = ZNet.instance;
            if (network == null) return;
            if (network.IsServer() && Config.ModConfig.Enabled.Value && Config.ModConfig.AutoEnablePlayerEvents.Value)
                ZoneSystem.instance?.SetGlobalKey("playerevents");

            if (network.IsServer() &&
                Progression.ProgressionRegistry.EnsureLoadedForWorld(network.GetWorldUID()))
            {
                // Apply the saved trophy rules after durable loading so dedicated servers
                // and integrated hosts both honour them immediately.
                Bosses.TrophyRules.ApplyLoadedPrefabs();
                ProgressionSync.BroadcastState();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class GameDestroyPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            var network = ZNet.instance;
            // Teardown order: persist first, then clear every static store, so the save sees the
            // live registry and the next world starts empty.
            try
            {
                // A stranded local peer must not overwrite the server's authoritative save.
                if (network != null && network.IsServer())
                    Progression.ProgressionRegistry.Save();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError(
                    "World shutdown retained the previous durable registry: " + error.Message);
            }

            // Clearing runs even when the save threw, so no progression carries into the next
            // world.
            Progression.ProgressionRegistry.Clear();
            ClientProgressionState.Reset();
            Bosses.ServerBossFightLedger.Clear();
            Bosses.BossStonePresentation.Clear();
            Bosses.PlayerGuidance.Reset();
        }
    }

    [HarmonyLib.HarmonyPatch(
        typeof(ZNet),
        "RPC_CharacterID",
        new System.Type[] { typeof(ZRpc), typeof(ZDOID) })]
    internal static class CharacterIdReceivedPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            // ZNet has already stored this peer's CharacterID, so broadcasting here lets a
            // newly admitted player receive the current tier during the initial connection
            // rather than waiting for the next progression change.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                ProgressionSync.BroadcastState();
        }
    }


    /// <summary>
    /// BroadcastState recomputes the online safety tier from the currently connected peers and
    /// resends it to each of them.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Disconnect", new System.Type[] { typeof(ZNetPeer) })]
    internal static class PeerDisconnectedPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            // Recompute the online protection as soon as a peer leaves.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                ProgressionSync.BroadcastState();
        }
    }

    /// <summary>
    /// Maps a network peer to the PlayerID, name and position stored on the character that peer
    /// owns.
    /// </summary>
    internal static class PeerCharacterIdentity
    {
        internal static bool TryResolve(
            ZNetPeer peer,
            out long playerId,
            out string playerName)
        {
            return TryResolve(peer, out playerId, out playerName, out _);
        }

        internal static bool TryResolve(
            ZNetPeer peer,
            out long playerId,
            out string playerName,
            out UnityEngine.Vector3 position)
        {
            // Outputs are set before any check, so on failure callers still see PlayerID 0, the
            // peer's own name (or empty) and a zero position.
            playerId = 0;
            playerName = peer?.m_playerName ?? string.Empty;
            position = UnityEngine.Vector3.zero;
            if (peer == null || peer.m_characterID == ZDOID.None ||
                ZDOMan.instance == null)
            {
                return false;
            }

            var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            // A character ZDO owned by another peer is rejected, so the ID read below belongs to
            // this peer's own character.
            if (characterZdo == null || characterZdo.GetOwner() != peer.m_uid)
                return false;

            var prefab = ZNetScene.instance?.GetPrefab(characterZdo.GetPrefab());
            // The prefab must carry a Player component, so a character id pointing at some other
            // networked object does not resolve.
            if (prefab == null || prefab.GetComponent<Player>() == null)
                return false;

            // PlayerID is the player identity. The networked profile name, when
            // available, is only a display hint.
            playerId = characterZdo.GetLong(ZDOVars.s_playerID, 0L);
            var zdoName = characterZdo.GetString(ZDOVars.s_playerName, string.Empty);
            if (!string.IsNullOrWhiteSpace(zdoName)) playerName = zdoName;
            position = characterZdo.GetPosition();
            // Success depends only on the PlayerID being valid; an empty name never fails
            // resolution.
            return Core.PlayerIdentityRules.IsValid(playerId);
        }
    }

    /// <summary>
    /// Sends a full, versioned snapshot of settings, online safety tier and per-player records from
    /// server to clients, and parses it on the client side.
    /// </summary>
    internal static class ProgressionSync
    {
        /// <summary>
        /// Clients reject any snapshot whose version differs from their own, so both ends must
        /// share the write and read order below.
        /// </summary>
        internal const int ProtocolVersion = 9;
        /// <summary>
        /// Largest record count a client accepts, checked before any dictionary is sized from it.
        /// </summary>
        private const int MaximumRecords = 10000;
        internal const string SyncRpcName =
            "jg224.worldstagedirector.SyncState";
        private static ZRoutedRpc _registeredInstance;
        private static System.Action<long> _newPeerHandler;

        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance; a new instance, as after ZNet
        /// restarts, triggers fresh registration and detaches the new-peer handler from the
        /// previous one.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null) return;

            if (!ReferenceEquals(_registeredInstance, rpc))
            {
                if (_registeredInstance != null && _newPeerHandler != null)
                    _registeredInstance.m_onNewPeer -= _newPeerHandler;
                _newPeerHandler = null;
                rpc.Register<ZPackage>(SyncRpcName, OnSyncState);
                LegacyProgressionImport.Register(rpc);
                Bosses.BossProgressionRpc.Register(rpc);
                _registeredInstance = rpc;
                Plugin.Debug(
                    "Registered progression synchronization and legacy-import routed RPCs.");
            }

            // Remove an older new-peer callback before registering the callback for this
            // live peer manager.
            if (_newPeerHandler != null)
            {
                rpc.m_onNewPeer -= _newPeerHandler;
                _newPeerHandler = null;
            }

            var network = ZNet.instance;
            // Only the server subscribes to new peers, and the removal above means repeated calls
            // leave at most one handler attached.
            if (network != null && network.IsServer())
            {
                _newPeerHandler = OnNewPeer;
                rpc.m_onNewPeer += _newPeerHandler;
            }
        }

        private static void OnNewPeer(long peerUid)
        {
            if (!Plugin.IsActive) return;
            BroadcastState();
        }

        internal static void BroadcastState()
        {
            // Nothing is sent while the registry holds the 0 sentinel or persistence needs
            // recovery, so clients never receive an unloaded state. Active raids are checked
            // against progression before peers are updated, and loaded creatures and torment
            // spawners are swept after.
            if (!Plugin.IsActive) return;
            var network = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (network == null || rpc == null || !network.IsServer()) return;
            if (!Core.AuthoritativeStatePolicy.IsValidWorldSnapshot(
                    Progression.ProgressionRegistry.WorldUid) ||
                Progression.ProgressionPersistence.RecoveryRequired)
            {
                return;
            }

            Spawning.RaidProgressionSafetyPatch.EnforceActiveEvent();

            foreach (var peer in network.GetConnectedPeers())
            {
                // SendState catches its own errors, so one failing peer does not stop the others.
                if (peer != null) SendState(peer.m_uid);
            }
            Spawning.ExistingCreatureSafetyPatch.SweepLoaded();
            Spawning.ExistingTormentSpawnerSafetyPatch.SweepLoaded();
        }

        /// <summary>
        /// Repeats the readiness checks, so a direct send to one peer is held back under the same
        /// conditions as a broadcast.
        /// </summary>
        internal static void SendState(long peerUid)
        {
            if (!Plugin.IsActive) return;
            var network = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (network == null || rpc == null || !network.IsServer()) return;
            if (!Core.AuthoritativeStatePolicy.IsValidWorldSnapshot(
                    Progression.ProgressionRegistry.WorldUid) ||
                Progression.ProgressionPersistence.RecoveryRequired)
            {
                return;
            }

            try
            {
                var package = BuildPackage();
                rpc.InvokeRoutedRPC(peerUid, SyncRpcName, package);
                Plugin.Debug(
                    $"Sent progression snapshot to peer {peerUid} " +
                    $"({Progression.ProgressionRegistry.Count} records).");
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning(
                    $"Could not send progression snapshot to peer {peerUid}: {error.Message}");
            }
        }

        /// <summary>
        /// Detaches the new-peer handler and forgets the registered instance, so the next Register
        /// call performs a full registration again.
        /// </summary>
        internal static void Shutdown()
        {
            if (_registeredInstance != null && _newPeerHandler != null)
                _registeredInstance.m_onNewPeer -= _newPeerHandler;
            _registeredInstance = null;
            _newPeerHandler = null;
            ClientProgressionState.Reset();
            Bosses.BossProgressionRpc.Shutdown();
        }

        /// <summary>
        /// The lowest progression tier among every connected player. The server's own
        /// local character is included on an integrated host or singleplayer session.
        /// </summary>
        internal static Core.ProgressionTier GetOnlineSafetyTier()
        {
            var network = ZNet.instance;
            // A client cannot resolve other peers' characters, so it returns the tier last
            // received from the server.
            if (network == null || !network.IsServer()) return ClientProgressionState.OnlineSafetyTier;

            var hasPlayer = false;
            // Starts at Fader and only moves down. Example: host at Bonemass, one peer at Elder
            // and one unresolved peer gives None, because an unresolved peer counts as None.
            var lowest = Core.ProgressionTier.Fader;
            var local = Player.m_localPlayer;
            if (local != null)
            {
                hasPlayer = true;
                lowest = Progression.ProgressionRegistry.GetTier(local.GetPlayerID());
            }

            foreach (var peer in network.GetConnectedPeers())
            {
                if (peer == null) continue;
                hasPlayer = true;
                var tier = PeerCharacterIdentity.TryResolve(peer, out var id, out _)
                    ? Progression.ProgressionRegistry.GetTier(id)
                    : Core.ProgressionTier.None;
                if (tier < lowest) lowest = tier;
            }

            // With no local player and no peers there is nobody to protect, and None is returned.
            return hasPlayer ? lowest : Core.ProgressionTier.None;
        }

        /// <summary>
        /// Wire layout: version, world UID, settings, online safety tier, record count, then per
        /// record PlayerID, tier, kill receipts and boss credits, with enums as ints; OnSyncState
        /// reads exactly this order.
        /// </summary>
        private static ZPackage BuildPackage()
        {
            var settings = Config.ModConfig.Snapshot();
            var records = Progression.ProgressionRegistry.Snapshot();

            var package = new ZPackage();
            package.Write(ProtocolVersion);
            package.Write(Progression.ProgressionRegistry.WorldUid);
            WriteSettings(package, settings);
            package.Write((int)GetOnlineSafetyTier());
            package.Write(records.Count);
            foreach (var record in records)
            {
                package.Write(record.PlayerId);
                package.Write((int)record.Tier);
                package.Write((int)record.KillReceipts);
                package.Write((int)record.BossCredits);
            }

            return package;
        }

        /// <summary>
        /// Client side only; a snapshot from any peer other than the current server is logged and
        /// ignored.
        /// </summary>
        private static void OnSyncState(long sender, ZPackage package)
        {
            if (!Plugin.IsActive) return;
            var network = ZNet.instance;
            if (network == null || network.IsServer()) return;
            var server = network.GetServerPeer();
            if (server == null || sender != server.m_uid)
            {
                Plugin.Log.LogWarning(
                    $"Ignored progression snapshot from non-server peer {sender}.");
                return;
            }

            try
            {
                var protocol = package.ReadInt();
                // A version mismatch is thrown rather than returned, so the catch below resets
                // client state instead of keeping stale data.
                if (protocol != ProtocolVersion)
                {
                    throw new System.InvalidOperationException(
                        $"Unsupported WorldStageDirector protocol {protocol}; " +
                        $"expected {ProtocolVersion}.");
                }

                var worldUid = package.ReadLong();
                // A zero world UID means the server registry was not ready; the packet is ignored
                // and current client state is kept.
                if (!Core.AuthoritativeStatePolicy.IsValidWorldSnapshot(worldUid))
                {
                    Plugin.Log.LogWarning(
                        "Ignored progression snapshot before the server's world registry was ready.");
                    return;
                }

                var settings = ReadSettings(package);
                var onlineSafetyValue = package.ReadInt();
                // Out-of-range header values abort the whole snapshot, whereas bad individual
                // records below are only skipped.
                if (onlineSafetyValue < 0 ||
                    onlineSafetyValue > (int)Core.ProgressionTier.Fader)
                {
                    throw new System.InvalidOperationException(
                        $"Invalid online safety tier {onlineSafetyValue}.");
                }

                var count = package.ReadInt();
                if (count < 0 || count > MaximumRecords)
                {
                    throw new System.InvalidOperationException(
                        $"Invalid progression record count {count}.");
                }

                var records = new System.Collections.Generic.Dictionary<long, Core.ProgressionTier>(count);
                var killReceipts = new System.Collections.Generic.Dictionary<long, Core.BossCreditFlags>(count);
                var bossCredits = new System.Collections.Generic.Dictionary<long, Core.BossCreditFlags>(count);
                // All four fields are read before validating, so the stream stays aligned; a
                // record with an invalid ID, tier or flags is dropped, and a repeated PlayerID
                // keeps its last copy.
                for (var index = 0; index < count; index++)
                {
                    var playerId = package.ReadLong();
                    var tierValue = package.ReadInt();
                    var receiptValue = (Core.BossCreditFlags)package.ReadInt();
                    var creditValue = (Core.BossCreditFlags)package.ReadInt();
                    if (Core.PlayerIdentityRules.IsValid(playerId) &&
                        tierValue >= 0 && tierValue <= (int)Core.ProgressionTier.Fader &&
                        Core.BossDefinitionRegistry.IsValid(receiptValue) &&
                        Core.BossDefinitionRegistry.IsValid(creditValue))
                    {
                        records[playerId] = (Core.ProgressionTier)tierValue;
                        killReceipts[playerId] = receiptValue;
                        bossCredits[playerId] = creditValue;
                    }
                }

                var onlineSafety = (Core.ProgressionTier)onlineSafetyValue;
                // Only a fully parsed snapshot reaches ClientProgressionState; any exception above
                // skips this and falls to the reset in the catch.
                ClientProgressionState.Replace(
                    worldUid, settings, onlineSafety, records, killReceipts, bossCredits);
                Plugin.Log.LogInfo(
                    $"Received authoritative progression snapshot for world {worldUid}: " +
                    $"{records.Count} player(s), online safety tier {onlineSafety}.");
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError($"Rejected invalid progression snapshot: {error}");
                ClientProgressionState.Reset();
            }
        }

        /// <summary>
        /// Field order here must match ReadSettings one for one; enum settings travel as ints.
        /// </summary>
        private static void WriteSettings(
            ZPackage package,
            Core.GateSettings settings)
        {
            package.Write(settings.Enabled);
            package.Write(settings.NearbyPlayerRadius);
            package.Write(settings.ProtectLeastProgressedOnline);
            package.Write(settings.UseLowestNearbyProgression);
            package.Write(settings.GateYagluthRoamers);
            package.Write(settings.GateQueenRoamers);
            package.Write(settings.GateFaderRoamers);
            package.Write(settings.GateEarlyGameRoamers);
            package.Write(settings.BlockTormentSpawnersOutsideAshlands);
            package.Write(settings.LimitRaidsToOnlineProgression);
            package.Write(settings.BossProgressionEnabled);
            package.Write(settings.AutoEnablePlayerEvents);
            package.Write(settings.BossKillWitnessRadius);
            package.Write(settings.SacrificeTrophyRange);
            package.Write(settings.BossLootOnSacrifice);
            package.Write((int)settings.CreditedPlayerDeathDrops);
            package.Write(settings.SacrificeLootDelaySeconds);
            package.Write(settings.BossTrophyWeight);
            package.Write(settings.BossTrophyMaxStackSize);
            package.Write(settings.BossTrophyAutoPickup);
            package.Write((int)settings.BossTrophyPortalRestriction);
            package.Write(settings.VerboseLogging);
            package.Write(settings.LogBlockedSpawns);
            package.Write(settings.LogAllowedProgressionSpawns);
        }

        /// <summary>
        /// Reads fields in exactly the order WriteSettings wrote them, casting the two enum
        /// settings back from ints.
        /// </summary>
        private static Core.GateSettings ReadSettings(ZPackage package)
        {
            return new Core.GateSettings
            {
                Enabled = package.ReadBool(),
                NearbyPlayerRadius = package.ReadSingle(),
                ProtectLeastProgressedOnline = package.ReadBool(),
                UseLowestNearbyProgression = package.ReadBool(),
                GateYagluthRoamers = package.ReadBool(),
                GateQueenRoamers = package.ReadBool(),
                GateFaderRoamers = package.ReadBool(),
                GateEarlyGameRoamers = package.ReadBool(),
                BlockTormentSpawnersOutsideAshlands = package.ReadBool(),
                LimitRaidsToOnlineProgression = package.ReadBool(),
                BossProgressionEnabled = package.ReadBool(),
                AutoEnablePlayerEvents = package.ReadBool(),
                BossKillWitnessRadius = package.ReadSingle(),
                SacrificeTrophyRange = package.ReadSingle(),
                BossLootOnSacrifice = package.ReadBool(),
                CreditedPlayerDeathDrops =
                    (Core.CreditedPlayerDropMode)package.ReadInt(),
                SacrificeLootDelaySeconds = package.ReadSingle(),
                BossTrophyWeight = package.ReadSingle(),
                BossTrophyMaxStackSize = package.ReadInt(),
                BossTrophyAutoPickup = package.ReadBool(),
                BossTrophyPortalRestriction =
                    (Core.TrophyPortalRestriction)package.ReadInt(),
                VerboseLogging = package.ReadBool(),
                LogBlockedSpawns = package.ReadBool(),
                LogAllowedProgressionSpawns = package.ReadBool()
            };
        }
    }
}
