/*
 * Checks that loading the plugin registers it with the core mod, claims its configuration, RPC and
 * command namespaces, writes its settings and patches the raid gate. It also checks that
 * unloading, or a failed load, undoes all of it. Each test decides for itself when to load. The
 * gate is probed through a real random event rather than by inspecting patches.
 */
using System;
using System.IO;
using System.Linq;
using JG224.ModCore.API;
using UnityEngine;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class PluginLifecycleTests : PluginTest
{
    /// <summary>
    /// Passing load false leaves the plugin unloaded, so each test can load it, or fail to, itself.
    /// </summary>
    public PluginLifecycleTests() : base(load: false) { }

    /// <summary>
    /// Returns true only when the patched gate is active. The event needs a key no test sets, so an
    /// unpatched system keeps it as the current event.
    /// </summary>
    private static bool GateIsPatched()
    {
        // The raid gate swaps a raid that needs more progression for no event.
        RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "army_goblin", m_requiredGlobalKeys = { "defeated_goblinking" } }, Vector3.zero);
        return RandEventSystem.instance.GetCurrentRandomEvent() == null;
    }

    [Fact]
    public void Load_registers_with_the_core_mod_binds_settings_patches_and_adds_commands()
    {
        Load();
        ICoreServices core = ModCoreApi.Services;
        Assert.Equal(ModuleRuntimeState.Operational, core.Modules.GetState(Plugin.ModuleId));
        Assert.True(core.Namespaces.IsClaimed(NamespaceKind.ConfigurationKeyPrefix, "jg224.worldstagedirector."));
        Assert.True(core.Namespaces.IsClaimed(NamespaceKind.RpcMethod, "jg224.worldstagedirector."));
        Assert.True(core.Namespaces.IsClaimed(NamespaceKind.ChatCommandName, "WorldStageDirector"));
        Assert.True(RoutedRpcIngress.IsRegistered("jg224.worldstagedirector.SyncState"));
        Assert.Contains("SacrificeTrophyRange = 25", File.ReadAllText(Path.Combine(ConfigDir, "jg224.worldstagedirector.cfg")));
        Assert.True(new[] { "wsd", "pg", "wsd_journal" }.All(Terminal.commands.ContainsKey));
        StartHost();
        Assert.True(GateIsPatched());
    }

    [Fact]
    public void Every_routed_rpc_the_plugin_registers_was_told_to_the_core_mod()
    {
        Load();
        StartHost();
        // Every routed RPC name the plugin registers on a started host, ten in all, must also be
        // known to the core mod's ingress.
        Assert.Equal(10, Rpc.RegisteredNames.Count());
        Assert.All(Rpc.RegisteredNames, name => Assert.True(RoutedRpcIngress.IsRegistered(name), name));
    }

    [Fact]
    public void Load_without_the_core_mod_fails_and_leaves_nothing_behind()
    {
        // With the core services shut down the load throws, and no active flag, ingress entry or
        // gate patch may remain.
        ModCoreApi.Shutdown();
        Assert.Throws<InvalidOperationException>(() => Host.LoadPlugin(ConfigDir));
        Assert.False(Plugin.IsActive);
        Assert.False(RoutedRpcIngress.IsRegistered("jg224.worldstagedirector.SyncState"));
        StartHost();
        Assert.False(GateIsPatched());
    }

    [Fact]
    public void Unload_saves_the_registry_unpatches_disposes_registrations_and_removes_metrics()
    {
        Load();
        StartHost(world: 5);
        Host.Run("wsd set 42 Elder Ragnar");
        // Deleting the world file before unloading shows that the unload itself writes the
        // registry back out.
        File.Delete(Path.Combine(ConfigDir, "jg224.worldstagedirector.world-5.json"));
        ModCoreApi.Services.Metrics.Set(Plugin.ModuleId, "offerings", 1);
        Host.UnloadPlugin();
        Assert.Contains("Ragnar", File.ReadAllText(Path.Combine(ConfigDir, "jg224.worldstagedirector.world-5.json")));
        Assert.False(ModCoreApi.Services.Modules.IsRegistered(Plugin.ModuleId));
        Assert.False(ModCoreApi.Services.Namespaces.IsClaimed(NamespaceKind.RpcMethod, "jg224.worldstagedirector."));
        Assert.False(RoutedRpcIngress.IsRegistered("jg224.worldstagedirector.BossDeath"));
        Assert.False(ModCoreApi.Services.Metrics.Has(Plugin.ModuleId, "offerings"));
        Assert.False(GateIsPatched());
    }

    [Fact]
    public void A_setting_out_of_range_reads_clamped_and_any_change_reapplies_and_resends_state()
    {
        // The out-of-range radius is written to the file, and reading it yields 300, the clamped
        // value.
        File.WriteAllText(Path.Combine(ConfigDir, "jg224.worldstagedirector.cfg"), "[Progression]\nNearbyPlayerRadius = 5000\n");
        Load();
        Assert.Equal(300f, ModConfig.NearbyPlayerRadius.Value);
        StartHost();
        BossStone altar = SpawnAltar(ProgressionTier.Eikthyr, new Vector3(5, 0, 0));
        Host.Step();
        ConnectPeer(7L, 70L, "Astrid", Vector3.zero);
        Rpc.m_sent.Clear();
        ProgressionRegistry.RecordKill(1L, "Host", ProgressionTier.Eikthyr);
        ProgressionRegistry.GrantBossCredit(1L, "Host", ProgressionTier.Eikthyr);
        // Changing any setting reapplies all of them. The trophy weight is set on every boss
        // trophy prefab, the altar stays activated for the credited host, and peer 7 is sent one
        // fresh SyncState.
        ModConfig.BossTrophyWeight.Value = 12f;
        Assert.Equal(12f, TrophyPrefab(ProgressionTier.Moder).GetComponent<ItemDrop>().m_itemData.m_shared.m_weight);
        Assert.True(altar.IsActivated());
        Assert.Single(Sent("SyncState"), m => m.Target == 7L);
    }

    [Fact]
    public void Old_plugin_settings_are_copied_once_and_never_over_a_current_file()
    {
        // Settings in the older file are copied into the new one on first load. After that the new
        // file exists, so a later edit of the old file is ignored and 40 is kept.
        File.WriteAllText(Path.Combine(ConfigDir, "jg224.progressguard.cfg"), "[Boss Progression]\nSacrificeTrophyRange = 40\n");
        Load();
        Assert.Equal(40f, ModConfig.SacrificeTrophyRange.Value);
        Host.UnloadPlugin();
        File.WriteAllText(Path.Combine(ConfigDir, "jg224.progressguard.cfg"), "[Boss Progression]\nSacrificeTrophyRange = 15\n");
        Load();
        Assert.Equal(40f, ModConfig.SacrificeTrophyRange.Value);
    }
}
