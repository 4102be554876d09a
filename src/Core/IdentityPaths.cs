namespace WorldStageDirector.Core
{
    /// <summary>
    /// Path names use BepInEx GUIDs rather than software names because all mutable local state is
    /// namespaced by GUID. Keeping these rules pure makes the migration boundary regression-testable.
    /// </summary>
    public static class IdentityPaths
    {
        public const string CurrentPluginGuid = "jg224.worldstagedirector";
        public const string LegacyPluginGuid = "jg224.progressguard";

        /// <summary>
        /// Migrates only when the current file is absent and the legacy file exists.
        /// </summary>
        public static bool ShouldMigrate(bool currentExists, bool legacyExists)
        {
            // Existing current data wins even if an older file is still present for rollback safety.
            return !currentExists && legacyExists;
        }

        public static string ConfigFileName(string pluginGuid)
        {
            return pluginGuid + ".cfg";
        }

        public static string RegistryFileName(string pluginGuid, long worldUid)
        {
            // Invariant culture keeps the id free of locale formatting. For example, world 42
            // gives "jg224.worldstagedirector.world-42.json".
            return pluginGuid + ".world-" +
                worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json";
        }
    }
}
