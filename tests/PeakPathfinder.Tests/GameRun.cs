using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using PeakPathfinder;
using UnityEngine;
using Xunit;

// The plugin and the game stand-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakPathfinder.Tests
{
    /// <summary>
    /// One start of the game with the plugin, as the example host starts it, in a fresh game folder
    /// (or an earlier run's, for a restart), with the mode in the config file where one is given. The log is what the run printed.
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public GameRun(string gameServers = "192.0.2.10:5056\n", string badServers = null, string results = null, string folder = null, string mode = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "pp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            if (badServers != null)
                File.WriteAllText(Path.Combine(DataFolder, "bad_servers.txt"), badServers);
            if (results != null)
                File.WriteAllText(ResultsPath, results);
            if (mode != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "[Connection]\nMode = " + mode + "\n");
            }
            string serversFile = Path.Combine(Folder, "game_servers.txt");
            File.WriteAllText(serversFile, gameServers);

            Console.SetOut(log);
            EngineLoop.Reset();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Program.Start(Folder, serversFile);
            Frames(3);
        }

        public string Folder { get; }

        public string DataFolder => Path.Combine(Folder, "BepInEx", "plugins", "PeakPathfinder", "data");

        public string ResultsPath => Path.Combine(DataFolder, "udp_server_results.csv");

        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");

        public string ConfigText => File.ReadAllText(ConfigPath);

        public string Log => log.ToString();

        /// <summary>
        /// What the last GUI pass drew, a line a control.
        /// </summary>
        public string Screen => string.Join("\n", GUI.LastPass.Select(c => c.Kind + (c.Enabled ? "" : " (disabled)") + ": " + c.Text));

        public string Scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame();
        }

        /// <summary>
        /// Frames at about 50 a second for a real span of time.
        /// </summary>
        public void RunFor(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                EngineLoop.RunFrame();
                Thread.Sleep(20);
            }
        }

        public void RunUntil(Func<bool> done, double seconds = 5)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + Log);
                EngineLoop.RunFrame();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// As the host's click command, then one frame.
        /// </summary>
        public void Click(string text)
        {
            Program.Click(text);
            Frames(1);
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }
    }
}
