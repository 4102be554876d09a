using System;

namespace WorldStageDirector.Core
{
    /// <summary>
    /// None, then one tier per boss in defeat order; the numeric values are the boss flag bit
    /// positions plus one.
    /// </summary>
    public enum ProgressionTier
    {
        None = 0,
        Eikthyr = 1,
        Elder = 2,
        Bonemass = 3,
        Moder = 4,
        Yagluth = 5,
        Queen = 6,
        Fader = 7
    }

    /// <summary>
    /// A creature's native biomes. Unknown never matches a spawn position.
    /// </summary>
    [Flags]
    public enum NativeBiome
    {
        Unknown = 0,
        Meadows = 1 << 0,
        BlackForest = 1 << 1,
        Swamp = 1 << 2,
        Mountain = 1 << 3,
        Plains = 1 << 4,
        Mistlands = 1 << 5,
        Ashlands = 1 << 6
    }

    public enum SpawnDecisionReason
    {
        AllowedDisabled,
        AllowedEvent,
        AllowedUnmanaged,
        AllowedGateDisabled,
        AllowedNativeBiome,
        AllowedNoNearbyPlayers,
        AllowedProgression,
        BlockedProgression
    }

    /// <summary>
    /// Vanilla keeps each trophy's loaded teleport behavior, None allows every portal, WoodOnly
    /// blocks wooden portals and WoodAndStone blocks every portal.
    /// </summary>
    public enum TrophyPortalRestriction
    {
        Vanilla,
        None,
        WoodOnly,
        WoodAndStone
    }

    /// <summary>
    /// The steps of one local trophy offering, in order.
    /// </summary>
    public enum OfferingPhase
    {
        Preparing,
        Prepared,
        Removed,
        Refunding,
        Done
    }

    public enum PlayerGuidanceNotice
    {
        None = 0,
        KillReceipt = 1,
        BossCredit = 2,
        CreditedLoot = 3
    }
}
