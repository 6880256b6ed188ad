// Path of Valheiman bridges: build-tool prewarm and exit guards, minimap spike guard, deferred achievement saves
// and fast tree window toggling, driven through the mod's stand-in in the shared started game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MeldaDexHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace MeldaDex.Tests
{
    /// <summary>
    /// Shares the started game with the other test classes. Every test restores the player, the
    /// shutdown flag, the map mode and the settings it touched.
    /// </summary>
    [Collection("Started game")]
    public class CalvatoBridgeTests
    {
        private readonly StartedGame m_game;

        public CalvatoBridgeTests(StartedGame game) => m_game = game;

        /// <summary>
        /// Internal so other test classes can reuse it. With throwOnError set to true, a missing
        /// type throws instead of returning null.
        /// </summary>
        internal static Type T(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "PathOfValheiman").GetType("PassiveTree." + name, true);

        /// <summary>
        /// Traverse reads static fields by name, whatever their access level, on a type from the
        /// mod.
        /// </summary>
        private static Traverse F(string type, string field) => Traverse.Create(T(type)).Field(field);

        private static int Count(string type, string field) => F(type, field).GetValue<int>();

        /// <summary>The player earns a new world key; the next frame's SaveIfDue sees the save it schedules.</summary>
        internal static void Earn() => T("WorldKeys").GetMethod("Earn").Invoke(null, new object[] { Guid.NewGuid().ToString() });

        /// <summary>
        /// The time of the scheduled achievement save. The boundary checks expect -1 once no save
        /// is pending.
        /// </summary>
        private static float SaveAt => F("WorldKeys", "saveAt").GetValue<float>();

        private static void Frames(int count, float dt = GameSession.FrameTime) => EngineLoop.Frames(count, dt);

        [Fact]
        public void BuildToolPrewarmRuneCurrencyAndExitGuards()
        {
            // The startup prewarm logs exactly once and runs exactly one build-camera search.
            Assert.Single(m_game.Log.Lines, l => l.Contains("[CalvatoLifecycle] Pre-warmed Path of Valheiman build-tool check at startup."));
            Assert.Equal(1, Count("Compat.RunicBuildCamera", "Searches"));

            bool IsCurrency(ItemDrop.ItemData it) => (bool)T("Runes").GetMethod("IsCurrency").Invoke(null, new object[] { it });
            var prefab = new GameObject("RuneFire", typeof(ItemDrop));
            // The rune's currency check goes through its drop prefab's shared name. The
            // whetstone's own shared name makes it currency without the prefab.
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_rune_fire";
            var rune = new ItemDrop.ItemData { m_dropPrefab = prefab };
            var whet = new ItemDrop.ItemData { m_dropPrefab = prefab, m_shared = { m_name = "$item_whetstone" } };
            Assert.True(IsCurrency(rune));
            Object.Destroy(prefab);
            Assert.False(IsCurrency(rune)); // the body would read the destroyed prefab and throw
            Assert.True(IsCurrency(whet));
            Assert.False(IsCurrency(null));

            int mark = m_game.Log.Mark;
            Player player = Player.m_localPlayer;
            Player.m_localPlayer = null; // the craft tree's exit sync throws without a player
            try
            {
                // Without a local player, the exit sync throws during shutdown. The finally block
                // puts the player back and clears m_shuttingDown so the shared game keeps running.
                Game.instance.Shutdown(false);
            }
            finally
            {
                Player.m_localPlayer = player;
                Traverse.Create(Game.instance).Field("m_shuttingDown").SetValue(false);
            }
            // The handled exception is logged exactly once, at Debug level.
            Assert.Single(m_game.Log.Since(mark, "[CalvatoLifecycle] Cleanly handled CraftTreeSync exit teardown exception: "), l => l.StartsWith("[Debug:"));
        }

        [Fact]
        public void MinimapGuardSkipsUnchangedPinsPacesSightAndMonolithZones()
        {
            Minimap map = Minimap.instance;
            Minimap.PinData pin = map.AddPin(new Vector3(500f, 0f, 500f), Minimap.PinType.Icon0, "camp");
            try
            {
                // Three frames let the first pin snapshot settle. Ten more unchanged frames must
                // add no recompute, while renaming the pin forces exactly one.
                Frames(3);
                int recomputes = Count("UI.MapSnap", "Recomputes");
                Frames(10);
                Assert.Equal(recomputes, Count("UI.MapSnap", "Recomputes"));
                pin.m_name = "old camp";
                Frames(1);
                Assert.Equal(recomputes + 1, Count("UI.MapSnap", "Recomputes"));
            }
            finally
            {
                map.m_pins.Remove(pin);
            }

            Transform player = Player.m_localPlayer.transform;
            Vector3 home = player.position;
            // The registry list is captured so the test can check later that the scanner did not
            // replace it.
            var registry = F("Registry", "Destructibles").GetValue<List<Destructible>>();
            // Three destructibles are placed on the player's spot under different names. Only some
            // of them should be picked up by the sight scan.
            Destructible[] placed = new[] { "rock4_copper", "Rock", "MineRock_Tin" }.Select(n =>
            {
                var go = new GameObject(n, typeof(Destructible));
                go.transform.position = home;
                return go.GetComponent<Destructible>();
            }).ToArray();
            try
            {
                Frames(40); // the scanner sweeps the registry
                int scans = Count("MapSight", "Scans");
                // Moving 60 m along x counts as moving far.
                player.position = home + new Vector3(60f, 0f, 0f);
                Frames(20);
                Assert.True(Count("MapSight", "Scans") > scans); // moving far rescans at once
                // Of the three, only the copper and tin rocks end up in Seen; the plain "Rock"
                // does not. Where keeps Seen's order, restricted to these three.
                Assert.Equal(new[] { placed[0], placed[2] }, F("MapSight", "Seen").GetValue<List<Destructible>>().Where(placed.Contains));
                Assert.Same(registry, F("Registry", "Destructibles").GetValue());
                scans = Count("MapSight", "Scans");
                Frames(240); // standing still: the mod's 1 s rescans wait
                Assert.Equal(scans, Count("MapSight", "Scans"));
            }
            finally
            {
                player.position = home;
                foreach (Destructible d in placed) Object.Destroy(d.gameObject);
            }

            // The closed-map pacing below only applies when the large map is not open.
            Assert.NotEqual(Minimap.MapMode.Large, map.m_mode);
            int zoneScans = Count("UI.MonolithZones", "Scans");
            Frames(240); // the mod scans ten times a second; closed-map scans come 0.5-2 s apart
            // 240 frames with the map closed must give between 1 and 4 zone scans.
            Assert.InRange(Count("UI.MonolithZones", "Scans") - zoneScans, 1, 4);
            zoneScans = Count("UI.MonolithZones", "Scans");
            // The loop steps one frame at a time, up to 200 frames, until the next scan lands. The
            // scan after it must then be scheduled more than 1 s away.
            for (int i = 0; i < 200 && Count("UI.MonolithZones", "Scans") == zoneScans; i++) Frames(1);
            Assert.True(F("UI.MonolithZones", "nextScan").GetValue<float>() > Time.time + 1f);
            map.SetMapMode(Minimap.MapMode.Large);
            try
            {
                zoneScans = Count("UI.MonolithZones", "Scans");
                Frames(2);
                Assert.True(Count("UI.MonolithZones", "Scans") > zoneScans); // opening the map scans at once
                Frames(60);
                // With the large map open, 60 frames must give at least 5 scans.
                Assert.True(Count("UI.MonolithZones", "Scans") - zoneScans >= 5);
            }
            finally
            {
                // The map goes back to small mode even if an assert failed.
                map.SetMapMode(Minimap.MapMode.Small);
            }
        }

        [Fact]
        public void AchievementSavesCoalesceUntilQuietAtMostFifteenSeconds()
        {
            Game game = Game.instance;
            int saves = game.m_profileSaves;
            // Each loop runs 50 frames of 0.04 s, so a key arrives every 2 s. The check at the top
            // of each pass (0, 2, …, 14 s) finds no save, and the 15 s cap writes exactly one
            // before 16 s.
            for (int i = 0; i < 8; i++) // a key every 2 s keeps the debounce running; the cap releases at 15 s
            {
                Assert.Equal(saves, game.m_profileSaves);
                Earn();
                Frames(50, 0.04f);
            }
            Assert.Equal(saves + 1, game.m_profileSaves);

            // Three keys 0.4 s apart, then 70 frames (2.8 s) of quiet: still no save. The next 10
            // frames reach 3.2 s.
            Earn();
            Frames(10, 0.04f);
            Earn();
            Frames(10, 0.04f);
            Earn();
            Frames(70, 0.04f);
            Assert.Equal(saves + 1, game.m_profileSaves);
            Frames(10, 0.04f); // 3 s after the last key, out of combat
            Assert.Equal(saves + 2, game.m_profileSaves);
        }

        [Fact]
        public void HeldAchievementSaveIsWrittenOnDeathShutdownUnloadAndQuit()
        {
            Game game = Game.instance;
            int saves = game.m_profileSaves;
            // Earns a key and runs one frame so a save is scheduled but not yet written. The
            // boundary action must then write exactly one save and reset saveAt to -1. The count
            // carries across calls because saves is pre-incremented.
            void Held(Action boundary)
            {
                Earn();
                Frames(1);
                Assert.Equal(saves, game.m_profileSaves);
                boundary();
                Assert.Equal(++saves, game.m_profileSaves);
                Assert.Equal(-1f, SaveAt);
            }

            Player player = Player.m_localPlayer;
            // A throwaway Player becomes the local player, so the 1000-damage death does not touch
            // the shared game's player. It is swapped back and destroyed in finally.
            var viking = new GameObject("Viking", typeof(Player)).GetComponent<Player>();
            Player.m_localPlayer = viking;
            try
            {
                Held(() => viking.Damage(new HitData { m_damage = 1000f }));
            }
            finally
            {
                Player.m_localPlayer = player;
                Object.Destroy(viking.gameObject);
            }
            try
            {
                Held(() => game.Shutdown(false));
            }
            finally
            {
                Traverse.Create(game).Field("m_shuttingDown").SetValue(false);
            }
            int mark = m_game.Log.Mark;
            Held(() => ZNetScene.instance.Shutdown());
            // The unload writes the coalescing summary exactly once.
            Assert.Single(m_game.Log.Since(mark, "[WorldKeysSaveCoalesce] Coalesced 1 achievement character saves into 1 out-of-combat flushes."));
        }

        [Fact]
        public void TreeWindowTogglesWithoutShowKeepsCraftViewAndSkipsUnchangedRepaints()
        {
            // The fast-toggle setting is read through the plugin's Chainloader entry.
            var setting = Traverse.Create(Chainloader.PluginInfos["exampledev.valheim.meldadex"].Instance.GetType())
                .Field("ConfigEnableFastTreeToggling").GetValue<ConfigEntry<bool>>();
            try
            {
                dynamic window = T("UI.TreeWindow").GetField("Instance").GetValue(null);
                // The slow path runs first, then the fast path, on the same window. Each pass ends
                // by leaving craft mode and closing the window.
                foreach (bool fast in new[] { false, true })
                {
                    setting.Value = fast;
                    try
                    {
                        OpenCloseReopen(window, fast);
                    }
                    finally
                    {
                        window.SetCraftMode(false);
                        window.Close();
                    }
                }
            }
            finally
            {
                setting.Value = true;
            }
        }

        private static void OpenCloseReopen(dynamic w, bool fast)
        {
            GameObject root = w.root;
            Canvas canvas = w.canvas;
            var raycaster = root.GetComponent<GraphicRaycaster>();
            var pulse = (Behaviour)((Transform)w.content).GetComponent(T("UI.Pulse"));
            // Sums the per-tile paint counters across the window's tile list.
            int Paints() => ((IEnumerable)w.tileList).Cast<dynamic>().Sum(t => (int)t.Paints);

            int start = Paints();
            w.OpenNow();
            int painted = Paints() - start;
            w.Close();
            Assert.Equal(fast, root.activeSelf); // Show's own body deactivates the root
            // A fast close keeps the root active but turns off the canvas and the raycaster. A
            // slow close leaves both on under an inactive root.
            Assert.Equal(!fast, canvas.enabled);
            Assert.Equal(!fast, raycaster.enabled);
            Assert.False(pulse.enabled);
            w.OpenNow();
            Assert.True(root.activeSelf && canvas.enabled && raycaster.enabled && pulse.enabled);
            // With painted = 10: reopening with an unchanged view adds nothing on the fast path
            // (start + 10) and a full repaint on the slow path (start + 20).
            Assert.Equal(start + painted * (fast ? 1 : 2), Paints());
            w.lod++; // zooming changes the passive view
            w.Close();
            w.OpenNow();
            // The zoom change forces a repaint on both paths: start + 20 fast, start + 30 slow.
            Assert.Equal(start + painted * (fast ? 2 : 3), Paints());

            w.SetCraftMode(true);
            Transform craftRoot = w.craftRoot;
            w.pendingAreas.Add("north");
            w.Close();
            // Closing always empties the pending area queue.
            Assert.Empty((IEnumerable)w.pendingAreas);
            // Unity's overloaded != reports a destroyed Transform as null. So only the fast path
            // keeps the craft root alive across the close.
            Assert.Equal(fast, craftRoot != null);
            w.OpenNow();
            Assert.True((bool)w.craftMode);
            // The fast reopen reuses the same craft root instance; the slow path builds a new one.
            Assert.Equal(fast, ReferenceEquals(craftRoot, (object)w.craftRoot));
        }
    }
}
