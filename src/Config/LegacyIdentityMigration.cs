/*
 * Copies the legacy-GUID config file into the path BepInEx assigned to the current config, and
 * only when the current file is absent and the legacy one exists. It then reloads the ConfigFile.
 * The result is true only after a successful copy and reload. Any exception is logged as a warning
 * and reported as false, and the legacy file is left in place.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using WorldStageDirector.Core;

namespace WorldStageDirector.Config
{
    /// <summary>
    /// Copies pre-rename local configuration when BepInEx will create a fresh GUID-named file. This
    /// leaves the source untouched in case the player needs to roll back.
    /// </summary>
    internal static class LegacyIdentityMigration
    {
        internal static bool TryMigrateConfig(ConfigFile config)
        {
            // A null config or a blank path returns false before any file-system access.
            if (config == null || string.IsNullOrWhiteSpace(config.ConfigFilePath)) return false;

            string target = config.ConfigFilePath;
            string directory = Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(directory)) return false;

            // The legacy file is looked for beside the target, in the same config directory.
            string source = Path.Combine(directory,
                IdentityPaths.ConfigFileName(IdentityPaths.LegacyPluginGuid));
            if (!IdentityPaths.ShouldMigrate(File.Exists(target), File.Exists(source))) return false;

            try
            {
                // With overwrite false, a target file that appeared after the existence check
                // makes File.Copy throw, so the catch reports false instead of replacing it.
                File.Copy(source, target, overwrite: false);
                // Reload rereads the copied file so the in-memory entries reflect the legacy
                // values.
                config.Reload();
                Plugin.Log.LogInfo("Copied legacy settings from '" + source + "' to '" + target + "'.");
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not copy legacy settings from '" + source + "' to '" +
                    target + "'. Defaults will be used until the file can be migrated. " +
                    exception.Message);
                return false;
            }
        }
    }
}
