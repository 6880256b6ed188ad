/*
 * Connects the prewarm engine in DynamicCombatGraphPrewarm to this plug-in's settings and to the
 * game's spawn and unload events. ApplyDynamicPatches runs first: it sets the engine's delegates
 * and adds a postfix to Player.OnSpawned. Each time the local player spawns, the postfix fills in
 * the Path of Valheiman stages and providers and starts a session. OnWorldUnload writes the
 * variant manifest and then ends the session. Everything from that mod is found by type and field
 * name through reflection, so if a name is missing that step adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// Drives DynamicCombatGraphPrewarm: wires the "02. Combat & World Warmups" settings to its
    /// hooks, starts a session when the local player spawns and ends it on world unload. The Path of
    /// Valheiman stages (core caches, monolith dome, altars, loot sounds and chest loot tables) are
    /// read from that mod by name and run only when it is loaded.
    /// </summary>
    internal static class CalvatoCombatPrewarmBridge
    {
        /// <summary>
        /// Each stage appends prefabs to the list it is given and returns how many it added. The
        /// first stage instead returns the int result of BuildTables, or 0 when that method cannot
        /// be found.
        /// </summary>
        private static readonly Func<List<GameObject>, int>[] CoreStages =
        {
            roots => Convert.ToInt32(AccessTools.Method("PassiveTree.Ascendancy:BuildTables")?.Invoke(null, null) ?? 0),
            roots => AddPrefabs(roots, ReadStatic("PassiveTree.UI.AilmentHud", "IconPrefab")),
            roots => AddPrefabs(roots, ReadStatic("PassiveTree.Loot.LootBeam", "Prefab")),
            roots => AddPrefabs(roots, ReadStatic("PassiveTree.ImpactEffects", "Prefabs"))
        };

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            // With a null Harmony instance nothing is wired, so the engine keeps whatever
            // delegates it had before.
            if (harmony == null) return;

            // These are lambdas rather than copied values, so each one reads its setting again
            // every time the engine calls it, and a change takes effect without calling this
            // method again.
            DynamicCombatGraphPrewarm.IsMasterEnabled = () => Plugin.ConfigEnabled.Value;
            DynamicCombatGraphPrewarm.IsDynamicGraphEnabled = () => Plugin.ConfigEnableDynamicCombatPrewarm.Value;
            DynamicCombatGraphPrewarm.IsBiomeGraphEnabled = () => Plugin.ConfigEnableBiomeCreaturePrewarm.Value;
            DynamicCombatGraphPrewarm.IsSceneShaderVariantWarmupEnabled = () => Plugin.ConfigEnableSceneShaderWarmup.Value;
            DynamicCombatGraphPrewarm.IsCombatUiGlyphPrewarmEnabled = () => Plugin.ConfigEnableCombatTextWarmup.Value;
            DynamicCombatGraphPrewarm.IsShaderVariantManifestEnabled = () => Plugin.ConfigEnablePersistentShaderCache.Value;
            DynamicCombatGraphPrewarm.IsWeatherShaderResyncEnabled = () => Plugin.ConfigEnableWeatherLightingResync.Value;
            DynamicCombatGraphPrewarm.IsAltarSoftRefPrewarmEnabled = () => Plugin.ConfigEnableAltarAssetPreload.Value;
            DynamicCombatGraphPrewarm.IsSmallAudioSweepEnabled = () => Plugin.ConfigEnableSmallAudioSweep.Value;
            DynamicCombatGraphPrewarm.IsUiAnvilMaterialPrewarmEnabled = () => Plugin.ConfigEnableUiMaterialWarmup.Value;
            DynamicCombatGraphPrewarm.GetLiveMaterialsPerFrame = () => Plugin.ConfigLivePrewarmMaterialsPerFrame.Value;
            DynamicCombatGraphPrewarm.GetMaxMaterialsPerSession = () => Plugin.ConfigMaxSessionPrewarmMaterials.Value;
            DynamicCombatGraphPrewarm.GetMaxSessionShaderVariants = () => Plugin.ConfigMaxSessionShaderVariants.Value;
            DynamicCombatGraphPrewarm.GetMaxManifestShaderVariants = () => Plugin.ConfigMaxCachedShaderVariants.Value;
            DynamicCombatGraphPrewarm.GetMaxSmallAudioClips = () => Plugin.ConfigMaxSmallAudioClips.Value;

            DynamicCombatGraphPrewarm.LogInfo = msg => Plugin.Log?.LogInfo(msg);
            DynamicCombatGraphPrewarm.OnSignificantEvent = DiagnosticsTracer.RecordEvent;
            // The manifest lives in the BepInEx config folder, named after the plug-in GUID with
            // ".shadervariants.txt" added.
            DynamicCombatGraphPrewarm.GetManifestFilePath = () => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".shadervariants.txt");
            DynamicCombatGraphPrewarm.GetManifestHeader = BuildManifestHeader;
            DynamicCombatGraphPrewarm.GetTargetFrameBudgetMs = () => WorldStreamingBudget.GetActiveTargetFrameMs();
            DynamicCombatGraphPrewarm.GetMainThreadFrameMs = Plugin.GetElapsedFrameMainThreadMs;

            // Turning the master switch off ends the running session; the next world load starts anew.
            Plugin.ConfigEnabled.SettingChanged += (s, e) =>
            {
                if (!Plugin.ConfigEnabled.Value) DynamicCombatGraphPrewarm.OnWorldUnload();
            };

            // If patching fails, only a warning is logged. The delegates set above stay in place,
            // but no session starts on spawn.
            try
            {
                harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned", new[] { typeof(bool) }),
                    postfix: new HarmonyMethod(typeof(CalvatoCombatPrewarmBridge), nameof(PlayerOnSpawnedPostfix)));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[CalvatoCombatPrewarm] Spawn hook notice: " + ex.Message);
            }
        }

        /// <summary>
        /// The world exit writes the manifest before the per-world state is cleared.
        /// </summary>
        internal static void OnWorldUnload()
        {
            // The flush must come first, because the engine's unload clears the per-world state
            // that the manifest is written from.
            DynamicCombatGraphPrewarm.FlushManifestToDisk();
            DynamicCombatGraphPrewarm.OnWorldUnload();
        }

        /// <summary>
        /// The Path of Valheiman settings are read here, so they take effect on the next world load.
        /// </summary>
        private static void PlayerOnSpawnedPostfix(Player __instance)
        {
            // Spawns of players other than the local one are ignored. Plugin.Instance must exist
            // because StartSession is given it.
            if (__instance == null || __instance != Player.m_localPlayer || Plugin.Instance == null) return;

            bool calvato = Plugin.IsCalvatoLoaded;
            bool audioAndLoot = calvato && Plugin.ConfigEnableCalvatoAudioAndLootTables.Value;
            // A null stage list tells the engine to skip the core stages when the mod is absent or
            // the setting is off.
            DynamicCombatGraphPrewarm.CoreStages = calvato && Plugin.ConfigEnableCoreCalvatoPrewarm.Value ? CoreStages : null;
            DynamicCombatGraphPrewarm.ExtraSpawnPrefabsProvider = calvato && Plugin.ConfigEnableMonolithDomePrewarm.Value
                ? roots =>
                {
                    AddPrefabs(roots, ReadStatic("PassiveTree.Monolith.MonolithDome", "Dome"));
                    AddPrefabs(roots, ReadStatic("PassiveTree.Monolith.MonolithDome", "ShieldGenerator"));
                }
                : (Action<List<GameObject>>)null;
            // The altar provider depends only on the mod being loaded. Whether altar preloading
            // actually runs is decided by IsAltarSoftRefPrewarmEnabled.
            DynamicCombatGraphPrewarm.AltarSoftRefProvider = calvato
                ? refs =>
                {
                    // Models are added only when the field holds exactly a
                    // List<SoftReference<GameObject>>. Any other type, or a missing field, adds
                    // nothing.
                    if (ReadStatic("PassiveTree.Altars", "Models") is List<SoftReference<GameObject>> models) refs.AddRange(models);
                }
                : (Action<List<SoftReference<GameObject>>>)null;
            // A new step is built on every spawn, so each session's closure starts again from the
            // first clip.
            DynamicCombatGraphPrewarm.ExtraQuietAudioStep = audioAndLoot ? NewLootSoundStep() : null;
            DynamicCombatGraphPrewarm.ExtraLootTablePrewarm = audioAndLoot ? PrepareChestLootTable : (Func<Heightmap.Biome, string>)null;

            DynamicCombatGraphPrewarm.StartSession(Plugin.Instance);
        }

        /// <summary>
        /// Loads the mod's loot sounds, at most four per quiet slice and within the slice budget.
        /// </summary>
        private static DynamicCombatGraphPrewarm.QuietAudioStepDelegate NewLootSoundStep()
        {
            AudioClip[] clips = null;
            int next = 0;
            return (double maxSliceMs, ref int scanned, ref int loaded) =>
            {
                // The clips are read on the first call. A missing field becomes an empty array, so
                // that call returns false straight away.
                if (clips == null) clips = ReadStatic("PassiveTree.Loot.LootSounds", "Clips") as AudioClip[] ?? new AudioClip[0];
                long start = Stopwatch.GetTimestamp();
                // The index advances even for null clips. Each call handles at most four entries,
                // and one that ends early still counts the clip it finished.
                for (int n = 0; n < 4 && next < clips.Length; n++)
                {
                    AudioClip clip = clips[next++];
                    scanned++;
                    // loaded counts only clips that were unloaded and for which LoadAudioData
                    // succeeded. scanned counts every entry visited.
                    if (clip != null && clip.loadState == AudioDataLoadState.Unloaded && clip.LoadAudioData()) loaded++;
                    // Timestamp ticks are converted to milliseconds. For example, with a frequency
                    // of 10,000,000, 25,000 ticks give 2.5 ms, which stops the loop when
                    // maxSliceMs is 2. The check comes after the load, so each call handles at
                    // least one clip.
                    if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= maxSliceMs) break;
                }
                // True tells the caller that clips remain and the step should be called again.
                return next < clips.Length;
            };
        }

        private static string PrepareChestLootTable(Heightmap.Biome biome)
        {
            MethodInfo build = AccessTools.Method("PassiveTree.Loot.ChestLoot:BuildTable");
            if (build == null) return "skipped(missing)";
            // A table of 12 entries for Meadows gives "Meadows:12 entries".
            return biome + ":" + build.Invoke(null, new object[] { biome }) + " entries";
        }

        /// <summary>
        /// Game version, loaded plug-ins and graphics device: a change to any of them discards the
        /// manifest written before.
        /// </summary>
        private static string BuildManifestHeader()
        {
            var mods = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> info in Chainloader.PluginInfos)
                mods.Add(info.Key + "@" + info.Value.Metadata?.Version);
            // Sorting keeps the header the same whatever order the plug-ins were loaded in.
            mods.Sort(StringComparer.Ordinal);
            // A plug-in with no metadata appears as "guid@" with an empty version.
            return "MeldaDexShaderVariants/1 game=" + Version.GetVersionString(false) + " mods=" + string.Join(",", mods) +
                " gpu=" + SystemInfo.graphicsDeviceName + "|" + SystemInfo.graphicsDeviceVersion;
        }

        private static object ReadStatic(string typeName, string fieldName)
        {
            Type type = AccessTools.TypeByName(typeName);
            FieldInfo field = type != null ? AccessTools.Field(type, fieldName) : null;
            // Only static fields can be read, because GetValue is passed null. A missing type or
            // field gives null, and callers treat that as nothing to add.
            return field != null ? field.GetValue(null) : null;
        }

        private static int AddPrefabs(List<GameObject> roots, object prefabs)
        {
            int before = roots.Count;
            // The second test uses Unity's overloaded null check, so a destroyed object is not
            // added.
            if (prefabs is GameObject single && single != null) roots.Add(single);
            else if (prefabs is IEnumerable<GameObject> list)
                foreach (GameObject prefab in list)
                    if (prefab != null) roots.Add(prefab);
            // This returns the number actually added. For example, an array of three prefabs with
            // one null adds 2.
            return roots.Count - before;
        }
    }
}
