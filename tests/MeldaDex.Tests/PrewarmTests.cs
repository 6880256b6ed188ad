/*
 * Tests the shader and asset warm-ups in two ways. PrewarmTests act on the shared started game:
 * they run frames through WaitFor until a given log line appears after a mark, and read plug-in
 * statics and settings by reflection. PrewarmStartTests run the Prewarm scenario in child
 * processes, each on a game folder of its own; Lazy runs chain, so a later run reuses an earlier
 * run's folder and its shader-variant manifest. The scenario prints key=value lines, which the
 * tests read together with the spawn-pass line and the manifest file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using MeldaDexHost;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Shares the started game with the other collection tests; each test restores its equipped
    /// weapon, position or settings in finally.
    /// </summary>
    [Collection("Started game")]
    public class PrewarmTests
    {
        internal const string SpawnLine = "Staggered spawn pass complete";
        private readonly StartedGame m_game;

        public PrewarmTests(StartedGame game)
        {
            m_game = game;
            // Every test begins only after the spawn pass has completed, so later passes are not
            // mixed with it.
            Assert.NotNull(WaitFor(m_game.Log, 0, SpawnLine));
        }

        /// <summary>Runs frames until a line with the text is logged after the mark; null if none comes.</summary>
        internal static string WaitFor(LogCapture log, int mark, string text, int maxFrames = 1200, Action frame = null)
        {
            // The log is checked before each frame, so a line already logged returns at once;
            // after maxFrames frames without a match the result is null.
            for (int i = 0; ; i++)
            {
                string line = log.Since(mark, text).FirstOrDefault();
                if (line != null || i >= maxFrames) return line;
                (frame ?? (() => EngineLoop.Frame()))();
            }
        }

        /// <summary>
        /// Takes the last loaded assembly named MeldaDex; Last throws if none is loaded.
        /// </summary>
        private static Type Prewarm(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Last(a => a.GetName().Name == "MeldaDex").GetType("MeldaDex." + name);

        /// <summary>
        /// Settings are public static fields named "Config" plus the name; for example,
        /// "MaxSessionShaderVariants" reads ConfigMaxSessionShaderVariants.
        /// </summary>
        internal static ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)Prewarm("Plugin").GetField("Config" + name).GetValue(null);

        /// <summary>
        /// Reads the private static count of shader variants warmed this session.
        /// </summary>
        internal static int SessionVariants() =>
            (int)Prewarm("DynamicCombatGraphPrewarm").GetField("_sessionWarmedVariants", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Without passes given, each probe material gets two passes, which is why one new material
        /// shows as Variants=2/2 and adds at least 2 to the session count.
        /// </summary>
        internal static Material Mat(string shader, params string[] passes) =>
            new Material(new Shader(shader, passes.Length > 0 ? passes : new[] { "ForwardBase", "ShadowCaster" }, "DIRECTIONAL", "SHADOWS_DEPTH"));

        private int Mark => m_game.Log.Mark;

        private string Wait(int mark, string text, int maxFrames = 1200) => WaitFor(m_game.Log, mark, text, maxFrames);

        [Fact]
        public void SpawnPassWalksTheLoadoutAndRunsEveryStageWithTheMod()
        {
            string line = WaitFor(m_game.Log, 0, SpawnLine);
            Assert.Matches(@"\(Biome=Meadows, loadout=[1-9]", line);
            Assert.Matches(@"ImpactCaches=[\d.]+ms \(3\)", line);
            Assert.Contains("CalvatoAudio=3/3", line);
            Assert.Contains("LootTables=Meadows:4 entries", line);
            Assert.Contains("AltarRefs=2/2", line);
            Assert.Matches(@"UiGlyphs=1\+0 fonts \([1-9]\d* chars", line);
            // The backreference requires every collected variant to be warmed, e.g.
            // Variants=12/12.
            Assert.Matches(@"Variants=([1-9]\d*)/\1 ", line);
        }

        [Fact]
        public void EquippingANewItemRunsOneEquipPassAndReequippingNone()
        {
            Player player = m_game.Player;
            // The current weapon is kept so finally can equip it again.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            ItemDrop.ItemData probe = GameSession.MakeItem("EquipProbe", ItemType.Tool, Mat("Probe/Equip"));
            int mark = Mark;
            try
            {
                player.EquipItem(probe);
                Assert.Matches(@"\(EquipProbe, .*walked=1 prefabs.*Variants=2/2", Wait(mark, "Dynamic equip pass complete"));
                // Equipping the weapon and then the probe again must not start a second pass for
                // an item already walked.
                player.EquipItem(weapon);
                player.EquipItem(probe);
                m_game.Session.Frames(120);
                Assert.Single(m_game.Log.Since(mark, "Dynamic equip pass complete"));
            }
            finally
            {
                player.EquipItem(weapon);
            }
        }

        [Fact]
        public void EnteringANewBiomeWalksItsCreaturesOnce()
        {
            // The drop prefab of a made item serves as a creature prefab carrying a probe
            // material.
            GameObject creature = GameSession.MakeItem("SwampProbe", ItemType.None, Mat("Probe/Swamp")).m_dropPrefab;
            var list = new GameObject("SwampSpawns", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creature, m_biome = Heightmap.Biome.Swamp });
            var spawner = new GameObject("SwampSpawner", typeof(SpawnSystem)).GetComponent<SpawnSystem>();
            spawner.m_spawnLists.Add(list);
            Player player = m_game.Player;
            int mark = Mark;
            try
            {
                player.TeleportTo(new Vector3(2500f, 0f, 0f));
                Assert.Matches(@"\(Swamp, creatures=[1-9].*walked=[1-9]", Wait(mark, "Dynamic biome pass complete"));
                // Leaving and coming back to the same biome must not log a second biome pass.
                player.TeleportTo(Vector3.zero);
                m_game.Session.Frames(300);
                player.TeleportTo(new Vector3(2500f, 0f, 0f));
                m_game.Session.Frames(300);
                Assert.Single(m_game.Log.Since(mark, "Dynamic biome pass complete"));
            }
            finally
            {
                player.TeleportTo(Vector3.zero);
                m_game.Session.Frames(300);
                // The spawner is destroyed after the player is back at the origin, so later tests
                // see no extra spawn list.
                UnityEngine.Object.Destroy(spawner.gameObject);
            }
        }

        [Fact]
        public void AWeatherChangeOfTheFogQueuesOneResyncPass()
        {
            int mark = Mark;
            try
            {
                m_game.Session.Frames(70);
                // Switches to a foggy environment; the resync line must name it and report warmed
                // variants.
                EnvMan.instance.SwitchEnvironment(new EnvSetup { m_name = "Mist", m_fogDensity = 0.01f });
                Assert.Matches(@"\(Mist, .*Variants=[1-9]", Wait(mark, "Weather keyword resync complete"));
            }
            finally
            {
                m_game.Session.Frames(70);
                // Restores the clear environment so later tests start without fog.
                EnvMan.instance.SwitchEnvironment(new EnvSetup { m_name = "Clear" });
                m_game.Session.Frames(120);
            }
        }

        [Fact]
        public void VariantsStopAtTheSessionCapAndRejectedMaterialsAreDrawnOffScreen()
        {
            ConfigEntry<int> cap = Setting<int>("MaxSessionShaderVariants");
            int configured = cap.Value;
            var materials = new List<Material>();
            // Three materials have only a Deferred pass; sixty more use the default two passes.
            for (int i = 0; i < 3; i++) materials.Add(Mat("Probe/Deferred" + i, "Deferred"));
            for (int i = 0; i < 60; i++) materials.Add(Mat("Probe/Cap" + i));
            Player player = m_game.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            int mark = Mark;
            try
            {
                // Raises the cap 20 above the current count but not below 128, the lowest allowed;
                // for example, 300 warmed gives a cap of 320, which the 60 two-pass materials
                // overrun.
                cap.Value = Math.Max(128, SessionVariants() + 20);
                player.EquipItem(GameSession.MakeItem("CapProbe", ItemType.Tool, materials.ToArray()));
                // The pass must stop exactly at the cap, with three fallback draws, matching the
                // three Deferred-only materials.
                Assert.Contains($"fallbackDrawMesh=3, session={cap.Value}/{cap.Value})", Wait(mark, "(CapProbe,"));
            }
            finally
            {
                // Restores the configured cap so later tests are not held by the lowered limit.
                cap.Value = configured;
                player.EquipItem(weapon);
            }
        }

        [Fact]
        public void EffectsCreatedAfterTheSpawnPassAreWarmed()
        {
            GameObject effect = GameSession.MakeItem("vfx_RuntimeProbe", ItemType.None, Mat("Probe/Runtime")).m_dropPrefab;
            var list = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } } };
            int before = SessionVariants();
            // The effect is created at run time, after the spawn pass, so only run-time warming
            // can add its variants.
            list.Create(Vector3.zero, Quaternion.identity);
            m_game.Session.Frames(120);
            Assert.True(SessionVariants() >= before + 2);
        }

        [Fact]
        public void DamageDealtByTheLocalPlayerPausesWarmupForTwoSeconds()
        {
            Player player = m_game.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            var dummy = new GameObject("PauseDummy", typeof(Character)).GetComponent<Character>();
            int mark = Mark;
            try
            {
                // Damage credited to the local player starts the pause before the new item is
                // equipped.
                dummy.Damage(new HitData { m_attacker = player.GetZDOID() });
                player.EquipItem(GameSession.MakeItem("PauseProbe", ItemType.Tool, Mat("Probe/Pause")));
                // No pass for the item may appear in the first 90 frames, but one must come within
                // 180 more.
                m_game.Session.Frames(90);
                Assert.Empty(m_game.Log.Since(mark, "(PauseProbe,"));
                Assert.NotNull(Wait(mark, "(PauseProbe,", 180));
            }
            finally
            {
                UnityEngine.Object.Destroy(dummy.gameObject);
                player.EquipItem(weapon);
            }
        }
    }

    /// <summary>Warm-ups whose start differs from the shared game's, each played in a process of its own.</summary>
    public class PrewarmStartTests
    {
        /// <summary>
        /// The output of one scenario run together with the manifest text it left; the manifest is
        /// "" when no file was written.
        /// </summary>
        private sealed class Run
        {
            public string Folder, Output, Manifest;
            /// <summary>
            /// The first printed spawn-pass line, or "" when none, so later asserts fail on a
            /// string instead of null.
            /// </summary>
            public string Spawn => Output.Split('\n').FirstOrDefault(l => l.Contains(PrewarmTests.SpawnLine)) ?? "";
        }

        private static string ManifestPath(string folder) =>
            Path.Combine(folder, "BepInEx", "config", "exampledev.valheim.meldadex.shadervariants.txt");

        private static Run Play(string folder, params string[] steps)
        {
            // The folder is the scenario's args[0]; the steps follow in the order given.
            string output = ChildProcess.Run("Prewarm", new[] { folder }.Concat(steps).ToArray());
            string path = ManifestPath(folder);
            return new Run { Folder = folder, Output = output, Manifest = File.Exists(path) ? File.ReadAllText(path) : "" };
        }

        private static string Warmups(params string[] lines) =>
            GameFolder.Settings(new[] { "[02. Combat & World Warmups]" }.Concat(lines).ToArray());

        /// <summary>
        /// Caps small audio at 2 clips and the manifest at 128 variants, and changes the weather;
        /// Lazy runs it once per test process for every test that reads it.
        /// </summary>
        private static readonly Lazy<Run> s_full = new Lazy<Run>(() =>
            Play(GameFolder.Create(Warmups("MaxSmallAudioClips = 2", "MaxCachedShaderVariants = 128")), "weather"));
        /// <summary>
        /// Replays on s_full's folder, so that run's manifest is loaded at start; reading this
        /// Value forces s_full first.
        /// </summary>
        private static readonly Lazy<Run> s_replay = new Lazy<Run>(() => Play(s_full.Value.Folder, "pause", "bigitem"));
        private static readonly Lazy<Run> s_withoutMod = new Lazy<Run>(() =>
        {
            // Removing the mod's plug-in from the shared folder changes the installed mod set, and
            // this run's spawn line must show the manifest discarded; s_replay is forced before
            // the delete.
            File.Delete(Path.Combine(s_replay.Value.Folder, "BepInEx", "plugins", "PathOfValheiman.dll"));
            return Play(s_replay.Value.Folder);
        });
        /// <summary>
        /// Every mod stage and optional warm-up is off, and no small audio clips may load.
        /// </summary>
        private static readonly Lazy<Run> s_off = new Lazy<Run>(() => Play(GameFolder.Create(Warmups(
            "EnableCoreCalvatoPrewarm = false", "EnableMonolithDomePrewarm = false", "EnableAltarAssetPreload = false",
            "EnableCalvatoAudioAndLootTables = false", "EnableCombatTextWarmup = false", "EnableUiMaterialWarmup = false",
            "MaxSmallAudioClips = 0"))));

        [Fact]
        public void ManifestIsWrittenOnWorldExitReplayedNextLaunchAndDiscardedWhenTheHeaderChanges()
        {
            Assert.Contains("manifestAfterWorldExit=True", s_full.Value.Output);
            Assert.StartsWith("MeldaDexShaderVariants/1 game=1.0.21 mods=", s_full.Value.Manifest);
            Assert.Contains("FOG_EXP2", s_full.Value.Manifest);
            Assert.Matches(@"Manifest=[1-9]\d*/\d+ \(status=loaded\)", s_replay.Value.Spawn);
            // After the header line each entry is tab-separated with a number in its fourth
            // column; there are exactly 128 entries, the manifest cap set in s_full.
            long[] stamps = s_replay.Value.Manifest.Trim().Split('\n').Skip(1).Select(l => long.Parse(l.Split('\t')[3])).ToArray();
            Assert.Equal(128, stamps.Length);
            // The stamps never rise from one line to the next, and the first is strictly greater
            // than the last.
            Assert.True(stamps.Zip(stamps.Skip(1), (a, b) => a >= b).All(x => x) && stamps[0] > stamps[^1]);
            Assert.Contains("(status=discarded)", s_withoutMod.Value.Spawn);
        }

        [Fact]
        public void PathOfValheimanStagesRunOnlyWithTheModAndTheirSettings()
        {
            // Each mod shader appears as a manifest name followed by a tab.
            foreach (string shader in new[] { "PoV/MonolithDome", "PoV/ShieldGenerator", "PoV/AltarPower", "PoV/LootBeam", "PoV/ImpactFire" })
                Assert.Contains(shader + "\t", s_full.Value.Manifest);
            Assert.DoesNotContain("PoV/", s_off.Value.Manifest);
            foreach (Run run in new[] { s_off.Value, s_withoutMod.Value })
            {
                // Both without the mod and with its stages off, the impact, audio, loot and altar
                // stages run on nothing.
                Assert.Matches(@"ImpactCaches=[\d.]+ms \(0\)", run.Spawn);
                Assert.Contains("CalvatoAudio=0/0, ", run.Spawn);
                Assert.Contains("LootTables=skipped(unconfigured), AltarRefs=0/0,", run.Spawn);
            }
        }

        [Fact]
        public void SmallAudioSweepLoadsAtMostTheSetNumberOfClips()
        {
            // Of the five probe clips created by the scenario, only the configured 2 are loaded.
            Assert.Contains("probeClipsLoaded=2", s_full.Value.Output);
            Assert.Matches(@"SmallAudio=2/[5-9]", s_full.Value.Spawn);
            Assert.Contains("probeClipsLoaded=0", s_off.Value.Output);
            Assert.Contains("SmallAudio=0/0,", s_off.Value.Spawn);
        }

        [Fact]
        public void CombatTextAndUiMaterialWarmupsFollowTheirSettings()
        {
            Assert.Contains("TextMeshPro/Distance Field\t", s_full.Value.Manifest);
            Assert.Contains("UI/Default\t", s_full.Value.Manifest);
            Assert.DoesNotContain("TextMeshPro/", s_off.Value.Manifest);
            Assert.DoesNotContain("UI/Default", s_off.Value.Manifest);
            Assert.Contains("UiGlyphs=0+0 fonts (0 chars", s_off.Value.Spawn);
        }

        [Fact]
        public void DrawMeshFallbackDrawsOneMaterialPerQuietFrameUpToTheSessionCap()
        {
            // Scene warming is off, the session takes at most 64 materials and one per frame, and
            // "bigitem" equips 60 materials.
            Run run = Play(GameFolder.Create(Warmups("EnableSceneShaderWarmup = false", "MaxSessionPrewarmMaterials = 64",
                "LivePrewarmMaterialsPerFrame = 1")), "bigitem");
            // Adds up the fallback draws reported by every pass in the output; together they must
            // reach exactly the 64-material session limit.
            int drawn = Regex.Matches(run.Output, @"fallbackDrawMesh=(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
            Assert.Equal(64, drawn);
            // At least 60 frames with draws show the fallback spread over frames instead of
            // drawing all at once.
            Assert.True(int.Parse(Regex.Match(run.Output, @"drawFrames=(\d+)").Groups[1].Value) >= 60);
        }

        [Fact]
        public void AnItemEquippedWhileTheSpawnPassRunsIsWalkedOnceAfterIt()
        {
            Run run = Play(GameFolder.Create(), "midspawn");
            Assert.Contains("equippedDuringSpawnPass=True", run.Output);
            Assert.Contains("walkedBeforeReequip=True", run.Output);
            string[] walks = run.Output.Split('\n').Where(l => l.Contains("MidSpawnProbe")).ToArray();
            // The item is equipped twice, during and after the spawn pass, yet exactly one output
            // line names it, a single equip pass.
            Assert.Matches(@"Dynamic equip pass complete \(MidSpawnProbe, .*walked=1 prefabs", Assert.Single(walks));
        }

        [Fact]
        public void TurningTheMasterSwitchOffStopsEveryWarmup()
        {
            Run run = Play(GameFolder.Create(), "masteroff");
            // Only output after the switch is checked, so the spawn pass logged earlier does not
            // count.
            string after = run.Output.Substring(run.Output.IndexOf("MASTER OFF", StringComparison.Ordinal));
            Assert.Contains(PrewarmTests.SpawnLine, run.Output);
            Assert.DoesNotContain("[CalvatoCombatPrewarm]", after);
            Assert.Contains("manifestAfterWorldExit=False", after);
        }
    }

    public static partial class Scenarios
    {
        /// <summary>
        /// A world for the prewarm tests on the game folder args[0]: after the spawn pass it takes the steps named in
        /// the other args, then leaves the world and quits, printing what the tests check.
        /// </summary>
        public static void Prewarm(string[] args)
        {
            // Created before the loader starts, so Since(0, ...) covers every line of the run.
            var log = new LogCapture();
            int drawFrames = 0;
            // Counts the frames in which Graphics.executedDrawCount rose, for the drawFrames line.
            Action frame = () =>
            {
                int draws = Graphics.executedDrawCount;
                EngineLoop.Frame();
                if (Graphics.executedDrawCount > draws) drawFrames++;
            };
            // Five one-second clips exist before the start, so the small-audio sweep can find
            // them; probeClipsLoaded reports how many it loaded.
            AudioClip[] probes = Enumerable.Range(0, 5).Select(i => new AudioClip { name = "sfx_probe" + i, length = 1f, samples = 44100 }).ToArray();
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            Player player = session.LoadWorld();
            // Made before the spawn pass ends, so "midspawn" can equip it while the pass runs.
            ItemDrop.ItemData midSpawn = GameSession.MakeItem("MidSpawnProbe", ItemType.Tool, PrewarmTests.Mat("Probe/MidSpawn"));
            if (args.Contains("midspawn"))
            {
                // The spawn pass warms variants only after it has collected and walked the loadout.
                while (PrewarmTests.SessionVariants() == 0) frame();
                // True when the spawn line has not been logged yet, so the equip below falls
                // inside the pass.
                Console.WriteLine("equippedDuringSpawnPass=" + (log.Since(0, PrewarmTests.SpawnLine).Length == 0));
                player.EquipItem(midSpawn);
            }
            // Waits at most 1200 frames for the spawn pass, counting draw frames as it goes.
            PrewarmTests.WaitFor(log, 0, PrewarmTests.SpawnLine, 1200, frame);
            foreach (string step in args.Skip(1))
            {
                // A fresh mark per step, so each wait sees only lines logged after that step
                // began.
                int mark = log.Mark;
                if (step == "pause") Thread.Sleep(1100);
                if (step == "masteroff")
                {
                    Console.WriteLine("MASTER OFF");
                    // With the master switch off, an equip and a run-time effect must start no
                    // warm-up.
                    PrewarmTests.Setting<bool>("Enabled").Value = false;
                    player.EquipItem(GameSession.MakeItem("OffProbe", ItemType.Tool, PrewarmTests.Mat("Probe/Off")));
                    new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = player.GetCurrentWeapon().m_dropPrefab } } }
                        .Create(Vector3.zero, Quaternion.identity);
                }
                // "masteroff" also changes the weather, so the check covers the weather resync
                // too.
                if (step == "weather" || step == "masteroff")
                {
                    EngineLoop.Frames(70);
                    EnvMan.instance.SwitchEnvironment(new EnvSetup { m_name = "Mist", m_fogDensity = 0.01f });
                    PrewarmTests.WaitFor(log, mark, "Weather keyword resync complete", 300, frame);
                }
                if (step == "midspawn")
                {
                    // Reports whether the item equipped mid-pass was walked, then equips it again
                    // so a repeat walk would show.
                    Console.WriteLine("walkedBeforeReequip=" + (PrewarmTests.WaitFor(log, mark, "(MidSpawnProbe", 300, frame) != null));
                    player.EquipItem(midSpawn);
                    EngineLoop.Frames(120);
                }
                if (step == "bigitem")
                {
                    var materials = Enumerable.Range(0, 60).Select(i => PrewarmTests.Mat("Probe/Big" + i)).ToArray();
                    player.EquipItem(GameSession.MakeItem("BigProbe", ItemType.Tool, materials));
                    PrewarmTests.WaitFor(log, mark, "(BigProbe,", 1200, frame);
                }
            }
            // A probe clip counts only if the audio sweep loaded it.
            Console.WriteLine("probeClipsLoaded=" + probes.Count(c => c.loadState == AudioDataLoadState.Loaded));
            Console.WriteLine("drawFrames=" + drawFrames);
            // Shutting the game down leaves the world before the check, so manifestAfterWorldExit
            // reports whether leaving wrote the manifest.
            Game.instance.Shutdown(true);
            Console.WriteLine("manifestAfterWorldExit=" +
                File.Exists(Path.Combine(args[0], "BepInEx", "config", "exampledev.valheim.meldadex.shadervariants.txt")));
            session.Quit();
        }
    }
}
