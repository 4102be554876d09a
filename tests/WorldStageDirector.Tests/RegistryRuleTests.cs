/*
 * Checks the per-world progression registry. Merges never lower progress, and credit needs a
 * receipt first. A file from another world or with duplicate players is refused, and a failed save
 * is rolled back.
 */
using System.IO;
using WorldStageDirector.Core;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class RegistryRuleTests : PluginTest
{
    private string Registry(long world) => Path.Combine(ConfigDir, "jg224.worldstagedirector.world-" + world + ".json");

    [Fact]
    public void Registry_merges_never_lower_progress_and_credit_needs_a_receipt()
    {
        StartHost();
        // Credit without a kill receipt is refused. After the kill it is granted, and a repeat
        // kill changes nothing and returns false.
        Assert.False(ProgressionRegistry.GrantBossCredit(5L, "Eir", ProgressionTier.Elder));
        Assert.True(ProgressionRegistry.RecordKill(5L, "Eir", ProgressionTier.Elder));
        Assert.True(ProgressionRegistry.GrantBossCredit(5L, "Eir", ProgressionTier.Elder));
        Assert.False(ProgressionRegistry.RecordKill(5L, "Eir", ProgressionTier.Elder));
        // Legacy import adds its flags to the existing ones and keeps the stored name when given
        // null. It returns false when nothing new would be added, and player id 0 is refused.
        Assert.True(ProgressionRegistry.ImportLegacy(5L, null, BossCreditFlags.Eikthyr));
        Assert.Equal((ProgressionTier.Elder, "Eir", BossCreditFlags.Eikthyr | BossCreditFlags.Elder),
            (ProgressionRegistry.GetTier(5L), ProgressionRegistry.Get(5L).PlayerName, ProgressionRegistry.Get(5L).BossCredits));
        Assert.False(ProgressionRegistry.ImportLegacy(5L, "Eir", BossCreditFlags.Eikthyr));
        Assert.False(ProgressionRegistry.RecordKill(0L, "Nobody", ProgressionTier.Elder));
    }

    [Fact]
    public void A_registry_of_another_world_or_with_duplicate_players_is_refused_and_preserved()
    {
        File.WriteAllText(Registry(6), "{\"schemaVersion\":3,\"worldUid\":7,\"players\":[]}");
        StartHost(world: 6);
        Assert.True(ProgressionPersistence.RecoveryRequired);
        Host.CloseWorld();
        File.WriteAllText(Registry(6), "{\"schemaVersion\":3,\"worldUid\":6,\"players\":[{\"playerId\":4,\"tier\":1},{\"playerId\":4,\"tier\":2}]}");
        StartHost(world: 6);
        Assert.True(ProgressionPersistence.RecoveryRequired);
        Assert.Equal(0, ProgressionRegistry.Count);
        // After refusing the file the registry is empty, and Save throws instead of writing over
        // the file.
        Assert.Throws<IOException>(() => ProgressionRegistry.Save());
    }

    [Fact]
    public void A_failed_save_rolls_back_the_pending_change()
    {
        StartHost(world: 6);
        Host.Run("wsd set 4 Elder Eir");
        // A directory at the temporary file path makes the save fail. The change to Fader is
        // undone, so the tier stays Elder.
        Directory.CreateDirectory(Registry(6) + ".tmp");
        Assert.StartsWith("WorldStageDirector command failed", Host.Run("wsd set 4 Fader Eir")[0]);
        Assert.Equal(ProgressionTier.Elder, ProgressionRegistry.GetTier(4L));
    }
}
