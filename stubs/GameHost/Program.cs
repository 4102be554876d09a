// The start: loads the core-mod stand-in and the plug-in, opens a world as host, runs each line of standard
// input as a console command and prints replies and log lines, then closes the world and unloads the plug-in.
// Arguments: [--world <id>] [--player <id>] [--name <name>] [--config <folder>].
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            long world = 1L, player = 1L;
            string name = "Host", config = Path.Combine(Directory.GetCurrentDirectory(), "config");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--world": world = long.Parse(args[i + 1]); break;
                    case "--player": player = long.Parse(args[i + 1]); break;
                    case "--name": name = args[i + 1]; break;
                    case "--config": config = Path.GetFullPath(args[i + 1]); break;
                    default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
                }
            }

            EventHandler<LogEventArgs> print = (sender, line) => Console.WriteLine(line);
            ManualLogSource.Listeners += print;
            WorldHost host = new WorldHost();
            WorldHost.LoadCoreMod();
            host.LoadPlugin(config);
            host.StartWorld(true, world, player, name);
            Console.WriteLine($"World {world} open as host; player {name} ({player}); config {config}.");
            int shown = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                foreach (string reply in host.Run(line)) Console.WriteLine(reply);
                host.Step();
                List<string> messages = host.LocalPlayer.m_shownMessages;
                for (; shown < messages.Count; shown++) Console.WriteLine("[message] " + messages[shown]);
            }
            host.CloseWorld();
            host.UnloadPlugin();
            ManualLogSource.Listeners -= print;
            return 0;
        }
    }
}
