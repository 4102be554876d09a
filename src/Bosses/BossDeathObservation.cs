using UnityEngine;
using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// A boss death as reported by the owner of the boss instance.
internal readonly struct BossDeathObservation
{
    internal BossDeathObservation(ProgressionTier tier, ZDOID bossId, Vector3 deathPosition)
    {
        Tier = tier;
        BossId = bossId;
        DeathPosition = deathPosition;
    }

    internal ProgressionTier Tier { get; }

    /// <summary>
    /// Taken from the owner's ZNetView ZDO, so every peer sees the same boss id.
    /// </summary>
    internal ZDOID BossId { get; }

    /// <summary>
    /// Read from the boss transform when OnDeath starts.
    /// </summary>
    internal Vector3 DeathPosition { get; }
}
