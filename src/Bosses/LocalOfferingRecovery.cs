using BepInEx;
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Bosses;

// The local player's journal of one trophy offering in progress, so a trophy that has left the
// inventory is never lost and never returned twice.
internal static class LocalOfferingRecovery
{
    private const float ReconcileIntervalSeconds = 10f;
    private static float _nextReconcile;

    internal static string PathFor(long world, long player) =>
        Path.Combine(Paths.ConfigPath, string.Format(CultureInfo.InvariantCulture, "{0}.offering-{1}-{2}.json",
            IdentityPaths.CurrentPluginGuid, world, player));

    /// <summary>
    /// The journal for this world and local player, or null. An invalid journal throws and stays
    /// on disk for review.
    /// </summary>
    internal static PendingOffering? Current()
    {
        if (!TryGetIdentity(out long world, out long player)) return null;
        return PendingOffering.Read(PathFor(world, player), world, player);
    }

    internal static PendingOffering Prepare(ProgressionTier tier, string trophy)
    {
        if (!TryGetIdentity(out long world, out long player))
            throw new InvalidOperationException("No world or local player to journal the offering for.");
        string path = PathFor(world, player);
        if (PendingOffering.Read(path, world, player) != null)
            throw new InvalidOperationException("An earlier offering is still unresolved; see wsd_journal.");
        var pending = new PendingOffering
        {
            Id = Guid.NewGuid().ToString("N"), World = world, Player = player,
            Tier = tier, Trophy = trophy, Phase = OfferingPhase.Prepared
        };
        pending.Write(path);
        return pending;
    }

    internal static void AbandonPrepared(PendingOffering pending) => Complete(pending);

    internal static void Removed(PendingOffering pending)
    {
        pending.Phase = OfferingPhase.Removed;
        pending.Write(PathFor(pending.World, pending.Player));
        // The request is about to be sent, so the first reconciliation waits a full interval.
        _nextReconcile = Time.time + ReconcileIntervalSeconds;
    }

    internal static void Tick()
    {
        if (Time.time < _nextReconcile) return;
        _nextReconcile = Time.time + ReconcileIntervalSeconds;
        try
        {
            PendingOffering? pending = Current();
            if (pending?.Phase == OfferingPhase.Removed)
                BossProgressionRpc.RequestReconciliation(pending.Id, pending.Tier);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Offering journal needs review: " + exception.Message);
        }
    }

    /// <summary>
    /// Acts only on the journal with this id. A failure is marked Refunding before the trophy
    /// returns, so an interrupted refund is never repeated automatically.
    /// </summary>
    internal static void Resolve(string requestId, bool success, string? trophyPrefabName, string? message)
    {
        try
        {
            PendingOffering? pending = Current();
            if (pending == null || pending.Id != requestId) return;
            if (!success)
            {
                pending.Phase = OfferingPhase.Refunding;
                pending.Write(PathFor(pending.World, pending.Player));
                GameObject? prefab = ObjectDB.instance?.GetItemPrefab(pending.Trophy);
                ItemDrop.ItemData? trophy = prefab?.GetComponent<ItemDrop>()?.m_itemData.Clone();
                if (trophy == null) throw new InvalidOperationException("The trophy prefab is unavailable for the refund.");
                trophy.m_stack = 1;
                trophy.m_dropPrefab = prefab;
                Player.m_localPlayer.GetInventory().AddItem(trophy);
            }
            Complete(pending);
            if (!string.IsNullOrEmpty(message)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("Offering result could not be applied; the journal is kept for review: " + exception.Message);
        }
    }

    internal static void Reset()
    {
        _nextReconcile = 0f;
    }

    private static void Complete(PendingOffering pending)
    {
        string path = PathFor(pending.World, pending.Player);
        File.Delete(path);
        File.Delete(path + ".bak");
    }

    private static bool TryGetIdentity(out long world, out long player)
    {
        ZNet network = ZNet.instance;
        Player local = Player.m_localPlayer;
        world = network == null ? 0L : network.IsServer() ? network.GetWorldUID() : ClientProgressionState.WorldUid;
        player = local == null ? 0L : local.GetPlayerID();
        return world != 0L && PlayerIdentityRules.IsValid(player);
    }
}
