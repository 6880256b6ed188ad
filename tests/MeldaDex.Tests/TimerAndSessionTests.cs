/*
 * Tests the plug-in's timer phase spread, its solo network stand-down and its periodic-timer
 * stagger. They schedule engine Invoke timers on a probe component, read mod state through
 * reflection and scan the shared game log. Tests that need a fresh start path run a Scenarios
 * method in a child process and parse what it prints; the Scenarios part here adds those paths and
 * the admin-list counter they print. Tests that change a setting or timer put it back in a finally
 * block, because the whole collection shares one started game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using MeldaDexHost;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MeldaDex.Tests
{
    /// <summary>Records when the engine's Invoke timers call each method.</summary>
    public class TimerProbe : MonoBehaviour
    {
        /// <summary>
        /// Each call in firing order, with the scaled game time at that moment; Of filters this
        /// list by method name.
        /// </summary>
        public readonly List<(string Name, float Time)> Runs = new List<(string, float)>();
        private void Run(string name) => Runs.Add((name, Time.time));
        /// <summary>
        /// Private methods reached only through the string passed to Invoke and InvokeRepeating;
        /// the last four carry names that the second test expects the spread to leave on their own
        /// rules.
        /// </summary>
        private void A() => Run("A");
        private void B() => Run("B");
        private void C() => Run("C");
        private void D() => Run("D");
        private void E() => Run("E");
        private void Q() => Run("Q");
        private void RenderDepth() => Run("RenderDepth");
        private void RequestRespawn() => Run("RequestRespawn");
        private void TransitionToMainScene() => Run("TransitionToMainScene");
        private void LoadMainSceneIfBackendSelected() => Run("LoadMainSceneIfBackendSelected");

        /// <summary>
        /// Times of every recorded run of one method, oldest first; empty when it never ran, so
        /// indexing [0] fails the test instead of passing.
        /// </summary>
        public float[] Of(string name) => Runs.Where(r => r.Name == name).Select(r => r.Time).ToArray();
    }

    [Collection("Started game")]
    public class TimerAndSessionTests
    {
        /// <summary>
        /// Frame step used by Probe, 5 ms; one step is added to the tolerances and ranges below.
        /// </summary>
        private const float Dt = 0.005f;
        private readonly StartedGame m_game;

        public TimerAndSessionTests(StartedGame game) => m_game = game;

        /// <summary>
        /// Finds the loaded assembly by simple name; Single throws when none or several match, and
        /// GetType with true throws when the type is missing, so a renamed mod type fails loudly.
        /// </summary>
        internal static Type ModType(string assembly, string type) =>
            AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == assembly).GetType(type, true);

        /// <summary>
        /// Reads the public static field Config&lt;name&gt; of the plug-in class; the cast holds
        /// only for boolean settings.
        /// </summary>
        internal static ConfigEntry<bool> Setting(string name) =>
            (ConfigEntry<bool>)ModType("MeldaDex", "MeldaDex.Plugin").GetField("Config" + name).GetValue(null);

        /// <summary>
        /// Takes the first public field that GetFields returns on the named type under PassiveTree,
        /// which these tests treat as its timer; nested types are written with '+', as in
        /// HallsRun+SweepKept.
        /// </summary>
        private static FieldInfo Timer(string type) => ModType("PathOfValheiman", "PassiveTree." + type).GetFields()[0];

        /// <summary>Runs the timers scheduled by the action on a new probe for the seconds given; returns it with the start time.</summary>
        private static TimerProbe Probe(Action<TimerProbe> schedule, float seconds, out float t0)
        {
            // A fresh GameObject per probe, so no timers are left from an earlier run; it is
            // destroyed afterwards while the returned component's Runs list stays readable.
            var probe = new GameObject("TimerProbe", typeof(TimerProbe)).GetComponent<TimerProbe>();
            t0 = Time.time;
            schedule(probe);
            // Frame count is seconds over Dt, truncated: 3 s gives about 600 frames of 5 ms.
            EngineLoop.Frames((int)(seconds / Dt), Dt);
            Object.Destroy(probe.gameObject);
            return probe;
        }

        /// <summary>
        /// Default tolerance is one frame plus 2 ms, 0.007 s.
        /// </summary>
        private static void AssertNear(float expected, float actual, float tolerance = Dt + 0.002f) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");

        /// <summary>Consecutive golden-ratio steps differ by 0.618 of the range, modulo the range.</summary>
        private static void AssertGoldenStep(float range, float step) =>
            Assert.True(Math.Abs(step - 0.618034f * range) < 0.008f || Math.Abs(step + 0.381966f * range) < 0.008f, "step " + step);

        [Fact]
        public void TimerPhaseSpreadShiftsFirstRunsByGoldenRatioSteps()
        {
            // Two repeating and two one-shot timers with the same delays, so each pair must get
            // distinct phases.
            TimerProbe p = Probe(m =>
            {
                m.InvokeRepeating("A", 1f, 1f);
                m.InvokeRepeating("B", 1f, 1f);
                m.Invoke("C", 0.4f);
                m.Invoke("D", 0.4f);
            }, 3f, out float t0);
            float[] a = p.Of("A"), b = p.Of("B");
            // Spread only delays: a 1 s repeating timer first fires between 1 s and 1.9 s plus one
            // frame, a range of 0.9 s.
            Assert.InRange(a[0] - t0, 1f, 1.9f + Dt);
            Assert.InRange(b[0] - t0, 1f, 1.9f + Dt);
            // The second timer sits a golden step from the first inside that 0.9 s range: about
            // 0.556 s later, or 0.344 s earlier once wrapped.
            AssertGoldenStep(0.9f, b[0] - a[0]);
            // Only the first run moves; the 1 s period is kept.
            AssertNear(1f, a[1] - a[0]);
            AssertNear(1f, b[1] - b[0]);
            float c = p.Of("C").Single() - t0, d = p.Of("D").Single() - t0;
            // A 0.4 s one-shot gets a range of 0.1 s, so D lands about 0.062 s after C or 0.038 s
            // before it.
            Assert.InRange(c, 0.4f, 0.5f + Dt);
            AssertGoldenStep(0.1f, d - c);
        }

        [Fact]
        public void TimerPhaseSpreadLeavesRenderDepthFastAndExcludedTimersOnTheirOwnRules()
        {
            // Timers with these names must keep their exact delay.
            string[] exact = { "RequestRespawn", "TransitionToMainScene", "LoadMainSceneIfBackendSelected" };
            TimerProbe p = Probe(m =>
            {
                // RenderDepth, a short-period timer E, a short-delay one-shot Q and the exact
                // names are scheduled together; none of them follows the golden-step rule checked
                // above.
                m.InvokeRepeating("RenderDepth", 1f, 1f);
                m.InvokeRepeating("E", 0.5f, 0.1f);
                m.Invoke("Q", 0.05f);
                foreach (string name in exact) m.Invoke(name, 0.4f);
            }, 1.6f, out float t0);
            // RenderDepth's first run is pinned to a point counted from the whole second below t0,
            // not from t0, with half a frame added.
            AssertNear(Mathf.Floor(t0) + 1.531f + Dt / 2, p.Of("RenderDepth")[0]);
            float[] e = p.Of("E");
            // E, repeating every 0.1 s, keeps its 0.5 s start and its period; Q keeps its 0.05 s
            // delay.
            AssertNear(0.5f, e[0] - t0);
            AssertNear(0.1f, e[1] - e[0]);
            AssertNear(0.05f, p.Of("Q").Single() - t0);
            foreach (string name in exact) AssertNear(0.4f, p.Of(name).Single() - t0);

            // With the spread off, the same kinds of timer fire at their plain delays; the finally
            // block turns it back on for the other tests of the shared game.
            ConfigEntry<bool> spread = Setting("EnableTimerPhaseSpread");
            try
            {
                spread.Value = false;
                p = Probe(m =>
                {
                    m.InvokeRepeating("A", 1f, 1f);
                    m.Invoke("C", 0.4f);
                }, 1.2f, out t0);
                AssertNear(1f, p.Of("A").Single() - t0);
                AssertNear(0.4f, p.Of("C").Single() - t0);
            }
            finally
            {
                spread.Value = true;
            }
        }

        [Fact]
        public void SoloStanddownKeepsNetworkWorkIdle()
        {
            Assert.Contains(m_game.Log.Lines, l => l.Contains(
                "[SoloNetworkStanddown] Active for local solo sessions (PlayFab, JoinCode, Jotunn AdminListWatchdog guarded"));
            // A JoinCode component is added so that its update counter takes part in the sum.
            var net = new GameObject("Net", typeof(JoinCode));
            try
            {
                PlayFabManager playFab = PlayFabManager.instance;
                // Sum of the network counters; any PlayFab update, login retry or token refresh,
                // and any JoinCode update in the frames below, raises it.
                int Work() => playFab.m_updates + playFab.m_loginRetries + playFab.m_tokenRefreshes + net.GetComponent<JoinCode>().m_updates;
                int before = Work();
                // Calls the private login retry with a 0.5 s delay, then runs 90 frames; the sum
                // must not move and the admin-list watchdog must not have checked once.
                typeof(PlayFabManager).GetMethod("RetryLoginAfterDelay", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(playFab, new object[] { 0.5f });
                EngineLoop.Frames(90);
                Assert.Equal(before, Work());
                Assert.Equal(0, Scenarios.AdminListChecks());
            }
            finally
            {
                Object.Destroy(net);
            }
        }

        [Fact]
        public void SoloToMultiplayerResumesNetworkWorkAndRestartsTheTokenRefresh()
        {
            // Each printed state line splits into [state], the state name, PlayFab updates,
            // JoinCode updates, token refreshes and admin-list checks, so columns 2 to 5 hold
            // cumulative counters.
            string[][] states = ChildProcess.Run(nameof(Scenarios.SoloToMultiplayer), GameFolder.Create())
                .Split('\n').Where(l => l.StartsWith("[state]")).Select(l => l.Trim().Split(' ')).ToArray();
            int N(int row, int col) => int.Parse(states[row][col]);
            // Row 0: solo does no network work at all.
            Assert.Equal(new[] { "solo", "0", "0", "0", "0" }, states[0].Skip(1));
            Assert.Equal("open", states[1][1]);
            // Row 1: opening the server starts all three PlayFab and JoinCode counters.
            Assert.All(new[] { 2, 3, 4 }, col => Assert.True(N(1, col) > 0, "open " + col));
            // Row 2: closing it again freezes those counters at their row-1 values, and the
            // watchdog still has not run.
            Assert.Equal(new[] { "closed", states[1][2], states[1][3], states[1][4], "0" }, states[2].Skip(1));
            Assert.Equal("peer", states[3][1]);
            // Row 3: a connecting peer resumes the work, the token refresh included, so each
            // counter passes its row-2 value.
            Assert.All(new[] { 2, 3, 4 }, col => Assert.True(N(3, col) > N(2, col), "peer " + col));
            Assert.Equal("openWorld", states[4][1]);
            Assert.True(N(4, 5) > 0); // the watchdog that Jotunn starts with the open server's network session runs
        }

        [Fact]
        public void CalvatoStaggerSpreadsThePeriodicTimersWhenTheLocalPlayerSpawns()
        {
            // Logged when the local player spawns; all four periodic timers of the other mod were
            // moved.
            Assert.Contains(m_game.Log.Lines, l => l.Contains(
                "[CalvatoUpdateStagger] Staggered 4/4 Path of Valheiman periodic timers with golden-ratio phase offsets."));
        }

        [Fact]
        public void WorldUnloadReArmsTheStaggerForTheLocalPlayerOnly()
        {
            // Log position before the unload; Since reads only the lines after it.
            int mark = m_game.Log.Mark;
            ZNetScene.instance.Shutdown();
            var other = new GameObject("Other", typeof(Player));
            try
            {
                // A player that is not the local one spawns, and no stagger line may follow.
                other.GetComponent<Player>().OnSpawned(false);
                Assert.Empty(m_game.Log.Since(mark, "[CalvatoUpdateStagger]"));

                float now = Time.time, unscaled = Time.unscaledTime;
                // BeltSlot is already due 5 s ahead and is left alone, so the local spawn staggers
                // 3 of the 4 timers.
                Timer("BeltSlot").SetValue(null, now + 5f);
                Player.m_localPlayer.OnSpawned(false);
                Assert.Single(m_game.Log.Since(mark, "[CalvatoUpdateStagger] Staggered 3/4"));
                // The others are set to the current time plus fixed offsets; TreasureMaps counts
                // from unscaled time, the rest from scaled time.
                Assert.Equal(now + 0.611f, (float)Timer("CraftAttributes").GetValue(null), 0.001f);
                Assert.Equal(now + 0.252f, (float)Timer("Encounters.Halls.HallsRun+SweepKept").GetValue(null), 0.001f);
                Assert.Equal(now + 5f, (float)Timer("BeltSlot").GetValue(null));
                Assert.Equal(unscaled + 0.474f, (float)Timer("Encounters.TreasureMaps").GetValue(null), 0.001f);

                // After the one re-armed stagger, a second local spawn leaves a timer reset to 0
                // as it is and logs nothing more.
                Timer("CraftAttributes").SetValue(null, 0f);
                Player.m_localPlayer.OnSpawned(false);
                Assert.Equal(0f, (float)Timer("CraftAttributes").GetValue(null));
                Assert.Single(m_game.Log.Since(mark, "[CalvatoUpdateStagger]"));
            }
            finally
            {
                Object.Destroy(other);
            }
        }

        [Fact]
        public void DestroyedWorldReArmsTheStaggerForTheNextWorld()
        {
            // NextWorld destroys the first world's scene without a shutdown; one stagger line per
            // world shows that the destroy re-armed it.
            string output = ChildProcess.Run(nameof(Scenarios.NextWorld), GameFolder.Create());
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("[CalvatoUpdateStagger] Staggered 4/4")));
        }
    }

    public static partial class Scenarios
    {
        /// <summary>
        /// Reads the instance counter m_adminListChecks from the static Instance of Jotunn's
        /// SynchronizationManager, both found through ModType.
        /// </summary>
        internal static int AdminListChecks() =>
            (int)TimerAndSessionTests.ModType("Jotunn", "Jotunn.Managers.SynchronizationManager").GetField("m_adminListChecks")
                .GetValue(TimerAndSessionTests.ModType("Jotunn", "Jotunn.Managers.SynchronizationManager").GetField("Instance").GetValue(null));

        /// <summary>A solo world that opens its server, closes it again, then gets a peer, and next an open server's world; prints the network work done in each state.</summary>
        public static void SoloToMultiplayer(string[] args)
        {
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            var net = new GameObject("Net", typeof(JoinCode));
            PlayFabManager playFab = PlayFabManager.instance;
            // Runs 90 frames in the current state, then prints the cumulative counters in the
            // column order the test parses.
            void Report(string state)
            {
                session.Frames(90);
                Console.WriteLine($"[state] {state} {playFab.m_updates} {net.GetComponent<JoinCode>().m_updates} {playFab.m_tokenRefreshes} {AdminListChecks()}");
            }
            Report("solo");
            // The second argument flips between the open and closed server states reported next.
            ZNet.SetServer(true, true, false);
            Report("open");
            ZNet.SetServer(true, false, false);
            Report("closed");
            // Calls the private OnNewConnection with a new ZNetPeer, as a joining peer would.
            typeof(ZNet).GetMethod("OnNewConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZNet.instance, new object[] { new ZNetPeer() });
            Report("peer");
            // The scene object is destroyed without Shutdown before the next world loads, this
            // time as an open server.
            Object.Destroy(ZNetScene.instance.gameObject);
            session.LoadWorld(openServer: true);
            Report("openWorld");
        }

        /// <summary>A world destroyed without a shutdown, then the next world.</summary>
        public static void NextWorld(string[] args)
        {
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            // Destroyed without Shutdown, so only the destroy itself can re-arm the stagger for
            // the second LoadWorld.
            Object.Destroy(ZNetScene.instance.gameObject);
            session.LoadWorld();
        }
    }
}
