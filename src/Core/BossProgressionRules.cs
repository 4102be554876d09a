/*
 * Pure predicates for witnessing kills, requesting and receiving sacrifice credit, choosing
 * personal death loot, and scaling reward counts. Range checks are inclusive at the boundary. A
 * radius or range of zero or less disables them, and a NaN distance fails because its comparisons
 * are false.
 */
using System;

namespace WorldStageDirector.Core
{
    public static class BossProgressionRules
    {
        /// <summary>
        /// For example, radius 100 accepts distance 100 but rejects 100.1, and radius 0 rejects
        /// everything.
        /// </summary>
        public static bool CanRecordKill(float horizontalDistance, float witnessRadius) =>
            witnessRadius > 0f && horizontalDistance >= 0f && horizontalDistance <= witnessRadius;

        public static bool CanRecordParticipatingKill(bool dealtDamage, float horizontalDistance,
            float witnessRadius) => dealtDamage && CanRecordKill(horizontalDistance, witnessRadius);

        /// <summary>
        /// Uses the same distance and receipt test as CanReceiveCredit, plus a trophy match.
        /// </summary>
        public static bool CanRequestSacrifice(BossCreditFlags killReceipts, ProgressionTier tier,
            bool trophyMatches, float horizontalDistance, float sacrificeRange) =>
            trophyMatches &&
            sacrificeRange > 0f &&
            horizontalDistance >= 0f &&
            horizontalDistance <= sacrificeRange &&
            BossDefinitionRegistry.Contains(killReceipts, tier);

        public static bool CanReceiveCredit(BossCreditFlags killReceipts, ProgressionTier tier,
            float horizontalDistance, float sacrificeRange) =>
            sacrificeRange > 0f &&
            horizontalDistance >= 0f &&
            horizontalDistance <= sacrificeRange &&
            BossDefinitionRegistry.Contains(killReceipts, tier);

        public static bool ShouldPlaySacrificeEffects(bool effectRequested, bool sacrificeActive)
        {
            return effectRequested && sacrificeActive;
        }

        public static bool HasOpenReceipt(BossCreditFlags killReceipts, BossCreditFlags bossCredits,
            ProgressionTier tier) =>
            BossDefinitionRegistry.Contains(killReceipts, tier) &&
            !BossDefinitionRegistry.Contains(bossCredits, tier);

        /// <summary>
        /// Masking with All drops bits outside the seven bosses, as well as receipts already
        /// credited.
        /// </summary>
        public static BossCreditFlags OpenReceipts(BossCreditFlags killReceipts,
            BossCreditFlags bossCredits) =>
            killReceipts & ~bossCredits & BossCreditFlags.All;

        public static bool CanReceivePersonalDeathLoot(BossCreditFlags killReceipts,
            BossCreditFlags bossCredits, ProgressionTier tier, bool bossLootOnSacrifice,
            CreditedPlayerDropMode creditedPlayerDropMode)
        {
            // An unknown tier or an undefined drop mode never grants loot.
            if (!BossDefinitionRegistry.TryFromTier(tier, out _) ||
                !Enum.IsDefined(typeof(CreditedPlayerDropMode), creditedPlayerDropMode))
            {
                return false;
            }

            if (!BossDefinitionRegistry.Contains(bossCredits, tier))
            {
                // For an uncredited boss, loot is allowed only when the player holds no receipt
                // for it either.
                return !BossDefinitionRegistry.Contains(killReceipts, tier);
            }

            return creditedPlayerDropMode == CreditedPlayerDropMode.ReservedLoot;
        }

        public static int ScaleRewardAmount(int rolledAmount, int eligiblePlayers,
            bool onePerPlayer)
        {
            if (rolledAmount <= 0 || eligiblePlayers <= 0) return 0;
            // In one-per-player mode the result is the player count, whatever the roll.
            if (onePerPlayer) return eligiblePlayers;

            // The product is computed in long to avoid int overflow, then capped. For example, 3×4
            // gives 12, and 5000×3 gives 15000, which is capped to 10000.
            long multipliedAmount = (long)rolledAmount * eligiblePlayers;
            return multipliedAmount > 10000L ? 10000 : (int)multipliedAmount;
        }
    }
}
