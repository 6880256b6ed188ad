// Issue 8: build-aware gating of Path of Valheiman's hooks (BuildCapabilityGate) and the multi-shot volley stat
// cache (CombatHotPathOptimizationBridge), driven through the game's and the mod's stand-ins in the shared game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Every class in the "Started game" collection shares one running game, so each test puts back
    /// the gear, class, stats and settings it changes inside a finally block. Otherwise the next
    /// test would see a different build mask.
    /// </summary>
    [Collection("Started game")]
    public class BuildGateTests
    {
        /// <summary>
        /// These are the names the gated hook bodies write to the hook log. Assert.Equal compares
        /// the ran lists against them in order, so a different call order fails the test.
        /// </summary>
        private const string Bash = "ShieldOps.Bash", GatePre = "CrossbowMagazine.Gate.Prefix",
            GatePost = "CrossbowMagazine.Gate.Postfix", Jotun = "JotunHeir.Begin";
        private readonly StartedGame m_game;

        public BuildGateTests(StartedGame game) => m_game = game;

        private Player Me => m_game.Player;

        /// <summary>
        /// First throws if the mod assembly is not loaded, and GetType with throwOnError set to
        /// true throws on a missing type. A renamed type therefore fails loudly instead of
        /// returning null.
        /// </summary>
        private static Type Mod(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .First(a => a.GetName().Name == "PathOfValheiman").GetType("PassiveTree." + name, true);

        /// <summary>
        /// Reads a public static ConfigEntry&lt;bool&gt; field on MeldaDex.Plugin by its exact
        /// field name. Writing its Value is how these tests switch gating and the burst cache on
        /// and off at run time.
        /// </summary>
        private static ConfigEntry<bool> Setting(string name) => (ConfigEntry<bool>)AppDomain.CurrentDomain.GetAssemblies()
            .First(a => a.GetName().Name == "MeldaDex").GetType("MeldaDex.Plugin").GetField(name).GetValue(null);

        /// <summary>
        /// Reflection fetches the current progress object again on every read. The mask test reads
        /// it once and keeps that instance.
        /// </summary>
        private static object Progress => Mod("Progress").GetProperty("Current").GetValue(null);

        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            return item;
        }

        /// <summary>Starts an attack as the game does and returns whether it started and which gated hook bodies ran.</summary>
        private (bool started, List<string> ran) Attack(bool secondary = false)
        {
            // The hook log is one shared list that only grows. Taking its count before the attack
            // and skipping that many entries afterwards keeps only what this attack appended. For
            // example, with 12 entries before and Bash appended, the result is just Bash.
            var log = (List<string>)Mod("HookLog").GetField("Ran").GetValue(null);
            int before = log.Count;
            bool started = Me.StartAttack(null, secondary);
            return (started, log.Skip(before).ToList());
        }

        /// <summary>
        /// Returns the last mask-update line logged since mark, or null if there is none. The
        /// asserts check substrings of it: the hex flags value, graceActive, and so on.
        /// </summary>
        private string LastMask(int mark) => m_game.Log.Since(mark, "[CalvatoBuildGate] Active build mask updated").LastOrDefault();

        /// <summary>Turning the gate off and on again drops every grace window and rebuilds the mask from the build alone.</summary>
        private static void Rebaseline()
        {
            // Setting the value to false first guarantees the toggle passes through the off state,
            // even when gating is already on.
            Setting("ConfigEnableBuildAwareHookGating").Value = false;
            Setting("ConfigEnableBuildAwareHookGating").Value = true;
        }

        [Fact]
        public void HooksSleepFromSpawnAndTheWorldUnloadSumsUpTheSkips()
        {
            // The startup audit must report 4 gated hooks. The sleeping=4/4 and session summary
            // lines below rely on that count.
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[CalvatoBuildGate] Audited 6 CalvaTo hot-path hooks -> gated 4 verified"));
            int mark = m_game.Log.Mark;
            ItemDrop.ItemData club = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            try
            {
                // The scene shutdown ends the previous session's skip count, so the summary at the
                // end counts only this test. OnSpawned then rebuilds the mask with nothing
                // equipped.
                ZNetScene.instance.Shutdown();
                Me.OnSpawned(false);
                // Right after spawn, only the empty-hand bit 0x200 is set, all four gated hooks
                // sleep, and no grace window is open.
                Assert.Contains("sleeping=4/4 gated hooks (flags=0x0000000000000200,", LastMask(mark));
                Assert.Contains("graceActive=false", LastMask(mark));

                // No gear, class or stats: every gated body is skipped (4 skips: bash, both magazine halves, cue).
                Assert.Empty(Attack().ran);
                // A plain one-handed weapon wakes none of them; the skipped bool hooks answer true, so the attack starts.
                Me.EquipItem(club, false);
                (bool started, List<string> ran) = Attack();
                Assert.True(started);
                Assert.Empty(ran);

                // A fresh mark makes the summary lookup see only lines from the second shutdown.
                mark = m_game.Log.Mark;
                ZNetScene.instance.Shutdown();
                // 8 skips = 4 from the empty-handed attack + 4 from the club attack. Each attack
                // skipped bash, both magazine halves and the cue.
                Assert.Single(m_game.Log.Since(mark, "[CalvatoBuildGate] Session summary: skipped 8 dead CalvaTo hook invocations across 4 gated hooks."));
            }
            finally
            {
                // Unequipping and respawning rebuilds the mask for later tests and leaves no grace
                // window open.
                Me.UnequipItem(club, false);
                Me.OnSpawned(false);
            }
        }

        [Fact]
        public void PairPostfixRunsOnlyWhenItsPrefixRan()
        {
            ItemDrop.ItemData crossbow = Item(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows);
            ItemDrop.ItemData shield = Item(ItemDrop.ItemData.ItemType.Shield);
            // Rebaseline first so a grace window left by an earlier test cannot keep an extra hook
            // awake and add its name to the ran lists.
            Rebaseline();
            try
            {
                Me.EquipItem(crossbow, false);
                Me.EquipItem(shield, false);
                // A Crossbows-skill bow plus a shield wake the bash and both magazine halves, in
                // this call order. The Jotun hook stays asleep.
                Assert.Equal(new[] { Bash, GatePre, GatePost }, Attack().ran);
                // The shield bash answers false, so Harmony skips the magazine's bool prefix but still calls its
                // postfix: the gate skips that postfix too.
                (bool started, List<string> ran) = Attack(secondary: true);
                // The secondary attack does not start because the bash prefix answered false.
                Assert.False(started);
                Assert.Equal(new[] { Bash }, ran);
            }
            finally
            {
                Me.UnequipItem(crossbow, false);
                Me.UnequipItem(shield, false);
                // Rebaseline after unequipping so the crossbow and shield bits are not held over
                // by grace for later tests.
                Rebaseline();
            }
        }

        [Fact]
        public void MaskFollowsGearClassStatsShieldAndGemBoardWithGrace()
        {
            Rebaseline();
            int mark = m_game.Log.Mark;
            object progress = Progress;
            // Reflection handles into the mod's state: the allocated stat list, the stat
            // recompute, the class choice, the static energy shield pool, the gem board's node
            // dictionary, and the gem invalidation.
            var allocated = (IList)progress.GetType().GetField("Allocated").GetValue(progress);
            MethodInfo recompute = progress.GetType().GetMethod("RecomputeStats");
            MethodInfo choose = Mod("ClassTrees").GetMethod("Choose");
            FieldInfo shieldPool = Mod("EnergyShield").GetField("Current");
            var gems = (IDictionary)Mod("Gems.Scheme").GetField("Nodes").GetValue(Mod("Gems.GemPlayer").GetProperty("Scheme").GetValue(null));
            MethodInfo invalidate = Mod("Gems.GemPlayer").GetMethod("Invalidate");
            ItemDrop.ItemData bow = Item(ItemDrop.ItemData.ItemType.Bow);
            try
            {
                // Gear: equipping the bow adds bit 0; the empty-hand bit it replaced stays for the grace time.
                Me.EquipItem(bow, false);
                // 0x201 = bow bit 0x001 + empty-hand bit 0x200 kept alive by grace. Rebaseline
                // drops the grace, which leaves only 0x001.
                Assert.Contains("flags=0x0000000000000201,", LastMask(mark));
                Assert.Contains("graceActive=true", LastMask(mark));
                Rebaseline();
                Assert.Contains("flags=0x0000000000000001, ", LastMask(mark));
                Me.UnequipItem(bow, false);
                // Unequipping brings back the empty-hand bit while grace keeps the bow bit, so the
                // mask is 0x201 again.
                Assert.Contains("flags=0x0000000000000201,", LastMask(mark));
                Rebaseline();

                // Class: choosing the Jotun class wakes its hook.
                Assert.True((bool)choose.Invoke(null, new object[] { Me, "Jotun" }));
                // 0x10200 = Jotun class bit 0x10000 + empty-hand bit 0x200.
                Assert.Contains("flags=0x0000000000010200,", LastMask(mark));
                Assert.Equal(new[] { Jotun }, Attack().ran);
                choose.Invoke(null, new object[] { Me, null });
                // The class is now cleared. Rebaseline drops the grace that would otherwise keep
                // the Jotun hook awake, so the attack runs no gated body.
                Rebaseline();
                Assert.Empty(Attack().ran);

                // Stats and the energy shield pool, read on recompute; losing the stat keeps the hook awake for 10 s.
                allocated.Add(Enum.Parse(Mod("Stat"), "EarthMemory"));
                shieldPool.SetValue(null, 5f);
                recompute.Invoke(progress, null);
                // The stat and the positive shield pool together set bit 0x100000000 and also bit
                // 0x10000. Bit 0x10000 is why the Jotun hook runs again.
                Assert.Contains("flags=0x0000000100010200,", LastMask(mark));
                shieldPool.SetValue(null, 0f);
                allocated.Clear();
                recompute.Invoke(progress, null);
                // Both sources are removed, but grace keeps the Jotun hook awake.
                Assert.Equal(new[] { Jotun }, Attack().ran);
                // The first 560 frames stay inside the 10 s grace window, and the 50 after them
                // pass its end. After that the mask falls back to 0x200 and the hook sleeps.
                m_game.Session.Frames(560);
                Assert.Equal(new[] { Jotun }, Attack().ran);
                m_game.Session.Frames(50);
                // The trailing " recompute=" checks that 0x200 is the whole flags value in the
                // latest line.
                Assert.Contains("flags=0x0000000000000200, recompute=", LastMask(mark));
                Assert.Contains("graceActive=false", LastMask(mark));
                Assert.Empty(Attack().ran);

                // Gem board: an invalidation is picked up by the next local player update.
                gems[1] = "ruby";
                // A mark taken just before the invalidation shows that Invalidate alone logs no
                // mask update. The update only appears after the next frame.
                int before = m_game.Log.Mark;
                invalidate.Invoke(null, null);
                Assert.Null(LastMask(before));
                m_game.Session.Frames(1);
                // The ruby in node 1 adds bit 0x0040000000000000 on top of the empty-hand bit.
                Assert.Contains("flags=0x0040000000000200,", LastMask(mark));
            }
            finally
            {
                // Cleanup undoes every change, then recomputes stats, invalidates the gem board
                // and runs one frame so those changes reach the mask. Only then does Rebaseline
                // drop the grace.
                Me.UnequipItem(bow, false);
                choose.Invoke(null, new object[] { Me, null });
                allocated.Clear();
                shieldPool.SetValue(null, 0f);
                gems.Clear();
                recompute.Invoke(progress, null);
                invalidate.Invoke(null, null);
                m_game.Session.Frames(1);
                Rebaseline();
            }
        }

        [Fact]
        public void TurningEitherSettingOffWakesEveryHookAtOnce()
        {
            Rebaseline();
            // Turning off either the gating setting or the plugin's main switch alone must disable
            // gating.
            foreach (string name in new[] { "ConfigEnableBuildAwareHookGating", "ConfigEnabled" })
            {
                try
                {
                    Setting(name).Value = false;
                    // The names are sorted with ordinal order so only the set is checked, not the
                    // call order. All four bodies run even though no matching gear or class is
                    // present.
                    Assert.Equal(new[] { GatePost, GatePre, Jotun, Bash }, Attack().ran.OrderBy(n => n, StringComparer.Ordinal));
                }
                finally
                {
                    Setting(name).Value = true;
                }
                // After switching back on, every hook sleeps at once with no grace window, so the
                // next attack runs nothing.
                Assert.Empty(Attack().ran);
            }
        }

        [Fact]
        public void VolleyRunsIdenticalAffixLookupsOnce()
        {
            // The cache must start enabled, with 4 slots and hit-tag keying.
            Assert.Contains(m_game.Log.Lines, l => l.Contains("[CombatBurstCache] Single-burst scoped WeaponAffixes.For cache initialized (enabled=True, slots=4, hitTagKeyed=True)."));
            FieldInfo lookups = Mod("WeaponAffixes").GetField("Lookups");
            MethodInfo lookup = Mod("WeaponAffixes").GetMethod("For");
            // The prefab is inactive, so its clones start inactive. The finally block matches them
            // by name prefix because clones get "(Clone)" appended.
            var arrow = new GameObject("VolleyTestArrow");
            arrow.SetActive(false);
            ItemDrop.ItemData bow = Item(ItemDrop.ItemData.ItemType.Bow);
            // Counts how many WeaponAffixes.For lookups an action performs by taking the
            // difference of the mod's static Lookups counter.
            int Runs(Action act)
            {
                int before = (int)lookups.GetValue(null);
                act();
                return (int)lookups.GetValue(null) - before;
            }
            // One attack start fires five projectiles with the same bow and the same player.
            void Volley() => new Attack { m_attackProjectile = arrow, m_projectiles = 5 }.Start(Me, null, null, null, null, bow);
            try
            {
                // Five projectiles trigger one lookup: identical lookups inside a single burst are
                // served from the cache.
                Assert.Equal(1, Runs(Volley));
                // Two identical calls outside an attack both count, so the cache covers only one
                // burst.
                Assert.Equal(2, Runs(() =>
                {
                    lookup.Invoke(null, new object[] { bow, true, false, Me });
                    lookup.Invoke(null, new object[] { bow, true, false, Me });
                }));
                Setting("ConfigEnableMultiShotBurstCache").Value = false;
                // With the cache off, each of the five projectiles runs its own lookup.
                Assert.Equal(5, Runs(Volley));
            }
            finally
            {
                Setting("ConfigEnableMultiShotBurstCache").Value = true;
                // FindObjectsOfTypeAll also returns inactive objects, which the arrow and its
                // clones are.
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (go.name.StartsWith("VolleyTestArrow")) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
