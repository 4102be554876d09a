/*
 * A serializable record of one offering, with DataMember Order fixing field order in the JSON.
 * IsValid requires a 32-hex-digit "N" id, a nonzero player, a tier from Eikthyr to Fader, positive
 * in-range ticks, and a reason that is null or at most 120 characters with no control characters.
 * Matches ignores recovery records.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WorldStageDirector.Core
{
    [DataContract]
    public sealed class OfferingRecord
    {
        [DataMember(Order = 1)]
        public string Id;

        [DataMember(Order = 2)]
        public long PlayerId;

        [DataMember(Order = 3)]
        public ProgressionTier Tier;

        [DataMember(Order = 4)]
        public bool Accepted;

        [DataMember(Order = 5)]
        public bool Recovery;

        [DataMember(Order = 6)]
        public long UtcTicks;

        [DataMember(Order = 7)]
        public string Reason = string.Empty;

        public bool IsValid() =>
            Guid.TryParseExact(Id, "N", out _) &&
            PlayerIdentityRules.IsValid(PlayerId) &&
            Tier >= ProgressionTier.Eikthyr && Tier <= ProgressionTier.Fader &&
            UtcTicks > 0L && UtcTicks <= DateTime.MaxValue.Ticks &&
            (Reason == null || (Reason.Length <= 120 && !Reason.Any(char.IsControl)));

        public bool Matches(long playerId, ProgressionTier tier) =>
            PlayerId == playerId && Tier == tier && !Recovery;
    }
}
