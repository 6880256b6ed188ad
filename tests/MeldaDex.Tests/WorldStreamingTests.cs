/*
 * Tests the plug-in's world streaming. It checks how many objects each create tick instantiates
 * for a given frame time, which objects come first, when object removal runs relative to create
 * ticks, and when the depth camera renders. Most tests add ZDOs around the local player of the
 * shared started game, step frames of chosen lengths, and count instances, removal runs or depth
 * renders. Stand-down and no-player paths run as Scenarios in child processes. Settings, positions
 * and ZDOs are put back in finally blocks so that later tests on the same game start alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MeldaDexHost;
using UnityEngine;
using Xunit;

namespace MeldaDex.Tests
{
    /// <summary>Smooth world object loading, alternating load and cleanup frames, smart depth refresh.</summary>
    [Collection("Started game")]
    public class WorldStreamingTests
    {
        private readonly StartedGame m_game;

        public WorldStreamingTests(StartedGame game) => m_game = game;

        /// <summary>
        /// Shortcuts read afresh on each use; Depth takes the first DepthCamera that Resources
        /// finds, inactive ones included.
        /// </summary>
        private static ZNetScene Scene => ZNetScene.instance;
        private static Vector3 At => Player.m_localPlayer.transform.position;
        private static DepthCamera Depth => Resources.FindObjectsOfTypeAll<DepthCamera>()[0];

        /// <summary>
        /// Same lookup as in the timer tests, but generic and using First, so a setting of any type
        /// can be read.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)AppDomain.CurrentDomain.GetAssemblies()
            .First(a => a.GetName().Name == "MeldaDex").GetType("MeldaDex.Plugin").GetField("Config" + name).GetValue(null);

        /// <summary>
        /// Sets a setting for the body only and puts the old value back even when an assertion
        /// throws.
        /// </summary>
        private static void With<T>(string name, T value, Action body)
        {
            ConfigEntry<T> entry = Setting<T>(name);
            T old = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = old; }
        }

        /// <summary>
        /// Creates count rock ZDOs at the player's position plus offset(i).
        /// </summary>
        private static List<ZDO> Add(int count, Func<int, Vector3> offset) => Enumerable.Range(0, count)
            .Select(i => ZDOMan.instance.CreateNewZDO(At + offset(i), "Rock".GetStableHashCode())).ToList();

        /// <summary>
        /// All at 90 m along x, with z cycling from -10 to 8 in 2 m steps: i = 13 gives z = -4.
        /// </summary>
        private static List<ZDO> Far(int count) => Add(count, i => new Vector3(90f, 0f, i % 10 * 2f - 10f));

        /// <summary>
        /// A grid ten wide 5 m ahead: x runs from -10 to 8, and z is 5 plus 2 per row of ten, so i
        /// = 23 sits at (-4, 9).
        /// </summary>
        private static List<ZDO> Near(int count) => Add(count, i => new Vector3(i % 10 * 2f - 10f, 0f, i / 10 * 2f + 5f));

        private static void Drop(IEnumerable<ZDO> zdos)
        {
            foreach (ZDO zdo in zdos) ZDOMan.instance.DestroyZDO(zdo);
            EngineLoop.Frames(6, 0.02f);
        }

        /// <summary>
        /// Looks in ZNetScene's private m_instances dictionary, which is keyed by ZDO.
        /// </summary>
        private static bool Has(ZDO zdo) => ((IDictionary)typeof(ZNetScene)
            .GetField("m_instances", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Scene)).Contains(zdo);

        /// <summary>Runs frames until a create tick instances objects; returns how many.</summary>
        private static int Created(float dt)
        {
            // Stops at the first frame that changes the count, or after 10 frames, and then
            // returns 0.
            int before = Scene.InstanceCount;
            for (int i = 0; i < 10 && Scene.InstanceCount == before; i++) EngineLoop.Frame(dt);
            return Scene.InstanceCount - before;
        }

        /// <summary>RemoveObjects runs per frame after a 0.04 s tick, then three frames of dt.</summary>
        internal static string RemoveRuns(float dt)
        {
            // Counts removal runs per frame, the 0.04 s frame first and then three frames of dt;
            // "1,0,0,1" means runs on the first and fourth frames.
            var runs = new int[4];
            for (int i = 0; i < 4; i++)
            {
                int before = ZNetScene.instance.m_removeRuns;
                EngineLoop.Frame(i == 0 ? 0.04f : dt);
                runs[i] = ZNetScene.instance.m_removeRuns - before;
            }
            return string.Join(",", runs);
        }

        private static void SyncDepth()
        {
            int before = Depth.m_renders;
            // Steps 0.05 s frames, at most 100 of them, until one render, so later counts start
            // right after a render.
            for (int i = 0; i < 100 && Depth.m_renders == before; i++) EngineLoop.Frame(0.05f);
        }

        private static int Renders(int frames, float dt = 0.1f)
        {
            int before = Depth.m_renders;
            EngineLoop.Frames(frames, dt);
            return Depth.m_renders - before;
        }

        private static void Move(float dx) => Player.m_localPlayer.transform.position += new Vector3(dx, 0f, 0f);

        /// <summary>
        /// Pins a 60 fps target, syncs the depth camera and runs 60 short frames before the body;
        /// the old target is restored afterwards.
        /// </summary>
        private static void AtTargetFps(Action body)
        {
            int fps = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            try { SyncDepth(); EngineLoop.Frames(60, 0.01f); body(); } finally { Application.targetFrameRate = fps; }
        }

        [Fact]
        public void CreationCapFollowsFrameHeadroom()
        {
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[WorldStreaming] Universal FPS-adaptive object streaming active"));
            var far = new List<ZDO>();
            try
            {
                AtTargetFps(() =>
                {
                    // Unlimited target: frames of 0.0115 s give a cap of 28 objects per tick.
                    Application.targetFrameRate = -1;
                    EngineLoop.Frames(30, 0.0115f);
                    far = Far(100);
                    Assert.Equal(28, Created(0.0115f));
                    // At a 60 fps target, 0.01 s frames also give 28, while 0.04 s frames, slower
                    // than the target, drop the cap to 8.
                    Application.targetFrameRate = 60;
                    Assert.Equal(28, Created(0.01f));
                    Assert.Equal(8, Created(0.04f));
                });
            }
            finally { Drop(far); }
        }

        [Fact]
        public void NearObjectsComeFirstAndVanillaCapHoldsWithoutPlayerWhileTeleportingOrSettingOff()
        {
            var zdos = new List<ZDO>();
            Player player = Player.m_localPlayer;
            try
            {
                AtTargetFps(() =>
                {
                    zdos = Far(100);
                    // 50 near objects are added after 100 far ones; the first tick creates 50, and
                    // every near one is among them.
                    List<ZDO> near = Near(50);
                    zdos.AddRange(near);
                    Assert.Equal(50, Created(0.04f));
                    Assert.All(near, z => Assert.True(Has(z)));
                    // With streaming off, with no local player, or right after a teleport, a tick
                    // creates 10.
                    With("EnableAdaptiveWorldStreaming", false, () => Assert.Equal(10, Created(0.01f)));
                    ZNet.instance.SetReferencePosition(At);
                    Player.m_localPlayer = null;
                    Assert.Equal(10, Created(0.01f));
                    Player.m_localPlayer = player;
                    player.TeleportTo(At);
                    Assert.Equal(10, Created(0.01f));
                });
            }
            finally
            {
                Player.m_localPlayer = player;
                EngineLoop.Frames(45, 0.05f);
                Drop(zdos);
            }
        }

        [Fact]
        public void StreamingAndSplitStandDownWithAvxLoadedAndItsSceneCooperationOff()
        {
            // Default game folder: per the asserted lines, another mod loads with its scene
            // cooperation options off, so both hooks stand down.
            string log = ChildProcess.Run("Session", GameFolder.Create());
            Assert.Contains("[WorldStreaming] Valheim AVX detected with AVX SceneCreation cooperation Off; standing down ZNetScene.CreateObjectsSorted hook", log);
            Assert.Contains("[ZNetSceneSplit] Valheim AVX detected with AVX SceneRemoval cooperation Off; standing down", log);
            Assert.DoesNotContain("object streaming active", log);
        }

        [Fact]
        public void SoloRemovalRunsOnTheFrameAfterTheCreateTickWithThatTicksLists()
        {
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[ZNetSceneSplit] Alternating Create/Remove frame split initialized (enabled=True"));
            List<ZDO> zdos = Near(2);
            try
            {
                // Six frames instantiate both ZDOs.
                EngineLoop.Frames(6, 0.02f);
                Assert.True(Has(zdos[0]) && Has(zdos[1]));
                // Create tick; the ZDO destroyed after it survives the next two frames.
                EngineLoop.Frame(0.04f);
                ZDOMan.instance.DestroyZDO(zdos[0]);
                EngineLoop.Frames(2, 0.02f);
                Assert.True(Has(zdos[0]));
                // The third frame after the tick removes zdos[0] but not zdos[1], which was
                // destroyed one frame before.
                ZDOMan.instance.DestroyZDO(zdos[1]);
                EngineLoop.Frame(0.02f);
                Assert.False(Has(zdos[0]));
                Assert.True(Has(zdos[1]));
            }
            finally { Drop(zdos); }
        }

        [Fact]
        public void RemovalIsNotDeferredOnSlowFramesManyPendingOrSettingOffAndUnloadDropsIt()
        {
            // At 0.02 s frames, removal waits for the fourth frame; at 0.032 s frames, with the
            // split off, or with 150 objects pending, it runs on the third.
            Assert.Equal("1,0,0,1", RemoveRuns(0.02f));
            Assert.Equal("1,0,1,0", RemoveRuns(0.032f));
            With("EnableSoloCreateRemoveSplit", false, () => Assert.Equal("1,0,1,0", RemoveRuns(0.02f)));
            List<ZDO> far = Far(150);
            try { Assert.Equal("1,0,1,0", RemoveRuns(0.02f)); } finally { Drop(far); }

            // A tick plus two frames brings the frame on which removal would run; after Shutdown,
            // no run happens there.
            EngineLoop.Frame(0.04f);
            EngineLoop.Frames(2, 0.02f);
            int runs = Scene.m_removeRuns;
            Scene.Shutdown();
            EngineLoop.Frame(0.02f);
            Assert.Equal(runs, Scene.m_removeRuns);
            EngineLoop.Frames(10, 0.02f);
        }

        [Fact]
        public void SplitIsNotDeferredInMultiplayer()
        {
            // Folder built with MeldaDex as second argument; its log shows streaming with a cap of
            // 28 and no cooperation, solo removal waiting a frame and open-server removal not
            // waiting.
            string log = ChildProcess.Run(nameof(Scenarios.SplitInMultiplayer), GameFolder.Create(null, "MeldaDex"));
            Assert.Contains("object streaming active on ZNetScene.CreateObjectsSorted (highCap=28, avxCoop=False)", log);
            Assert.Contains("solo=1,0,0,1", log);
            Assert.Contains("multi=1,0,1,0", log);
        }

        [Fact]
        public void DepthRendersOnMoveNearTerrainEditOrIdleOnly()
        {
            // Scheduler parameters from the log: a 4 m move threshold and a 4 s maximum interval.
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[DepthCamera] Smart depth scheduler active (moveThreshold=4.0m, maxInterval=4.0s"));
            // The vanilla repeating RenderDepth timer is off while the scheduler runs.
            Assert.False(Depth.IsInvoking("RenderDepth"));
            SyncDepth();
            try
            {
                Assert.Equal(0, Renders(10));
                // A 5 m move, over the 4 m threshold, brings one render within 0.4 s and none in
                // the next 0.6 s.
                Move(5f);
                Assert.Equal(1, Renders(4));
                Assert.Equal(0, Renders(6));
                // A terrain edit 100 m off renders nothing; one about 42 m off renders once.
                TerrainComp.instance.DoOperation(At + new Vector3(100f, 0f, 0f), Vector3.zero, new TerrainOp.Settings());
                Assert.Equal(0, Renders(6));
                TerrainComp.instance.DoOperation(At + new Vector3(30f, 0f, 30f), Vector3.zero, new TerrainOp.Settings());
                Assert.Equal(1, Renders(4));
                // After that render, 3.6 s pass without one, and the next 0.8 s bring the idle
                // refresh, in line with the 4 s maximum.
                Assert.Equal(0, Renders(36));
                Assert.Equal(1, Renders(8));
            }
            finally { Move(-5f); }
        }

        [Fact]
        public void DepthKeepsCooldownFollowsIdleSettingAndSlipsOnStreamingFrames()
        {
            var far = new List<ZDO>();
            try
            {
                SyncDepth();
                // Right after a render, a 5 m move waits: nothing in 0.4 s, then one render in the
                // next 0.6 s.
                Move(5f);
                Assert.Equal(0, Renders(4));
                Assert.Equal(1, Renders(6));
                // With a 2 s idle interval: none for 1.2 s, then one within the next 1.4 s.
                With("DepthRefreshIdleInterval", 2f, () =>
                {
                    Assert.Equal(0, Renders(12));
                    Assert.Equal(1, Renders(14));
                });
                EngineLoop.Frames(12, 0.05f);
                // With 100 far objects streaming in, the move back renders only on the fourth 0.05
                // s frame.
                far = Far(100);
                Move(-5f);
                Assert.Equal("0,0,0,1", string.Join(",", Enumerable.Range(0, 4).Select(_ => Renders(1, 0.05f))));
            }
            finally { Drop(far); }
        }

        [Fact]
        public void DepthLiveToggleRestoresVanillaTimerThenSchedulerTakesOver()
        {
            ConfigEntry<bool> entry = Setting<bool>("EnableSmartDepthRefresh");
            int mark = m_game.Log.Mark;
            try
            {
                // Turning the setting off restores the vanilla repeating timer, which gives 2 or 3
                // renders over 3 s.
                entry.Value = false;
                Assert.Single(m_game.Log.Since(mark, "[DepthCamera] Live toggle -> Restored vanilla depth refresh timer."));
                Assert.True(Depth.IsInvoking("RenderDepth"));
                Assert.InRange(Renders(30), 2, 3);
            }
            finally { entry.Value = true; }
            // Turning it back on in the finally block logs the switch, stops the timer and leaves
            // the scheduler rendering once in 1 s.
            Assert.Single(m_game.Log.Since(mark, "[DepthCamera] Live toggle -> Enabled smart depth scheduler."));
            Assert.False(Depth.IsInvoking("RenderDepth"));
            Assert.Equal(1, Renders(10));
        }

        [Fact]
        public void DepthWithoutPlayerOrCameraWaitsTheCooldownAfterEachRender()
        {
            string log = ChildProcess.Run(nameof(Scenarios.DepthWithoutPlayerOrCamera), GameFolder.Create(null, "MeldaDex"));
            // The child prints renders=N; over 2 s of 0.1 s frames, 2 to 4 renders mean the
            // cooldown still spaces them.
            Assert.InRange(int.Parse(Regex.Match(log, @"renders=(\d+)").Groups[1].Value), 2, 4);
        }
    }

    public static partial class Scenarios
    {
        public static void SplitInMultiplayer(string[] args)
        {
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            // Same removal pattern measured in solo, then again after the server is opened.
            Console.WriteLine("solo=" + WorldStreamingTests.RemoveRuns(0.02f));
            ZNet.SetServer(true, true, false);
            Console.WriteLine("multi=" + WorldStreamingTests.RemoveRuns(0.02f));
        }

        public static void DepthWithoutPlayerOrCamera(string[] args)
        {
            // Only the loader starts, so there is no menu, no world and no local player; a
            // DepthCamera is added by hand.
            new GameSession(args[0]).StartLoader();
            var depth = new GameObject("Depth", typeof(DepthCamera)).GetComponent<DepthCamera>();
            EngineLoop.Frames(20, 0.1f);
            Console.WriteLine("renders=" + depth.m_renders);
        }
    }
}
