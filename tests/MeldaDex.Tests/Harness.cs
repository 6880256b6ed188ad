// Test harness: a game folder per start (the built plug-ins copied to BepInEx/plugins, an optional settings file),
// a listener that keeps the loader's log lines, and child processes for start paths that need a process of their own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using MeldaDexHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaDex.Tests
{
    public sealed class LogCapture : ILogListener
    {
        private readonly List<string> m_lines = new List<string>();

        public LogCapture()
        {
            lock (Logger.Listeners) Logger.Listeners.Add(this);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (m_lines) m_lines.Add(eventArgs.ToString());
        }

        public string[] Lines
        {
            get { lock (m_lines) return m_lines.ToArray(); }
        }

        public int Mark => Lines.Length;

        /// <summary>The lines logged since the mark that contain the text.</summary>
        public string[] Since(int mark, string text) => Lines.Skip(mark).Where(l => l.Contains(text)).ToArray();
    }

    public static class GameFolder
    {
        public const string ConfigName = "exampledev.valheim.meldadex.cfg";

        /// <summary>A new game folder holding the built plug-ins (all, or those named) and the settings given.</summary>
        public static string Create(string settings = null, params string[] plugins)
        {
            string root = Path.Combine(Path.GetTempPath(), "meldadex-" + Guid.NewGuid().ToString("N"));
            string pluginDir = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(pluginDir);
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"), "*.dll"))
                if (plugins.Length == 0 || plugins.Contains(Path.GetFileNameWithoutExtension(dll)))
                    File.Copy(dll, Path.Combine(pluginDir, Path.GetFileName(dll)));
            if (settings != null) File.WriteAllText(ConfigPath(root), settings);
            return root;
        }

        public static string ConfigPath(string root) => Path.Combine(root, "BepInEx", "config", ConfigName);

        /// <summary>Settings lines such as "Enabled = false" under their [section] headers.</summary>
        public static string Settings(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// One plug-in started by the loader with both mod stand-ins, in a world with the local player, shared by the
    /// tests of the "Started game" collection. Five seconds of frames pass first, so the work the spawn starts is done.
    /// </summary>
    public sealed class StartedGame
    {
        public readonly LogCapture Log = new LogCapture();
        public readonly GameSession Session;
        public readonly Player Player;

        public StartedGame()
        {
            Session = new GameSession(GameFolder.Create(SharedSettings));
            Session.StartLoader();
            Session.MainMenu();
            Player = Session.LoadWorld();
            Session.Frames(300);
        }

        /// <summary>The settings the shared start uses beside the defaults: every optional setting on.</summary>
        public static readonly string SharedSettings = GameFolder.Settings(
            "[05. Valheim AVX Cooperation (Requires Valheim AVX)]",
            "EnableAvxSceneCreationCoop = true",
            "EnableAvxSceneRemovalCoop = true",
            "EnableAvxTerrainCoop = true",
            "EnableAvxDungeonStreamingCoop = true",
            "EnableAvxDungeonRoomCoop = true",
            "EnableAvxAiSenseCoop = true",
            "EnableAvxMinimapFogCoop = true",
            "EnableAvxGrassGroundCoop = true",
            "EnableAvxProfilerCrashShield = true",
            "[06. Diagnostics (Advanced)]",
            "EnableCombatSpikeLogger = true",
            "EnableGeneralHitchLogger = true");
    }

    [CollectionDefinition("Started game")]
    public sealed class StartedGameCollection : ICollectionFixture<StartedGame> { }

    public static class ChildProcess
    {
        /// <summary>Runs Program.Main's scenario in a process of its own and returns what it printed.</summary>
        public static string Run(string scenario, params string[] args) => RunFrom(typeof(ChildProcess).Assembly.Location, scenario, args);

        /// <summary>As Run, with the test assembly (and the game beside it) at another path.</summary>
        public static string RunFrom(string testAssembly, string scenario, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(testAssembly);
            info.ArgumentList.Add(scenario);
            foreach (string a in args) info.ArgumentList.Add(a);
            using Process p = Process.Start(info);
            var stderr = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, scenario + " failed:\n" + output + stderr.Result);
            return output;
        }
    }
}
