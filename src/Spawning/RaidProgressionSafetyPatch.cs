/*
 * Blocks or ends random raids whose boss-tier requirement is above the tier of the
 * least-progressed online player. The Harmony prefix on RandEventSystem.SetRandomEvent nulls the
 * event before it starts. EnforceActiveEvent resets a raid that is already running once online
 * progression no longer allows it. Both rely on ShouldAllow, which acts only on the server, only
 * for random events, and only when the gate is enabled and a rule is known.
 */
using HarmonyLib;
using WorldStageDirector.Core;
using WorldStageDirector.Config;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Spawning
{
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent),
        new[] { typeof(RandomEvent), typeof(UnityEngine.Vector3) })]
    internal static class RaidProgressionSafetyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref RandomEvent ev, UnityEngine.Vector3 pos)
        {
            // Setting the ref argument to null hands the original method no event; the tiers are
            // looked up again only for the log line.
            if (ev == null || ShouldAllow(ev, pos, out _, out _)) return;
            RaidRuleRegistry.TryGetRequiredTier(ev.m_name, ev.m_requiredGlobalKeys, out var requiredTier);
            var onlineTier = ProgressionSync.GetOnlineSafetyTier();
            Plugin.Log.LogWarning($"Blocked random raid '{ev.m_name}': least-progressed online tier {onlineTier}, required {requiredTier}.");
            ev = null;
        }

        internal static void EnforceActiveEvent()
        {
            var server = ZNet.instance;
            var events = RandEventSystem.instance;
            if (server == null || !server.IsServer() || events == null) return;
            var current = events.GetCurrentRandomEvent();
            if (current == null || ShouldAllow(current, current.m_pos, out var requiredTier, out var onlineTier)) return;

            Plugin.Log.LogWarning($"Stopped random raid '{current.m_name}' after online progression changed: " +
                $"least-progressed online tier {onlineTier}, required {requiredTier}.");
            // Called from outside this file; it does nothing on clients or when no raid is active.
            events.ResetRandomEvent();
        }

        private static bool ShouldAllow(RandomEvent ev, UnityEngine.Vector3 eventPosition,
            out ProgressionTier requiredTier, out ProgressionTier onlineTier)
        {
            requiredTier = ProgressionTier.None;
            onlineTier = ProgressionTier.None;
            var server = ZNet.instance;
            // Fails open: no network, a client, or a non-random event leaves vanilla behavior.
            if (server == null || !server.IsServer() || ev == null || !ev.m_random) return true;
            var settings = ModConfig.Snapshot();
            if (!settings.Enabled || !settings.LimitRaidsToOnlineProgression) return true;
            // Events the registry marks as progression-exempt for the biome at the event position
            // pass with no tier check.
            if (IsAshlandsTormentSpawnerRaid(ev, eventPosition)) return true;

            if (!RaidRuleRegistry.TryGetRequiredTier(ev.m_name, ev.m_requiredGlobalKeys, out requiredTier))
            {
                Plugin.Debug("Random raid '" + ev.m_name + "' has no managed boss-tier rule; vanilla eligibility remains authoritative.");
                return true;
            }

            onlineTier = ProgressionSync.GetOnlineSafetyTier();
            // Equal tiers pass; only an online tier strictly below the required tier blocks.
            return onlineTier >= requiredTier;
        }

        private static bool IsAshlandsTormentSpawnerRaid(RandomEvent ev, UnityEngine.Vector3 eventPosition)
        {
            return RuntimeSpawnValidator.TryGetBiome(eventPosition, out var biome)
                && RaidRuleRegistry.IsProgressionExempt(ev.m_name, biome);
        }
    }
}
