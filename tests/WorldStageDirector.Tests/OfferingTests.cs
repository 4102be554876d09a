/*
 * Exercises trophy offerings at a boss altar made by the host, by a remote client and through the
 * client's local recovery journal. A client run captures the request bytes and the stone id it
 * sends, then closes the world. A fresh host run replays those bytes, so the server's decision and
 * its stored result can be checked on their own. The saved result bytes are then delivered to a
 * restarted client. Registry state carries between runs through the per-world file under the
 * config directory, which is why the receipt is saved before the snapshot is taken.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WorldStageDirector.Bosses;
using WorldStageDirector.Core;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class OfferingTests : PluginTest
{
    /// <summary>
    /// The altar and the offering position sit one unit apart, well inside the 25 m offering range
    /// the journal test reports. The refusal test moves 40 units away to fall outside it.
    /// </summary>
    private static readonly Vector3 AltarAt = new Vector3(300, 0, 0);
    private static readonly Vector3 BesideAltar = new Vector3(301, 0, 0);

    /// <summary>The server's snapshot for client 2, whose character holds an Eikthyr kill receipt.</summary>
    private byte[] ServerSnapshotWithReceipt(long world) => ServerSnapshot(world, () =>
    {
        // Player 2 is the id the later runs connect as, so this receipt is what lets that player's
        // request succeed on the server. The save puts it into the world file that the snapshot
        // and later hosts read.
        ProgressionRegistry.RecordKill(2L, "Client", ProgressionTier.Eikthyr);
        ProgressionRegistry.Save();
    });

    /// <summary>A client with that snapshot offers its trophy at the altar; returns the request sent.</summary>
    private (byte[] request, ZDOID stone, Player player) ClientOffers(byte[] snapshot, long player)
    {
        Player local = StartClient(player);
        local.transform.position = BesideAltar;
        // The snapshot arrives before the altar exists, so the client already knows its receipt
        // when it offers. Step then lets the spawned altar finish setting up before UseItem.
        Deliver(ServerUid, "SyncState", snapshot);
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, AltarAt);
        Host.Step();
        Assert.True(altar.m_itemStand.UseItem(local, GiveTrophy(local, ProgressionTier.Eikthyr)));
        // Exactly one request must have gone out. The altar's ZDO id is returned so the server run
        // can recreate an altar under the same id.
        return (Sent("BossSacrificeRequest").Single().Data, altar.GetComponent<ZNetView>().GetZDO().m_uid, local);
    }

    /// <summary>
    /// On the host the decision is local. The trophy is consumed, the receipt turns into credit,
    /// the world key is set and the accepted record is written to the world file. A peer 900 units
    /// away still gets a SyncState, and no recovery journal is left behind.
    /// </summary>
    [Fact]
    public void Host_offering_of_the_matching_trophy_grants_credit_then_the_world_key()
    {
        Player player = StartHost(world: 2);
        player.transform.position = BesideAltar;
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, AltarAt);
        Host.Step();
        ConnectPeer(7L, 70L, "Peer", new Vector3(900, 0, 0));
        ProgressionRegistry.RecordKill(1L, "Host", ProgressionTier.Eikthyr);
        // Clearing sent messages after the connect keeps the connect-time SyncState out of the
        // single-message assertion.
        Rpc.m_sent.Clear();

        Assert.True(altar.m_itemStand.UseItem(player, GiveTrophy(player, ProgressionTier.Eikthyr)));
        Assert.Equal(0, CountItems(player, "TrophyEikthyr"));
        Assert.True(ProgressionRegistry.HasBossCredit(1L, ProgressionTier.Eikthyr));
        Assert.False(ProgressionRegistry.HasKillReceipt(1L, ProgressionTier.Eikthyr));
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        Assert.Single(ProgressionRegistry.OfferingHistory(1L), r => r.Accepted && !r.Recovery);
        Assert.Contains("\"Accepted\":true", File.ReadAllText(Path.Combine(ConfigDir, "jg224.worldstagedirector.world-2.json")));
        Assert.Contains("Personal Eikthyr progression unlocked.", player.m_shownMessages);
        Assert.Single(Sent("SyncState"), m => m.Target == 7L);
        Assert.Single(Sent("BossSacrificeEvent"), m => m.Target == ZRoutedRpc.Everybody);
        Assert.Equal(1, altar.m_activationEffectsPlayed);
        Assert.Null(LocalOfferingRecovery.Current());
    }

    /// <summary>
    /// Each refusal still returns true from UseItem, so the stand counts the use as handled. Yet
    /// both trophies stay in the inventory and nothing attaches to the stand.
    /// </summary>
    [Fact]
    public void Offering_is_refused_on_the_spot_and_the_trophy_stays()
    {
        Player player = StartHost();
        player.transform.position = BesideAltar;
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, AltarAt);
        Host.Step();
        ItemStand stand = altar.m_itemStand;
        GiveTrophy(player, ProgressionTier.Elder);
        Assert.True(stand.UseItem(player, player.GetInventory().GetAllItems().Single()));
        Assert.Equal("$piece_itemstand_cantattach", player.m_shownMessages.Last());
        ItemDrop.ItemData trophy = GiveTrophy(player, ProgressionTier.Eikthyr);
        Assert.True(stand.UseItem(player, trophy));
        // Without a kill receipt, the matching trophy gets a hint instead of being taken.
        Assert.StartsWith("Damage this boss", player.m_shownMessages.Last());
        ProgressionRegistry.RecordKill(1L, "Host", ProgressionTier.Eikthyr);
        // Forty units from the altar is outside the offering range. The message count staying at
        // three shows this refusal adds no message, and neither does the ward refusal that
        // follows.
        player.transform.position = AltarAt + new Vector3(40, 0, 0);
        Assert.True(stand.UseItem(player, trophy));
        Assert.Equal(3, player.m_shownMessages.Count);
        player.transform.position = BesideAltar;
        GameObject ward = Host.Add(new GameObject("ward"));
        ward.transform.position = AltarAt;
        // A ward at the altar owned by another creator id blocks the offering, even with a receipt
        // and in range.
        ward.AddComponent<PrivateArea>().m_creator = 99L;
        Assert.True(stand.UseItem(player, trophy));
        Assert.Equal(3, player.m_shownMessages.Count);
        Assert.Equal(1, CountItems(player, "TrophyEikthyr"));
        Assert.Equal(1, CountItems(player, "TrophyTheElder"));
        Assert.False(ProgressionRegistry.HasBossCredit(1L, ProgressionTier.Eikthyr));
        Assert.Null(LocalOfferingRecovery.Current());
        Assert.False(stand.HaveAttachment());
    }

    /// <summary>
    /// The first run leaves the trophy removed and the journal in the Removed phase, so the client
    /// is waiting on the server.
    /// </summary>
    [Fact]
    public void Client_offering_is_decided_by_the_server_and_a_retry_gets_the_stored_result()
    {
        byte[] snapshot = ServerSnapshotWithReceipt(8L);
        var (request, stone, client) = ClientOffers(snapshot, 2L);
        Assert.Equal(0, CountItems(client, "TrophyEikthyr"));
        Assert.Equal(OfferingPhase.Removed, LocalOfferingRecovery.Current().Phase);
        Host.CloseWorld();

        StartHost(world: 8L);
        SpawnAltar(ProgressionTier.Eikthyr, new Vector3(500, 0, 0));
        // The ZDO is created under the client's stone id at the original position, so the replayed
        // request resolves to an Eikthyr altar beside the connected player. The altar at 500 is a
        // separate object.
        ZDO altar = ZDOMan.instance.CreateNewZDO(stone, AltarAt, "BossStone_Eikthyr".GetStableHashCode());
        ConnectPeer(7L, 2L, "Client", BesideAltar);
        ConnectPeer(9L, 3L, "Stranger", BesideAltar);
        Rpc.m_sent.Clear();
        Deliver(7L, "BossSacrificeRequest", request);
        Assert.True(ProgressionRegistry.HasBossCredit(2L, ProgressionTier.Eikthyr));
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        Assert.Single(Sent("BossPlayerNotice"), m => m.Target == 7L);
        // Replaying the same request yields a second success result instead of a second grant. So
        // two results to peer 7 read back as the offering id followed by true.
        Deliver(7L, "BossSacrificeRequest", request);
        Assert.Equal(2, Sent("BossSacrificeResult").Count(m => m.Target == 7L && new ZPackage(m.Data) is var p && p.ReadString() != null && p.ReadBool()));
        byte[] success = Sent("BossSacrificeResult").First().Data;

        // When the stranger replays another player's offering id, it is refused as an identity
        // mismatch. A fresh id from the stranger is recorded as not accepted because player 3
        // holds no receipt, and the refusal carries that id and false.
        Deliver(9L, "BossSacrificeRequest", request);
        Assert.Contains(Log, line => line.Contains("Offering identity does not match"));
        string strangerId = System.Guid.NewGuid().ToString("N");
        Deliver(9L, "BossSacrificeRequest", Package(p => { p.Write(strangerId); p.Write(stone); p.Write(1); p.Write("TrophyEikthyr"); }).GetArray());
        Assert.False(ProgressionRegistry.FindOffering(strangerId).Accepted);
        ZPackage refusal = new ZPackage(Sent("BossSacrificeResult").Single(m => m.Target == 9L).Data);
        Assert.Equal(strangerId, refusal.ReadString());
        Assert.False(refusal.ReadBool());
        Host.CloseWorld();

        // A restarted client that gets the stored success clears its journal and does not get the
        // trophy back.
        client = StartClient(2L);
        Deliver(ServerUid, "SyncState", snapshot);
        Deliver(ServerUid, "BossSacrificeResult", success);
        Assert.Null(LocalOfferingRecovery.Current());
        Assert.Equal(0, CountItems(client, "TrophyEikthyr"));
    }

    /// <summary>
    /// The client reconciles only after a full ten seconds: nothing at 9.5 s, one message at 10.5 s
    /// and a second at 20.5 s.
    /// </summary>
    [Fact]
    public void An_unanswered_offering_is_reconciled_every_ten_seconds_and_a_failure_refunds_once()
    {
        byte[] snapshot = ServerSnapshotWithReceipt(8L);
        var (request, _, client) = ClientOffers(snapshot, 2L);
        Host.StepSeconds(9.5f);
        Assert.Empty(Sent("BossOfferingReconcile"));
        Host.StepSeconds(1f);
        byte[] reconcile = Sent("BossOfferingReconcile").Single().Data;
        Host.StepSeconds(10f);
        Assert.Equal(2, Sent("BossOfferingReconcile").Count);
        Host.CloseWorld();

        StartHost(world: 8L);
        ConnectPeer(7L, 2L, "Client", new Vector3(10, 0, 0));
        // This server run never received the request, so the reconcile is answered with a failure.
        // The original request arriving afterwards is then not credited, even though the receipt
        // exists.
        Deliver(7L, "BossOfferingReconcile", reconcile);
        byte[] failure = Sent("BossSacrificeResult").Single().Data;
        Deliver(7L, "BossSacrificeRequest", request);
        Assert.False(ProgressionRegistry.HasBossCredit(2L, ProgressionTier.Eikthyr));
        Host.CloseWorld();

        client = StartClient(2L);
        Deliver(ServerUid, "SyncState", snapshot);
        // The failure is delivered twice to show the refund happens once. The client ends with one
        // trophy and one message, the journal is cleared, and no reconcile follows after eleven
        // seconds.
        Deliver(ServerUid, "BossSacrificeResult", failure);
        Deliver(ServerUid, "BossSacrificeResult", failure);
        Assert.Equal(1, CountItems(client, "TrophyEikthyr"));
        Assert.Equal("Offering did not commit; trophy returned.", client.m_shownMessages.Single());
        Assert.Null(LocalOfferingRecovery.Current());
        Host.StepSeconds(11f);
        Assert.Empty(Sent("BossOfferingReconcile"));
    }

    /// <summary>
    /// The journal command prints one line per tier, then the kill and offering ranges, then any
    /// pending offering.
    /// </summary>
    [Fact]
    public void Journal_lists_progress_and_acknowledges_only_an_exact_interrupted_journal()
    {
        Player player = StartHost(world: 4);
        Host.Run("wsd set 1 Elder Host");
        ProgressionRegistry.RecordKill(1L, "Host", ProgressionTier.Bonemass);
        System.Collections.Generic.List<string> lines = Host.Run("wsd_journal");
        Assert.Equal("Eikthyr: Unlocked", lines[0]);
        Assert.Equal("Bonemass: Kill recorded — offer your own trophy at the matching altar", lines[2]);
        Assert.Equal("Moder: Damage this boss and stay within range when it dies", lines[3]);
        Assert.StartsWith("Kill range: 100 m. Offering range: 25 m.", lines[7]);
        Assert.Equal("No pending trophy offering.", lines[8]);

        PendingOffering pending = LocalOfferingRecovery.Prepare(ProgressionTier.Bonemass, "TrophyBonemass");
        // Only one journal may be prepared at a time, so a second Prepare throws while the first
        // is open.
        Assert.Throws<System.InvalidOperationException>(() => LocalOfferingRecovery.Prepare(ProgressionTier.Bonemass, "TrophyBonemass"));
        Assert.StartsWith($"Offering {pending.Id}: Bonemass, Prepared. An interrupted", Host.Run("wsd_journal").Last());
        // Acknowledgement needs the id exactly as written, so an upper-cased id is refused. A
        // journal in the Removed phase is also refused, because reconciliation still handles it.
        Assert.StartsWith("Only an exact", Host.Run("wsd_journal acknowledge " + pending.Id.ToUpperInvariant()).Last());
        LocalOfferingRecovery.Removed(pending);
        Assert.StartsWith("Only an exact", Host.Run("wsd_journal acknowledge " + pending.Id).Last());
        Assert.Contains("Reconciliation retries automatically", Host.Run("wsd_journal").Last());
        // A journal rewritten in the Refunding phase at the per-world, per-player path is the case
        // acknowledgement accepts. It archives the file under a reviewed suffix that carries the
        // id.
        pending.Phase = OfferingPhase.Refunding;
        pending.Write(LocalOfferingRecovery.PathFor(4L, 1L));
        Assert.StartsWith("Archived the interrupted journal.", Host.Run("wsd_journal acknowledge " + pending.Id).Last());
        Assert.True(File.Exists(LocalOfferingRecovery.PathFor(4L, 1L) + ".reviewed-" + pending.Id));
        Assert.Equal("No pending trophy offering.", Host.Run("wsd_journal").Last());
        Host.CloseWorld();

        // A client with no synced state cannot report progress yet.
        StartClient();
        Assert.Equal("Waiting for authoritative progression.", Host.Run("wsd_journal").Single());
    }
}
