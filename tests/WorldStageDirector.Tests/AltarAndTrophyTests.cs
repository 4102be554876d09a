/*
 * Drives the boss altar and trophy behaviour in a hosted world. Each test spawns altars, bosses or
 * portals through the PluginTest helpers. It then changes progression records, config values or
 * the hovered object and checks the visible result. Hover text and the trophy attachment are read
 * straight from the altar's item stand after each change, so the order of registry calls inside a
 * test is the progression being checked.
 */
using System.Linq;
using UnityEngine;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class AltarAndTrophyTests : PluginTest
{
    [Fact]
    public void Altar_hover_text_and_attachment_follow_the_local_players_progress()
    {
        Player player = StartHost();
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, new Vector3(5, 0, 0));
        Host.Step();
        ItemStand stand = altar.m_itemStand;
        Assert.EndsWith("<color=orange>Damage this boss and stay within range when it dies</color>", stand.GetHoverText());
        // A kill receipt for player 1, the host started above, moves the prompt to the unlock
        // step, but the stand still has no attachment.
        ProgressionRegistry.RecordKill(1L, "Host", ProgressionTier.Eikthyr);
        Assert.EndsWith("unlock personal progression</color>", stand.GetHoverText());
        // Holding the matching trophy switches the prompt to the offering instruction, and owning
        // it still puts nothing on the hook.
        GiveTrophy(player, ProgressionTier.Eikthyr);
        Assert.EndsWith("\nUse your matching trophy on this hook to make your personal offering", stand.GetHoverText());
        Assert.False(stand.HaveAttachment());
        // Only granted boss credit turns the text green and makes the stand report an attachment.
        ProgressionRegistry.GrantBossCredit(1L, "Host", ProgressionTier.Eikthyr);
        Assert.EndsWith("<color=green>Personal boss progression unlocked</color>", stand.GetHoverText());
        Assert.True(stand.HaveAttachment());
    }

    [Fact]
    public void Altar_shows_the_trophy_and_glows_for_credit_silently_and_with_effects_while_a_sacrifice_plays()
    {
        // The world 3 snapshot is taken before anything else, because ServerSnapshot opens and
        // closes a hosted world of its own.
        byte[] snapshot = ServerSnapshot(3L);

        StartClient();
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, new Vector3(5, 0, 0));
        Host.Step();
        Deliver(ServerUid, "SyncState", snapshot);
        Assert.False(altar.IsActivated());
        Assert.Null(altar.m_itemStand.GetVisualName());
        // The sacrifice payload is the altar's ZDOID, an int, a player id and a name, written in
        // that order.
        byte[] sacrifice = Package(p => { p.Write(altar.GetComponent<ZNetView>().GetZDO().m_uid); p.Write(1); p.Write(70L); p.Write("Astrid"); }).GetArray();
        // Sender 555 is not the connected server peer, so this delivery of the same bytes leaves
        // the altar inactive.
        Deliver(555L, "BossSacrificeEvent", sacrifice);
        Assert.False(altar.IsActivated());
        Deliver(ServerUid, "BossSacrificeEvent", sacrifice);
        Assert.True(altar.IsActivated());
        // Coming through the server's event, activation plays its effects exactly once and hangs
        // the trophy visual on the hook.
        Assert.Equal(1, altar.m_activationEffectsPlayed);
        Assert.Equal("TrophyEikthyr_visual", altar.m_itemStand.GetVisualName());
        // The sacrifice display is temporary: after 12.1 seconds the altar is inactive again and
        // the visual is gone.
        Host.StepSeconds(12.1f);
        Assert.False(altar.IsActivated());
        Assert.Null(altar.m_itemStand.GetVisualName());
        Host.CloseWorld();

        StartHost();
        altar = SpawnAltar(ProgressionTier.Eikthyr, new Vector3(5, 0, 0));
        Host.Step();
        // Credit set by console command on the host activates the altar silently: emission red
        // channel at 1 and the trophy visual, but zero activation effects counted.
        Host.Run("wsd set 1 Eikthyr Host");
        ModConfig.LogBlockedSpawns.Value = false;
        Assert.True(altar.IsActivated());
        Assert.Equal(1f, altar.m_mesh.materials[0].GetColor("_EmissionColor").r);
        Assert.Equal("TrophyEikthyr_visual", altar.m_itemStand.GetVisualName());
        Assert.Equal(0, altar.m_activationEffectsPlayed);
    }

    [Fact]
    public void Yagluths_altar_raises_the_hover_text_for_the_frames_it_is_hovered()
    {
        Player player = StartHost();
        BossStone yagluth = SpawnAltar(ProgressionTier.Yagluth, new Vector3(5, 0, 0));
        BossStone eikthyr = SpawnAltar(ProgressionTier.Eikthyr, new Vector3(-5, 0, 0));
        // The single Hud's hover-name rect is the element whose anchored y the altar moves.
        RectTransform hover = Object.FindObjectsByType<Hud>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single().m_hoverName.rectTransform;
        player.m_hovering = yagluth.m_itemStand.gameObject;
        // The 160 offset is checked after two steps with Yagluth's stand hovered, and hovering
        // another altar's stand returns it to 0 after one step.
        Host.Step(2);
        Assert.Equal(160f, hover.anchoredPosition.y);
        player.m_hovering = eikthyr.m_itemStand.gameObject;
        Host.Step();
        Assert.Equal(0f, hover.anchoredPosition.y);
    }

    [Fact]
    public void Reserved_death_drops_go_only_to_their_player()
    {
        Player host = StartHost();
        Character boss = SpawnBoss(ProgressionTier.Eikthyr, new Vector3(10, 0, 0));
        // After the 100-damage hit and one step, the boss's death drops are in the scene.
        Hit(boss, host, 100f);
        Host.Step();
        Player other = Host.SpawnPlayer(3L, "Other");
        // The host is made the local player again after the second player spawns, before any
        // pickups are tried.
        host.SetLocalPlayer();
        ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Assert.All(drops, drop => Assert.False(other.Pickup(drop.gameObject)));
        Assert.All(drops, drop => Assert.True(host.Pickup(drop.gameObject)));
        Assert.Equal(1, CountItems(host, "TrophyEikthyr"));
        // The drop table's 120 coins come as several stacks (50, 50 and 20 in the boss fight
        // tests) and add back up to 120 in the inventory.
        Assert.Equal(120, CountItems(host, "Coins"));
        Assert.Empty(other.GetInventory().GetAllItems());
    }

    [Fact]
    public void Trophy_item_settings_change_the_loaded_prefabs_and_portals_and_restore_them()
    {
        Player player = StartHost();
        // The Queen trophy's prefab ItemDrop is read directly, so the config changes are checked
        // on the loaded prefab itself.
        ItemDrop trophy = TrophyPrefab(ProgressionTier.Queen).GetComponent<ItemDrop>();
        TeleportWorld stone = Host.Add(new GameObject("portal_stone")).AddComponent<TeleportWorld>();
        stone.m_allowAllItems = true;
        TeleportWorld wood = Host.Add(new GameObject("portal_wood")).AddComponent<TeleportWorld>();
        GiveTrophy(player, ProgressionTier.Queen);
        // With default settings the wood portal lets a trophy carrier through.
        Assert.True(wood.Teleport(player));

        ModConfig.BossTrophyWeight.Value = 10f;
        ModConfig.BossTrophyMaxStackSize.Value = 5;
        ModConfig.BossTrophyAutoPickup.Value = true;
        // WoodAndStone closes both portals, even though the stone portal allows all items.
        ModConfig.BossTrophyPortalRestriction.Value = TrophyPortalRestriction.WoodAndStone;
        Assert.Equal((10f, 5, true), (trophy.m_itemData.m_shared.m_weight, trophy.m_itemData.m_shared.m_maxStackSize, trophy.m_autoPickup));
        Assert.False(stone.Teleport(player));
        Assert.False(wood.Teleport(player));
        // WoodOnly reopens the stone portal but keeps the wood portal closed.
        ModConfig.BossTrophyPortalRestriction.Value = TrophyPortalRestriction.WoodOnly;
        Assert.True(stone.Teleport(player));
        Assert.False(wood.Teleport(player));

        // A negative weight puts back the prefab's own weight of 2, and Vanilla reopens the wood
        // portal.
        ModConfig.BossTrophyWeight.Value = -1f;
        ModConfig.BossTrophyPortalRestriction.Value = TrophyPortalRestriction.Vanilla;
        Assert.Equal(2f, trophy.m_itemData.m_shared.m_weight);
        Assert.True(wood.Teleport(player));
    }
}
