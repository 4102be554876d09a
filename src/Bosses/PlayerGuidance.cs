using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// Centre-screen guidance for the local player after a boss kill or offering.
internal static class PlayerGuidance
{
    internal static void ShowNotice(PlayerGuidanceNotice notice, ProgressionTier tier, string actorName)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        string message = notice switch
        {
            PlayerGuidanceNotice.KillReceipt => $"{tier} kill recorded — offer your own trophy at its altar to unlock personal progression.",
            PlayerGuidanceNotice.BossCredit => $"Personal {tier} progression unlocked.",
            PlayerGuidanceNotice.CreditedLoot => $"Personal {tier} loot reserved for you; you already completed this offering.",
            _ => null
        };
        if (message != null) player.Message(MessageHud.MessageType.Center, message);
    }

    // Nothing is kept between notices, so there is nothing to clear.
    internal static void Reset()
    {
    }
}
