using System;

namespace WorldStageDirector.Core
{
    /// <summary>
    /// Undefined numeric values are refused by CanReceivePersonalDeathLoot.
    /// </summary>
    public enum CreditedPlayerDropMode
    {
        VanillaDistribution = 0,
        ReservedLoot = 1
    }

    /// <summary>
    /// Tracks player-confirmed kill witnesses separately from paid progression credits.
    /// </summary>
    [Flags]
    public enum BossCreditFlags
    {
        /// <summary>
        /// One bit per boss in tier order. All, the seven bits together, is the mask OpenReceipts
        /// applies.
        /// </summary>
        None = 0,
        Eikthyr = 1 << 0,
        Elder = 1 << 1,
        Bonemass = 1 << 2,
        Moder = 1 << 3,
        Yagluth = 1 << 4,
        Queen = 1 << 5,
        Fader = 1 << 6,
        All = Eikthyr | Elder | Bonemass | Moder | Yagluth | Queen | Fader
    }
}
