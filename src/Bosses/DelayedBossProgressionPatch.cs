/*
 * While boss progression is enabled, a Harmony prefix on Character.OnDeath reports a supported
 * boss's death through BossFightTracker. It then blanks the boss's defeat global key so vanilla
 * OnDeath sets no key. A finalizer restores the key whether OnDeath finished or threw.
 * BossFightTracker sends damage and death observations to the server RPCs only from the client
 * that owns the boss's ZNetView.
 */
using HarmonyLib;
using System;
using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// Boss deaths are reported instead of writing the vanilla global key.
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class DelayedBossProgressionPatch
{
    // Suppress only the vanilla global-key write for a supported boss. The
    // finalizer restores it afterwards.
    [HarmonyPrefix]
    private static void Prefix(Character __instance, out string? __state)
    {
        __state = null;
        if (!BossProgressionRuntime.IsEnabled() ||
            !BossProgressionRuntime.TryGetDefinition(__instance, out _))
        {
            return;
        }

        // __state holds the saved key and also signals that the key was blanked; null means the
        // boss was left untouched.
        __state = __instance.m_defeatSetGlobalKey;
        // The death is observed before blanking because TryGetDefinition tries the defeat key
        // first.
        BossFightTracker.ObserveDeath(__instance);
        __instance.m_defeatSetGlobalKey = string.Empty;
    }

    [HarmonyFinalizer]
    private static Exception? Finalizer(Character __instance, string? __state, Exception? __exception)
    {
        // A finalizer runs even when OnDeath throws. Returning the exception unchanged lets it
        // propagate as before.
        if (__state is not null && __instance != null)
        {
            __instance.m_defeatSetGlobalKey = __state;
        }
        return __exception;
    }
}

// Only the owner of the boss's ZNetView reports damage and death observations.
internal static class BossFightTracker
{
    internal static void ObserveDamage(Character boss, ZDOID attackerId)
    {
        if (!BossProgressionRuntime.IsEnabled() ||
            attackerId == ZDOID.None ||
            !BossProgressionRuntime.TryGetDefinition(boss, out BossDefinition? definition))
        {
            return;
        }

        var netView = boss.GetComponent<ZNetView>();
        ZDO? zdo = netView?.GetZDO();
        // Non-owners return here, so each hit is reported by one client only.
        if (zdo is null || !netView!.IsOwner())
        {
            return;
        }

        BossProgressionRpc.SubmitDamageObservation(zdo.m_uid, definition!.Tier, attackerId);
    }

    internal static void ObserveDeath(Character boss)
    {
        if (!BossProgressionRuntime.IsEnabled() ||
            !BossProgressionRuntime.TryGetDefinition(boss, out BossDefinition? definition))
        {
            return;
        }

        var netView = boss.GetComponent<ZNetView>();
        ZDO? zdo = netView?.GetZDO();
        if (zdo is null || !netView!.IsOwner())
        {
            return;
        }

        // The observation carries the tier, the boss's ZDOID and its position at death.
        BossProgressionRpc.SubmitDeathObservation(new BossDeathObservation(
            definition!.Tier,
            zdo.m_uid,
            boss.transform.position));
    }
}
