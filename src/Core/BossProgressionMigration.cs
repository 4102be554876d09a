/*
 * Turns a stored progression snapshot into boss-credit and kill-receipt flags. Schema 1 derives
 * credits from the tier alone and has no receipts. Schema 2 casts the stored integers, validates
 * them through the registry, and keeps only receipts not yet paid by a credit. Any other schema,
 * or a tier outside None..Fader, fails.
 */
namespace WorldStageDirector.Core
{
    public static class BossProgressionMigration
    {
        /// <summary>Normalizes supported progression snapshots only after their complete input is trusted.</summary>
        /// <remarks>Callers must reject structurally corrupt state before invoking this migration.</remarks>
        public static bool TryNormalize(int schemaVersion, ProgressionTier tier,
            int storedKillReceipts, int storedBossCredits, out BossCreditFlags killReceipts,
            out BossCreditFlags bossCredits)
        {
            // Both outputs are cleared first, so every false return leaves them empty.
            killReceipts = BossCreditFlags.None;
            bossCredits = BossCreditFlags.None;

            // The tier is range-checked for every schema, including schema 2, where it is
            // otherwise unused.
            if (tier < ProgressionTier.None || tier > ProgressionTier.Fader)
            {
                return false;
            }

            if (schemaVersion == 1)
            {
                // Credits come only from the stored tier, and the stored integer fields are
                // ignored.
                bossCredits = BossDefinitionRegistry.AllThrough(tier);
                killReceipts = BossCreditFlags.None;
                return true;
            }

            if (schemaVersion != 2)
            {
                return false;
            }

            bossCredits = (BossCreditFlags)storedBossCredits;
            var storedReceipts = (BossCreditFlags)storedKillReceipts;
            if (!BossDefinitionRegistry.IsValid(storedReceipts) ||
                !BossDefinitionRegistry.IsValid(bossCredits))
            {
                return false;
            }

            // For example, receipts Eikthyr|Elder with credits Eikthyr leave only Elder open.
            killReceipts = BossProgressionRules.OpenReceipts(storedReceipts, bossCredits);
            return true;
        }
    }
}
