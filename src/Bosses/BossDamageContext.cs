/*
 * Credits players with damaging a tracked boss on the boss owner's side by reporting them to
 * BossFightTracker.ObserveDamage. Direct hits are checked around Character.ApplyDamage by
 * comparing the boss's health before and after. Damage over time is caught through a thread-static
 * context. The RPC_Damage prefix stores the boss and the attacking player's ZDOID. While that RPC
 * runs, the burning and poison postfixes report any accepted damage on that boss. The finalizer
 * then restores the earlier context.
 */
using System;
using HarmonyLib;
using UnityEngine;
using WorldStageDirector.Core;
namespace WorldStageDirector.Bosses;
internal static class BossDamageContext
{
    /// <summary>
    /// Each thread keeps its own value; the default (null Boss) means no qualifying hit is in
    /// progress, so ObserveAcceptedEffect reports nothing.
    /// </summary>
    [ThreadStatic] internal static Observation Current;

    internal static void ObserveAcceptedEffect(StatusEffect effect)
    {
        var context = Current;
        // Reports only when the effect belongs to the very boss being hit, the attacker is known,
        // and the boss is still alive.
        if (effect != null && context.Boss != null && effect.m_character == context.Boss &&
            context.AttackerId != ZDOID.None && context.Boss.GetHealth() > 0f)
            BossFightTracker.ObserveDamage(context.Boss, context.AttackerId);
    }
    internal readonly struct Observation
    {
        internal readonly Character Boss;
        internal readonly ZDOID AttackerId;
        internal Observation(Character boss, ZDOID attackerId)
        { Boss = boss; AttackerId = attackerId; }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class BossDamageContextPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit,
        out BossDamageContext.Observation __state)
    {
        // The outer value is saved and cleared before any checks, so a hit that fails the filters
        // never reuses a boss left by an enclosing call.
        __state = BossDamageContext.Current;
        BossDamageContext.Current = default;
        if (__instance == null || !__instance.IsBoss() || hit == null ||
            !BossProgressionRuntime.IsEnabled() ||
            !BossProgressionRuntime.TryGetDefinition(__instance, out _) ||
            __instance.GetComponent<ZNetView>()?.IsOwner() != true ||
            !(hit.GetAttacker() is Player player)) return;
        BossDamageContext.Current = new BossDamageContext.Observation(
            __instance, player.GetZDOID());
    }
    /// <summary>
    /// Also runs when RPC_Damage throws, restoring the saved context and passing the exception
    /// through unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(
        BossDamageContext.Observation __state, Exception __exception)
    { BossDamageContext.Current = __state; return __exception; }
}

[HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
internal static class BossFireDamageParticipationPatch
{
    [HarmonyPostfix]
    private static void Postfix(SE_Burning __instance, float damage, bool __result)
    {
        // Reports only when AcceptedDamageOverTime judges that this effect took the added damage.
        if (BossDamageParticipation.AcceptedDamageOverTime(damage, __result))
            BossDamageContext.ObserveAcceptedEffect(__instance);
    }
}

[HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage))]
internal static class BossSpiritDamageParticipationPatch
{
    [HarmonyPostfix]
    private static void Postfix(SE_Burning __instance, float damage, bool __result)
    {
        if (BossDamageParticipation.AcceptedDamageOverTime(damage, __result))
            BossDamageContext.ObserveAcceptedEffect(__instance);
    }
}

[HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
internal static class BossPoisonDamageParticipationPatch
{
    /// <summary>
    /// Captures the remaining poison damage before AddDamage so the postfix can compare it with the
    /// value afterwards.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(float ___m_damageLeft, out float __state)
    { __state = ___m_damageLeft; }

    [HarmonyPostfix]
    private static void Postfix(SE_Poison __instance, float damage,
        float ___m_damageLeft, float __state)
    {
        if (BossDamageParticipation.PoisonDamageIncreased(__state, ___m_damageLeft,
            damage)) BossDamageContext.ObserveAcceptedEffect(__instance);
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class BossDamageParticipationPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit,
        out DamageObservation __state)
    {
        // The default leaves AttackerId as ZDOID.None, which makes the postfix skip hits that fail
        // these filters.
        __state = default;
        if (__instance == null || !__instance.IsBoss() || hit == null ||
            !BossProgressionRuntime.IsEnabled() ||
            !BossProgressionRuntime.TryGetDefinition(__instance, out _) ||
            __instance.GetComponent<ZNetView>()?.IsOwner() != true ||
            !(hit.GetAttacker() is Player player)) return;
        __state = new DamageObservation(player.GetZDOID(), __instance.GetHealth());
    }

    [HarmonyPostfix]
    private static void Postfix(Character __instance, DamageObservation __state)
    {
        // Credits the player only when CausedHealthLoss accepts the health change measured across
        // ApplyDamage.
        if (__instance == null || __state.AttackerId == ZDOID.None ||
            !BossDamageParticipation.CausedHealthLoss(__state.HealthBefore,
                __instance.GetHealth())) return;
        BossFightTracker.ObserveDamage(__instance, __state.AttackerId);
    }

    private readonly struct DamageObservation
    {
        internal readonly ZDOID AttackerId;
        internal readonly float HealthBefore;
        internal DamageObservation(ZDOID attackerId, float healthBefore)
        { AttackerId = attackerId; HealthBefore = healthBefore; }
    }
}
