/*
 * Runs the game host's Main as a console program for world 42 with ConfigDir. Lines read from
 * stdin are run as console commands and their replies are captured from stdout. A second run
 * reloads the world file saved by the first.
 */
using System;
using System.IO;
using Xunit;

namespace WorldStageDirector.Tests;

public class StartTests : PluginTest
{
    /// <summary>
    /// Passing load false keeps the base from starting the plugin, so Main does the start itself.
    /// </summary>
    public StartTests() : base(load: false) { }

    private string Start(string input)
    {
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try { Assert.Equal(0, GameHost.Program.Main(new[] { "--world", "42", "--config", ConfigDir })); }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        return output.ToString();
    }

    [Fact]
    public void The_start_runs_console_lines_in_a_world_that_persists_between_runs()
    {
        // Each reply appears on its own line. Unknown subcommands and a journal with nothing
        // pending both answer rather than fail.
        string first = Start("wsd set 42 Elder Ragnar\nwsd frobnicate\nwsd_journal\n");
        Assert.Contains("\nSet 42 (Ragnar) to Elder.\n", first);
        Assert.Contains("\nUnknown subcommand 'frobnicate'.\n", first);
        Assert.Contains("\nNo pending trophy offering.\n", first);
        Assert.True(File.Exists(Path.Combine(ConfigDir, "jg224.worldstagedirector.world-42.json")));
        Assert.Contains("\n42 | Ragnar | tier=Elder | kills=None | credits=Eikthyr, Elder\n", Start("wsd get Ragnar\n"));
    }
}
