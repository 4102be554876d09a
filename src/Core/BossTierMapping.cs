namespace WorldStageDirector.Core
{
    /// <summary>
    /// Maps recognized raw Guardian Power names to credited progression tiers.
    /// </summary>
    public static class BossTierMapping
    {
        /// <summary>
        /// A miss returns false with tier None, so callers cannot mistake it for a credited tier.
        /// </summary>
        public static bool TryMapGuardianPower(string guardianPowerName, out ProgressionTier tier)
        {
            if (BossDefinitionRegistry.TryFromGuardianPower(guardianPowerName, out var boss))
            {
                tier = boss.Tier;
                return true;
            }

            tier = ProgressionTier.None;
            return false;
        }
    }
}
