// Valheim AVX cooperation (section 05) and the AVX profiler crash shield, with the AVX stand-in and the mods its
// scoped whitelist names started by the loader.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Tests in this xUnit collection share one StartedGame fixture, passed to the constructor, and
    /// run one after another instead of in parallel, so marks taken on its log see only this test's
    /// lines.
    /// </summary>
    [Collection("Started game")]
    public class AvxCooperationTests
    {
        private const string ForeignId = "meldadex.tests.foreign";
        private readonly StartedGame m_game;

        public AvxCooperationTests(StartedGame game) => m_game = game;

        /// <summary>
        /// Finds the loaded AVX assembly by name and takes a type from it by short name; First
        /// throws if the assembly is not loaded, and an unknown type name gives null.
        /// </summary>
        private static Type Avx(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .First(a => a.GetName().Name == "ValheimAccel.Managed").GetType("ValheimAccel.Managed." + name);

        /// <summary>
        /// Reads the static field "current" of the named AVX type, the live object whose state the
        /// tests inspect.
        /// </summary>
        private static object Current(string name) => Avx(name).GetField("current").GetValue(null);

        /// <summary>
        /// Reads a public instance field by reflection and casts it; a missing or non-public field
        /// makes GetField return null, so the call throws.
        /// </summary>
        private static T Get<T>(object o, string field) => (T)o.GetType().GetField(field).GetValue(o);

        /// <summary>
        /// Calls a parameterless "Refresh" or, when the type has none, "RefreshCompatibility", so
        /// budgets and caches of either shape can be re-checked the same way.
        /// </summary>
        private static void Refresh(object o) => (o.GetType().GetMethod("Refresh") ?? o.GetType().GetMethod("RefreshCompatibility")).Invoke(o, null);

        private static void ForeignPostfix() { }

        /// <summary>Runs the action while a patch of another mod, not on any whitelist, sits on the method.</summary>
        private static void WithForeignPatch(MethodBase method, Action action)
        {
            // The Harmony ID belongs to no whitelist; unpatching by that same ID in finally
            // removes only this postfix, leaving other owners' patches in place even when the
            // action throws.
            var harmony = new Harmony(ForeignId);
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(AvxCooperationTests), nameof(ForeignPostfix)));
            try { action(); }
            finally { harmony.Unpatch(method, HarmonyPatchType.All, ForeignId); }
        }

        [Fact]
        public void FieldSettersChangeABoxedStructAndNoneIsBuiltForAStructCopy()
        {
            // Builds a setter and a getter for Vector2i.x through the plug-in's generic factory,
            // with the first type argument as the declared instance type.
            Type access = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "MeldaDex").GetType("MeldaDex.FastFieldAccess");
            object Build(string name, Type instance) => access.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(instance, typeof(int)).Invoke(null, new object[] { typeof(Vector2i).GetField("x") });
            // Boxing gives one heap copy that the setter changes in place, so unboxing afterwards
            // shows 5; a setter typed on the struct itself would only change a copy, and the
            // factory must return null for it.
            object boxed = new Vector2i(1, 2);
            ((Action<object, int>)Build("CreateSetter", typeof(object)))(boxed, 5);
            Assert.Equal(5, ((Vector2i)boxed).x);
            Assert.Equal(5, ((Func<object, int>)Build("CreateGetter", typeof(object)))(boxed));
            Assert.Null(Build("CreateSetter", typeof(Vector2i)));
        }

        [Fact]
        public void DetectionWithAllSettingsOffAndWithoutAvx()
        {
            // A fresh child process on a new game folder with default settings must find AVX but
            // install no hooks and attach nothing.
            string allOff = ChildProcess.Run("Session", GameFolder.Create());
            Assert.Contains("Valheim AVX detected. All optional AVX cooperation settings are Off (0 AVX hooks installed", allOff);
            Assert.Contains("AVX detected=Yes", allOff);
            Assert.DoesNotContain("[AvxCooperation] Attached", allOff);
            Assert.DoesNotContain("[AvxCooperation] Enabled", allOff);

            // This folder is built from the shared settings and two named entries; the assertions
            // expect AVX to be absent there and the cooperation step to be skipped.
            string missing = ChildProcess.Run("Session", GameFolder.Create(StartedGame.SharedSettings, "MeldaDex", "PathOfValheiman"));
            Assert.Contains("[AvxCooperation] Valheim AVX not detected; optional AVX cooperation skipped.", missing);
            Assert.Contains("AVX detected=No", missing);
        }

        [Fact]
        public void CooperativePeersAreDeclaredInAvxPolicy()
        {
            string[] peers = { "prirazo.pathofvalheiman", "exampledev.valheim.meldadex", "ru.ivest.farlands.pieces", "ValheimMods.Shared.GpuGrass",
                "ValheimMods.Shared.GrassPatches", "Badgers.ValheimHDTerrain", "Badgers.HDValheimTextures", "wire.valheim.acoustics" };
            // Fallback: the policy AVX built before the plug-in started.
            object guard = Current("OptimizationPatchGuard");
            // The order matters: the cooperate array must equal the peer list element by element.
            Assert.Equal(peers, Get<string[]>(guard.GetType().GetField("policy").GetValue(guard), "cooperate"));
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[AvxCooperation] Registered active cooperative peers in Valheim AVX compatibility policy."));

            // Constructor hook: a policy AVX builds later, its own list trimmed and without duplicates.
            int mark = m_game.Log.Mark;
            // Worked example: "A; b ;a" is split on ';' and trimmed to A, b, a; "a" is dropped as
            // a duplicate of "A", and the peers follow, so the result is A, b and then the eight
            // peers.
            object policy = Activator.CreateInstance(Avx("ModCompatibilityPolicy"), true, "com.kewb.valheimavx", "A; b ;a", 1);
            Assert.Equal(new[] { "A", "b" }.Concat(peers), Get<string[]>(policy, "cooperate"));
            // Exactly one log line since the mark may match, compared only up to the first
            // appended peer.
            Assert.Single(m_game.Log.Since(mark, "[AvxCooperation] Declared cooperative peers in Valheim AVX ModCompatibilityPolicy: A, b, prirazo"));
        }

        [Fact]
        public void AvxBudgetsStayCompatibleAfterRefresh()
        {
            // For each budget, a foreign postfix sits on its first watched method during a
            // refresh; the log must report that postfix, yet all three compatibility flags must
            // stay true afterwards.
            foreach (string name in new[] { "SceneRemovalBudget", "SceneCreationBudget", "DungeonSpawnBudget", "AiSenseFilter", "MinimapFog" })
            {
                object budget = Current(name);
                int mark = m_game.Log.Mark;
                WithForeignPatch(Get<MethodInfo[]>(budget, "watched")[0], () => Refresh(budget));
                Assert.NotEmpty(m_game.Log.Since(mark, name + " off: Postfix of " + ForeignId));
                foreach (string flag in new[] { "compatible", "exploreCompatible", "resetCompatible" })
                    Assert.True(Get<bool>(budget, flag), name + "." + flag);
            }
            // Only the dungeon budget has the extra generationCompatible flag, checked after the
            // loop.
            Assert.True(Get<bool>(Current("DungeonSpawnBudget"), "generationCompatible"));
        }

        [Fact]
        public void CreationLimitsAreWrittenIntoAvxSceneCreationBudget()
        {
            object budget = Current("SceneCreationBudget");
            // Teleporting to the current position starts a teleport; four frames later the budget
            // is open: 9999 objects and Stopwatch.Frequency / 20 ticks, which is 50 ms.
            m_game.Player.TeleportTo(m_game.Player.transform.position);
            m_game.Session.Frames(4);
            Assert.Equal(9999, Get<int>(budget, "maximum"));
            Assert.Equal(Stopwatch.Frequency / 20, Get<long>(budget, "budget"));

            // After 130 more frames the teleport is over and the limits are back in the normal
            // band: 2 to 40 objects and Frequency * 6 / 10000 to Frequency * 35 / 10000 ticks,
            // that is 0.6 ms to 3.5 ms.
            m_game.Session.Frames(130);
            Assert.False(m_game.Player.IsTeleporting());
            Assert.InRange(Get<int>(budget, "maximum"), 2, 40);
            Assert.InRange(Get<long>(budget, "budget"), Stopwatch.Frequency * 6 / 10000, Stopwatch.Frequency * 35 / 10000);
        }

        [Fact]
        public void ScopedWhitelistAllowsKnownPatchesOnlyInsideAvxRefresh()
        {
            string[] scoped = { "NearTerrainRebuilds", "TerrainModifierCache", "TerrainModifierBatch", "FastSupportCallbacks",
                "TerrainNotificationBounds", "GrassGroundSampling", "DungeonRoomComponents", "SceneCreationBudget", "SceneRemovalBudget" };
            MethodInfo allowed = Avx("PatchCompatibility").GetMethod("Allowed");
            var owners = new HashSet<string>();
            // Every patch of every kind on every watched method of the scoped features must be
            // refused when Allowed is asked outside a refresh; its owner is collected on the way.
            foreach (MethodInfo method in scoped.SelectMany(name => Get<MethodInfo[]>(Current(name), "watched")))
            {
                Patches info = Harmony.GetPatchInfo(method);
                var kinds = new[] { (info.Prefixes, HarmonyPatchType.Prefix), (info.Postfixes, HarmonyPatchType.Postfix),
                    (info.Transpilers, HarmonyPatchType.Transpiler), (info.Finalizers, HarmonyPatchType.Finalizer) };
                foreach (var (patches, kind) in kinds)
                    foreach (Patch patch in patches)
                    {
                        owners.Add(patch.owner);
                        Assert.False((bool)allowed.Invoke(null, new object[] { method, patch, kind }), patch.owner + " outside a refresh");
                    }
            }
            // Assert.Superset passes when the collected owners include every listed owner ID, so
            // each of these mods must have a patch on some watched method.
            Assert.Superset(new HashSet<string> { "ValheimMods.Shared.GpuGrass", "Badgers.ValheimHDTerrain", "Badgers.HDValheimTextures",
                "wire.valheim.acoustics", "ru.ivest.farlands.pieces", "exampledev.valheim.meldadex" }, owners);

            int mark = m_game.Log.Mark;
            // Refreshing with only the known patches present keeps each feature compatible, and no
            // " off: " line may be logged.
            foreach (string name in scoped)
            {
                object cache = Current(name);
                Refresh(cache);
                Assert.True(Get<bool>(cache, "compatible"), name);
            }
            Assert.Empty(m_game.Log.Since(mark, " off: "));

            // Unlike the budgets above, a foreign patch turns FastSupportCallbacks off during that
            // refresh, and one more refresh after the patch is gone turns it back on.
            object callbacks = Current("FastSupportCallbacks");
            WithForeignPatch(Get<MethodInfo[]>(callbacks, "watched")[0], () => Refresh(callbacks));
            Assert.False(Get<bool>(callbacks, "compatible"));
            Refresh(callbacks);
            Assert.True(Get<bool>(callbacks, "compatible"));
        }

        /// <summary>
        /// Stands for a self-test method that the profiler shield must not patch.
        /// </summary>
        private class ShieldSelfTest
        {
            public void Run() { }
        }

        /// <summary>
        /// yield makes this an iterator; the object it returns supplies the MoveNext that the test
        /// passes to the profiler.
        /// </summary>
        private static IEnumerable<int> Enumerate()
        {
            yield return 1;
        }

        [Fact]
        public void ProfilerShieldSkipsSelfTestsAndEnumerators()
        {
            Type profiler = Avx("BenchmarkBehaviourProfiler");
            var profiled = (List<MethodBase>)profiler.GetField("profiled").GetValue(null);
            MethodBase selfTest = typeof(ShieldSelfTest).GetMethod("Run");
            // Non-public flags are included so that MoveNext is found on the enumerator's type
            // whatever its access.
            MethodBase moveNext = Enumerate().GetType().GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodBase other = typeof(Heightmap).GetMethod("Regenerate");
            // Each method is offered to the profiler's Patch; only Heightmap.Regenerate may end up
            // in the profiled list.
            foreach (MethodBase method in new[] { selfTest, moveNext, other })
                profiler.GetMethod("Patch").Invoke(null, new object[] { method });
            Assert.Contains(other, profiled);
            Assert.DoesNotContain(selfTest, profiled);
            Assert.DoesNotContain(moveNext, profiled);
        }
    }
}
