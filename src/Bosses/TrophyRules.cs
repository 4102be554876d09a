/*
 * Gives the boss trophies known to BossDefinitionRegistry the weight, stack size, auto-pickup and
 * portal rule from the gate settings, and spawns items that carry a reservation for one player.
 * ApplyLoadedPrefabs writes the settings into each trophy prefab's shared item data, recording the
 * loaded weight and teleport flag on its first pass so that later passes can fall back to them.
 * SpawnReservedTrophy and SpawnReservedItems both go through SpawnReserved, which stamps the owner
 * id and name into the item's custom data, and TryGetReservation reads them back. Two Harmony
 * prefixes act on these: one refuses a pickup that the reservation does not admit, the other
 * blocks a stone portal for a player who carries a managed trophy under WoodAndStone.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using WorldStageDirector.Core;

namespace WorldStageDirector.Bosses;

// Managed boss trophies: their item settings and the drops reserved for one player.
internal static class TrophyRules
{
    /// <summary>
    /// Both keys carry the plug-in GUID as a prefix, which keeps them apart from any other keys in
    /// the item's m_customData.
    /// </summary>
    private const string ReservedOwnerKey = Plugin.PluginGuid + ".reservedOwner";
    private const string ReservedNameKey = Plugin.PluginGuid + ".reservedName";

    /// <summary>
    /// Each trophy prefab's values as loaded, so Weight -1 and PortalRestriction Vanilla can
    /// restore them after any change.
    /// </summary>
    private static readonly Dictionary<ItemDrop, LoadedTrophy> Loaded = new();

    /// <summary>
    /// Gives an empty string when the item or its drop prefab is null.
    /// </summary>
    internal static string GetPrefabName(ItemDrop.ItemData? item) =>
        item?.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab);

    /// <summary>
    /// prefabName is set whether or not the registry lookup succeeds.
    /// </summary>
    internal static bool TryGetManagedTrophy(ItemDrop.ItemData? item, out BossDefinition? definition, out string? prefabName)
    {
        prefabName = GetPrefabName(item);
        return BossDefinitionRegistry.TryFromTrophy(prefabName, out definition);
    }

    internal static void ApplyLoadedPrefabs()
    {
        ObjectDB db = ObjectDB.instance;
        // Before the item database exists there is nothing to change, so the call does nothing.
        if (db == null) return;
        GateSettings settings = BossProgressionRuntime.GetSettings();
        foreach (BossDefinition definition in BossDefinitionRegistry.All)
        {
            ItemDrop? drop = db.GetItemPrefab(definition.TrophyPrefabName)?.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Only the first pass for a prefab records its values. Later passes reuse them because
            // shared by then holds the previous settings. The key is the ItemDrop object, so a new
            // set of prefabs is recorded afresh.
            if (!Loaded.TryGetValue(drop, out LoadedTrophy loaded))
                Loaded[drop] = loaded = new LoadedTrophy { Weight = shared.m_weight, Teleportable = shared.m_teleportable };
            // Any negative weight restores the loaded one. For example, -1 gives back the loaded
            // weight, while 2.5 sets 2.5.
            shared.m_weight = settings.BossTrophyWeight < 0f ? loaded.Weight : settings.BossTrophyWeight;
            shared.m_maxStackSize = settings.BossTrophyMaxStackSize;
            drop.m_autoPickup = settings.BossTrophyAutoPickup;
            // None lets trophies through wooden portals, and WoodOnly and WoodAndStone both make
            // them not teleportable. The stone-portal part of WoodAndStone is handled by
            // TrophyStonePortalPatch. Any other value restores the loaded flag.
            shared.m_teleportable = settings.BossTrophyPortalRestriction switch
            {
                TrophyPortalRestriction.None => true,
                TrophyPortalRestriction.WoodOnly or TrophyPortalRestriction.WoodAndStone => false,
                _ => loaded.Teleportable
            };
        }
    }

    internal static ItemDrop? SpawnReservedTrophy(BossDefinition definition, long playerId, string playerName, Vector3 position)
    {
        GameObject? prefab = ObjectDB.instance?.GetItemPrefab(definition.TrophyPrefabName);
        // Returns null when there is no such prefab, the prefab has no ItemDrop, or the player id
        // fails PlayerIdentityRules. A trophy is always spawned as a single item.
        if (prefab?.GetComponent<ItemDrop>() == null || !PlayerIdentityRules.IsValid(playerId)) return null;
        ItemDrop drop = SpawnReserved(prefab!, 1, playerId, playerName, position);
        Plugin.Log.LogInfo($"Spawned {definition.TrophyPrefabName} reserved for '{playerName}' ({playerId}).");
        return drop;
    }

    /// <summary>
    /// Spawns the amount in stacks no larger than the item allows and returns how many items spawned.
    /// </summary>
    internal static int SpawnReservedItems(GameObject prefab, int amount, long playerId, string playerName, Vector3 position)
    {
        // Comparing with == uses Unity's equality, so a destroyed prefab counts as null here as
        // well.
        ItemDrop? template = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (template == null || amount <= 0 || !PlayerIdentityRules.IsValid(playerId)) return 0;
        // A max stack size of 0 or less still gives stacks of 1, so the loop always moves forward.
        int stackSize = Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize);
        int spawned = 0;
        // For example, an amount of 7 with a max stack of 3 spawns stacks of 3, 3 and 1 and
        // returns 7. When anything spawns, the result always equals amount.
        while (spawned < amount)
        {
            int stack = System.Math.Min(stackSize, amount - spawned);
            SpawnReserved(prefab, stack, playerId, playerName, position);
            spawned += stack;
        }
        return spawned;
    }

    internal static bool TryGetReservation(ItemDrop.ItemData? item, out long owner, out string name)
    {
        owner = 0L;
        name = string.Empty;
        // An item without the owner key, or with an owner that PersonalDropReservation cannot
        // decode, counts as unreserved.
        if (item?.m_customData == null || !item.m_customData.TryGetValue(ReservedOwnerKey, out string encoded) ||
            !PersonalDropReservation.TryDecodeOwner(encoded, out owner))
        {
            return false;
        }
        // A missing name key still leaves the item reserved: TryGetValue gives null there, and the
        // next line turns that into an empty name.
        item.m_customData.TryGetValue(ReservedNameKey, out name);
        name ??= string.Empty;
        return true;
    }

    private static ItemDrop SpawnReserved(GameObject prefab, int stack, long playerId, string playerName, Vector3 position)
    {
        // The ItemDrop is used without a null check; both callers have already checked that the
        // prefab has one.
        ItemDrop drop = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
        // The reservation lives in the item's own data, so it is saved and loaded with the item.
        drop.m_itemData.m_customData[ReservedOwnerKey] = PersonalDropReservation.EncodeOwner(playerId);
        // A null name is stored as an empty string, the same value TryGetReservation gives for a
        // missing name.
        drop.m_itemData.m_customData[ReservedNameKey] = playerName ?? string.Empty;
        return drop;
    }

    /// <summary>
    /// The weight and teleport flag of one trophy prefab as first seen by ApplyLoadedPrefabs.
    /// </summary>
    private struct LoadedTrophy
    {
        internal float Weight;
        internal bool Teleportable;
    }
}

// Only the reserved player may pick up a reserved drop.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class ReservedDropPickupPatch
{
    /// <summary>
    /// Returning true runs the game's Pickup. Returning false skips it with __result set to false,
    /// so the item stays where it lies.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
    {
        ItemDrop? drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (!TrophyRules.TryGetReservation(drop?.m_itemData, out long owner, out string name)) return true;
        // A humanoid that is not a player claims as 0, and PersonalDropReservation.CanClaim
        // decides whether that is allowed.
        long claimant = __instance is Player player ? player.GetPlayerID() : 0L;
        if (PersonalDropReservation.CanClaim(owner, claimant)) return true;
        // The notice is shown only when the blocked humanoid is the local player.
        if (__instance == Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This drop is reserved for " + name + ".");
        __result = false;
        return false;
    }
}

// A stone portal lets every item through; WoodAndStone also stops managed trophies there.
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class TrophyStonePortalPatch
{
    /// <summary>
    /// The portal works as usual unless all of these hold: the portal allows all items, a player is
    /// given, the rule is WoodAndStone, and the inventory holds a managed trophy. Wooden portals
    /// need no check here, because ApplyLoadedPrefabs already marks trophies not teleportable under
    /// that rule.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(TeleportWorld __instance, Player player, ref bool __result)
    {
        if (!__instance.m_allowAllItems || player == null ||
            BossProgressionRuntime.GetSettings().BossTrophyPortalRestriction != TrophyPortalRestriction.WoodAndStone ||
            !player.GetInventory().GetAllItems().Exists(item => TrophyRules.TryGetManagedTrophy(item, out _, out _)))
        {
            return true;
        }
        // Uses the game's own no-teleport message key, the same one the wooden-portal refusal
        // shows.
        player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
        __result = false;
        return false;
    }
}
