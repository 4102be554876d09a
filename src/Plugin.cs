/*
 * Boots the mod as a BepInEx plugin that needs ModCore and Jotunn. Awake registers the module, its
 * configuration and RPC namespaces, its routed RPC names and its chat-command name with ModCore
 * services. It then binds configuration, applies every Harmony patch in the assembly and registers
 * admin commands before marking the module operational. Each registration handle is kept so
 * Shutdown can dispose them in reverse order. IsActive gates the per-frame offering recovery and
 * turns true only after Awake finishes without throwing. Shutdown runs at most once, from a failed
 * Awake or from OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using JG224.ModCore.API;
using WorldStageDirector.Bosses;
using WorldStageDirector.Config;
using WorldStageDirector.Commands;
using WorldStageDirector.Networking;
using WorldStageDirector.Progression;

namespace WorldStageDirector
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ModCoreGuid, "0.5.0")]
    [BepInDependency(JotunnGuid, "2.30.0")]
    [BepInIncompatibility("ZenDragon.ZenBossStone")]
    [BepInIncompatibility(LegacyPluginGuid)]
    [Jotunn.Utils.NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "jg224.worldstagedirector";
        /// <summary>
        /// Declared incompatible in the attributes above, so BepInEx will not load both plugin
        /// identities together.
        /// </summary>
        internal const string LegacyPluginGuid = "jg224.progressguard";
        public const string PluginName = "WorldStageDirector";
        /// <summary>
        /// Awake parses this as a SemanticVersion; an unparseable value makes Awake throw and
        /// leaves the module disabled.
        /// </summary>
        public const string PluginVersion = "0.5.3";
        public const string ModCoreGuid = "com.jg224.modcore";
        public const string JotunnGuid = global::Jotunn.Main.ModGuid;

        private Harmony? _harmony;
        private bool _shutDown;
        /// <summary>
        /// ModCore registration handles in registration order; Shutdown disposes them from last to
        /// first and then clears the list.
        /// </summary>
        private readonly List<IDisposable> _registrations = new List<IDisposable>();

        /// <summary>
        /// Assigned at the start of Awake and null until then.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;
        internal static ICoreServices? Core { get; private set; }
        internal static bool IsActive { get; private set; }

        public static readonly ModuleId ModuleId = new ModuleId("worldstagedirector");

        private void Awake()
        {
            // Cleared first, so IsActive stays false if any step below throws.
            IsActive = false;
            _shutDown = false;
            Log = Logger;
            try
            {
                // Turns a ModCore that is not ready into a logged, reported failure instead of a
                // null Services reference.
                if (!ModCoreApi.IsAvailable)
                    throw new InvalidOperationException("ModCore did not initialize before WorldStageDirector.");
                Core = ModCoreApi.Services;
                if (!SemanticVersion.TryParse(PluginVersion, out SemanticVersion moduleVersion))
                    throw new InvalidOperationException("WorldStageDirector has invalid release version metadata.");
                // Registers the module for both sides as required, with
                // ProgressionSync.ProtocolVersion as its protocol version.
                _registrations.Add(Core.Modules.Register(new ModuleDescriptor(
                    ModuleId, PluginGuid, PluginName, moduleVersion, ProgressionSync.ProtocolVersion,
                    ModuleSide.Both, ModuleRequirement.Required, 0UL,
                    1, 1)));
                // The same prefix is reserved for configuration keys and RPC method names; every
                // routed RPC listed below starts with it.
                _registrations.Add(Core.Namespaces.Register(ModuleId, NamespaceKind.ConfigurationKeyPrefix, "jg224.worldstagedirector.", 1, Array.Empty<string>()));
                _registrations.Add(Core.Namespaces.Register(ModuleId, NamespaceKind.RpcMethod, "jg224.worldstagedirector.", 1, Array.Empty<string>()));
                _registrations.Add(RoutedRpcIngress.Register(ModuleId, new[]
                {
                    "jg224.worldstagedirector.SyncState",
                    "jg224.worldstagedirector.ImportLegacyProgression",
                    "jg224.worldstagedirector.ImportLegacyProgressionAck",
                    "jg224.worldstagedirector.BossDeath",
                    "jg224.worldstagedirector.BossDamage",
                    "jg224.worldstagedirector.BossPlayerNotice",
                    "jg224.worldstagedirector.BossSacrificeRequest",
                    "jg224.worldstagedirector.BossSacrificeResult",
                    "jg224.worldstagedirector.BossSacrificeEvent",
                    "jg224.worldstagedirector.BossOfferingReconcile"
                }));
                _registrations.Add(Core.Namespaces.Register(ModuleId, NamespaceKind.ChatCommandName, PluginName, 1, Array.Empty<string>()));
                // Legacy migration runs before ModConfig.Bind, so binding reads the config only
                // after migration has had its chance.
                LegacyIdentityMigration.TryMigrateConfig(Config);
                ModConfig.Bind(Config);
                _harmony = new Harmony(PluginGuid);
                // Applies every [HarmonyPatch] class in this assembly, including the spawn, raid
                // and torment-spawner patches.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                AdminCommands.Register();
                // Set only after patches and commands are installed, so Update does not tick
                // recovery on a half-initialized plugin.
                IsActive = true;
                Core.Modules.SetState(ModuleId, ModuleRuntimeState.Operational, "Required server-authoritative progression protocol ready.");
                Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Required on server and every client. Boss deaths now advance the world only after an eligible trophy sacrifice.");
            }
            catch (Exception ex)
            {
                Log.LogError($"{PluginName} failed to initialize safely: {ex}");
                // Core is still null if the failure came before it was assigned, hence the
                // null-conditional.
                Core?.Modules.SetState(ModuleId, ModuleRuntimeState.Disabled, ex.Message);
                Shutdown();
                // Rethrown after cleanup so the loader still sees the initialization failure.
                throw;
            }
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void Update()
        {
            if (IsActive) LocalOfferingRecovery.Tick();
        }

        private void Shutdown()
        {
            // Guards against a second run, for example a failed Awake followed by OnDestroy.
            if (_shutDown) return;
            _shutDown = true;
            IsActive = false;
            // Progression is saved first, while the registry is still usable; a failed save is
            // logged and shutdown continues.
            try { ProgressionRegistry.Save(); } catch (Exception ex) { Log?.LogError("Shutdown save failed; retained durable progression: " + ex.Message); }
            ProgressionSync.Shutdown();
            _harmony?.UnpatchSelf();
            _harmony = null;
            // Walks in reverse registration order; a Dispose that throws is logged and the
            // remaining handles are still released.
            for (int index = _registrations.Count - 1; index >= 0; index--)
            {
                try { _registrations[index].Dispose(); }
                catch (Exception ex) { Log?.LogWarning("Registration cleanup failed: " + ex.Message); }
            }
            _registrations.Clear();
            // Removes this module's metrics before dropping the shared Core reference.
            Core?.Metrics.RemoveOwner(ModuleId);
            Core = null;
        }

        internal static void Debug(string message)
        {
            // Logs nothing before ModConfig.Bind, because the null-conditional then yields null
            // rather than true.
            if (ModConfig.VerboseLogging?.Value == true) Log?.LogInfo("[debug] " + message);
        }
    }
}
