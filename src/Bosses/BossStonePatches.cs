/*
 * Replaces vanilla boss-altar behaviour with per-player progression while the feature is enabled.
 * Altars are identified by their guardian power. They show the trophy and count as activated only
 * when the local player holds credit, and their hover text reports that player's state. When the
 * local player uses a matching managed trophy, one item is removed through LocalOfferingRecovery's
 * prepare and removed steps and a sacrifice RPC goes to the server; the outcome comes back through
 * ResolveRequest. BossStonePresentation holds the shared static state: the loaded stones refreshed
 * together, and the altar ZDOIDs whose sacrifice effects are playing, each removed 12 seconds
 * after PlaySacrifice. Private vanilla members are reached by reflection, and calls on members
 * that were not found are skipped.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;
using WorldStageDirector.Progression;

namespace WorldStageDirector.Bosses;

// Shared altar offering workflow after a patch has proven that one boss stone
// and the local player are involved.
internal static class BossStonePatches
{
    // Handles managed trophies used by the local player on a boss altar; other
    // items stay fully vanilla.
    internal static bool TryOffer(
        ItemStand stand,
        Humanoid user,
        ItemDrop.ItemData item,
        out bool accepted)
    {
        // A false return leaves vanilla UseItem in charge. This requires the mod to be enabled,
        // the user to be the local player, the stand to be a supported altar and the item to be a
        // managed trophy.
        accepted = false;
        if (!BossProgressionRuntime.IsEnabled() ||
            user != Player.m_localPlayer ||
            !BossStonePresentation.TryGetDefinition(stand, out BossStone? stone, out BossDefinition? locked) ||
            !TrophyRules.TryGetManagedTrophy(item, out BossDefinition? supplied, out string? prefabName))
        {
            return false;
        }

        // From here on the offering counts as handled, so vanilla never attaches the trophy, even
        // when it is refused below.
        accepted = true;
        Player player = Player.m_localPlayer;
        // If ward access is denied, the offering is consumed with no message of its own and
        // nothing is removed.
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true))
        {
            return true;
        }

        // A trophy from another boss gets vanilla's localized "can't attach" message.
        if (supplied!.Tier != locked!.Tier)
        {
            player.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }

        // Height is ignored, so a player at (3,10,4) and a stand at (0,0,0) are 5 apart.
        float horizontalDistance = BossProgressionRuntime.HorizontalDistance(player.transform.position, stand.transform.position);
        GateSettings settings = BossProgressionRuntime.GetSettings();
        // Refused when the player already has credit, or when CanRequestSacrifice rejects the
        // request. That check receives this tier's credit flag only if a local kill receipt
        // exists, otherwise None, plus the distance and the configured sacrifice range.
        if (BossStonePresentation.HasLocalCredit(locked) ||
            !BossProgressionRules.CanRequestSacrifice(
                BossStonePresentation.HasLocalKillReceipt(locked)
                    ? BossDefinitionRegistry.FlagFor(locked.Tier)
                    : BossCreditFlags.None,
                locked.Tier,
                true,
                horizontalDistance,
                settings.SacrificeTrophyRange))
        {
            player.Message(MessageHud.MessageType.Center,
                "Damage this boss and stay within range when it dies, then offer your own trophy at its altar.");
            return true;
        }
        if (ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            player.Message(MessageHud.MessageType.Center, "The altar is not connected to the server yet.");
            return true;
        }

        // The server identifies the altar by the ZDOID of the item stand's network view, using
        // m_netViewOverride when set.
        ZDO? stoneZdo = BossStonePresentation.GetItemStandNetworkView(stand)?.GetZDO();
        if (stoneZdo == null)
        {
            player.Message(MessageHud.MessageType.Center, "The altar is not network-ready.");
            return true;
        }

        CommitOffering(player, item, stoneZdo.m_uid, locked, prefabName!);
        return true;
    }

    internal static void ResolveRequest(
        string requestId,
        bool success,
        string? trophyPrefabName,
        string? message)
    {
        // Forwards the server's answer for an offering to LocalOfferingRecovery, keyed by the
        // pending id created in CommitOffering.
        LocalOfferingRecovery.Resolve(requestId, success, trophyPrefabName, message);
    }

    internal static void ResetPendingRequests()
    {
        LocalOfferingRecovery.Reset();
    }

    // Scans the local inventory for a matching trophy and never removes or
    // re-adds anything.
    internal static ItemDrop.ItemData? FindMatchingTrophy(ItemStand stand, Inventory? inventory)
    {
        // Returns the first inventory item that is a managed trophy of the altar's tier. The hover
        // patch uses it for its offering hint.
        if (!BossStonePresentation.TryGetDefinition(stand, out _, out BossDefinition? definition) || inventory == null)
        {
            return null;
        }

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (TrophyRules.TryGetManagedTrophy(item, out BossDefinition? suppliedDefinition, out _) &&
                suppliedDefinition!.Tier == definition!.Tier)
            {
                return item;
            }
        }
        return null;
    }

    private static void CommitOffering(
        Player player,
        ItemDrop.ItemData item,
        ZDOID stoneId,
        BossDefinition definition,
        string trophyPrefabName)
    {
        try
        {
            // The recovery record exists before the trophy leaves the inventory. If removal fails
            // it is abandoned; once removal succeeds it is marked removed before the RPC, so a
            // failure after removal still leaves a record to recover from.
            PendingOffering pending = LocalOfferingRecovery.Prepare(
                definition.Tier,
                trophyPrefabName);

            if (!player.GetInventory().RemoveOneItem(item))
            {
                LocalOfferingRecovery.AbandonPrepared(pending);
                player.Message(MessageHud.MessageType.Center, "$piece_itemstand_missingitem");
                return;
            }

            LocalOfferingRecovery.Removed(pending);
            BossProgressionRpc.SubmitSacrifice(
                pending.Id,
                stoneId,
                definition,
                trophyPrefabName);
        }
        catch (Exception failure)
        {
            player.Message(MessageHud.MessageType.Center, "Offering retained for recovery: " + failure.Message);
            Plugin.Log.LogError($"Offering preparation failed: {failure.Message}");
        }
    }
}

// Intercepts managed trophy offerings before vanilla attaches the item.
// Everything else remains ordinary game behavior.
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem), new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) })]
internal static class BossStoneUseItemPatch
{
    // When TryOffer declines, vanilla runs. Otherwise vanilla is skipped and UseItem returns the
    // accepted flag.
    [HarmonyPrefix]
    private static bool Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (!BossStonePatches.TryOffer(__instance, user, item, out bool accepted))
        {
            return true;
        }
        __result = accepted;
        return false;
    }
}

// Appends the local player's progression state to a supported altar's hover
// text, plus a prompt when a matching trophy can be offered.
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
internal static class BossStoneHoverTextPatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemStand __instance, ref string __result)
    {
        // Nothing is appended for unsupported stands, when the mod is disabled, or when there is
        // no local player.
        if (!BossProgressionRuntime.IsEnabled() ||
            Player.m_localPlayer == null ||
            !BossStonePresentation.TryGetDefinition(__instance, out _, out BossDefinition? definition))
        {
            return;
        }

        bool unlocked = BossStonePresentation.HasLocalCredit(definition);
        bool triggered = BossStonePresentation.HasLocalKillReceipt(definition);
        // Three states, checked in order: credit held (green), kill receipt without credit
        // (yellow), and neither (orange).
        __result += unlocked
            ? "\n\n<color=green>Personal boss progression unlocked</color>"
            : triggered
                ? "\n\n<color=yellow>Kill recorded — offer your own trophy here to unlock personal progression</color>"
                : "\n\n<color=orange>Damage this boss and stay within range when it dies</color>";
        // The hint needs a kill receipt, no credit and a matching trophy in the inventory.
        if (BossStonePatches.FindMatchingTrophy(
                __instance,
                Player.m_localPlayer.GetInventory()) != null && triggered && !unlocked)
        {
            __result += "\nUse your matching trophy on this hook to make your personal offering";
        }
    }
}

// Raises the hover text while Yagluth's altar is hovered and undoes the offset
// on the next crosshair update.
[HarmonyPatch(typeof(Hud), "UpdateCrosshair", new[] { typeof(Player), typeof(float) })]
internal static class YagluthBossStoneHoverLayoutPatch
{
    // Offset added to the hover name's anchoredPosition along Y.
    internal const int VerticalOffset = 160;
    private static RectTransform? _trackedHoverText;
    private static bool _offsetApplied;

    // Priority.Last makes this run after other postfixes on UpdateCrosshair.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Hud __instance, Player player)
    {
        RectTransform? hoverText = __instance == null || __instance.m_hoverName == null
            ? null
            : __instance.m_hoverName.rectTransform;
        // Each update first removes the previous frame's offset from the rect it was applied to,
        // so the offset never accumulates. For example, y 0 becomes 160 while hovering and is back
        // to 0 before the next check.
        RestorePreviousOffset(hoverText);
        if (hoverText == null || player == null)
        {
            return;
        }

        // The hovered object may be a child of the stand, so the ItemStand is searched upward.
        // Only the Yagluth tier gets the offset.
        GameObject hover = player.GetHoverObject();
        ItemStand? stand = hover == null ? null : hover.GetComponentInParent<ItemStand>();
        if (stand == null ||
            !BossStonePresentation.TryGetDefinition(stand, out _, out BossDefinition? definition) ||
            definition!.Tier != ProgressionTier.Yagluth)
        {
            return;
        }

        hoverText.anchoredPosition += Vector2.up * VerticalOffset;
        _trackedHoverText = hoverText;
        // Recorded so the next update can subtract exactly this offset again.
        _offsetApplied = true;
    }

    private static void RestorePreviousOffset(RectTransform? currentHoverText)
    {
        if (_offsetApplied && _trackedHoverText != null)
        {
            _trackedHoverText.anchoredPosition -= Vector2.up * VerticalOffset;
        }
        _trackedHoverText = currentHoverText;
        _offsetApplied = false;
    }
}

// A supported altar reports an attachment only when the local player holds
// credit for its boss.
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.HaveAttachment))]
internal static class PersonalBossStoneAttachmentPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemStand __instance, ref bool __result)
    {
        if (!BossProgressionRuntime.IsEnabled() ||
            !BossStonePresentation.TryGetDefinition(
                __instance,
                out _,
                out BossDefinition? definition))
        {
            return true;
        }

        // For a supported altar, HaveAttachment reports the local player's credit instead of
        // whether an item is actually attached.
        __result = BossStonePresentation.HasLocalCredit(definition!);
        return false;
    }
}

// Replaces the vanilla visual update of a supported altar: the trophy shows
// while a sacrifice plays or when the local player holds credit.
[HarmonyPatch(typeof(ItemStand), "UpdateVisual")]
internal static class PersonalBossStoneVisualPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemStand __instance)
    {
        if (!BossProgressionRuntime.IsEnabled() ||
            !BossStonePresentation.TryGetDefinition(
                __instance,
                out BossStone? stone,
                out BossDefinition? definition))
        {
            return true;
        }

        // Vanilla UpdateVisual is skipped entirely. The trophy shows during a sacrifice on this
        // altar or when the local player has credit.
        BossStonePresentation.SetPersonalVisual(
            __instance,
            BossStonePresentation.IsSacrificeActive(stone!) ||
            BossStonePresentation.HasLocalCredit(definition!));
        return false;
    }
}

// Tracks loaded altars and applies the local player's state after vanilla startup.
[HarmonyPatch(typeof(BossStone), "Start")]
internal static class BossStoneStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(BossStone __instance)
    {
        // Registers the stone after vanilla Start and immediately applies the local player's state
        // to it.
        BossStonePresentation.Track(__instance);
    }
}

// Active reflects whether this player already has the boss's credit or a
// sacrifice is playing on this altar.
[HarmonyPatch(typeof(BossStone), "SetActivated", new[] { typeof(bool), typeof(bool) })]
internal static class PersonalBossStoneActivationPatch
{
    [HarmonyPrefix]
    private static bool Prefix(BossStone __instance, ref bool active, bool triggerEffect)
    {
        // The definition is resolved through the stone's own item stand.
        if (!BossProgressionRuntime.IsEnabled() ||
            !BossStonePresentation.TryGetDefinition(__instance.m_itemStand, out BossStone? stone, out BossDefinition? definition))
        {
            return true;
        }

        bool sacrificeActive = BossStonePresentation.IsSacrificeActive(__instance);
        // Because active is a ref argument, vanilla sees the overridden value whenever it runs
        // below.
        active = sacrificeActive || BossStonePresentation.HasLocalCredit(definition!);
        // If the rules call for effects, vanilla SetActivated runs with the overridden flag.
        // Otherwise the silent path below writes the same state without effects.
        if (BossProgressionRules.ShouldPlaySacrificeEffects(triggerEffect, sacrificeActive))
        {
            return true;
        }

        // Preserve vanilla's emission write while omitting its effects.
        BossStonePresentation.SetActivatedSilently(__instance, active);
        BossStonePresentation.SetPersonalVisual(__instance.m_itemStand, active);
        return false;
    }
}

// Per-player presentation and sacrifice effects for vanilla boss stones.
internal static class BossStonePresentation
{
    private const string EmissionColorProperty = "_EmissionColor";
    /// <summary>
    /// Destroyed Unity objects compare equal to null, which lets RefreshLoadedStones prune them.
    /// </summary>
    private static readonly HashSet<BossStone> LoadedStones = new();
    /// <summary>
    /// Keyed by the item stand's ZDOID, matching the stoneId passed to PlaySacrifice.
    /// </summary>
    private static readonly HashSet<ZDOID> ActiveSacrifices = new();
    /// <summary>
    /// The reflected members may be null. Every use goes through a null check, so a missing member
    /// turns that step into a no-op.
    /// </summary>
    private static readonly MethodInfo? SetActivatedMethod = AccessTools.Method(
        typeof(BossStone), "SetActivated", new[] { typeof(bool), typeof(bool) });
    private static readonly FieldInfo? ActiveField = AccessTools.Field(typeof(BossStone), "m_active");
    // Private ItemStand members, resolved by reflection.
    private static readonly MethodInfo? SetVisualItemMethod = AccessTools.Method(
        typeof(ItemStand), "SetVisualItem", new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
    private static readonly MethodInfo? GetOrientationMethod = AccessTools.Method(typeof(ItemStand), "GetOrientation");
    private static readonly FieldInfo? VisualItemField = AccessTools.Field(typeof(ItemStand), "m_visualItem");

    /// <summary>
    /// An altar is recognized by a BossStone among the stand's parents plus a guardian power name
    /// known to the registry. The stone is still returned when the definition lookup fails.
    /// </summary>
    internal static bool TryGetDefinition(ItemStand? stand, out BossStone? stone, out BossDefinition? definition)
    {
        definition = null;
        stone = stand == null ? null : stand.GetComponentInParent<BossStone>();
        StatusEffect? effect = stand?.m_guardianPower;
        return stone != null && effect != null && BossDefinitionRegistry.TryFromGuardianPower(effect.name, out definition);
    }

    /// <summary>
    /// A server instance reads its ProgressionRegistry by player ID; other clients read their
    /// ClientProgressionState.
    /// </summary>
    internal static bool HasLocalCredit(BossDefinition? definition)
    {
        Player player = Player.m_localPlayer;
        if (player == null || definition == null) return false;
        ZNet net = ZNet.instance;
        return net != null && net.IsServer()
            ? ProgressionRegistry.HasBossCredit(player.GetPlayerID(), definition.Tier)
            : ClientProgressionState.HasLocalBossCredit(definition.Tier);
    }

    internal static bool HasLocalKillReceipt(BossDefinition? definition)
    {
        Player player = Player.m_localPlayer;
        if (player == null || definition == null) return false;
        ZNet net = ZNet.instance;
        return net != null && net.IsServer()
            ? ProgressionRegistry.HasKillReceipt(player.GetPlayerID(), definition.Tier)
            : ClientProgressionState.HasLocalKillReceipt(definition.Tier);
    }

    internal static void Track(BossStone stone)
    {
        if (stone == null) return;
        LoadedStones.Add(stone);
        Refresh(stone);
    }

    internal static void RefreshLoadedStones()
    {
        // Destroyed stones are removed before the remaining ones are refreshed.
        LoadedStones.RemoveWhere(stone => stone == null);
        foreach (BossStone stone in LoadedStones) Refresh(stone);
    }

    /// <summary>
    /// Refresh derives activation from credit alone. Its reflected SetActivated call still passes
    /// through the activation prefix while enabled, and that prefix adds any sacrifice that is
    /// playing.
    /// </summary>
    internal static void Refresh(BossStone stone)
    {
        ItemStand? stand = stone?.m_itemStand;
        if (!TryGetDefinition(stand, out _, out BossDefinition? definition)) return;
        bool active = HasLocalCredit(definition!);
        SetActivated(stone!, active, false);
        SetPersonalVisual(stand, active);
    }

    // Sets the stand's visual item directly: the supported trophy when active,
    // nothing otherwise.
    internal static void SetPersonalVisual(ItemStand? stand, bool active)
    {
        if (stand == null) return;
        // The first supported item's name is used. When inactive it is empty and the visual item
        // is cleared.
        string supported = active && stand.m_supportedItems != null && stand.m_supportedItems.Count > 0
            ? stand.m_supportedItems[0].name
            : string.Empty;
        // If that trophy prefab cannot be found in ObjectDB, the visual is left unchanged.
        if (active && (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(supported) == null)) return;
        // The stand's visual item is identified by the name's stable hash; 0 means none.
        int item = active ? supported.GetStableHashCode() : 0;
        int orientation = GetOrientationMethod == null ? 0 : (int)GetOrientationMethod.Invoke(stand, null);
        // When no visual item exists yet, an empty item is set first and the trophy second.
        if (active && VisualItemField?.GetValue(stand) as GameObject == null)
        {
            SetVisualItemMethod?.Invoke(stand, new object[] { 0, 0, 1, orientation });
        }
        SetVisualItemMethod?.Invoke(stand, new object[] { item, 0, 1, orientation });
    }

    /// <summary>
    /// Reproduces vanilla's activation state without effects. It writes m_active, toggles the
    /// active effect object and sets the emission colour, active colour or black.
    /// </summary>
    internal static void SetActivatedSilently(BossStone stone, bool active)
    {
        if (stone == null)
        {
            return;
        }
        ActiveField?.SetValue(stone, active);
        if (stone.m_activeEffect != null)
        {
            stone.m_activeEffect.SetActive(active);
        }
        Material[]? materials = stone.m_mesh == null ? null : stone.m_mesh.materials;
        int index = stone.m_emissiveMaterialIndex;
        // If the material index is out of range or no mesh is set, the emission write is skipped.
        if (materials == null || index < 0 || index >= materials.Length)
        {
            return;
        }
        Material? material = materials[index];
        if (material != null && material.HasProperty(EmissionColorProperty))
        {
            material.SetColor(EmissionColorProperty, active ? stone.m_activeEmissiveColor : Color.black);
        }
    }

    internal static ZNetView? GetItemStandNetworkView(ItemStand? stand)
    {
        if (stand == null) return null;
        return stand.m_netViewOverride ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
    }

    internal static bool IsSacrificeActive(BossStone stone)
    {
        // A stone with no item stand or no ZDO is treated as having no sacrifice playing.
        ZDO? zdo = stone?.m_itemStand == null ? null : GetItemStandNetworkView(stone!.m_itemStand)?.GetZDO();
        return zdo != null && ActiveSacrifices.Contains(zdo.m_uid);
    }

    internal static void PlaySacrifice(ZDOID stoneId, BossDefinition definition, long playerId, string playerName)
    {
        if (!PlayerIdentityRules.IsValid(playerId) || definition == null) return;
        // Effects play only if the altar is loaded on this client; otherwise a warning is logged.
        GameObject? loaded = ZNetScene.instance?.FindInstance(stoneId);
        BossStone? stone = loaded == null ? null : loaded.GetComponentInParent<BossStone>();
        if (stone == null)
        {
            Plugin.Log.LogWarning($"Could not find loaded {definition.Tier} altar for sacrifice effects.");
            return;
        }

        // The ZDOID is registered before activation so that the visual and activation prefixes see
        // a sacrifice playing.
        ActiveSacrifices.Add(stoneId);
        // Clear the active flag so the activation below plays its effects.
        ActiveField?.SetValue(stone, false);
        // This reflected call runs through the activation prefix, which sees the sacrifice as
        // active and lets vanilla play its effects.
        SetActivated(stone, true, true);
        SetPersonalVisual(stone.m_itemStand, true);
        // The coroutine belongs to the stone, so it ends the sacrifice on that same altar.
        stone.StartCoroutine(CompleteSacrifice(stone, stoneId));
    }

    internal static void Clear()
    {
        // Drops all tracked stones and every sacrifice that is playing.
        LoadedStones.Clear();
        ActiveSacrifices.Clear();
    }

    private static System.Collections.IEnumerator CompleteSacrifice(BossStone stone, ZDOID stoneId)
    {
        // After 12 seconds the altar returns to showing credit-only state.
        yield return new WaitForSeconds(12f);
        ActiveSacrifices.Remove(stoneId);
        if (stone != null) Refresh(stone);
    }

    // Invokes the private vanilla SetActivated by reflection.
    private static void SetActivated(BossStone stone, bool active, bool effect)
    {
        // The arguments match the (bool, bool) overload resolved above.
        SetActivatedMethod?.Invoke(stone, new object[] { active, effect });
    }
}
