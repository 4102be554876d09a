/*
 * Tests how boss fights are tracked and settled: which hits count as participation, how the server
 * checks client damage and death reports, the per-sender rate limit, and what a boss death does to
 * world keys, kill receipts and drops. Several tests capture a payload as a client through Sent,
 * close that world and start a host. They then replay the bytes with Deliver from chosen peer
 * uids, so only the sender, the replicated ZDOs and their positions vary between deliveries. The
 * outcomes checked are ServerBossFightLedger.HasDamaged and ProgressionRegistry.HasKillReceipt.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WorldStageDirector.Bosses;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class BossFightTests : PluginTest
{
    /// <summary>
    /// A character's network id, the key the ledger stores damage under.
    /// </summary>
    private static ZDOID Id(Character character) => character.GetComponent<ZNetView>().GetZDO().m_uid;

    private static ItemDrop[] Drops() => Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    /// <summary>
    /// Creates a ZDO under an id captured in an earlier world, owned by the given peer uid, so a
    /// replayed report refers to an object this host knows.
    /// </summary>
    private static ZDO Replicate(ZDOID id, string prefab, long owner, Vector3 position)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(id, position, prefab.GetStableHashCode());
        zdo.SetOwner(owner);
        return zdo;
    }

    [Fact]
    public void Hits_fire_spirit_and_poison_that_harm_a_boss_count_as_participation()
    {
        Player player = StartHost();
        // Five bosses, one per kind of hit, keep each ledger answer independent. The last hit
        // carries no damage of any type and must not count.
        Character[] bosses = Enumerable.Range(0, 5).Select(i => SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, i))).ToArray();
        Hit(bosses[0], player, 10f);
        Hit(bosses[1], player, 0f, fire: 5f);
        Hit(bosses[2], player, 0f, spirit: 5f);
        Hit(bosses[3], player, 0f, poison: 5f);
        Hit(bosses[4], player, 0f);
        Assert.Equal(new[] { true, true, true, true, false }, bosses.Select(b => ServerBossFightLedger.HasDamaged(Id(b), 1L)));
    }

    [Fact]
    public void A_client_owning_the_boss_reports_damage_that_the_server_checks()
    {
        Player player = StartClient(player: 2L);
        Character boss = SpawnBoss(ProgressionTier.Elder, new Vector3(10, 0, 0));
        Hit(boss, player, 10f);
        // The client owning the boss sends exactly one BossDamage report for the hit, kept here as
        // raw bytes.
        byte[] report = Sent("BossDamage").Single().Data;
        ZDOID bossId = Id(boss), attacker = player.GetZDOID();
        Host.CloseWorld();

        StartHost();
        BossPrefab(ProgressionTier.Elder);
        BossPrefab(ProgressionTier.Eikthyr);
        ZNetPeer peer = ConnectPeer(7L, 2L, "Client", Vector3.zero);
        ConnectPeer(8L, 3L, "Other", Vector3.zero);
        // The character ZDO made by ConnectPeer is disowned, and the peer's character id is
        // pointed at a replica of the client's own player ZDO. This makes the attacker id in the
        // captured report resolve to player 2 on peer 7.
        ZDOMan.instance.GetZDO(peer.m_characterID).SetOwner(0L);
        Replicate(attacker, "Player", 7L, Vector3.zero).Set(ZDOVars.s_playerID, 2L);
        Net.RPC_CharacterID(peer.m_rpc, attacker);
        // The boss replica uses the Elder prefab name and is owned by peer 7, the only sender here
        // that owns it.
        Replicate(bossId, "gd_king", 7L, new Vector3(10, 0, 0));
        // Peer 8 does not own the boss, so its copy of the report is refused.
        Deliver(8L, "BossDamage", report);
        Assert.False(ServerBossFightLedger.HasDamaged(bossId, 2L));
        // Same sender and ids but with the Eikthyr tier, which does not match the Elder prefab, so
        // this report is refused too.
        Deliver(7L, "BossDamage", Package(p => { p.Write(bossId); p.Write((int)ProgressionTier.Eikthyr); p.Write(attacker); }).GetArray());
        Assert.False(ServerBossFightLedger.HasDamaged(bossId, 2L));
        Deliver(7L, "BossDamage", report);
        Assert.True(ServerBossFightLedger.HasDamaged(bossId, 2L));
    }

    [Fact]
    public void Damage_reports_past_256_a_second_from_one_sender_are_dropped()
    {
        StartHost();
        BossPrefab(ProgressionTier.Eikthyr);
        ZNetPeer first = ConnectPeer(7L, 2L, "First", Vector3.zero);
        ZNetPeer second = ConnectPeer(8L, 3L, "Second", Vector3.zero);
        ZDO boss = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Eikthyr".GetStableHashCode());
        boss.SetOwner(7L);
        // Builds a report in the order the server reads it: boss ZDOID, tier as int, attacker
        // character id.
        byte[] Report(ZNetPeer attacker) => Package(p => { p.Write(boss.m_uid); p.Write((int)ProgressionTier.Eikthyr); p.Write(attacker.m_characterID); }).GetArray();
        // 256 reports from peer 7 use up its allowance for the current second. The next report is
        // dropped even though it names a different attacker, so the limit counts per sender.
        for (int i = 0; i < 256; i++) Deliver(7L, "BossDamage", Report(first));
        Deliver(7L, "BossDamage", Report(second));
        Assert.False(ServerBossFightLedger.HasDamaged(boss.m_uid, 3L));
        // After 1.1 seconds the window has passed and the same report is accepted.
        Host.StepSeconds(1.1f);
        Deliver(7L, "BossDamage", Report(second));
        Assert.True(ServerBossFightLedger.HasDamaged(boss.m_uid, 3L));
    }

    [Fact]
    public void Boss_death_holds_back_the_world_key_and_gives_participants_receipts_and_reserved_drops()
    {
        Player player = StartHost(world: 6);
        Character boss = SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0));
        // Near stands 50 units from the origin and Far stands 500. Both have recorded damage, but
        // only Near gets a receipt.
        ConnectPeer(7L, 70L, "Near", new Vector3(0, 0, 50));
        ConnectPeer(8L, 80L, "Far", new Vector3(0, 0, 500));
        ServerBossFightLedger.RecordDamage(Id(boss), 70L);
        ServerBossFightLedger.RecordDamage(Id(boss), 80L);
        Hit(boss, player, 100f);
        Host.Step();

        // The boss object is destroyed and its component still names the defeat key, yet the
        // global key stays unset.
        Assert.False(boss);
        Assert.Equal("defeated_eikthyr", boss.m_defeatSetGlobalKey);
        Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        Assert.True(ProgressionRegistry.HasKillReceipt(1L, ProgressionTier.Eikthyr));
        Assert.True(ProgressionRegistry.HasKillReceipt(70L, ProgressionTier.Eikthyr));
        Assert.False(ProgressionRegistry.HasKillReceipt(80L, ProgressionTier.Eikthyr));
        // World id 6 from StartHost appears in the name of the saved JSON file.
        Assert.Contains("\"killReceipts\":1", File.ReadAllText(Path.Combine(ConfigDir, "jg224.worldstagedirector.world-6.json")));
        // Each drop is reduced to (prefab name, reserved owner or 0, stack) and sorted, so the
        // comparison ignores spawn order.
        var owners = Drops().Select(d => (d.m_itemData.m_dropPrefab.name, TrophyRules.TryGetReservation(d.m_itemData, out long owner, out _) ? owner : 0L, d.m_itemData.m_stack))
            .OrderBy(d => d.Item2).ThenBy(d => d.name).ToArray();
        // Each participant gets a full set reserved to them: the 120 coins split into stacks of
        // 50, 50 and 20, plus one trophy. No drop is left unreserved.
        Assert.Equal(new[] { ("Coins", 1L, 50), ("Coins", 1L, 50), ("Coins", 1L, 20), ("TrophyEikthyr", 1L, 1), ("Coins", 70L, 50), ("Coins", 70L, 50), ("Coins", 70L, 20), ("TrophyEikthyr", 70L, 1) }
            .OrderBy(d => d.Item2).ThenBy(d => d.Item1).ToArray(), owners);
        Assert.Contains("Eikthyr kill recorded", player.m_shownMessages.Single());
        // The remote participant is told through a BossPlayerNotice routed to its peer uid, whose
        // first int is the notice kind.
        Assert.Single(Sent("BossPlayerNotice"), m => m.Target == 7L && new ZPackage(m.Data).ReadInt() == (int)PlayerGuidanceNotice.KillReceipt);
    }

    [Fact]
    public void A_credited_player_gets_only_reserved_loot_as_the_setting_says()
    {
        Player player = StartHost();
        // Already promoted for Eikthyr, the host gets the three coin stacks but no trophy under
        // the default credited-drop mode.
        ProgressionRegistry.Promote(1L, "Host", ProgressionTier.Eikthyr);
        Character boss = SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0));
        Hit(boss, player, 100f);
        Host.Step();
        Assert.Equal(new[] { "Coins", "Coins", "Coins" }, Drops().Select(d => d.m_itemData.m_dropPrefab.name));
        Assert.Contains("loot reserved", player.m_shownMessages.Single());
        ModConfig.CreditedPlayerDeathDrops.Value = CreditedPlayerDropMode.VanillaDistribution;
        Hit(SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0)), player, 100f);
        Host.Step();
        Assert.Equal(3, Drops().Length);
    }

    [Fact]
    public void Without_boss_progression_the_game_drops_and_sets_the_key()
    {
        Player player = StartHost();
        // With progression off, the kill sets the defeat key itself and leaves two drops, none of
        // them reserved.
        ModConfig.BossProgressionEnabled.Value = false;
        Hit(SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0)), player, 100f);
        Host.Step();
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        Assert.All(Drops(), d => Assert.False(TrophyRules.TryGetReservation(d.m_itemData, out _, out _)));
        Assert.Equal(2, Drops().Length);
    }

    [Fact]
    public void A_client_death_report_is_settled_only_from_the_owner_near_the_boss()
    {
        Player player = StartClient(player: 2L);
        Character boss = SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0));
        ZDOID bossId = Id(boss);
        // On the client the death goes out as BossDeath and nothing drops locally; the drops
        // appear only once the server settles the report.
        Hit(boss, player, 100f);
        Host.Step();
        byte[] death = Sent("BossDeath").Single().Data;
        Assert.Empty(Drops());
        Host.CloseWorld();

        StartHost();
        BossPrefab(ProgressionTier.Eikthyr);
        // With the boss replica at x 30 the report is refused as inconsistent. Moving it to x 12,
        // near where the boss died, clears that check.
        ConnectPeer(7L, 2L, "Client", new Vector3(20, 0, 0));
        ZDO zdo = Replicate(bossId, "Eikthyr", 7L, new Vector3(30, 0, 0));
        ServerBossFightLedger.RecordDamage(bossId, 2L);
        Deliver(7L, "BossDeath", death);
        Assert.Contains(Log, line => line.Contains("position was inconsistent"));
        zdo.SetPosition(new Vector3(12, 0, 0));
        // Peer 8 is not the owner of the boss ZDO, so its report is refused and no receipt exists
        // yet.
        Deliver(8L, "BossDeath", death);
        Assert.Contains(Log, line => line.Contains("did not come from the boss network owner"));
        Assert.False(ProgressionRegistry.HasKillReceipt(2L, ProgressionTier.Eikthyr));
        Deliver(7L, "BossDeath", death);
        Assert.True(ProgressionRegistry.HasKillReceipt(2L, ProgressionTier.Eikthyr));
        Assert.Single(Drops(), d => d.m_itemData.m_dropPrefab.name == "TrophyEikthyr");
        // Repeating the same death report settles nothing new, so there is still one trophy.
        Deliver(7L, "BossDeath", death);
        Assert.Single(Drops(), d => d.m_itemData.m_dropPrefab.name == "TrophyEikthyr");
    }

    [Fact]
    public void Notices_reach_a_client_only_from_the_server()
    {
        Player player = StartClient();
        // A notice holds the kind as int, the tier as int and a string.
        byte[] notice = Package(p => { p.Write((int)PlayerGuidanceNotice.BossCredit); p.Write((int)ProgressionTier.Queen); p.Write(string.Empty); }).GetArray();
        // A notice from a non-server sender and a server notice with kind 7 are both ignored, so
        // nothing is shown.
        Deliver(555L, "BossPlayerNotice", notice);
        Deliver(ServerUid, "BossPlayerNotice", Package(p => { p.Write(7); p.Write((int)ProgressionTier.Queen); p.Write(string.Empty); }).GetArray());
        Assert.Empty(player.m_shownMessages);
        Deliver(ServerUid, "BossPlayerNotice", notice);
        // Only the server's well-formed BossCredit notice shows the unlock message.
        Assert.Equal("Personal Queen progression unlocked.", player.m_shownMessages.Single());
    }
}
