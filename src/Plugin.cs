/*
 * Entry point of a BepInEx plugin for Valheim. Awake decides whether to run at all: it steps aside
 * if a conflicting plugin GUID is present, binds every config entry, detects the Calvato plugin,
 * and runs version and method-signature checks. Only after those checks pass does it apply Harmony
 * patches through a fixed series of bridge classes, and the Calvato-only group runs only when that
 * plugin was detected. Static state (Log, HarmonyInstance, IsPluginActive, the ConfigEntry fields)
 * is shared with those classes. A small per-frame clock, fed from FixedUpdate and Update, lets
 * other code ask how long the current frame has been running and how many fixed steps it
 * contained.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MeldaDex
{
    /// <summary>
    /// Path of Valheiman Performance Boosts (Core)
    /// A standalone performance booster for Valheim and Path of Valheiman.
    /// 
    /// - Soft-depends on Path of Valheiman, Valheim AVX and Jotunn so they load first.
    /// - Path of Valheiman-specific modules are only patched when Path of Valheiman is detected.
    /// - Steps aside cleanly if the companion bridge mod is present or if the game or a supported mod
    ///   has an unverified update (unless untested versions are allowed in settings).
    /// </summary>
    [BepInPlugin("exampledev.valheim.meldadex", "Path of Valheiman Performance Boosts", "1.0.0")]
    [BepInDependency("povdev.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.avxdev.valheimavx", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // ---------------------------------------------------------------------
        // Plugin Metadata & Constants
        // ---------------------------------------------------------------------
        public const string PluginGuid = "exampledev.valheim.meldadex";
        /// <summary>
        /// The BepInPlugin attribute above repeats these values as literals, so editing a constant
        /// here does not change what BepInEx registers. PluginGuid is also the Harmony instance id,
        /// and PluginName and PluginVersion appear only in log text.
        /// </summary>
        public const string PluginName = "Path of Valheiman Performance Boosts";
        public const string PluginVersion = "1.0.0";

        public const string TargetValheimVersion = "1.0.21";
        /// <summary>
        /// Display text only, inserted into log and step-aside messages. The lower end of this
        /// range is never checked anywhere in this file.
        /// </summary>
        public const string TargetCalvatoVersion = "6.0.10 - 6.0.15";
        /// <summary>
        /// Display text for messages. The enforced bound is the System.Version(1, 1, 27) in
        /// CheckVersionInterference, and that check runs only when at least one AVX cooperation
        /// toggle is on.
        /// </summary>
        public const string TargetAvxVersion = "1.1.17 - 1.1.27";

        /// <summary>
        /// Target value for MigrateConfigSchema. A stored ConfigSchemaVersion below this is raised
        /// to it, and one above it is left untouched.
        /// </summary>
        private const int CurrentConfigSchemaVersion = 1;

        // ---------------------------------------------------------------------
        // State & Configuration
        // ---------------------------------------------------------------------
        internal static Plugin Instance;
        /// <summary>
        /// Assigned from BepInEx's Logger at the start of Awake, so it is null only before Awake
        /// runs. The delegates handed to BuildCapabilityGate still check it for null before
        /// logging.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created only once every compatibility check has passed. It stays null whenever Awake
        /// returns early, so any code that patches through it must run after Awake's patch block.
        /// </summary>
        internal static Harmony HarmonyInstance;
        /// <summary>
        /// Becomes true only after every patch call in Awake has returned without throwing. Start,
        /// FixedUpdate, Update, LateUpdate, OnApplicationQuit and the Smart Depth Refresh handler
        /// all return at once while it is false.
        /// </summary>
        internal static bool IsPluginActive = false;
        /// <summary>
        /// Set in Awake from either the plugin GUID or the assembly name. It decides both which
        /// bridge classes are patched and what Start sets up.
        /// </summary>
        internal static bool IsCalvatoLoaded = false;

        // ---------------------------------------------------------------------
        // Configuration Entries
        // ---------------------------------------------------------------------
        public static ConfigEntry<bool> ConfigEnabled;
        /// <summary>
        /// Every ConfigEntry field is null until BindConfiguration runs. When Awake steps aside for
        /// the bridge plugin, BindConfiguration is never called, so these fields stay null. This is
        /// why several readers treat a null entry as its default.
        /// </summary>
        public static ConfigEntry<bool> ConfigAllowUntestedVersions;
        /// <summary>
        /// Hidden from the settings UI (Browsable = false) and read only by MigrateConfigSchema.
        /// </summary>
        public static ConfigEntry<int> ConfigSchemaVersion;

        // Post-Spawn Cache Prewarm
        public static ConfigEntry<bool> ConfigEnableBackgroundCodeWarmup;
        public static ConfigEntry<bool> ConfigEnableCoreCalvatoPrewarm;
        public static ConfigEntry<bool> ConfigEnableDynamicCombatPrewarm;
        public static ConfigEntry<bool> ConfigEnableBiomeCreaturePrewarm;
        public static ConfigEntry<bool> ConfigEnableSceneShaderWarmup;
        public static ConfigEntry<int> ConfigMaxSessionShaderVariants;
        public static ConfigEntry<bool> ConfigEnablePersistentShaderCache;
        public static ConfigEntry<int> ConfigMaxCachedShaderVariants;
        public static ConfigEntry<bool> ConfigEnableWeatherLightingResync;

        // Feature Hotspots
        public static ConfigEntry<bool> ConfigEnableMonolithDomePrewarm;
        public static ConfigEntry<bool> ConfigEnableAltarAssetPreload;
        public static ConfigEntry<bool> ConfigEnableCalvatoAudioAndLootTables;
        public static ConfigEntry<bool> ConfigEnableSmallAudioSweep;
        public static ConfigEntry<int> ConfigMaxSmallAudioClips;
        public static ConfigEntry<bool> ConfigEnableCombatTextWarmup;
        public static ConfigEntry<bool> ConfigEnableUiMaterialWarmup;
        public static ConfigEntry<int> ConfigLivePrewarmMaterialsPerFrame;
        public static ConfigEntry<int> ConfigMaxSessionPrewarmMaterials;

        // Remaining Combat & Prewarm Optimizations
        public static ConfigEntry<bool> ConfigEnableBuildAwareHookGating;
        public static ConfigEntry<bool> ConfigEnableMultiShotBurstCache;
        public static ConfigEntry<bool> ConfigEnableHitEffectLimiter;
        public static ConfigEntry<bool> ConfigAllowSoloTransientEffectLimit;
        public static ConfigEntry<int> ConfigMaxIdenticalEffectsPerFrame;
        public static ConfigEntry<float> ConfigEffectLimitRadiusMeters;

        // UI & Solo Pacing Optimizations
        public static ConfigEntry<bool> ConfigEnableFastTreeToggling;
        public static ConfigEntry<bool> ConfigEnableMinimapSpikeGuard;

        // Adaptive Pacing & Solo Split Optimizations
        public static ConfigEntry<bool> ConfigEnableAdaptiveWorldStreaming;
        public static ConfigEntry<float> ConfigNearFieldPriorityDistance;
        public static ConfigEntry<int> ConfigMaxObjectsPerFrameHighHeadroom;
        public static ConfigEntry<int> ConfigMaxObjectsPerFrameHeavyLoad;
        public static ConfigEntry<bool> ConfigEnableSoloCreateRemoveSplit;

        // Camera Depth Pacing & Passive Save Optimizations
        public static ConfigEntry<bool> ConfigEnableSmartDepthRefresh;
        public static ConfigEntry<float> ConfigDepthRefreshMoveDistance;
        public static ConfigEntry<float> ConfigDepthRefreshIdleInterval;
        public static ConfigEntry<bool> ConfigEnableDeferredAchievementSaves;
        public static ConfigEntry<bool> ConfigEnableCalvatoUpdateStagger;
        public static ConfigEntry<bool> ConfigEnableTimerPhaseSpread;
        public static ConfigEntry<bool> ConfigEnableSoloNetworkStanddown;
        public static ConfigEntry<bool> ConfigEnableStartupBuildToolPrewarm;

        // AVX Cooperation Bridge (Smart Precedence)
        public static ConfigEntry<bool> ConfigEnableAvxSceneCreationCoop;
        public static ConfigEntry<bool> ConfigEnableAvxSceneRemovalCoop;
        public static ConfigEntry<bool> ConfigEnableAvxTerrainCoop;
        public static ConfigEntry<bool> ConfigEnableAvxDungeonStreamingCoop;
        public static ConfigEntry<bool> ConfigEnableAvxDungeonRoomCoop;
        public static ConfigEntry<bool> ConfigEnableAvxAiSenseCoop;
        public static ConfigEntry<bool> ConfigEnableAvxMinimapFogCoop;
        public static ConfigEntry<bool> ConfigEnableAvxGrassGroundCoop;
        public static ConfigEntry<bool> ConfigEnableAvxProfilerCrashShield;

        // Diagnostics & Spike Loggers
        public static ConfigEntry<bool> ConfigEnableCombatSpikeLogger;
        public static ConfigEntry<bool> ConfigEnableGeneralHitchLogger;
        public static ConfigEntry<float> ConfigSpikeLogThresholdMs;

        // ---------------------------------------------------------------------
        // Reusable Frame Clock
        // ---------------------------------------------------------------------
        internal static int LastDepthRenderFrame = -1;
        /// <summary>
        /// The -1 start value can never equal Time.frameCount. Until a frame is recorded here,
        /// IsDepthRenderActiveThisFrame therefore falls through to the scheduler's answer.
        /// LastDepthRenderMs starts at 15 ms until a measurement replaces it.
        /// </summary>
        internal static float LastDepthRenderMs = 15f;

        /// <summary>
        /// The frame index of the last FixedUpdate, together with the number of FixedUpdate calls
        /// seen in that frame. The count is only meaningful while _fixedUpdateFrame equals the
        /// current frame.
        /// </summary>
        private static int _fixedUpdateFrame = -1;
        private static int _fixedStepsInCurrentFrame = 0;

        /// <summary>
        /// A frame index of -1 and a tick count of 0 mean no mark has been taken yet.
        /// GetElapsedFrameMainThreadMs returns 0 in that state.
        /// </summary>
        private static int _frameStartFrame = -1;
        private static long _frameStartTicks = 0L;

        /// <summary>
        /// Both FixedUpdate and Update call this method. Only the first call in a given frame
        /// records a timestamp, and later calls in the same frame do nothing. When a frame has
        /// fixed steps, Unity runs FixedUpdate before Update, so the mark is taken at the first
        /// fixed step rather than at Update.
        /// </summary>
        internal static void MarkFrameStartIfNeeded()
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame != _frameStartFrame)
            {
                _frameStartFrame = frame;
                _frameStartTicks = System.Diagnostics.Stopwatch.GetTimestamp();

                // The tracer is notified at most once per frame, and only while it reports itself
                // active.
                if (DiagnosticsTracer.IsActive)
                {
                    DiagnosticsTracer.OnFrameStart();
                }
            }
        }

        /// <summary>
        /// Milliseconds since this frame's mark, found from Stopwatch ticks. For example, with a
        /// Frequency of 10,000,000 and 25,000 elapsed ticks, the result is 25,000 * 1000.0 /
        /// 10,000,000 = 2.5 ms. The 1000.0 literal makes the arithmetic double, so short spans are
        /// not truncated to zero.
        /// </summary>
        internal static double GetElapsedFrameMainThreadMs()
        {
            // If the mark belongs to an earlier frame, or no mark was ever taken, the result is 0
            // rather than a time spanning several frames.
            if (_frameStartFrame != UnityEngine.Time.frameCount || _frameStartTicks <= 0L)
                return 0.0;

            long ticksNow = System.Diagnostics.Stopwatch.GetTimestamp();
            return (ticksNow - _frameStartTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// The number of FixedUpdate calls counted so far in the current frame. If the previous
        /// frame had three steps and the current frame has had none yet, this returns 0, not 3.
        /// Steps are only counted while the plugin is active.
        /// </summary>
        internal static int GetFixedStepsThisFrame()
        {
            if (_fixedUpdateFrame != UnityEngine.Time.frameCount)
                return 0;
            return _fixedStepsInCurrentFrame;
        }

        /// <summary>
        /// True when a depth render was recorded for this exact frame, or when the LateUpdate
        /// scheduler reports it as due this frame.
        /// </summary>
        internal static bool IsDepthRenderActiveThisFrame()
        {
            if (UnityEngine.Time.frameCount == LastDepthRenderFrame)
                return true;

            // Check if LateUpdate scheduler has scheduled depth for this frame
            return DepthCameraLateUpdateScheduler.IsDueThisFrame();
        }

        /// <summary>
        /// Returns true if an assembly with the given simple name (such as "Jotunn" or "PathOfValheiman")
        /// has been loaded into the current process application domain.
        /// </summary>
        internal static bool IsAssemblyLoaded(string assemblySimpleName)
        {
            // A null or empty name is rejected before the scan, so it never matches an assembly.
            if (string.IsNullOrEmpty(assemblySimpleName))
                return false;

            // A linear scan over every loaded assembly on each call. Names are compared with
            // OrdinalIgnoreCase, so "pathofvalheiman" matches the "PathOfValheiman" assembly.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    // If GetName throws for an assembly, the catch skips that entry and continues,
                    // so one unreadable assembly does not stop the search.
                    if (string.Equals(assemblies[i].GetName().Name, assemblySimpleName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the loaded Assembly object for the given simple assembly name, or null if not found.
        /// </summary>
        internal static Assembly FindLoadedAssembly(string assemblySimpleName)
        {
            // Uses the same matching rules as IsAssemblyLoaded, so IsAssemblyLoaded(n) is
            // equivalent to FindLoadedAssembly(n) != null. If two loaded assemblies share a simple
            // name, the first one in GetAssemblies order is returned.
            if (string.IsNullOrEmpty(assemblySimpleName))
                return null;

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    if (string.Equals(assemblies[i].GetName().Name, assemblySimpleName, StringComparison.OrdinalIgnoreCase))
                        return assemblies[i];
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }

        private void Awake()
        {
            // Instance and Log are set before any early return, so even the step-aside paths below
            // can write to the log.
            Instance = this;
            Log = Logger;
            // Reset to false so that it becomes true only through the final line of the patch
            // block.
            IsPluginActive = false;

            // Detect if our other mod is installed. If it is, step aside entirely to prevent overlapping optimizations.
            if (Chainloader.PluginInfos.ContainsKey("exampledev.valheim.avx_calvato_bridge"))
            {
                Log.LogWarning("Detected 'exampledev.valheim.avx_calvato_bridge' (Exampledev Valheim AVX CalvaTo Bridge) in this profile. " +
                               "Both mods cannot run together because they manage the same optimizations. " +
                               "Path of Valheiman Performance Boosts is stepping aside cleanly with zero patches applied.");
                return;
            }

            // 1. Bind Configuration
            BindConfiguration();

            // ConfigEnabled is read only once here. Turning it on later at runtime does not apply
            // any patches; patches are applied only during Awake.
            if (!ConfigEnabled.Value)
            {
                Log.LogInfo("Path of Valheiman Performance Boosts is turned off in settings.");
                return;
            }

            // 2. Resolve target environment versions
            IsCalvatoLoaded = Chainloader.PluginInfos.ContainsKey("povdev.pathofvalheiman") || IsAssemblyLoaded("PathOfValheiman");
            // Runs before CheckVersionInterference, which asks AvxCooperationManager whether any
            // AVX toggle is on. IsCalvatoLoaded is set just above from either the BepInEx GUID or the
            // assembly name, so either one is enough to count as loaded.
            AvxCooperationManager.InitializeDetection();

            // 3. Run Conditional Compatibility Check
            if (CheckVersionInterference(out string reason))
            {
                // CheckVersionInterference returns true with a reason at the first stage that
                // fails or throws. With AllowUntestedVersions off, the plugin prints the console
                // notice and stops before any Harmony instance is created. With it on, the reason
                // is only logged and patching continues.
                if (!ConfigAllowUntestedVersions.Value)
                {
                    PrintGreenCompatibilityNotice(reason);
                    Log.LogWarning($"Stepping aside cleanly due to updated environment: {reason}");
                    return;
                }
                else
                {
                    Log.LogWarning($"Updated environment detected ({reason}), but AllowUntestedVersions=true is set. Proceeding with caution.");
                }
            }

            // 4. Apply Safe Harmony Patches
            try
            {
                // PatchAll first applies the attribute-based patch classes in this assembly, and
                // then the manual ApplyDynamicPatches calls run in the order written. If any call
                // throws, the calls after it are skipped, the catch only logs the error, and
                // IsPluginActive stays false, so the Unity callbacks below do nothing.
                HarmonyInstance = new Harmony(PluginGuid);
                HarmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
                AvxCooperationManager.ApplyDynamicPatches(HarmonyInstance);
                DepthCameraLateUpdateScheduler.ApplyTerraformHooks(HarmonyInstance);
                WorldUnloadLifecycleBridge.ApplyDynamicPatches(HarmonyInstance);
                WorldStreamingBudget.ApplyCreateObjectsSortedPatch(HarmonyInstance);
                ZNetSceneEvenOddSplitBridge.ApplyDynamicPatches(HarmonyInstance);
                SoloMultiplayerStanddownPatch.ApplyDynamicPatches(HarmonyInstance);
                CombatJitWarmupBridge.ApplyDynamicPatches(HarmonyInstance);
                CalvatoCombatPrewarmBridge.ApplyDynamicPatches(HarmonyInstance);
                DynamicCombatGraphPrewarm.ApplyDynamicPatches(HarmonyInstance);
                CombatBurstSmoothingBridge.ApplyDynamicPatches(HarmonyInstance);

                // This group runs only when the Calvato plugin was detected. It starts by wiring
                // BuildCapabilityGate's delegates, before that class patches anything.
                if (IsCalvatoLoaded)
                {
                    // Register CalvaTo BuildCapabilityGate callbacks
                    BuildCapabilityGate.IsEnabled = () =>
                        (ConfigEnabled == null || ConfigEnabled.Value) &&
                        (ConfigEnableBuildAwareHookGating == null || ConfigEnableBuildAwareHookGating.Value);

                    // Log messages are routed through this plugin's log source and dropped if Log
                    // is null.
                    BuildCapabilityGate.LogInfo = (msg) =>
                    {
                        if (Log != null) Log.LogInfo(msg);
                    };

                    BuildCapabilityGate.LogWarning = (msg) =>
                    {
                        if (Log != null) Log.LogWarning(msg);
                    };

                    BuildCapabilityGate.ApplyDynamicPatches(HarmonyInstance);
                    CombatHotPathOptimizationBridge.ApplyDynamicPatches(HarmonyInstance);
                    CalvatoPlayerUpdatePacingBridge.ApplyDynamicPatches(HarmonyInstance);
                    TreeWindowFastToggleBridge.ApplyDynamicPatches(HarmonyInstance);
                    CalvatoMinimapSpikeEliminatorPatch.ApplyDynamicPatches(HarmonyInstance);
                    CalvatoWorldKeysSaveCoalesceBridge.ApplyDynamicPatches(HarmonyInstance);
                    CalvatoLifecycleAndBuildToolBridge.ApplyDynamicPatches(HarmonyInstance);
                }
                else
                {
                    Log.LogInfo("Path of Valheiman was not detected; skipping Path of Valheiman-specific modules while keeping vanilla-safe performance boosts active.");
                }

                // Apply diagnostics instrumentation last, after every other bridge has been patched.
                DiagnosticsTracer.ApplyDynamicPatches(HarmonyInstance);

                // Reached only if every patch call above returned normally. Diagnostics patching
                // is therefore finished before the plugin counts as active.
                IsPluginActive = true;
                Log.LogInfo("Pure performance mode active (zero changes to Path of Valheiman gameplay, balance, or architecture).");
                // Reports both the verified baseline strings and the detection results, so a log
                // shows at a glance which optional modules were considered.
                Log.LogInfo($"Loaded [{PluginName} v{PluginVersion}] (Verified baseline: Valheim {TargetValheimVersion}, Path of Valheiman {TargetCalvatoVersion}, optional Valheim AVX {TargetAvxVersion}; CalvaTo detected={(IsCalvatoLoaded ? "Yes" : "No")}, AVX detected={(AvxCooperationManager.IsAvxLoaded ? "Yes" : "No")}).");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to initialize {PluginName}: {ex}");
            }
        }

        /// <summary>
        /// Binds every setting in six sections; the numeric prefixes on the section names sort them
        /// into tabs. Bind returns the value stored in the config file when one exists, and
        /// otherwise the default given here. The finally block restores the previous autosave flag
        /// and writes the file once, even if a Bind call throws partway through.
        /// </summary>
        private void BindConfiguration()
        {
            // Temporarily disable autosave on every change to prevent a blocking disk write per setting on first launch.
            // Save once at the end instead.
            bool previousSaveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            try
            {
                // Tab 1 : General
                ConfigEnabled = Config.Bind("01. General", "Enabled", true,
                    new ConfigDescription("Master switch to turn all performance boosts on or off. Runs purely behind the scenes for smoother FPS and fewer stutters without altering Path of Valheiman's core gameplay, balance, or design. Default: On. Requires game restart for full effect.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "Enable Performance Boosts" }));

                ConfigAllowUntestedVersions = Config.Bind("01. General", "AllowUntestedVersions", false,
                    new ConfigDescription("When Off, the mod steps aside safely if Valheim or Path of Valheiman receives an unverified major update so your game stays stable. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "Allow Untested Game or Mod Updates" }));

                // The default of 1 equals CurrentConfigSchemaVersion, so a freshly created file
                // needs no migration.
                ConfigSchemaVersion = Config.Bind("01. General", "ConfigSchemaVersion", 1,
                    new ConfigDescription("Internal settings format version used to safely upgrade untouched default values on future updates. Default: 1. Managed automatically.",
                        null, new ConfigurationManagerAttributes { Order = 1, DispName = "Settings Schema Version", Browsable = false }));

                // Tab 2 : Combat & World Warmups
                ConfigEnableBackgroundCodeWarmup = Config.Bind("02. Combat & World Warmups", "EnableBackgroundCodeWarmup", true,
                    new ConfigDescription("Prepares combat, UI, crafting, and encounter code in the background while you are on the main menu to prevent first-hit and first-menu freezes. Default: On. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "Background Startup Code Warmup" }));

                ConfigEnableCoreCalvatoPrewarm = Config.Bind("02. Combat & World Warmups", "EnableCoreCalvatoPrewarm", true,
                    new ConfigDescription("Prepares one-time Path of Valheiman combat tables, status icons, and loot beam effects during calm moments right after you enter the world. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 95, DispName = "Core Path of Valheiman Cache Warmup" }));

                ConfigEnableDynamicCombatPrewarm = Config.Bind("02. Combat & World Warmups", "EnableDynamicCombatPrewarm", true,
                    new ConfigDescription("Automatically scans your equipped gear, hotbar, and nearby creatures during calm frames to prepare visual effects and sounds before your first fight. Works in solo and multiplayer. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "Automatic Gear, Enemy & Loot Pre-Warming" }));

                ConfigEnableBiomeCreaturePrewarm = Config.Bind("02. Combat & World Warmups", "EnableBiomeCreaturePrewarm", true,
                    new ConfigDescription("Also prepares enemy attacks, death effects, and loot drops for your current biome when you spawn or travel into a new biome. Default: On. Takes effect on next biome entry or world load.",
                        null, new ConfigurationManagerAttributes { Order = 88, DispName = "  Include Current Biome Enemies & Loot" }));

                ConfigEnableSceneShaderWarmup = Config.Bind("02. Combat & World Warmups", "EnableSceneShaderWarmup", true,
                    new ConfigDescription("Prepares active lighting, shadow, and fog visual effects gradually during calm frames so your graphics card does not pause mid-combat. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 85, DispName = "Smart Lighting, Shadow & Effect Warmup" }));

                // An AcceptableValueRange makes BepInEx clamp values outside 128–2048, so a
                // hand-edited 5000 is read back as 2048.
                ConfigMaxSessionShaderVariants = Config.Bind("02. Combat & World Warmups", "MaxSessionShaderVariants", 768,
                    new ConfigDescription("Caps how many visual effect combinations are prepared per play session to keep graphics memory usage under control. Default: 768. Takes effect immediately.",
                        new AcceptableValueRange<int>(128, 2048), new ConfigurationManagerAttributes { Order = 84, DispName = "  Max Pre-Warmed Visual Effects / Session" }));

                ConfigEnablePersistentShaderCache = Config.Bind("02. Combat & World Warmups", "EnablePersistentShaderCache", true,
                    new ConfigDescription("Saves seen combat and weather visual effects on exit and reloads them calmly on future launches. Automatically resets if Valheim, your mods, or your graphics driver change. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 80, DispName = "Remember Warmed Effects Between Launches" }));

                ConfigMaxCachedShaderVariants = Config.Bind("02. Combat & World Warmups", "MaxCachedShaderVariants", 768,
                    new ConfigDescription("Maximum number of recent visual effect combinations stored in the cache file between sessions. Default: 768. Takes effect on next world exit.",
                        new AcceptableValueRange<int>(128, 2048), new ConfigurationManagerAttributes { Order = 79, DispName = "  Max Saved Visual Effects in Cache" }));

                ConfigEnableWeatherLightingResync = Config.Bind("02. Combat & World Warmups", "EnableWeatherLightingResync", true,
                    new ConfigDescription("Automatically prepares updated visual effects for your active loadout when weather or fog changes (such as storms, mist, or entering dungeons). Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 75, DispName = "Warm Effects on Weather & Lighting Shifts" }));

                ConfigEnableMonolithDomePrewarm = Config.Bind("02. Combat & World Warmups", "EnableMonolithDomePrewarm", true,
                    new ConfigDescription("Prepares Monolith arena dome and shield generator visual effects during calm post-spawn frames to smooth out Monolith activations. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 70, DispName = "Monolith & Shield Dome Warmup" }));

                ConfigEnableAltarAssetPreload = Config.Bind("02. Combat & World Warmups", "EnableAltarAssetPreload", true,
                    new ConfigDescription("Loads altar models used by Path of Valheiman Power, Monolith, and Blight altars in the background after spawning so approaching them does not cause a freeze. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 65, DispName = "Background Altar Model Pre-Loading" }));

                ConfigEnableCalvatoAudioAndLootTables = Config.Bind("02. Combat & World Warmups", "EnableCalvatoAudioAndLootTables", true,
                    new ConfigDescription("Prepares Path of Valheiman loot-drop sounds, biome boss effects, and chest loot tables during calm post-spawn frames. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 60, DispName = "Loot Sound, Boss & Chest Table Warmup" }));

                ConfigEnableSmallAudioSweep = Config.Bind("02. Combat & World Warmups", "EnableSmallAudioSweep", true,
                    new ConfigDescription("Gradually pre-loads short unloaded sound clips (12 seconds or shorter, under 32 MB total) during calm frames to prevent first-play audio stutters. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 55, DispName = "Pre-Load Small Sound Effects" }));

                // Zero is inside the allowed range, and its description defines 0 as skipping the
                // audio sweep.
                ConfigMaxSmallAudioClips = Config.Bind("02. Combat & World Warmups", "MaxSmallAudioClips", 128,
                    new ConfigDescription("Maximum number of small sound clips pre-loaded per session (set to 0 to skip). Default: 128. Takes effect on next world load.",
                        new AcceptableValueRange<int>(0, 512), new ConfigurationManagerAttributes { Order = 54, DispName = "  Max Pre-Loaded Sound Clips / Session" }));

                ConfigEnableCombatTextWarmup = Config.Bind("02. Combat & World Warmups", "EnableCombatTextWarmup", true,
                    new ConfigDescription("Prepares floating damage numbers and enemy health-bar text on active fonts before your first hit while skipping unused language fonts. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 50, DispName = "Combat Damage Text & HUD Warmup" }));

                ConfigEnableUiMaterialWarmup = Config.Bind("02. Combat & World Warmups", "EnableUiMaterialWarmup", true,
                    new ConfigDescription("Prepares already-loaded inventory and HUD visuals during calm post-spawn frames so menus open smoothly. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 45, DispName = "Inventory & HUD Visual Warmup" }));

                // The range 1–8 keeps this per-frame count from ever being zero, so live warmup
                // always makes progress.
                ConfigLivePrewarmMaterialsPerFrame = Config.Bind("02. Combat & World Warmups", "LivePrewarmMaterialsPerFrame", 2,
                    new ConfigDescription("Controls how many materials are prepared per calm frame during weapon swaps or biome travel. Lower values favor smoother frame pacing. Default: 2. Takes effect immediately.",
                        new AcceptableValueRange<int>(1, 8), new ConfigurationManagerAttributes { Order = 40, DispName = "Live Warmup Speed (Items / Calm Frame)" }));

                ConfigMaxSessionPrewarmMaterials = Config.Bind("02. Combat & World Warmups", "MaxSessionPrewarmMaterials", 384,
                    new ConfigDescription("Upper limit on total materials warmed during a long multi-biome session to keep graphics memory steady. Default: 384. Takes effect immediately.",
                        new AcceptableValueRange<int>(64, 1024), new ConfigurationManagerAttributes { Order = 39, DispName = "Max Warmed Materials / Session" }));

                // Tab 3 : Combat Efficiency
                ConfigEnableBuildAwareHookGating = Config.Bind("03. Combat Efficiency", "EnableBuildAwareHookGating", true,
                    new ConfigDescription("Skips Path of Valheiman combat checks for weapon types, classes, and skills your character is not currently using. Updates instantly when you swap gear or respec, with a 10-second safety window for attacks already in flight. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "Skip Unused Skill & Weapon Checks" }));

                // These handlers are attached during binding, before Awake computes
                // IsCalvatoLoaded. They therefore fire on every change, whether or not the
                // Calvato-only patches were applied.
                ConfigEnableBuildAwareHookGating.SettingChanged += (s, e) =>
                {
                    BuildCapabilityGate.OnConfigChanged();
                };
                // The master switch notifies the gate as well, matching the IsEnabled delegate,
                // which reads ConfigEnabled as well as the gating entry.
                ConfigEnabled.SettingChanged += (s, e) =>
                {
                    BuildCapabilityGate.OnConfigChanged();
                };

                ConfigEnableMultiShotBurstCache = Config.Bind("03. Combat Efficiency", "EnableMultiShotBurstCache", true,
                    new ConfigDescription("Reuses identical weapon stat lookups during a single multi-projectile volley to cut per-shot CPU work with identical damage math. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "Multi-Shot Volley Stat Cache" }));

                ConfigEnableHitEffectLimiter = Config.Bind("03. Combat Efficiency", "EnableHitEffectLimiter", true,
                    new ConfigDescription("Prevents frame drops during dense AoE fights by capping identical overlapping visual and sound hit effects in the same spot on the same frame. Never skips damage, physics, or gameplay objects. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 80, DispName = "Limit Duplicate Overlapping Hit Effects" }));

                ConfigAllowSoloTransientEffectLimit = Config.Bind("03. Combat Efficiency", "AllowSoloTransientEffectLimit", true,
                    new ConfigDescription("In solo play only, also caps duplicate short-lived visual effects like stacked lightning impacts. Automatically turns off in multiplayer so other players never miss effects. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 78, DispName = "  Include Synced Hit Visuals in Solo Play" }));

                ConfigMaxIdenticalEffectsPerFrame = Config.Bind("03. Combat Efficiency", "MaxIdenticalEffectsPerFrame", 4,
                    new ConfigDescription("Maximum number of identical hit visuals allowed inside the overlap radius on a single frame. Default: 4. Takes effect immediately.",
                        new AcceptableValueRange<int>(1, 32), new ConfigurationManagerAttributes { Order = 76, DispName = "  Max Duplicate Hit Effects / Frame" }));

                // The radius is a float clamped to 0.5–16 m. Together with
                // MaxIdenticalEffectsPerFrame (1–32) it defines one duplicate-effect budget.
                ConfigEffectLimitRadiusMeters = Config.Bind("03. Combat Efficiency", "EffectLimitRadiusMeters", 3.0f,
                    new ConfigDescription("Distance in meters within which duplicate same-frame hit visuals count toward the limit. Default: 3.0 m. Takes effect immediately.",
                        new AcceptableValueRange<float>(0.5f, 16.0f), new ConfigurationManagerAttributes { Order = 74, DispName = "  Duplicate Effect Overlap Radius (m)" }));

                // Tab 4 : UI, World & Background Pacing
                ConfigEnableFastTreeToggling = Config.Bind("04. UI, World & Background Pacing", "EnableFastTreeToggling", true,
                    new ConfigDescription("Removes heavy freezes when opening or closing Path of Valheiman's Passive and Craft Trees by keeping the Craft view ready in memory and skipping unneeded UI redraws. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "Instant Skill & Craft Tree Open/Close" }));

                ConfigEnableMinimapSpikeGuard = Config.Bind("04. UI, World & Background Pacing", "EnableMinimapSpikeGuard", true,
                    new ConfigDescription("Stops recurring minimap stutters by skipping unchanged pin rebuilds and pacing distant ore and monolith map scans while the full-screen map is closed. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 95, DispName = "Minimap & Map Pin Spike Guard" }));

                ConfigEnableAdaptiveWorldStreaming = Config.Bind("04. UI, World & Background Pacing", "EnableAdaptiveWorldStreaming", true,
                    new ConfigDescription("Spreads nearby trees, rocks, and buildings smoothly across frames based on your live framerate headroom while loading everything right in front of you first. Automatically yields to Valheim AVX if AVX is installed with AVX cooperation off. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "Smooth World Object Loading" }));

                // The upper bound equals the default, so this distance can only be lowered from 64
                // m, down to 25 m.
                ConfigNearFieldPriorityDistance = Config.Bind("04. UI, World & Background Pacing", "NearFieldPriorityDistance", 64.0f,
                    new ConfigDescription("Objects within this distance load first to prevent visible pop-in while exploring. Default: 64 m. Takes effect immediately.",
                        new AcceptableValueRange<float>(25.0f, 64.0f), new ConfigurationManagerAttributes { Order = 88, DispName = "  Priority Load Distance (m)" }));

                // This is the high-headroom budget. Its range (10–40) sits above the heavy-load
                // range (2–16), but the two ranges are clamped separately.
                ConfigMaxObjectsPerFrameHighHeadroom = Config.Bind("04. UI, World & Background Pacing", "MaxObjectsPerFrameHighHeadroom", 28,
                    new ConfigDescription("Maximum world objects loaded per frame when your framerate has plenty of headroom. Default: 28. Takes effect immediately.",
                        new AcceptableValueRange<int>(10, 40), new ConfigurationManagerAttributes { Order = 86, DispName = "  Max Objects / Frame (Smooth FPS)" }));

                ConfigMaxObjectsPerFrameHeavyLoad = Config.Bind("04. UI, World & Background Pacing", "MaxObjectsPerFrameHeavyLoad", 8,
                    new ConfigDescription("Reduced world object limit per frame when your system is busy to prevent traversal stutters. Default: 8. Takes effect immediately.",
                        new AcceptableValueRange<int>(2, 16), new ConfigurationManagerAttributes { Order = 84, DispName = "  Max Objects / Frame (Heavy Load)" }));

                ConfigEnableSoloCreateRemoveSplit = Config.Bind("04. UI, World & Background Pacing", "EnableSoloCreateRemoveSplit", true,
                    new ConfigDescription("Solo-only: places new world object loading and distant object cleanup on separate frames for smoother pacing. Automatically disables in multiplayer, loading screens, or low FPS. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 80, DispName = "Alternating Load & Cleanup Frames (Solo)" }));

                ConfigEnableSmartDepthRefresh = Config.Bind("04. UI, World & Background Pacing", "EnableSmartDepthRefresh", true,
                    new ConfigDescription("Refreshes water and shoreline depth only when you move, reshape terrain, or after a brief idle timer instead of every second, cutting stationary work by about 75%. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 75, DispName = "Smart Water & Shoreline Refresh" }));

                // Bind typed change listener so Smart Depth Refresh toggles can be reconciled live at runtime
                // the instant the player flips the config value.
                Plugin.ConfigEnableSmartDepthRefresh.SettingChanged += OnSmartDepthRefreshSettingChanged;

                // The move distance and the idle interval are each clamped to their own range.
                // Their defaults are both 4.0, one in meters and one in seconds.
                ConfigDepthRefreshMoveDistance = Config.Bind("04. UI, World & Background Pacing", "DepthRefreshMoveDistance", 4.0f,
                    new ConfigDescription("Distance in meters you can walk before triggering a fresh water and shoreline update. Default: 4.0 m. Takes effect immediately.",
                        new AcceptableValueRange<float>(1.0f, 32.0f), new ConfigurationManagerAttributes { Order = 73, DispName = "  Refresh After Moving (m)" }));

                ConfigDepthRefreshIdleInterval = Config.Bind("04. UI, World & Background Pacing", "DepthRefreshIdleInterval", 4.0f,
                    new ConfigDescription("Maximum seconds between automatic water and shoreline refreshes while standing still. Default: 4.0 s. Takes effect immediately.",
                        new AcceptableValueRange<float>(1.0f, 15.0f), new ConfigurationManagerAttributes { Order = 71, DispName = "  Idle Safety Refresh (s)" }));

                ConfigEnableDeferredAchievementSaves = Config.Bind("04. UI, World & Background Pacing", "EnableDeferredAchievementSaves", true,
                    new ConfigDescription("Combines Path of Valheiman achievement character saves and waits a few seconds until you are out of combat so enemy kills and clears do not hitch. Always saves immediately on death, logout, or exit. Default: On. Takes effect immediately.",
                        null, new ConfigurationManagerAttributes { Order = 65, DispName = "Delay Achievement Saves Out of Combat" }));

                ConfigEnableCalvatoUpdateStagger = Config.Bind("04. UI, World & Background Pacing", "EnableCalvatoUpdateStagger", true,
                    new ConfigDescription("Spreads Path of Valheiman's periodic background checks across different frames when you spawn so they never pile up on the same frame. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 60, DispName = "Spread Out CalvaTo Background Checks" }));

                ConfigEnableTimerPhaseSpread = Config.Bind("04. UI, World & Background Pacing", "EnableTimerPhaseSpread", true,
                    new ConfigDescription("Offsets repeating world timers (such as campfires, doors, and creatures) onto different frames without changing how often they run. Default: On. Takes effect on next world load.",
                        null, new ConfigurationManagerAttributes { Order = 55, DispName = "Spread Out Repeating World Timers" }));

                ConfigEnableSoloNetworkStanddown = Config.Bind("04. UI, World & Background Pacing", "EnableSoloNetworkStanddown", true,
                    new ConfigDescription("Pauses multiplayer-only background network checks during local solo play. Automatically resumes the instant you host or join multiplayer. Default: On. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 50, DispName = "Pause Multiplayer Polls in Solo Play" }));

                ConfigEnableStartupBuildToolPrewarm = Config.Bind("04. UI, World & Background Pacing", "EnableStartupBuildToolPrewarm", true,
                    new ConfigDescription("Prevents a one-time hitch the first time you put away your hammer and guards against harmless error messages when leaving a world. Default: On. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 45, DispName = "Build-Tool Hitch Fix & Clean Exit Guards" }));

                // Tab 5 : Valheim AVX Cooperation
                ConfigEnableAvxSceneCreationCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxSceneCreationCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's fast world-loading budget active alongside Path of Valheiman and Smooth World Object Loading. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "AVX Fast World Object Loading" }));

                ConfigEnableAvxSceneRemovalCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxSceneRemovalCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's fast distant-object cleanup active alongside Path of Valheiman and Alternating Load & Cleanup Frames. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "AVX Fast Distant Object Cleanup" }));

                ConfigEnableAvxTerrainCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxTerrainCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's fast terrain rebuilds and ground-editing updates active alongside Path of Valheiman and compatible terrain mods. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 80, DispName = "AVX Fast Terrain & Ground Updates" }));

                ConfigEnableAvxDungeonStreamingCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxDungeonStreamingCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's multi-frame dungeon and location streaming active alongside Path of Valheiman. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 70, DispName = "AVX Smooth Dungeon & Location Loading" }));

                ConfigEnableAvxDungeonRoomCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxDungeonRoomCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Verifies compatibility so Valheim AVX's dungeon room speedup stays active alongside Path of Valheiman and compatible mods. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 60, DispName = "AVX Fast Dungeon Room Caching" }));

                ConfigEnableAvxAiSenseCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxAiSenseCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's faster creature detection active alongside Path of Valheiman in crowded areas. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 50, DispName = "AVX Faster Creature Awareness Checks" }));

                ConfigEnableAvxMinimapFogCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxMinimapFogCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Keeps Valheim AVX's faster minimap fog-clearing speedup active alongside Path of Valheiman. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 40, DispName = "AVX Faster Map Exploration Updates" }));

                ConfigEnableAvxGrassGroundCoop = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxGrassGroundCoop", false,
                    new ConfigDescription("Requires Valheim AVX. Safely enables Valheim AVX's faster ground height checks for clutter alongside compatible grass mods. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 30, DispName = "AVX Faster Grass Ground Checks" }));

                ConfigEnableAvxProfilerCrashShield = Config.Bind("05. Valheim AVX Cooperation (Requires Valheim AVX)", "EnableAvxProfilerCrashShield", false,
                    new ConfigDescription("Requires Valheim AVX. Prevents crashes if you turn on Valheim AVX's built-in timing profiler while Path of Valheiman is installed. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 20, DispName = "AVX Profiler Crash Shield" }));

                // Tab 6 : Diagnostics (Advanced)
                ConfigEnableCombatSpikeLogger = Config.Bind("06. Diagnostics (Advanced)", "EnableCombatSpikeLogger", false,
                    new ConfigDescription("Records timing details in BepInEx's log whenever a combat frame pauses longer than the threshold. Adds zero overhead when both loggers are Off. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 100, DispName = "Log Combat Stutters", IsAdvanced = true }));

                ConfigEnableGeneralHitchLogger = Config.Bind("06. Diagnostics (Advanced)", "EnableGeneralHitchLogger", false,
                    new ConfigDescription("Records timing details in BepInEx's log whenever a non-combat frame pauses longer than the threshold (flags Alt-Tab returns automatically). Adds zero overhead when both loggers are Off. Default: Off. Requires game restart.",
                        null, new ConfigurationManagerAttributes { Order = 90, DispName = "Log Non-Combat Stutters", IsAdvanced = true }));

                ConfigSpikeLogThresholdMs = Config.Bind("06. Diagnostics (Advanced)", "SpikeLogThresholdMs", 65.0f,
                    new ConfigDescription("Minimum pause length in milliseconds required before writing a diagnostic line when a stutter logger is enabled. Default: 65 ms. Takes effect immediately.",
                        new AcceptableValueRange<float>(15.0f, 500.0f), new ConfigurationManagerAttributes { Order = 80, DispName = "Stutter Log Threshold (ms)", IsAdvanced = true }));

                // Called after every Bind so the ConfigSchemaVersion entry exists. Because
                // autosave is still off, any value it writes is saved by the single Save in the
                // finally block.
                MigrateConfigSchema();
            }
            finally
            {
                // Restoring the caller's SaveOnConfigSet before saving keeps later runtime changes
                // saved as they were before this method ran.
                Config.SaveOnConfigSet = previousSaveOnSet;
                Config.Save();
            }
        }

        /// <summary>
        /// Compares the stored schema version with CurrentConfigSchemaVersion. A lower value, such
        /// as 0 from an edited file, is raised to 1 and logged as "v0 to v1". A higher value is
        /// left unchanged and noted at debug level. An equal value does nothing. At version 1 no
        /// setting defaults are rewritten.
        /// </summary>
        private void MigrateConfigSchema()
        {
            // ConfigSchemaVersion is bound just before this call, so a null here would mean it is
            // called without binding first.
            if (ConfigSchemaVersion == null)
                return;

            int fromVersion = ConfigSchemaVersion.Value;

            if (fromVersion < CurrentConfigSchemaVersion)
            {
                ConfigSchemaVersion.Value = CurrentConfigSchemaVersion;
                if (Log != null)
                    Log.LogInfo($"[Config] Upgraded settings schema from v{fromVersion} to v{CurrentConfigSchemaVersion}.");
            }
            else if (fromVersion > CurrentConfigSchemaVersion)
            {
                if (Log != null)
                    Log.LogDebug($"[Config] Detected newer settings schema v{fromVersion} (runtime v{CurrentConfigSchemaVersion}).");
            }
        }

        private void Start()
        {
            // Does nothing if Awake stepped aside, the master switch was off, or patching threw.
            if (!IsPluginActive) return;

            AvxCooperationManager.OnAllPluginsStarted();

            // Trigger post-boot build tool hitch prevention (only if Path of Valheiman is present)
            if (IsCalvatoLoaded)
            {
                // A null entry is treated as enabled here, as in the gate delegates. Both startup
                // steps run only when the Calvato plugin was detected.
                if (ConfigEnableStartupBuildToolPrewarm == null || ConfigEnableStartupBuildToolPrewarm.Value)
                {
                    CalvatoLifecycleAndBuildToolBridge.PrewarmCalvatoRunicBuildCamera();
                }

                if (ConfigEnableMinimapSpikeGuard == null || ConfigEnableMinimapSpikeGuard.Value)
                {
                    // This plugin component is passed to the scanner.
                    CalvatoMinimapSpikeEliminatorPatch.StartTimeSlicedScanner(this);
                }
            }
        }

        /// <summary>
        /// Unity may call FixedUpdate zero, one or several times per rendered frame. For example,
        /// with a 20 ms fixed step and a 40 ms frame, there are usually two calls, so
        /// GetFixedStepsThisFrame reads 2 after the second call.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsPluginActive) return;
            // Marking here, rather than only in Update, means that on frames with fixed steps the
            // frame start is taken at the first fixed step.
            MarkFrameStartIfNeeded();

            int currentFrame = UnityEngine.Time.frameCount;
            if (currentFrame == _fixedUpdateFrame)
            {
                _fixedStepsInCurrentFrame++;
            }
            else
            {
                // The first fixed step of a new frame resets the count to 1 rather than
                // incrementing a stale value left from the previous frame.
                _fixedUpdateFrame = currentFrame;
                _fixedStepsInCurrentFrame = 1;
            }
        }

        private void Update()
        {
            if (!IsPluginActive) return;
            // On frames without fixed steps, this call is the one that takes the frame-start mark.
            MarkFrameStartIfNeeded();

            CombatJitWarmupBridge.FlushCompletionLogIfReady();
        }

        private void LateUpdate()
        {
            if (!IsPluginActive) return;

            // The depth scheduler ticks in LateUpdate, after every Update in the frame. LateUpdate
            // does not take the frame-start mark.
            DepthCameraLateUpdateScheduler.TickLateUpdate();
        }

        /// <summary>
        /// Applies Smart Depth Refresh changes live the instant the player flips
        /// ConfigEnableSmartDepthRefresh at runtime. Ignored while the plugin is inactive
        /// or turned off in settings.
        /// </summary>
        private void OnSmartDepthRefreshSettingChanged(object sender, EventArgs args)
        {
            // Don't react to config change events while the plugin is inactive or disabled.
            if (!IsPluginActive) return;
            // Changes are ignored while the master switch is off. A null master entry is allowed
            // through.
            if (ConfigEnabled != null && !ConfigEnabled.Value) return;

            // Unlike the gate delegates, this treats a null entry as false, so an unbound Smart
            // Depth Refresh entry disables the feature.
            bool newValue = ConfigEnableSmartDepthRefresh != null && ConfigEnableSmartDepthRefresh.Value;

            DepthCameraLateUpdateScheduler.ApplyLiveToggle(newValue);
        }

        /// <summary>
        /// Not gated by IsPluginActive. It forwards focus changes whenever the tracer reports
        /// itself active.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (DiagnosticsTracer.IsActive)
            {
                DiagnosticsTracer.OnApplicationFocusChanged(hasFocus);
            }
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            // Unity's pause flag is inverted before forwarding: pauseStatus true is passed as
            // hasFocus false, so a pause is reported to the tracer as a focus loss.
            if (DiagnosticsTracer.IsActive)
            {
                DiagnosticsTracer.OnApplicationFocusChanged(!pauseStatus);
            }
        }

        private void OnApplicationQuit()
        {
            // Nothing is flushed when the plugin never became active.
            if (!IsPluginActive) return;

            // Each flush has its own try block, so an exception in the world-keys save does not
            // stop the manifest flush. Exceptions from either block are discarded.
            try
            {
                CalvatoWorldKeysSaveCoalesceBridge.FlushPendingSaveImmediate("OnApplicationQuit");
            }
            catch { }

            try
            {
                // The manifest is written to disk before OnWorldUnload runs.
                DynamicCombatGraphPrewarm.FlushManifestToDisk();
                DynamicCombatGraphPrewarm.OnWorldUnload();
            }
            catch { }
        }

        /// <summary>
        /// Runs four stages in order: game version, Calvato upper bound, AVX upper bound (only when
        /// an AVX toggle is on), and presence of ZNetScene methods. The first stage that fails sets
        /// reason and returns true. An exception in a stage also counts as a failure. reason is
        /// non-null only when the result is true.
        /// </summary>
        private bool CheckVersionInterference(out string reason)
        {
            reason = null;

            try
            {
                // A) Verify Valheim verbatim version
                string valheimVersion = Version.GetVersionString(isServer: false);
                // This is a prefix comparison: "1.0.21" passes, and "1.0.22" fails with that
                // version in the reason text.
                if (!valheimVersion.StartsWith(TargetValheimVersion))
                {
                    reason = $"Valheim updated to '{valheimVersion}' (verified baseline: {TargetValheimVersion})";
                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = $"Unable to verify Valheim version: {ex.Message}";
                return true;
            }

            // B) Verify Path of Valheiman version if loaded
            try
            {
                // If the plugin is absent, or its metadata is null, this stage passes and the
                // method moves on to the next stage.
                if (Chainloader.PluginInfos.TryGetValue("povdev.pathofvalheiman", out var calvatoInfo))
                {
                    if (calvatoInfo.Metadata != null)
                    {
                        var calvatoVersion = calvatoInfo.Metadata.Version;
                        // Only an upper bound is enforced here. 6.0.15 must stay equal to the top
                        // of TargetCalvatoVersion, because that string is only used in messages. If
                        // Path of Valheiman isn't installed, or its metadata is null, this check
                        // passes.
                        var maxVerifiedCalvato = new System.Version(6, 0, 15);
                        // With the bound at 6.0.15, version 6.0.14 passes and 6.0.16 fails.
                        if (calvatoVersion > maxVerifiedCalvato)
                        {
                            reason = $"Path of Valheiman updated to v{calvatoVersion} (verified baseline: v{TargetCalvatoVersion})";
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                reason = $"Unable to inspect Path of Valheiman version: {ex.Message}";
                return true;
            }

            // C) Inspect Valheim AVX version only when its cooperation settings are enabled
            if (AvxCooperationManager.AnyAvxToggleEnabled())
            {
                try
                {
                    if (Chainloader.PluginInfos.TryGetValue("com.avxdev.valheimavx", out var avxInfo))
                    {
                        if (avxInfo.Metadata != null)
                        {
                            var avxVersion = avxInfo.Metadata.Version;
                            // Same upper-bound rule as the Calvato check: 1.1.27 passes and 1.1.28
                            // fails. A missing AVX plugin passes.
                            var maxVerifiedAvx = new System.Version(1, 1, 27);
                            if (avxVersion > maxVerifiedAvx)
                            {
                                reason = $"Valheim AVX updated to v{avxVersion} (verified baseline: v{TargetAvxVersion})";
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    reason = $"Unable to inspect Valheim AVX version: {ex.Message}";
                    return true;
                }
            }

            // D) Verify existence of patch anchors & expected method signatures using pure metadata reflection
            try
            {
                // The methods are looked up by name only, with both public and non-public instance
                // flags, and parameter lists are not checked. Type.GetMethod throws
                // AmbiguousMatchException when more than one overload matches a name, and the
                // catch below reports that as a failure too.
                Type znetSceneType = typeof(ZNetScene);
                var updateMethod = znetSceneType.GetMethod("Update", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                var createObjectsMethod = znetSceneType.GetMethod("CreateObjects", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                var createObjectsSortedMethod = znetSceneType.GetMethod("CreateObjectsSorted", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                // If any of the three methods is missing, the plugin steps aside.
                if (updateMethod == null || createObjectsMethod == null || createObjectsSortedMethod == null)
                {
                    reason = "One or more core ZNetScene method signatures changed in assembly_valheim.dll";
                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = $"Signature verification failed: {ex.Message}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a bordered notice to the process console in green, and the inner finally restores
        /// the previous color. The outer catch discards any console exception, so this notice can
        /// never stop Awake from returning.
        /// </summary>
        private void PrintGreenCompatibilityNotice(string reason)
        {
            try
            {
                var prevColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("================================================================================");
                    Console.WriteLine("[exampledev.valheim.meldadex] COMPATIBILITY NOTICE");
                    Console.WriteLine("--------------------------------------------------------------------------------");
                    Console.WriteLine($"Compatibility check detected an environment update: {reason}");
                    Console.WriteLine("To keep your game stable, Path of Valheiman Performance Boosts is stepping aside");
                    Console.WriteLine("cleanly and leaving all game and mod loops untouched.");
                    Console.WriteLine("Normal gameplay will continue unaffected until a verified compatibility update.");
                    Console.WriteLine("================================================================================");
                }
                finally
                {
                    Console.ForegroundColor = prevColor;
                }
            }
            catch
            {
                // Safe fallback for headless servers without console access
            }
        }

        /// <summary>
        /// Instances are passed as tags in ConfigDescription. BepInEx's ConfigurationManager
        /// convention finds a class with this name and reads these fields by name. A null field
        /// means the option is not set and the manager's default applies.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Order ranks entries within a section, DispName replaces the key in the UI, Browsable
            /// = false hides an entry, and IsAdvanced marks an entry as advanced.
            /// </summary>
            public int? Order = null;
            public string DispName = null;
            public bool? Browsable = null;
            public bool? IsAdvanced = null;
        }
    }
}
