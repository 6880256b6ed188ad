// Start paths, settings file and frame hooks of src/Plugin.cs (issue 4): each start runs in a child process on a
// game folder of its own; the frame clock, run-time settings and focus/pause use the shared started game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MeldaDexHost;
using UnityEngine;
using Xunit;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Each test starts MeldaDex in a child process on a game folder of its own, so process-wide
    /// state set by a start path (the game version, Harmony patches, emitted plug-in assemblies)
    /// cannot reach another test; assertions read what the child printed and the settings file it
    /// left behind.
    /// </summary>
    public class PluginStartTests
    {
        /// <summary>
        /// The source prefix every plug-in log line carries after its level, so "[Warning:" +
        /// Source matches only warnings from this plug-in.
        /// </summary>
        private const string Source = "Path of Valheiman Performance Boosts] ";
        /// <summary>
        /// The version theory checks StartsWith(Aside) on its expected line to decide whether that
        /// row must step aside.
        /// </summary>
        private const string Aside = "[Warning:" + Source + "Stepping aside cleanly due to updated environment: ";
        /// <summary>
        /// Turns on one cooperation setting; in the version theory the same newer AVX version steps
        /// aside with this text but starts normally with defaults.
        /// </summary>
        private const string Avx = "[05. Valheim AVX Cooperation (Requires Valheim AVX)]\nEnableAvxTerrainCoop = true\n";

        /// <summary>Runs StartPaths on a new game folder holding MeldaDex, the settings and one emitted plug-in "guid@version".</summary>
        private static (string Log, string Root) Start(string settings, string plugin = null, params string[] args)
        {
            // The name filter copies only the MeldaDex build, so no other plug-in is present
            // unless one is emitted below.
            string root = GameFolder.Create(settings, "MeldaDex");
            if (plugin != null)
            {
                // "guid@version" gives p[0], used as assembly, module, plug-in GUID, plug-in name
                // and file name, and p[1], the version; text without '@' makes p[1] throw.
                string[] p = plugin.Split('@');
                // PersistedAssemblyBuilder can save the emitted assembly to disk, so the loader in
                // the child finds it in the plugins folder like a built plug-in.
                var asm = new PersistedAssemblyBuilder(new AssemblyName(p[0]), typeof(object).Assembly);
                TypeBuilder type = asm.DefineDynamicModule(p[0]).DefineType("FakePlugin", TypeAttributes.Public, typeof(BaseUnityPlugin));
                // Takes the first constructor reflection returns and passes (guid, name, version),
                // so it relies on that constructor taking three strings in this order.
                type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { p[0], p[0], p[1] }));
                type.DefineDefaultConstructor(MethodAttributes.Public);
                type.CreateType();
                asm.Save(Path.Combine(root, "BepInEx", "plugins", p[0] + ".dll"));
            }
            // The folder becomes args[0] and extra args follow; StartPaths reads args[1] as the
            // game version and looks for "break" anywhere.
            return (ChildProcess.Run(nameof(Scenarios.StartPaths), new[] { root }.Concat(args).ToArray()), root);
        }

        /// <summary>
        /// Throws if the child wrote no settings file, which is why the bridge test checks
        /// File.Exists instead.
        /// </summary>
        private static string Cfg(string root) => File.ReadAllText(GameFolder.ConfigPath(root));

        [Fact]
        public void CompanionBridgeMakesItStepAsideUnboundAndUnpatched()
        {
            // With the bridge present, the start logs the detection, patches nothing and never
            // binds settings, so no settings file appears.
            var (log, root) = Start(null, "exampledev.valheim.avx_calvato_bridge@1.0.0");
            Assert.Contains("[Warning:" + Source + "Detected 'exampledev.valheim.avx_calvato_bridge'", log);
            Assert.Contains("patches=0 ", log);
            Assert.False(File.Exists(GameFolder.ConfigPath(root)));
        }

        [Fact]
        public void MasterSwitchOffWritesEverySettingAndPatchesNothing()
        {
            // Even with the master switch off, every entry is bound and written: the count of
            // lines starting with "name = " is the full 54.
            var (log, root) = Start(GameFolder.Settings("[01. General]", "Enabled = false"));
            Assert.Contains("[Info:" + Source + "Path of Valheiman Performance Boosts is turned off in settings.", log);
            Assert.Contains("patches=0 ", log);
            Assert.Equal(54, Regex.Matches(Cfg(root), @"^\w+ = ", RegexOptions.Multiline).Count);
        }

        /// <summary>
        /// Each row gives the game version ("" keeps the default), a plug-in to emit, the settings
        /// and the expected line; the last row shows AllowUntestedVersions keeps a newer game
        /// version starting.
        /// </summary>
        [Theory]
        [InlineData("1.0.22", null, null, Aside + "Valheim updated to '1.0.22' (verified baseline: 1.0.21)")]
        [InlineData("", "povdev.pathofvalheiman@6.0.16", null, Aside + "Path of Valheiman updated to v6.0.16 (verified")]
        [InlineData("", "com.avxdev.valheimavx@1.1.28", Avx, Aside + "Valheim AVX updated to v1.1.28 (verified")]
        [InlineData("", "com.avxdev.valheimavx@1.1.28", null, "Pure performance mode active")]
        [InlineData("1.0.22", null, "[01. General]\nAllowUntestedVersions = true\n", "[Warning:" + Source
            + "Updated environment detected (Valheim updated to '1.0.22' (verified baseline: 1.0.21)), but AllowUntestedVersions=true is set. Proceeding with caution.")]
        public void VersionCheckStepsAsideOnAnUpdatedEnvironmentUnlessAllowed(string version, string plugin, string settings, string line)
        {
            string log = Start(settings, plugin, version).Log;
            // The step-aside notice and zero patches must appear exactly when the row expects a
            // step-aside, and "Pure performance mode active" exactly when it does not.
            bool aside = line.StartsWith(Aside);
            Assert.Contains(line, log);
            Assert.Equal(aside, log.Contains("[exampledev.valheim.meldadex] COMPATIBILITY NOTICE"));
            Assert.Equal(aside, log.Contains("patches=0 "));
            Assert.Equal(!aside, log.Contains("Pure performance mode active"));
        }

        /// <summary>
        /// Changes ZNetScene in a copy of the game assembly and checks the start reports the
        /// expected reason and patches nothing.
        /// </summary>
        [Theory]
        [InlineData("missing", "One or more core ZNetScene method signatures changed in assembly_valheim.dll")]
        [InlineData("overloaded", "Signature verification failed: Ambiguous match found")]
        public void ChangedZNetSceneAnchorsMakeItStepAside(string change, string reason)
        {
            // A copy of the test assembly's folder whose game assembly has CreateObjects renamed or a second Update.
            string dir = Path.Combine(Path.GetTempPath(), "meldadex-game-" + Guid.NewGuid().ToString("N"));
            // Copies the whole test output folder, plug-ins included, so the child runs the same
            // test assembly beside a rewritten game assembly.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // Reads the game assembly from the original folder and writes the changed one only
            // into the copy, leaving the assembly this process loaded untouched.
            using (var module = Mono.Cecil.ModuleDefinition.ReadModule(Path.Combine(AppContext.BaseDirectory, "assembly_valheim.dll")))
            {
                Mono.Cecil.TypeDefinition scene = module.GetType("ZNetScene");
                // "missing" renames CreateObjects so a lookup by that name finds nothing;
                // otherwise a private Update(float) is added beside the existing Update, which the
                // expected reason shows as an ambiguous match.
                if (change == "missing") scene.Methods.First(m => m.Name == "CreateObjects").Name = "CreateObjectsRenamed";
                else
                {
                    var update = new Mono.Cecil.MethodDefinition("Update", Mono.Cecil.MethodAttributes.Private, module.TypeSystem.Void);
                    update.Parameters.Add(new Mono.Cecil.ParameterDefinition(module.TypeSystem.Single));
                    // A lone ret gives the added void method a valid body.
                    update.Body.GetILProcessor().Emit(Mono.Cecil.Cil.OpCodes.Ret);
                    scene.Methods.Add(update);
                }
                module.Write(Path.Combine(dir, "assembly_valheim.dll"));
            }
            // RunFrom starts the copied test assembly, so the rewritten game assembly beside it is
            // the one loaded; the game folder is new and holds only MeldaDex.
            string log = ChildProcess.RunFrom(Path.Combine(dir, "MeldaDex.Tests.dll"), nameof(Scenarios.StartPaths), GameFolder.Create(null, "MeldaDex"));
            Assert.Contains(Aside + reason, log);
            Assert.Contains("patches=0 ", log);
        }

        [Fact]
        public void SettingsFileIsWrittenWithEverySettingClampedAndReadBack()
        {
            // With no settings given, the start writes every entry at its default.
            var (_, root) = Start(null);
            string cfg = Cfg(root);
            Assert.Equal(new[] { "01. General", "02. Combat & World Warmups", "03. Combat Efficiency", "04. UI, World & Background Pacing",
                "05. Valheim AVX Cooperation (Requires Valheim AVX)", "06. Diagnostics (Advanced)" },
                Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            // Each entry must have a description, type, default, an optional acceptable-values
            // line and then its key; 54 matches equal the 54 keys, so every entry follows this
            // layout.
            Assert.Equal(54, Regex.Matches(cfg, @"^## .+\n# Setting type: \w+\n# Default value: .+\n(# Acceptable .+\n)?\w+ = ", RegexOptions.Multiline).Count);
            Assert.Equal(13, Regex.Matches(cfg, "^# Acceptable value range: ", RegexOptions.Multiline).Count);
            Assert.Contains("# Acceptable value range: From 128 to 2048\nMaxSessionShaderVariants = 768\n", cfg);

            // 4096 lies above the stated 128 to 2048 range; the second run reuses the same folder
            // and reads the edited file.
            File.WriteAllText(GameFolder.ConfigPath(root), cfg.Replace("MaxSessionShaderVariants = 768", "MaxSessionShaderVariants = 4096")
                .Replace("MaxIdenticalEffectsPerFrame = 4", "MaxIdenticalEffectsPerFrame = 7"));
            string log = ChildProcess.Run(nameof(Scenarios.StartPaths), root);
            // The edited effects limit (7) shows in the start log, so values are read back from
            // the file.
            Assert.Contains("maxPerFrame=7,", log);
            // The out-of-range 4096 was clamped to the top of the range, 2048, and written back.
            Assert.Contains("MaxSessionShaderVariants = 2048\n", Cfg(root));
        }

        /// <summary>
        /// An older schema (0) is raised to 1 with an info line; a newer one (2) is kept as it is,
        /// with only a debug line.
        /// </summary>
        [Theory]
        [InlineData(0, "[Info:" + Source + "[Config] Upgraded settings schema from v0 to v1.", 1)]
        [InlineData(2, "[Debug:" + Source + "[Config] Detected newer settings schema v2 (runtime v1).", 2)]
        public void SchemaMigrationRaisesOldFilesAndKeepsNewerOnes(int from, string line, int to)
        {
            var (log, root) = Start(GameFolder.Settings("[01. General]", "ConfigSchemaVersion = " + from));
            Assert.Contains(line, log);
            // Exactly one "[Config] " line, so migration ran once and logged nothing else.
            Assert.Single(Regex.Matches(log, @"\[Config\] "));
            Assert.Contains("ConfigSchemaVersion = " + to + "\n", Cfg(root));
        }

        [Fact]
        public void WithoutPathOfValheimanOnlyTheVanillaSafeModulesStart()
        {
            string log = Start(null).Log;
            Assert.Contains("[Info:" + Source + "Path of Valheiman was not detected; skipping Path of Valheiman-specific modules", log);
            Assert.Contains("[SoloNetworkStanddown] Active for local solo sessions", log);
            Assert.Contains("[HitEffectLimiter] Strict-allowlist cosmetic hit-effect limiter initialized", log);
            Assert.Contains("CalvaTo detected=No, AVX detected=No).", log);
            // stamped=True means the frame clock measured a positive main-thread time after the
            // start.
            Assert.Contains("stamped=True", log);
            Assert.DoesNotContain("[Error:", log);
        }

        [Fact]
        public void QuitFlushesTheHeldAchievementSaveAndTheShaderVariantManifest()
        {
            Assert.Contains("quit: saves=1 manifest=False->True", ChildProcess.Run(nameof(Scenarios.QuitWithHeldWork)));
        }

        [Fact]
        public void PatchFailureLeavesItInactiveWithEveryFrameHookIdle()
        {
            // "" keeps the default version and "break" installs the one-shot transpiler, so a
            // later patch on MonoBehaviour.Invoke fails initialization; "steps=0 stamped=False"
            // shows the frame hooks never ran.
            string log = Start(null, null, "", "break").Log;
            Assert.Contains("[Error:" + Source + "Failed to initialize Path of Valheiman Performance Boosts: ", log);
            Assert.DoesNotContain("Pure performance mode active", log);
            Assert.Contains("steps=0 stamped=False", log);
        }

        /// <summary>
        /// Starts at zero in each child process; the first run passes the code through unchanged
        /// and every later run throws.
        /// </summary>
        private static int s_transpilerRuns;

        /// <summary>Another mod's transpiler that fails when Harmony runs it again for a later patch on the same method.</summary>
        public static IEnumerable<CodeInstruction> OneShot(IEnumerable<CodeInstruction> code) =>
            s_transpilerRuns++ == 0 ? code : throw new InvalidOperationException("transpiler ran twice");
    }

    public static partial class Scenarios
    {
        /// <summary>Quits without leaving the world first, with an achievement save held and warmed variants not yet written.</summary>
        public static void QuitWithHeldWork(string[] args)
        {
            // With no arguments every built plug-in is copied and no settings file is written, so
            // all defaults apply.
            var session = new GameSession(GameFolder.Create());
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            session.Frames(300);
            CalvatoBridgeTests.Earn();
            session.Frames(2);
            // Saves are counted before quitting; the printed difference is the number of profile
            // saves the quit itself made.
            int saves = Game.instance.m_profileSaves;
            string manifest = Path.Combine(Paths.ConfigPath, "exampledev.valheim.meldadex.shadervariants.txt");
            // The manifest's existence is recorded before quitting, so "False->True" shows the
            // quit wrote it.
            bool before = File.Exists(manifest);
            // Quits without leaving the world, so only the quit path can flush the save and the
            // manifest.
            EngineLoop.Quit();
            Console.WriteLine($"quit: saves={Game.instance.m_profileSaves - saves} manifest={before}->{File.Exists(manifest)}");
        }

        /// <summary>
        /// A host session on the game folder args[0], with the game's version args[1] if given and, with "break", another mod's
        /// one-shot transpiler on MonoBehaviour.Invoke; prints the methods MeldaDex patched and its frame clock after the last frame.
        /// </summary>
        public static void StartPaths(string[] args)
        {
            // An empty args[1] leaves the game's default version in place.
            if (args.Length > 1 && args[1].Length > 0) global::Version.CurrentVersion = args[1];
            // The one-shot transpiler goes in before the loader starts, so it has already run once
            // when MeldaDex patches the same method.
            if (args.Contains("break"))
                new Harmony("test.oneshot").Patch(AccessTools.Method(typeof(MonoBehaviour), "Invoke"),
                    transpiler: new HarmonyMethod(typeof(PluginStartTests), nameof(PluginStartTests.OneShot)));
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            // Three frames of 0.05 s each let the frame hooks count fixed steps and stamp the
            // frame time before both are read.
            session.Frames(3, 0.05f);
            // Counts every patched method whose Harmony owners include the MeldaDex ID; zero means
            // nothing was patched.
            int patches = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("exampledev.valheim.meldadex"));
            // The clock getters are static methods looked up by name and invoked with no instance
            // and no arguments.
            Console.WriteLine($"patches={patches} steps={AccessTools.Method("MeldaDex.Plugin:GetFixedStepsThisFrame").Invoke(null, null)} "
                + $"stamped={(double)AccessTools.Method("MeldaDex.Plugin:GetElapsedFrameMainThreadMs").Invoke(null, null) > 0}");
            session.Quit();
        }
    }

    /// <summary>
    /// These tests share the started game, so each one restores in finally what it changed.
    /// </summary>
    [Collection("Started game")]
    public class PluginFrameHookTests
    {
        private readonly StartedGame m_game;

        public PluginFrameHookTests(StartedGame game) => m_game = game;

        /// <summary>
        /// Reads a static field of MeldaDex.Plugin by name through Harmony's Traverse.
        /// </summary>
        private static T Plugin<T>(string member) => Traverse.CreateWithType("MeldaDex.Plugin").Field<T>(member).Value;
        private static object Clock(string method) => AccessTools.Method("MeldaDex.Plugin:" + method).Invoke(null, null);
        /// <summary>
        /// Reads a private static flag of DiagnosticsTracer that reports whether focus was lost
        /// since the last frame.
        /// </summary>
        private static bool LostFocus => Traverse.CreateWithType("MeldaDex.DiagnosticsTracer").Field<bool>("_lostFocusSinceLastFrame").Value;

        [Fact]
        public void FixedUpdateAndUpdateStampTheFrameAndCountItsFixedSteps()
        {
            float fixedTime = Time.fixedTime;
            m_game.Session.Frames(1, 0.1f);
            // The expected count is the fixed time gained divided by the fixed step, rounded; for
            // example, a 0.1 s frame with a 0.02 s step would give 5.
            Assert.Equal((int)Math.Round((Time.fixedTime - fixedTime) / Time.fixedDeltaTime), Clock("GetFixedStepsThisFrame"));
            Assert.True((double)Clock("GetElapsedFrameMainThreadMs") > 0);
            // A zero-length frame runs no fixed step, so the count drops to 0 instead of keeping
            // the previous frame's value, while the frame time is still stamped.
            m_game.Session.Frames(1, 0f);
            Assert.Equal(0, Clock("GetFixedStepsThisFrame"));
            Assert.True((double)Clock("GetElapsedFrameMainThreadMs") > 0);
        }

        [Fact]
        public void ChangingASettingAtRunTimeReachesItsSubscribersAndTheFile()
        {
            ConfigEntry<bool> enabled = Plugin<ConfigEntry<bool>>("ConfigEnabled"), depth = Plugin<ConfigEntry<bool>>("ConfigEnableSmartDepthRefresh");
            int mark = m_game.Log.Mark;
            try
            {
                // Turning the master switch and depth refresh off must save the file at once, as
                // the next line reads it.
                enabled.Value = false;
                depth.Value = false;
                Assert.Contains("EnableSmartDepthRefresh = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, GameFolder.ConfigName)));
                enabled.Value = true;
                depth.Value = true;
                // Changes made while the master switch was off, and switching it back on, log no
                // live toggle.
                Assert.Empty(m_game.Log.Since(mark, "[DepthCamera] Live toggle"));
                // With the master switch on, each depth change logs its own live-toggle line, once
                // each.
                depth.Value = false;
                depth.Value = true;
                Assert.Single(m_game.Log.Since(mark, "[DepthCamera] Live toggle -> Restored vanilla depth refresh timer."));
                Assert.Single(m_game.Log.Since(mark, "[DepthCamera] Live toggle -> Enabled smart depth scheduler."));
            }
            finally
            {
                // Both switches go back on even after a failed assert, so later tests see the
                // shared game enabled.
                enabled.Value = true;
                depth.Value = true;
            }
        }

        [Fact]
        public void FocusAndPauseReachTheStutterLogger()
        {
            try
            {
                // Pausing raises the lost-focus flag, one frame clears it, and losing window focus
                // raises it again.
                EngineLoop.SetPause(true);
                Assert.True(LostFocus);
                m_game.Session.Frames(1);
                Assert.False(LostFocus);
                EngineLoop.SetFocus(false);
                Assert.True(LostFocus);
            }
            finally
            {
                // Unpause, regain focus and run frames so the shared game continues from a normal
                // state.
                EngineLoop.SetPause(false);
                EngineLoop.SetFocus(true);
                m_game.Session.Frames(5);
            }
        }
    }
}
