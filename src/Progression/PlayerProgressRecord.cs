/*
 * Immutable record of one player's progression: id, name, tier, and two boss flag sets, kill
 * receipts and boss credits. The three-argument constructor starts with no kill receipts and
 * credits every boss through the given tier.
 */
using WorldStageDirector.Core;

namespace WorldStageDirector.Progression
{
    public sealed class PlayerProgressRecord
    {
        public PlayerProgressRecord(
            long playerId,
            string playerName,
            ProgressionTier tier)
            : this(playerId, playerName, tier, BossCreditFlags.None, BossDefinitionRegistry.AllThrough(tier))
        {
        }

        public PlayerProgressRecord(
            long playerId,
            string playerName,
            ProgressionTier tier,
            BossCreditFlags killReceipts,
            BossCreditFlags bossCredits)
        {
            PlayerId = playerId;
            // A null name is stored as empty, so PlayerName is never null.
            PlayerName = playerName ?? string.Empty;
            Tier = tier;
            KillReceipts = killReceipts;
            BossCredits = bossCredits;
        }

        public long PlayerId { get; }
        public string PlayerName { get; }
        public ProgressionTier Tier { get; }
        public BossCreditFlags KillReceipts { get; }
        public BossCreditFlags BossCredits { get; }
    }
}
