/*
 * Checks the pure decision rules without starting a host. Covered are spawn and raid gating, the
 * boss receipt, offering, loot and reward rules, and the participation ledger. Stored-progression
 * normalization, offering record and journal checks, and the arena exemption are covered too. Each
 * call gets its inputs directly, so each case reads like a row of a truth table.
 */
using System;
using System.IO;
using WorldStageDirector.Core;
using Xunit;

namespace WorldStageDirector.Tests;

/// <summary>The pure rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Default gate settings, shared by the spawn cases that do not switch an option off.
    /// </summary>
    private static readonly GateSettings Settings = new GateSettings();

    [Fact]
    public void Spawn_rules_match_normalized_prefabs_and_keep_odin_unmanaged()
    {
        // Keys are matched after trimming and ignoring case, and prefab names after dropping the
        // clone suffix. A prefab with no rule of its own under a known key takes that key's tier
        // with an Unknown biome.
        Assert.True(SpawnRuleRegistry.TryGet(" Defeated_GDKing ", "Greydwarf_Elite(Clone)", out SpawnRule elite));
        Assert.Equal((ProgressionTier.Elder, NativeBiome.BlackForest), (elite.RequiredTier, elite.NativeBiome));
        Assert.True(SpawnRuleRegistry.TryGet("defeated_dragon", "Hatchling", out SpawnRule unknown));
        Assert.Equal((ProgressionTier.Moder, NativeBiome.Unknown), (unknown.RequiredTier, unknown.NativeBiome));
        // Odin gets no rule, and a key the registry does not know gives none either.
        Assert.False(SpawnRuleRegistry.TryGet("defeated_goblinking", "Odin", out _));
        Assert.False(SpawnRuleRegistry.TryGet("killed_surtling", "Surtling", out _));
        Assert.True(SpawnRuleRegistry.TryGetCreatureSafetyRule("Skeleton(Clone)", out SpawnRule skeleton));
        Assert.Equal(NativeBiome.BlackForest | NativeBiome.Swamp, skeleton.NativeBiome);
        Assert.False(SpawnRuleRegistry.IsGateEnabled(elite, new GateSettings { GateEarlyGameRoamers = false }));
    }

    [Fact]
    public void Spawn_decision_compares_the_lowest_or_highest_tier_with_the_rule()
    {
        SpawnRule rule = new SpawnRule("defeated_queen", "Seeker", ProgressionTier.Queen, NativeBiome.Mistlands);
        // With Elder and Queen nearby, the lowest tier, Elder, is below the Queen rule, so the
        // spawn is blocked and Elder is reported as the effective tier. Comparing the highest tier
        // instead lets the spawn through.
        ProgressionTier[] tiers = { ProgressionTier.Elder, ProgressionTier.Queen };
        Assert.Equal(SpawnDecisionReason.BlockedProgression, SpawnDecisionEngine.Evaluate(rule, Settings, false, false, tiers).Reason);
        Assert.Equal(ProgressionTier.Elder, SpawnDecisionEngine.Evaluate(rule, Settings, false, false, tiers).EffectiveTier);
        Assert.False(SpawnDecisionEngine.Evaluate(rule, new GateSettings { UseLowestNearbyProgression = false }, false, false, tiers).Block);
        // The allowance reasons are, in order: native biome, no nearby players, an event spawn,
        // and null settings, which mean the gate is off.
        Assert.Equal(SpawnDecisionReason.AllowedNativeBiome, SpawnDecisionEngine.Evaluate(rule, Settings, false, true, tiers).Reason);
        Assert.Equal(SpawnDecisionReason.AllowedNoNearbyPlayers, SpawnDecisionEngine.Evaluate(rule, Settings, false, false, new ProgressionTier[0]).Reason);
        Assert.Equal(SpawnDecisionReason.AllowedEvent, SpawnDecisionEngine.Evaluate(rule, Settings, true, false, tiers).Reason);
        Assert.Equal(SpawnDecisionReason.AllowedDisabled, SpawnDecisionEngine.Evaluate(rule, null, false, false, tiers).Reason);
    }

    [Fact]
    public void Raid_tier_is_the_highest_recognized_key_else_the_named_event()
    {
        // Of the two recognized keys the higher one, Bonemass, wins. With no recognized key, the
        // event name, trimmed and matched without case, supplies the tier, and an unknown event
        // with no keys gives none.
        Assert.True(RaidRuleRegistry.TryGetRequiredTier("army_bonemass", new[] { "defeated_bonemass", "defeated_gdking" }, out ProgressionTier tier));
        Assert.Equal(ProgressionTier.Bonemass, tier);
        Assert.True(RaidRuleRegistry.TryGetRequiredTier(" HildirBoss2 ", new[] { "unknown_key" }, out tier));
        Assert.Equal(ProgressionTier.Bonemass, tier);
        Assert.False(RaidRuleRegistry.TryGetRequiredTier("army_boar", null, out _));
        // Exemption is decided by the event name, matched without case, together with the biome
        // flags. The spawner event here is exempt, while the plain charred army in the Ashlands is
        // not.
        Assert.True(RaidRuleRegistry.IsProgressionExempt("Army_CharredSpawners", NativeBiome.Ashlands | NativeBiome.Mountain));
        Assert.False(RaidRuleRegistry.IsProgressionExempt("army_charred", NativeBiome.Ashlands));
    }

    [Fact]
    public void Boss_rules_decide_receipts_offerings_loot_and_reward_scaling()
    {
        // A kill counts when the distance is within range, inclusive: 5 against a range of 0
        // fails, while 100 against 100 passes.
        Assert.False(BossProgressionRules.CanRecordParticipatingKill(true, 5f, 0f));
        Assert.True(BossProgressionRules.CanRecordParticipatingKill(true, 100f, 100f));
        Assert.False(BossProgressionRules.CanRequestSacrifice(BossCreditFlags.Elder, ProgressionTier.Eikthyr, true, 1f, 25f));
        // Open receipts are the receipt flags that the credits do not cover.
        Assert.Equal(BossCreditFlags.Bonemass, BossProgressionRules.OpenReceipts((BossCreditFlags)0b0101, BossCreditFlags.Eikthyr));
        Assert.True(BossProgressionRules.CanReceivePersonalDeathLoot(BossCreditFlags.None, BossCreditFlags.None, ProgressionTier.Moder, false, CreditedPlayerDropMode.VanillaDistribution));
        Assert.False(BossProgressionRules.CanReceivePersonalDeathLoot(BossCreditFlags.Moder, BossCreditFlags.None, ProgressionTier.Moder, false, CreditedPlayerDropMode.ReservedLoot));
        // An undefined drop mode refuses personal loot.
        Assert.False(BossProgressionRules.CanReceivePersonalDeathLoot(BossCreditFlags.None, BossCreditFlags.Moder, ProgressionTier.Moder, false, (CreditedPlayerDropMode)7));
        // Rewards multiply, so 3 by 4 gives 12, while setting the flag gives 4 instead. A product
        // that would overflow int is capped at 10000.
        Assert.Equal(12, BossProgressionRules.ScaleRewardAmount(3, 4, false));
        Assert.Equal(4, BossProgressionRules.ScaleRewardAmount(3, 4, true));
        Assert.Equal(10000, BossProgressionRules.ScaleRewardAmount(int.MaxValue, 3, false));
    }

    [Fact]
    public void Ledger_settles_a_fight_once_refuses_late_hits_and_keeps_unsettled_fights_when_pruned()
    {
        // The ledger holds two bosses with one participant each. So a second attacker on boss 1 is
        // refused, and so is boss id 0.
        var ledger = new BossParticipationLedger<int>(maximumBosses: 2, maximumParticipants: 1);
        Assert.True(ledger.RecordDamage(1, 10L));
        Assert.False(ledger.RecordDamage(1, 11L));
        Assert.False(ledger.RecordDamage(0, 10L));
        Assert.True(ledger.TrySettle(1));
        // A fight settles once and then refuses late hits. Retry reopens settlement until
        // Complete, after which Retry has no effect.
        Assert.False(ledger.TrySettle(1));
        Assert.False(ledger.RecordDamage(1, 10L));
        ledger.Retry(1);
        Assert.True(ledger.TrySettle(1));
        ledger.Complete(1);
        ledger.Retry(1);
        Assert.False(ledger.TrySettle(1));
        Assert.True(ledger.RecordDamage(2, 10L));
        Assert.True(ledger.TrySettle(2));
        // With both boss slots taken, boss 3 is refused until pruning with a predicate that
        // matches nothing frees a slot. The unknown boss 4 does not settle.
        Assert.False(ledger.RecordDamage(3, 10L));
        ledger.RemoveMissing(id => false);
        Assert.True(ledger.RecordDamage(3, 10L));
        Assert.False(ledger.TrySettle(4));
    }

    [Fact]
    public void Stored_progression_normalizes_by_schema_and_rejects_bad_flags()
    {
        // Schema 1 derives credits for every tier up to the stored tier and ignores the stored
        // flags. Schema 2 drops a receipt already covered by a credit, leaving Elder.
        Assert.True(BossProgressionMigration.TryNormalize(1, ProgressionTier.Bonemass, 99, 0, out var receipts, out var credits));
        Assert.Equal((BossCreditFlags.None, BossCreditFlags.Eikthyr | BossCreditFlags.Elder | BossCreditFlags.Bonemass), (receipts, credits));
        Assert.True(BossProgressionMigration.TryNormalize(2, ProgressionTier.None, 0b11, 0b01, out receipts, out credits));
        Assert.Equal(BossCreditFlags.Elder, receipts);
        // An undefined flag bit, an unsupported schema and an out-of-range tier are all rejected.
        Assert.False(BossProgressionMigration.TryNormalize(2, ProgressionTier.None, 128, 0, out _, out _));
        Assert.False(BossProgressionMigration.TryNormalize(3, ProgressionTier.None, 0, 0, out _, out _));
        Assert.False(BossProgressionMigration.TryNormalize(1, (ProgressionTier)8, 0, 0, out _, out _));
        // Legacy keys match without case, unrecognized keys are ignored, and the highest
        // recognized tier wins.
        Assert.Equal(BossCreditFlags.Fader, LegacyProgressionDetector.DetectFlags(new[] { "gp_ashlands", "GP_Fader" }));
        Assert.Equal(ProgressionTier.Moder, LegacyProgressionDetector.DetectHighest(new[] { "GP_Eikthyr", "GP_Moder", "GP_Other" }));
    }

    [Fact]
    public void Offering_records_and_journals_accept_only_consistent_identities()
    {
        string id = Guid.NewGuid().ToString("N");
        // A record needs a real tier and a single-line reason. A recovery record does not match
        // the offering it names.
        Assert.True(new OfferingRecord { Id = id, PlayerId = 1, Tier = ProgressionTier.Queen, UtcTicks = 1 }.IsValid());
        Assert.False(new OfferingRecord { Id = id, PlayerId = 1, Tier = ProgressionTier.None, UtcTicks = 1 }.IsValid());
        Assert.False(new OfferingRecord { Id = id, PlayerId = 1, Tier = ProgressionTier.Queen, UtcTicks = 1, Reason = "a\nb" }.IsValid());
        Assert.False(new OfferingRecord { Id = id, PlayerId = 1, Tier = ProgressionTier.Queen, Recovery = true }.Matches(1, ProgressionTier.Queen));

        string path = Path.Combine(Path.GetTempPath(), "wsd-journal-" + id + ".json");
        var journal = new PendingOffering { Id = id, World = 5, Player = 6, Tier = ProgressionTier.Queen, Trophy = "TrophySeekerQueen", Phase = OfferingPhase.Removed };
        journal.Write(path);
        // Reading checks the world and player the journal was written for and throws on a
        // mismatch. Writing throws when the trophy does not belong to the tier.
        Assert.Equal(OfferingPhase.Removed, PendingOffering.Read(path, 5, 6).Phase);
        Assert.Throws<IOException>(() => PendingOffering.Read(path, 5, 7));
        journal.Trophy = "TrophyFader";
        Assert.Throws<IOException>(() => journal.Write(path + "2"));
        File.Delete(path);
    }

    [Fact]
    public void Arena_exemption_needs_the_tag_and_three_guids()
    {
        string guid = Guid.NewGuid().ToString();
        // The tag must be 1 and all three guid strings must agree.
        Assert.True(ArenaEnemyExemptionPolicy.IsSkaldHallArenaEnemy(1, guid, guid, guid));
        Assert.False(ArenaEnemyExemptionPolicy.IsSkaldHallArenaEnemy(2, guid, guid, guid));
        Assert.False(ArenaEnemyExemptionPolicy.IsSkaldHallArenaEnemy(1, guid, "session", guid));
    }
}
