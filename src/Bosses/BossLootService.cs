/*
 * Rolls a boss's drop table from its prefab rather than from the live boss. It skips every drop
 * whose prefab resolves as a registered trophy and scales the remaining amounts with
 * BossProgressionRules for the given player count. SpawnReservedDeathLoot runs that roll for one
 * player and passes each stack to TrophyRules to spawn as reserved items. A Harmony postfix
 * empties the vanilla drop list of a managed boss while both the mod and boss progression are
 * enabled, so vanilla drops from that boss are withheld.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// Rolls boss drops from the prefab's CharacterDrop without touching the boss,
// leaving out the trophies.
internal static class BossLootService
{
    internal static List<KeyValuePair<GameObject, int>> RollBossLoot(
        BossDefinition definition,
        int eligiblePlayers)
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        // The prefab is looked up by name in ZNetScene. With no scene, no prefab or no
        // CharacterDrop, the result is an empty list.
        GameObject? prefab = ZNetScene.instance?.GetPrefab(definition.BossPrefabName);
        var dropper = prefab == null ? null : prefab.GetComponent<CharacterDrop>();
        if (dropper == null)
        {
            return result;
        }

        var boss = prefab!.GetComponent<Character>();
        // The multiplier is 2^(level-1) from the prefab's Character, never below 1. For example,
        // level 1 gives 1 and level 3 gives 4; with no Character it stays 1.
        int levelMultiplier = boss == null
            ? 1
            : Mathf.Max(1, (int)Mathf.Pow(2f, boss.GetLevel() - 1));
        foreach (CharacterDrop.Drop drop in dropper.m_drops)
        {
            // Null drops are skipped, and so are drops whose prefab name the registry resolves as
            // a trophy.
            if (drop?.m_prefab == null ||
                BossDefinitionRegistry.TryFromTrophy(drop.m_prefab.name, out _))
            {
                continue;
            }

            // With a multiplier of 4, a 0.25 chance becomes 1.0 and always passes. A drop is kept
            // unless Random.value exceeds the chance.
            float chance = drop.m_levelMultiplier ? drop.m_chance * levelMultiplier : drop.m_chance;
            if (UnityEngine.Random.value > chance)
            {
                continue;
            }

            // Unity's integer Random.Range excludes its maximum, so min 1 and max 3 yields 1 or 2.
            // When the drop may scale and a Game exists, Game.ScaleDrops picks the amount instead.
            int amount = drop.m_dontScale || Game.instance == null
                ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier)
            {
                amount *= levelMultiplier;
            }
            // The per-player scaling and the m_onePerPlayer flag are applied by the shared rules.
            // Results of zero or less are dropped below.
            amount = BossProgressionRules.ScaleRewardAmount(
                amount,
                eligiblePlayers,
                drop.m_onePerPlayer);
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }

        return result;
    }

    internal static int SpawnReservedDeathLoot(
        BossDefinition definition,
        long playerId,
        string playerName,
        Vector3 playerPosition)
    {
        if (definition == null || !PlayerIdentityRules.IsValid(playerId))
        {
            return 0;
        }

        // The roll uses one eligible player, so amounts are sized for a single recipient. The
        // returned count is the sum of what TrophyRules reports spawning for each stack.
        List<KeyValuePair<GameObject, int>> loot = RollBossLoot(definition, 1);
        int spawned = 0;
        foreach (KeyValuePair<GameObject, int> drop in loot)
        {
            spawned += TrophyRules.SpawnReservedItems(
                drop.Key,
                drop.Value,
                playerId,
                playerName,
                playerPosition);
        }
        Plugin.Log.LogInfo(
            $"Spawned {spawned} personally reserved {definition.Tier} death-loot item(s) " +
            $"for '{playerName}' ({playerId}).");
        return spawned;
    }

    internal static bool IsManagedBoss(
        CharacterDrop? dropper,
        out BossDefinition? definition)
    {
        definition = null;
        Character? boss = dropper == null ? null : dropper.GetComponent<Character>();
        // The Character is taken from the same GameObject as the CharacterDrop. A boss counts as
        // managed only if TryGetDefinition resolves it.
        return boss != null && BossProgressionRuntime.TryGetDefinition(boss, out definition);
    }
}

// Clears the vanilla drop list of a managed boss while the feature is enabled.
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class ManagedBossDropPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        CharacterDrop __instance,
        ref List<KeyValuePair<GameObject, int>>? __result)
    {
        GateSettings settings = BossProgressionRuntime.GetSettings();
        if (!settings.Enabled ||
            !settings.BossProgressionEnabled ||
            !BossLootService.IsManagedBoss(__instance, out _) ||
            __result == null)
        {
            return;
        }

        // The list is emptied in place, so the caller of GenerateDropList receives no vanilla
        // drops for this boss.
        __result.Clear();
    }
}
