/*
 * Records which valid player ids damaged each boss and moves each fight through three states. A
 * fight is open while damage is recorded, Settling after TrySettle, and Completed after Complete,
 * which clears its participants. Retry returns a settling fight to open only while it is not
 * completed. RemoveMissing prunes fights whose boss is gone but keeps unfinished settlements.
 * BossDamageParticipation adds stateless checks that a damage or health change is finite and
 * positive before it counts.
 */
using System;
using System.Collections.Generic;

namespace WorldStageDirector.Core
{
    /// <summary>
    /// Tracks receipt-qualified damage per confirmed boss spawn. Settlement is two-phase: targeting can stop before a
    /// completed kill is known, and an explicit retry resumes settlement only while the fight is unfinished.
    /// </summary>
    public sealed class BossParticipationLedger<TBossId>
    {
        /// <summary>
        /// Caps distinct tracked bosses. Once it is reached, unseen bosses get no fight, so
        /// RecordDamage and TrySettle return false for them.
        /// </summary>
        private readonly int _maximumBosses;
        /// <summary>
        /// Per-fight cap. At the limit new players are refused, but players already recorded still
        /// return true.
        /// </summary>
        private readonly int _maximumParticipants;
        private readonly Dictionary<TBossId, Fight> _fights = new Dictionary<TBossId, Fight>();

        public BossParticipationLedger(int maximumBosses = 1024, int maximumParticipants = 100)
        {
            if (maximumBosses <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBosses));
            if (maximumParticipants <= 0) throw new ArgumentOutOfRangeException(nameof(maximumParticipants));

            _maximumBosses = maximumBosses;
            _maximumParticipants = maximumParticipants;
        }

        /// <summary>
        /// Completed markers still count here, so only RemoveMissing or Clear frees a slot.
        /// </summary>
        public bool AtCapacity => _fights.Count >= _maximumBosses;

        /// <summary>
        /// Creates the fight on first damage. Returns true when the player is already or newly
        /// recorded. It returns false for an invalid player, a full ledger, or a fight that is
        /// settling or completed.
        /// </summary>
        public bool RecordDamage(TBossId bossId, long playerId)
        {
            if (!PlayerIdentityRules.IsValid(playerId) ||
                !TryGetOrCreate(bossId, out var fight) || fight.Settling || fight.Completed)
            {
                return false;
            }

            if (fight.Participants.Contains(playerId)) return true;
            // With the default cap of 100, the 100th player is added (Count 99 < 100) and the
            // 101st is refused (Count 100).
            return fight.Participants.Count < _maximumParticipants && fight.Participants.Add(playerId);
        }

        /// <summary>
        /// Never creates a fight. After Complete this returns false because the participants were
        /// cleared.
        /// </summary>
        public bool HasDamaged(TBossId bossId, long playerId)
        {
            return IsValidBoss(bossId) && PlayerIdentityRules.IsValid(playerId) &&
                _fights.TryGetValue(bossId, out var fight) && fight.Participants.Contains(playerId);
        }

        /// <summary>
        /// May create an empty fight, so a boss with no recorded damage can still be settled. Only
        /// the first caller gets true, and later calls return false until Retry.
        /// </summary>
        public bool TrySettle(TBossId bossId)
        {
            if (!TryGetOrCreate(bossId, out var fight) || fight.Settling || fight.Completed) return false;
            fight.Settling = true;
            return true;
        }

        public void Retry(TBossId bossId)
        {
            // Unknown or completed fights are ignored, so a finished fight is never reopened.
            if (IsValidBoss(bossId) && _fights.TryGetValue(bossId, out var fight) && !fight.Completed)
            {
                fight.Settling = false;
            }
        }

        public void Complete(TBossId bossId)
        {
            // Completes only a fight that TrySettle moved to Settling. An open fight is left
            // untouched.
            if (!IsValidBoss(bossId) || !_fights.TryGetValue(bossId, out var fight) || !fight.Settling) return;

            fight.Completed = true;
            // Settlement has read the audience; retain only a marker so the fight cannot be settled again.
            fight.Participants.Clear();
        }

        public void RemoveMissing(Func<TBossId, bool> bossExists)
        {
            if (bossExists == null) throw new ArgumentNullException(nameof(bossExists));

            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            var missing = new List<TBossId>();
            foreach (var item in _fights)
            {
                // Never let volatile spawn pruning discard a confirmed kill awaiting settlement or retry.
                if (item.Value.Settling && !item.Value.Completed) continue;
                if (!bossExists(item.Key)) missing.Add(item.Key);
            }

            foreach (var bossId in missing) _fights.Remove(bossId);
        }

        public void Clear()
        {
            _fights.Clear();
        }

        private bool TryGetOrCreate(TBossId bossId, out Fight fight)
        {
            fight = null;
            if (!IsValidBoss(bossId)) return false;
            if (_fights.TryGetValue(bossId, out fight)) return true;
            // An existing fight is returned even at capacity. Only creation of a new one is
            // refused.
            if (AtCapacity) return false;

            fight = new Fight();
            _fights.Add(bossId, fight);
            return true;
        }

        /// <summary>
        /// The type's default value, such as 0 or null, is rejected as a boss id.
        /// </summary>
        private static bool IsValidBoss(TBossId bossId) =>
            !EqualityComparer<TBossId>.Default.Equals(bossId, default(TBossId));

        private sealed class Fight
        {
            internal bool Settling;
            internal bool Completed;
            internal readonly HashSet<long> Participants = new HashSet<long>();
        }
    }

    /// <summary>
    /// Confirms that Valheim accepted a periodic damage application before it can establish harm credit.
    /// </summary>
    public static class BossDamageParticipation
    {
        /// <summary>
        /// Fails for an unaccepted hit and for NaN, infinite, zero or negative damage.
        /// </summary>
        public static bool AcceptedDamageOverTime(float mitigatedDamage, bool accepted) =>
            accepted && !float.IsNaN(mitigatedDamage) && !float.IsInfinity(mitigatedDamage) &&
            mitigatedDamage > 0f;

        /// <summary>
        /// The new poison value must equal the mitigated damage and exceed the old one. For
        /// example, before 5, after 8 and mitigated 8 gives true, while before 8 and after 8 gives
        /// false.
        /// </summary>
        public static bool PoisonDamageIncreased(float before, float after, float mitigatedDamage) =>
            AcceptedDamageOverTime(mitigatedDamage, true) && !float.IsNaN(before) &&
            !float.IsInfinity(before) && after == mitigatedDamage && after > before;

        /// <summary>
        /// Confirms a finite, positive health value was reduced. Overhealing cannot credit poison.
        /// </summary>
        public static bool CausedHealthLoss(float before, float after)
        {
            // For example, 100 to 80 gives true, while a start of 0 or a rise to 120 gives false.
            return !float.IsNaN(before) && !float.IsInfinity(before) &&
                !float.IsNaN(after) && !float.IsInfinity(after) && before > 0f && after < before;
        }
    }
}
