/*
 * Treats player id 0 as invalid everywhere. An owner is encoded as an invariant decimal string, or
 * as empty when invalid. Decoding parses the string and rejects 0. A claim succeeds only for the
 * exact valid reserved id.
 */
using System.Globalization;

namespace WorldStageDirector.Core
{
    /// <summary>Pure players-only credit scope rules.</summary>
    internal static class PlayerIdentityRules
    {
        internal static bool IsValid(long playerId) => playerId != 0L;
    }

    /// <summary>Encodes the personal-drop reservation without depending on Unity.</summary>
    public static class PersonalDropReservation
    {
        public static string EncodeOwner(long playerId)
        {
            return PlayerIdentityRules.IsValid(playerId)
                ? playerId.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }

        public static bool TryDecodeOwner(string value, out long playerId)
        {
            // An empty or unparsable value fails here, so an encoded invalid owner never decodes.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out playerId) &&
                PlayerIdentityRules.IsValid(playerId);
        }

        public static bool CanClaim(long reservedPlayerId, long claimingPlayerId)
        {
            // A reservation for id 0 cannot be claimed, not even by id 0.
            return PlayerIdentityRules.IsValid(reservedPlayerId) &&
                reservedPlayerId == claimingPlayerId;
        }
    }
}
