/*
 * Checks the plugin's server-side world behaviour through the test host: per-world registry files
 * on disk, snapshot broadcasts to peers, client checks on incoming snapshots, import of older
 * guardian powers, and the admin console. Each test starts a host or client from the PluginTest
 * base and drives it with console commands, stepped time and delivered messages. It then asserts
 * on registry state, on files in ConfigDir or on the recorded sent messages. A test that needs a
 * second start calls CloseWorld first, so the registry is saved and the next start reloads it from
 * disk.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;
using WorldStageDirector.Progression;
using Xunit;

namespace WorldStageDirector.Tests;

public class ServerWorldTests : PluginTest
{
    /// <summary>
    /// Builds the per-world registry path as guid + ".world-" + world id + ".json" under ConfigDir,
    /// so world 3 gives "&lt;guid&gt;.world-3.json". Two guids are used below: the older file that
    /// gets copied, and the plugin's own file.
    /// </summary>
    private string RegistryPath(string guid, long world) => Path.Combine(ConfigDir, guid + ".world-" + world + ".json");

    [Fact]
    public void World_registry_loads_copies_the_old_one_saves_and_survives_a_corrupt_file()
    {
        // Only the older registry file is seeded, with tier value 2 for player 42. Reading back
        // Elder, and finding the plugin's own file, shows that start imported the old data and
        // wrote a copy.
        File.WriteAllText(RegistryPath("jg224.progressguard", 3), "{\"schemaVersion\":1,\"worldUid\":3,\"players\":[{\"playerId\":42,\"name\":\"Ragnar\",\"tier\":2}]}");
        StartHost(world: 3);
        Assert.Equal(ProgressionTier.Elder, ProgressionRegistry.GetTier(42L));
        Assert.True(File.Exists(RegistryPath("jg224.worldstagedirector", 3)));
        Host.Run("wsd set 43 Moder Sigrid");
        // The registry is written when the world closes, so the file is read only after
        // CloseWorld.
        Host.CloseWorld();
        Assert.Contains("Sigrid", File.ReadAllText(RegistryPath("jg224.worldstagedirector", 3)));

        string valid = File.ReadAllText(RegistryPath("jg224.worldstagedirector", 3));
        // Restarting on a corrupt file must set it aside as exactly one *.corrupt-* file. Until a
        // reload succeeds, the console refuses writes, and a reload on the still-bad file reports
        // it as invalid.
        File.WriteAllText(RegistryPath("jg224.worldstagedirector", 3), "{ not json");
        StartHost(world: 3);
        Assert.Single(Directory.GetFiles(ConfigDir, "*.corrupt-*"));
        Assert.Contains("command failed", Host.Run("wsd set 44 Queen Eir").Single());
        Assert.Contains("still invalid", Host.Run("wsd reload").Single());
        File.WriteAllText(RegistryPath("jg224.worldstagedirector", 3), valid);
        // Restoring the saved content lets reload succeed with 2 records: imported player 42 and
        // player 43 set before closing.
        Assert.Equal("Reloaded 2 progression record(s).", Host.Run("wsd reload").Single());
        Assert.Equal("Set 44 (Eir) to Queen.", Host.Run("wsd set 44 Queen Eir").Single());
    }

    [Fact]
    public void Server_sends_its_snapshot_on_new_peer_character_disconnect_and_change()
    {
        StartHost();
        // Peer 7 connects without a character and gets one snapshot. Peer 8 adds two more
        // (connection plus character, so 3), its disconnect makes 4 and a console change makes 5.
        ZNetPeer peer = ConnectPeer(7L, 70L, "Astrid", Vector3.zero, sendCharacter: false);
        Assert.Single(Sent("SyncState"), m => m.Target == 7L);
        ZNetPeer other = ConnectPeer(8L, 80L, "Bjorn", Vector3.zero);
        Assert.Equal(3, Sent("SyncState").Count(m => m.Target == 7L));
        Net.Disconnect(other);
        Assert.Equal(4, Sent("SyncState").Count(m => m.Target == 7L));
        Host.Run("wsd set 70 Bonemass Astrid");
        Assert.Equal(5, Sent("SyncState").Count(m => m.Target == 7L));
    }

    [Fact]
    public void Client_applies_a_snapshot_only_from_the_server_and_resets_on_a_bad_one()
    {
        // The snapshot is taken from world 9 after the lambda sets a tier, a Queen kill receipt
        // and a trophy range, so the client can check each of these fields.
        byte[] snapshot = ServerSnapshot(9L, () =>
        {
            Host.Run("wsd set 2 Yagluth Client");
            ProgressionRegistry.RecordKill(2L, "Client", ProgressionTier.Queen);
            ModConfig.SacrificeTrophyRange.Value = 33f;
        });

        StartClient(player: 2L);
        // A snapshot from any sender other than ServerUid, here 555, is ignored and leaves the
        // client without a snapshot.
        Deliver(555L, "SyncState", snapshot);
        Assert.False(ClientProgressionState.HasServerSnapshot);
        Deliver(ServerUid, "SyncState", snapshot);
        Assert.True(ClientProgressionState.HasServerSnapshot);
        Assert.Equal(9L, ClientProgressionState.WorldUid);
        Assert.Equal(ProgressionTier.Yagluth, ClientProgressionState.GetTier(2L));
        // Credits come from the tier: Yagluth grants every boss through Yagluth. Kill receipts
        // hold only the Queen kill that was recorded.
        Assert.Equal(BossDefinitionRegistry.AllThrough(ProgressionTier.Yagluth), ClientProgressionState.GetBossCredits(2L));
        Assert.Equal(BossCreditFlags.Queen, ClientProgressionState.GetKillReceipts(2L));
        Assert.Equal(ProgressionTier.None, ClientProgressionState.OnlineSafetyTier);
        Assert.Equal(33f, ClientProgressionState.GetSettings().SacrificeTrophyRange);

        byte[] otherProtocol = (byte[])snapshot.Clone();
        // Changing the first byte means the protocol no longer matches. The client then clears its
        // state instead of keeping the earlier good snapshot.
        otherProtocol[0] = 8;
        Deliver(ServerUid, "SyncState", otherProtocol);
        Assert.False(ClientProgressionState.HasServerSnapshot);
        Deliver(ServerUid, "SyncState", snapshot);
        // A good snapshot followed by one cut to 20 bytes also clears the state, so a partial read
        // resets the client.
        Deliver(ServerUid, "SyncState", snapshot.Take(20).ToArray());
        Assert.False(ClientProgressionState.HasServerSnapshot);
    }

    [Fact]
    public void Host_character_with_old_guardian_powers_gets_those_credits()
    {
        Host.StartWorld(true, 1L, 0L, null);
        Player player = Host.SpawnPlayer(5L, "Old");
        Assert.Equal(ProgressionTier.None, ProgressionRegistry.GetTier(5L));
        // Guardian-power uniques present when the character spawns become boss credits. The tier
        // follows the highest credited boss, here Bonemass.
        player.m_uniques.AddRange(new[] { "GP_Eikthyr", "GP_Bonemass" });
        player.OnSpawned(false);
        Assert.Equal(BossCreditFlags.Eikthyr | BossCreditFlags.Bonemass, ProgressionRegistry.Get(5L).BossCredits);
        Assert.Equal(ProgressionTier.Bonemass, ProgressionRegistry.GetTier(5L));
    }

    [Fact]
    public void Client_import_is_retried_until_acknowledged_and_the_server_checks_the_sender()
    {
        Host.StartWorld(false, 0L, 0L, null);
        Net.OnNewConnection(new ZNetPeer(ServerUid, "server", server: true));
        Player player = Host.SpawnPlayer(2L, "Client");
        player.m_uniques.Add("GP_Ashlands");
        player.OnSpawned(false);
        // After 2.1 seconds the first import request reaches the server, and 2 more seconds bring
        // a retry. Retries repeat about every 2 seconds until acknowledged.
        Host.StepSeconds(2.1f);
        Assert.Single(Sent("ImportLegacyProgression"), m => m.Target == ServerUid);
        Host.StepSeconds(2f);
        byte[] request = Sent("ImportLegacyProgression").Last().Data;
        Assert.Equal(2, Sent("ImportLegacyProgression").Count);
        // Echoing the request bytes back as the acknowledgement stops the retries: 6 more seconds
        // send nothing.
        Deliver(ServerUid, "ImportLegacyProgressionAck", request);
        Host.StepSeconds(6f);
        Assert.Equal(2, Sent("ImportLegacyProgression").Count);
        Host.CloseWorld();

        StartHost();
        ConnectPeer(7L, 2L, "Client", Vector3.zero);
        ConnectPeer(8L, 3L, "Waiting", Vector3.zero, sendCharacter: false);
        // On the host the request is replayed from peer 8, which sent no character, and a
        // malformed package comes from peer 7. Neither creates a record. Only the real request
        // from peer 7, whose character is player 2, is applied and acknowledged.
        Deliver(8L, "ImportLegacyProgression", request);
        Deliver(7L, "ImportLegacyProgression", Package(p => p.Write(1 << 7)).GetArray());
        Assert.Null(ProgressionRegistry.Get(3L));
        Assert.Null(ProgressionRegistry.Get(2L));
        Deliver(7L, "ImportLegacyProgression", request);
        Assert.Equal(BossCreditFlags.Fader, ProgressionRegistry.Get(2L).BossCredits);
        Assert.Single(Sent("ImportLegacyProgressionAck"), m => m.Target == 7L);
    }

    [Fact]
    public void Admin_console_answers_each_subcommand_and_its_errors()
    {
        StartHost();
        ConnectPeer(7L, 70L, "Astrid", Vector3.zero);
        ConnectPeer(8L, 80L, "Bjorn", Vector3.zero, sendCharacter: false);
        // A bare "wsd" prints usage, and "pg" is accepted as a second command name that reaches
        // the same subcommands.
        Assert.StartsWith("Usage: wsd audit", Host.Run("wsd").Single());
        Assert.Equal("Unknown subcommand 'fly'.", Host.Run("pg fly").Single());
        Assert.Equal("WorldStageDirector registry is empty.", Host.Run("wsd list").Single());
        Assert.StartsWith("Usage: wsd set", Host.Run("wsd set 70 Wizard").Single());
        // Tiers are accepted by number (4 gives Moder) or by name in any case. An unknown tier
        // name prints usage.
        Assert.Equal("Set 70 (Astrid) to Moder.", Host.Run("pg set 70 4 Astrid").Single());
        Assert.Equal("Set 70 (Astrid) to Queen.", Host.Run("wsd set 70 queen").Single());
        // Credits list every boss through the tier. Kills stays None because no kill has been
        // recorded.
        Assert.Equal("70 | Astrid | tier=Queen | kills=None | credits=Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen", Host.Run("wsd get astrid").Single());
        // Audit returns a single string that is split on newlines. The host with no record shows
        // MISSING, a player with a record PRESERVED, and a peer without a character WAITING.
        string[] audit = Host.Run("wsd audit").Single().Split('\n');
        Assert.StartsWith("MISSING | Host (1)", audit[1]);
        Assert.StartsWith("PRESERVED | Astrid (70) | tier=Queen", audit[2]);
        Assert.StartsWith("WAITING | Bjorn", audit[3]);
        Assert.Equal("Reset progression for 70.", Host.Run("wsd reset 70").Single());
        Assert.Equal("No record existed for 70.", Host.Run("wsd reset 70").Single());
        Assert.Equal("No progression record for 'Astrid'.", Host.Run("wsd get Astrid").Single());

        // recover-trophy needs an open kill receipt. Once a kill is recorded, it drops one item
        // and returns an audit id.
        Assert.Contains("open kill receipt", Host.Run("wsd recover-trophy 70 Elder lost at sea").Single());
        ProgressionRegistry.RecordKill(70L, "Astrid", ProgressionTier.Elder);
        string recovered = Host.Run("wsd recover-trophy 70 Elder lost at sea").Single();
        Assert.StartsWith("Reserved Elder trophy recovered for 70.", recovered);
        Assert.Contains("Audit ID", recovered);
        Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Object.Destroy(Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)[0].gameObject);
        Host.Step();
        // A second recovery within 24 hours is refused even after the dropped item is gone.
        // Leaving out the reason prints usage.
        Assert.Contains("last 24 hours", Host.Run("wsd recover-trophy 70 Elder lost again").Single());
        Assert.StartsWith("wsd recover-trophy <playerID>", Host.Run("wsd recover-trophy 70 Elder").Single());
        Host.CloseWorld();

        // On a client, reload and audit answer that they are server-only.
        StartClient();
        Assert.Equal("Registry reload is server-only.", Host.Run("wsd reload").Single());
        Assert.Equal("Migration audit is server-only.", Host.Run("wsd audit").Single());
    }

    [Fact]
    public void Server_start_turns_on_player_events_only_when_the_setting_is_on()
    {
        // With default settings, starting a server sets the playerevents global key. Turning
        // AutoEnablePlayerEvents off leaves it unset on the next start.
        StartHost();
        Assert.True(ZoneSystem.instance.GetGlobalKey("playerevents"));
        Host.CloseWorld();
        ModConfig.AutoEnablePlayerEvents.Value = false;
        StartHost();
        Assert.False(ZoneSystem.instance.GetGlobalKey("playerevents"));
    }
}
