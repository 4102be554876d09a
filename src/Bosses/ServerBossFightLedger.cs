using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// The server's participation ledger, keyed by the boss's ZDO id. Used only on the server.
internal static class ServerBossFightLedger
{
    private static readonly BossParticipationLedger<ZDOID> Ledger = new BossParticipationLedger<ZDOID>();

    internal static bool RecordDamage(ZDOID bossId, long playerId)
    {
        // A full ledger first drops fights whose boss no longer exists, then records.
        if (Ledger.AtCapacity) Ledger.RemoveMissing(id => ZDOMan.instance?.GetZDO(id) != null);
        return Ledger.RecordDamage(bossId, playerId);
    }

    internal static bool HasDamaged(ZDOID bossId, long playerId) => Ledger.HasDamaged(bossId, playerId);

    internal static bool TrySettle(ZDOID bossId, ProgressionTier tier)
    {
        bool settling = Ledger.TrySettle(bossId);
        if (!settling) Plugin.Debug($"{tier} boss {bossId} is already settled or settling.");
        return settling;
    }

    internal static void Retry(ZDOID bossId) => Ledger.Retry(bossId);

    internal static void Complete(ZDOID bossId) => Ledger.Complete(bossId);

    internal static void Clear() => Ledger.Clear();
}
