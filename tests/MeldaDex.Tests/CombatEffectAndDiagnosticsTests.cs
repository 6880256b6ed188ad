/*
 * Checks the hit-effect limiter, which caps identical effect spawns within one frame near one
 * point. In a solo session with its setting on, the limiter also caps network-transient effects.
 * The tests also cover the effect catalog audit logged once per world, the background JIT warmup
 * after the main menu, and the combat spike and hitch traces written for slow frames. Each test
 * builds inactive prefabs on the spot, advances frames through EngineLoop and reads the shared
 * game's log.
 */
using System;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Shares the started game with the other test classes. The solo setting and the server mode
    /// are restored in finally blocks.
    /// </summary>
    [Collection("Started game")]
    public class CombatEffectAndDiagnosticsTests
    {
        private readonly StartedGame m_game;

        public CombatEffectAndDiagnosticsTests(StartedGame game) => m_game = game;

        /// <summary>
        /// The "Config" prefix is added here, so callers pass only the rest of the field name.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)AppDomain.CurrentDomain.GetAssemblies()
            .First(a => a.GetName().Name == "MeldaDex").GetType("MeldaDex.Plugin").GetField("Config" + name).GetValue(null);

        private static EffectList Effects(params GameObject[] prefabs) =>
            new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name, components);
            // Kept inactive so the template's components do not run while it sits in the scene.
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>Spawns the list six times at one point in a new frame; returns how many objects were created.</summary>
        private static int Burst(EffectList list)
        {
            // A new frame first, so the limiter's per-frame count starts from zero.
            EngineLoop.Frame();
            return Enumerable.Range(0, 6).Sum(_ => list.Create(new Vector3(1f, 0f, 1f), Quaternion.identity).Length);
        }

        [Fact]
        public void HitEffectLimiterDropsDuplicatesNearbyWithinOneFrameOnly()
        {
            GameObject vfx = Prefab("vfx_test_spark", typeof(ParticleSystem), typeof(AudioSource), typeof(ZSFX));
            GameObject aoe = Prefab("vfx_test_aoe", typeof(Aoe));
            EffectList single = Effects(vfx), mixed = Effects(vfx, aoe);
            EngineLoop.Frame();
            var pos = new Vector3(5f, 0f, 5f);
            // Five spawns at one point in one frame: the first four create one object each and the
            // fifth is dropped, a cap of 4.
            int[] counts = Enumerable.Range(0, 5).Select(_ => single.Create(pos, Quaternion.identity).Length).ToArray();
            Assert.Equal(new[] { 1, 1, 1, 1, 0 }, counts);
            // The spark is already over the cap, so only the Aoe clone appears. Every list entry
            // stays enabled, so the limiter never disables entries to skip them.
            GameObject[] rest = mixed.Create(pos, Quaternion.identity);
            Assert.Equal("vfx_test_aoe(Clone)", Assert.Single(rest).name);
            Assert.All(mixed.m_effectPrefabs, e => Assert.True(e.m_enabled));
            // 4 m away is outside the 3 m radius shown in the audit line, so this spawn goes
            // through.
            Assert.Single(single.Create(pos + new Vector3(4f, 0f, 0f), Quaternion.identity));
            EngineLoop.Frame();
            // A new frame resets the per-frame count.
            Assert.Single(single.Create(pos, Quaternion.identity));
            // Aoe effects are never limited: all six spawns appear.
            Assert.Equal(6, Burst(Effects(aoe)));
        }

        [Fact]
        public void SoloTransientEffectsAreLimitedOnlyInASoloSessionWithTheSettingOn()
        {
            EffectList transient = Effects(Prefab("vfx_test_net", typeof(ParticleSystem), typeof(ZNetView)));
            EffectList synced = Effects(Prefab("vfx_test_sync", typeof(ParticleSystem), typeof(ZSyncTransform)));
            GameObject persistent = Prefab("vfx_test_persist", typeof(ParticleSystem), typeof(ZNetView));
            persistent.GetComponent<ZNetView>().m_persistent = true;
            ConfigEntry<bool> allow = Setting<bool>("AllowSoloTransientEffectLimit");
            try
            {
                ZNet.SetServer(true, false, false);
                // In a solo session, transient ZNetView and ZSyncTransform effects are capped at
                // 4, while a persistent ZNetView effect spawns all 6.
                Assert.Equal(4, Burst(transient));
                Assert.Equal(4, Burst(synced));
                Assert.Equal(6, Burst(Effects(persistent)));
                // With the second argument set to true, solo limiting no longer applies and all
                // six transient spawns appear.
                ZNet.SetServer(true, true, false);
                Assert.Equal(6, Burst(transient));
                ZNet.SetServer(true, false, false);
                allow.Value = false;
                Assert.Equal(6, Burst(transient));
            }
            finally
            {
                allow.Value = true;
                ZNet.SetServer(true, false, false);
            }
        }

        [Fact]
        public void EffectCatalogAuditRunsOnceInEachWorld()
        {
            EffectList list = Effects(Prefab("vfx_test_audit", typeof(ParticleSystem)));
            int mark = m_game.Log.Mark;
            // Each scene shutdown re-arms the audit. Two spawns in one world log one audit line,
            // and the next world logs a second.
            ZNetScene.instance.Shutdown();
            list.Create(Vector3.zero, Quaternion.identity);
            list.Create(Vector3.zero, Quaternion.identity);
            string audit = Assert.Single(m_game.Log.Since(mark, "[HitEffectLimiter] Effect catalog audit:"));
            Assert.Matches(@"scanned=\d+, eligibleNow=\d+ \(pure=\d+, soloTransient=\d+, soloModeActive=True\), excluded=\d+ \| topBlockers=\[.*\] \(maxPerFrame=4, radius=3\.0m\)\.$", audit);
            ZNetScene.instance.Shutdown();
            list.Create(Vector3.zero, Quaternion.identity);
            Assert.Equal(2, m_game.Log.Since(mark, "Effect catalog audit:").Length);
            // An extra frame clears this frame's spawn count for later tests.
            EngineLoop.Frame();
        }

        [Fact]
        public void BackgroundWarmupRunsOnceAfterTheMainMenuAndNotWhenOff()
        {
            const string Done = "[CombatJitWarmup] Native-JIT compiled ";
            // Polls up to 200 times with 10 ms sleeps while the worker thread compiles.
            for (int i = 0; i < 200 && !m_game.Log.Lines.Any(l => l.Contains(Done)); i++)
            {
                Thread.Sleep(10);
                EngineLoop.Frame();
            }
            Assert.Matches(@"Native-JIT compiled \d+ methods \(0 Harmony DMDs, \d+ skipped\) on worker thread", Assert.Single(m_game.Log.Lines, l => l.Contains(Done)));
            FejdStartup menu = FejdStartup.instance;
            // A second main menu must not start the warmup again. The original
            // FejdStartup.instance is put back afterwards.
            var again = new GameObject("Menu again", typeof(FejdStartup));
            Thread.Sleep(300);
            EngineLoop.Frames(5);
            UnityEngine.Object.Destroy(again);
            FejdStartup.instance = menu;
            Assert.Single(m_game.Log.Lines, l => l.Contains(Done));

            // A separate child process with the warmup setting off must log the disabled line and
            // never compile.
            string off = ChildProcess.Run("Session", GameFolder.Create(GameFolder.Settings("[02. Combat & World Warmups]", "EnableBackgroundCodeWarmup = false")));
            Assert.Contains("[CombatJitWarmup] Disabled via config (EnableBackgroundCodeWarmup=false).", off);
            Assert.DoesNotContain(Done, off);
        }

        [Fact]
        public void CombatSpikeTraceSplitsASlowCombatFrameByHook()
        {
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[StutterLogger] Opt-in diagnostic logger is ENABLED (combat=ON, nonCombat=ON, hooks=6/6"));
            var target = new GameObject("Troll", typeof(Character));
            var weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_name = "$sword";
            EngineLoop.Frames(40);
            int mark = m_game.Log.Mark, frame = Time.frameCount;
            new Attack().Start(m_game.Player, null, null, null, null, weapon);
            target.GetComponent<Character>().Damage(new HitData { m_damage = 1f });
            // The 0.1 s frame produces one trace line numbered with the frame captured before the
            // attack. The trace splits that frame's 100.0 ms total by hook and adds a
            // nativeOrOther remainder.
            EngineLoop.Frame(0.1f);
            UnityEngine.Object.Destroy(target);
            Assert.Matches($@"\[CombatSpikeTrace\] frame={frame} total=100\.0ms gc=\d+/\d+/\d+ weapon=\$sword target=Troll \| AttackStart=[\d.]+ms "
                + @"Trigger=[\d.]+ms RpcDmg=[\d.]+ms FxCreate=[\d.]+ms DmgText=[\d.]+ms EnemyHud=[\d.]+ms nativeOrOther=[\d.]+ms$",
                Assert.Single(m_game.Log.Since(mark, "[CombatSpikeTrace]")));
        }

        [Fact]
        public void HitchTraceAfterTenSecondsFromSpawnShowsFocusReturnAndLastUiEvent()
        {
            EngineLoop.Frame();
            int mark = m_game.Log.Mark;
            m_game.Player.OnSpawned(false);
            // This 6 s frame is within 10 s of spawn, so no hitch trace is logged yet.
            EngineLoop.Frame(6f);
            Assert.Empty(m_game.Log.Since(mark, "[HitchTrace]"));
            InventoryGui.instance.Show(null);
            InventoryGui.instance.Hide();
            EngineLoop.SetFocus(false);
            EngineLoop.SetFocus(true);
            int frame = Time.frameCount;
            // The second 6 s frame, 12 s after spawn, is logged with focusReturn=true and the
            // inventory opening as the last UI event.
            EngineLoop.Frame(6f);
            Assert.Matches($@"\[HitchTrace\] frame={frame} total=6000\.0ms gc=\d+/\d+/\d+ focused=true focusReturn=true biome=\w+ \| lastEvent=UiOpen@\d+ms \| combatCSharp=",
                Assert.Single(m_game.Log.Since(mark, "[HitchTrace]")));
        }
    }
}
