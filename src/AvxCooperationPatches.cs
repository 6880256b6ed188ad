/*
 * Detects an optional AVX assembly and, when config toggles allow it, hooks into that assembly
 * with Harmony so that it treats this plugin's work as cooperative. ApplyDynamicPatches is the
 * entry point. It resolves reflection handles and prefixes the AVX compatibility-policy
 * constructor to append peer ids. It writes the same peers into an already-built policy as a
 * fallback, then attaches postfixes to budget Refresh methods; through AvxCoopFieldCache these set
 * the compatibility flags to true. InitializeDetection must run first, because every later step
 * checks _avxDetected and _avxAssembly. A separate prefix on the AVX profiler skips some targets
 * when the crash shield is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace MeldaDex
{
    // =========================================================================
    // AVX Cooperation Layer
    // Optional integration with Valheim AVX. This layer declares cooperative
    // peers in the AVX compatibility policy and marks AVX budgets as compatible.
    // =========================================================================
    internal static class AvxCooperationManager
    {
        /// <summary>
        /// Set by InitializeDetection. It can stay null even when _avxDetected is true, if only the
        /// plugin GUID matched; in that case ApplyDynamicPatches and OnAllPluginsStarted do
        /// nothing.
        /// </summary>
        private static Assembly _avxAssembly;
        private static bool _avxDetected = false;
        /// <summary>
        /// Set before any lookup, so resolution is tried at most once per session, even if it
        /// throws partway and leaves some handles null.
        /// </summary>
        private static bool _reflectionResolved;
        private static Type _avxSceneRemovalType;
        private static Type _avxSceneCreationType;
        /// <summary>
        /// SceneCreationBudget handles: a static "current" instance plus its "maximum" and "budget"
        /// instance fields. SyncAvxCreationLimits uses them.
        /// </summary>
        private static FieldInfo _avxSceneCreationCurrentField;
        private static FieldInfo _avxSceneCreationMaxField;
        private static FieldInfo _avxSceneCreationBudgetField;
        /// <summary>
        /// Compiled accessors are preferred. Wherever one is null, callers fall back to the
        /// matching FieldInfo, and they skip the write if that is null too.
        /// </summary>
        private static Func<object> _getAvxSceneCreationCurrent;
        private static Action<object, int> _setAvxSceneCreationMax;
        private static Action<object, long> _setAvxSceneCreationBudget;

        internal static bool IsAvxLoaded
        {
            get { return _avxDetected; }
        }

        /// <summary>
        /// Needs both detection and the toggle. A config entry that is not yet bound (null) counts
        /// as off.
        /// </summary>
        internal static bool IsSceneCreationCoopEnabled
        {
            get { return _avxDetected && Plugin.ConfigEnableAvxSceneCreationCoop != null && Plugin.ConfigEnableAvxSceneCreationCoop.Value; }
        }

        internal static bool IsSceneRemovalCoopEnabled
        {
            get { return _avxDetected && Plugin.ConfigEnableAvxSceneRemovalCoop != null && Plugin.ConfigEnableAvxSceneRemovalCoop.Value; }
        }

        /// <summary>
        /// Checks only the eight cooperation toggles; the profiler shield is excluded and detection
        /// is not checked. Unbound entries count as off.
        /// </summary>
        internal static bool AnyCoopToggleEnabled()
        {
            return (Plugin.ConfigEnableAvxSceneCreationCoop != null && Plugin.ConfigEnableAvxSceneCreationCoop.Value)
                || (Plugin.ConfigEnableAvxSceneRemovalCoop != null && Plugin.ConfigEnableAvxSceneRemovalCoop.Value)
                || (Plugin.ConfigEnableAvxTerrainCoop != null && Plugin.ConfigEnableAvxTerrainCoop.Value)
                || (Plugin.ConfigEnableAvxDungeonStreamingCoop != null && Plugin.ConfigEnableAvxDungeonStreamingCoop.Value)
                || (Plugin.ConfigEnableAvxDungeonRoomCoop != null && Plugin.ConfigEnableAvxDungeonRoomCoop.Value)
                || (Plugin.ConfigEnableAvxAiSenseCoop != null && Plugin.ConfigEnableAvxAiSenseCoop.Value)
                || (Plugin.ConfigEnableAvxMinimapFogCoop != null && Plugin.ConfigEnableAvxMinimapFogCoop.Value)
                || (Plugin.ConfigEnableAvxGrassGroundCoop != null && Plugin.ConfigEnableAvxGrassGroundCoop.Value);
        }

        /// <summary>
        /// True if any cooperation toggle or the profiler crash shield is on; used to tell whether
        /// any AVX hook could be installed.
        /// </summary>
        internal static bool AnyAvxToggleEnabled()
        {
            return AnyCoopToggleEnabled() || (Plugin.ConfigEnableAvxProfilerCrashShield != null && Plugin.ConfigEnableAvxProfilerCrashShield.Value);
        }

        /// <summary>
        /// Detection succeeds if either check passes: the AVX assembly is found among loaded
        /// assemblies, or the Chainloader has registered the AVX plugin GUID.
        /// </summary>
        internal static void InitializeDetection()
        {
            // Check assembly namespace directly, and known Chainloader plugin GUIDs
            _avxAssembly = Plugin.FindLoadedAssembly("ValheimAccel.Managed");
            _avxDetected = (_avxAssembly != null)
                || Chainloader.PluginInfos.ContainsKey("com.avxdev.valheimavx");
        }

        /// <summary>
        /// Fills the static type and field handles from the AVX assembly. ApplyDynamicPatches calls
        /// it only when a cooperation toggle is on, so ReassertSceneRemovalCooperation and
        /// SyncAvxCreationLimits stay inert until then.
        /// </summary>
        private static void ResolveAvxReflection()
        {
            if (_reflectionResolved || _avxAssembly == null)
            {
                return;
            }

            _reflectionResolved = true;
            try
            {
                _avxSceneRemovalType = _avxAssembly.GetType("ValheimAccel.Managed.SceneRemovalBudget");
                _avxSceneCreationType = _avxAssembly.GetType("ValheimAccel.Managed.SceneCreationBudget");
                if (_avxSceneCreationType != null)
                {
                    _avxSceneCreationCurrentField = AccessTools.Field(_avxSceneCreationType, "current");
                    _avxSceneCreationMaxField = AccessTools.Field(_avxSceneCreationType, "maximum");
                    _avxSceneCreationBudgetField = AccessTools.Field(_avxSceneCreationType, "budget");
                    // Static getter for "current"; the two setters take that instance as their
                    // first argument.
                    _getAvxSceneCreationCurrent = FastFieldAccess.CreateStaticGetter<object>(_avxSceneCreationCurrentField);
                    _setAvxSceneCreationMax = FastFieldAccess.CreateSetter<object, int>(_avxSceneCreationMaxField);
                    _setAvxSceneCreationBudget = FastFieldAccess.CreateSetter<object, long>(_avxSceneCreationBudgetField);
                }
            }
            catch (Exception ex)
            {
                // Handles assigned before the exception stay set; the rest stay null, and callers
                // check for that.
                if (Plugin.Log != null) Plugin.Log.LogDebug(string.Format("[AvxCooperation] Reflection notice: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Installs hooks in a fixed order. Reflection is resolved first, then the constructor
        /// prefix for policies built later, then the fallback for a policy that already exists,
        /// then the per-budget postfixes. The profiler shield is handled independently of the
        /// cooperation toggles.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null) return;
            // The assembly object is required, because every hook looks up types in it; a match on
            // the GUID alone is not enough.
            if (!_avxDetected || _avxAssembly == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Valheim AVX not detected; optional AVX cooperation skipped.");
                return;
            }

            bool anyCoopToggle = AnyCoopToggleEnabled();
            bool profilerShield = Plugin.ConfigEnableAvxProfilerCrashShield != null && Plugin.ConfigEnableAvxProfilerCrashShield.Value;
            // With AVX present but every toggle off, nothing is patched and only an info line is
            // logged.
            if (!anyCoopToggle && !profilerShield)
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Valheim AVX detected. All optional AVX cooperation settings are Off (0 AVX hooks installed; configure in Section 05 if desired).");
                return;
            }

            try
            {
                if (anyCoopToggle)
                {
                    ResolveAvxReflection();
                    AttachAvxPolicyCoordination(_avxAssembly, harmony);
                    // The constructor prefix affects only policies constructed after patching, so
                    // this step also updates a policy instance that may already exist.
                    DeclareCooperativeCoordinationFallback();

                    // Each postfix is attached only when its toggle is on. The terrain, grass and
                    // dungeon-room toggles attach no postfix here; in this file they act only
                    // through GetCooperativePeers.
                    if (Plugin.ConfigEnableAvxSceneRemovalCoop != null && Plugin.ConfigEnableAvxSceneRemovalCoop.Value)
                    {
                        AttachCompatibilityPostfix(harmony, _avxAssembly, "ValheimAccel.Managed.SceneRemovalBudget", "Refresh", typeof(AvxGenericCooperationPatch), "Postfix", "SceneRemovalBudget.Refresh");
                    }

                    if (Plugin.ConfigEnableAvxSceneCreationCoop != null && Plugin.ConfigEnableAvxSceneCreationCoop.Value)
                    {
                        AttachCompatibilityPostfix(harmony, _avxAssembly, "ValheimAccel.Managed.SceneCreationBudget", "Refresh", typeof(AvxGenericCooperationPatch), "Postfix", "SceneCreationBudget.Refresh");
                    }

                    if (Plugin.ConfigEnableAvxDungeonStreamingCoop != null && Plugin.ConfigEnableAvxDungeonStreamingCoop.Value)
                    {
                        // The dungeon hook uses AvxDungeonCooperationPatch, which also sets
                        // generationCompatible. If RefreshCompatibility is absent,
                        // AttachCompatibilityPostfix retries with plain "Refresh".
                        AttachCompatibilityPostfix(harmony, _avxAssembly, "ValheimAccel.Managed.DungeonSpawnBudget", "RefreshCompatibility", typeof(AvxDungeonCooperationPatch), "Postfix", "DungeonSpawnBudget.RefreshCompatibility");
                    }

                    if (Plugin.ConfigEnableAvxAiSenseCoop != null && Plugin.ConfigEnableAvxAiSenseCoop.Value)
                    {
                        AttachCompatibilityPostfix(harmony, _avxAssembly, "ValheimAccel.Managed.AiSenseFilter", "Refresh", typeof(AvxGenericCooperationPatch), "Postfix", "AiSenseFilter.Refresh");
                    }

                    if (Plugin.ConfigEnableAvxMinimapFogCoop != null && Plugin.ConfigEnableAvxMinimapFogCoop.Value)
                    {
                        AttachCompatibilityPostfix(harmony, _avxAssembly, "ValheimAccel.Managed.MinimapFog", "Refresh", typeof(AvxGenericCooperationPatch), "Postfix", "MinimapFog.Refresh");
                    }

                    // Called only when at least one cooperation toggle is on.
                    AvxScopedCooperationBridge.ApplyDynamicPatches(_avxAssembly, harmony);
                }

                if (profilerShield)
                {
                    AttachAvxProfilerGuard(_avxAssembly, harmony);
                }
            }
            catch (Exception ex)
            {
                // Hooks attached before an exception stay installed; later steps in this block are
                // skipped.
                if (Plugin.Log != null) Plugin.Log.LogWarning(string.Format("[AvxCooperation] Initialization notice: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Runs the fallback again after all plugins have started. If the guard's current instance
        /// was still null during ApplyDynamicPatches, the fallback returned early then, and this
        /// second call covers that case.
        /// </summary>
        internal static void OnAllPluginsStarted()
        {
            if (!_avxDetected || _avxAssembly == null || !AnyCoopToggleEnabled()) return;
            DeclareCooperativeCoordinationFallback();
            AvxScopedCooperationBridge.OnAllPluginsStarted();
        }

        /// <summary>
        /// _avxSceneRemovalType is only set by ResolveAvxReflection, so this is a no-op until
        /// ApplyDynamicPatches has run with a cooperation toggle on.
        /// </summary>
        internal static void ReassertSceneRemovalCooperation()
        {
            if (IsSceneRemovalCoopEnabled && _avxSceneRemovalType != null)
            {
                AvxGenericCooperationPatch.ApplyTo(_avxSceneRemovalType);
            }
        }

        /// <summary>
        /// Copies this plugin's creation limits into AVX's current SceneCreationBudget instance.
        /// maxObjects is written unchanged, while budgetMs is converted to Stopwatch ticks. It does
        /// nothing if the toggle is off, the handles are unresolved or "current" is null. Any
        /// exception is swallowed.
        /// </summary>
        internal static void SyncAvxCreationLimits(int maxObjects, float budgetMs)
        {
            if (!IsSceneCreationCoopEnabled) return;
            try
            {
                object current = null;
                if (_getAvxSceneCreationCurrent != null)
                {
                    current = _getAvxSceneCreationCurrent();
                }
                else if (_avxSceneCreationCurrentField != null)
                {
                    current = _avxSceneCreationCurrentField.GetValue(null);
                }

                if (current != null)
                {
                    if (_setAvxSceneCreationMax != null)
                    {
                        _setAvxSceneCreationMax(current, maxObjects);
                    }
                    else if (_avxSceneCreationMaxField != null)
                    {
                        _avxSceneCreationMaxField.SetValue(current, maxObjects);
                    }

                    // Uses double arithmetic, and the cast drops the fraction. Example: with
                    // budgetMs 2.5 and Stopwatch.Frequency 10,000,000, the result is 2.5 ×
                    // 10,000,000 / 1000 = 25,000 ticks.
                    long ticks = (long)((double)budgetMs * Stopwatch.Frequency / 1000.0);
                    if (_setAvxSceneCreationBudget != null)
                    {
                        _setAvxSceneCreationBudget(current, ticks);
                    }
                    else if (_avxSceneCreationBudgetField != null)
                    {
                        _avxSceneCreationBudgetField.SetValue(current, ticks);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the policy constructor and prefixes it with AvxModCompatibilityPolicyPatch.Prefix
        /// at high priority. That prefix rewrites the third argument in place before the
        /// constructor body runs. If no constructor matches, nothing is patched.
        /// </summary>
        private static void AttachAvxPolicyCoordination(Assembly avxAssembly, Harmony harmony)
        {
            try
            {
                Type policyType = avxAssembly.GetType("ValheimAccel.Managed.ModCompatibilityPolicy");
                if (policyType == null) return;

                ConstructorInfo targetCtor = null;
                // Non-public constructors are included, because the target's visibility is not
                // assumed.
                ConstructorInfo[] ctors = policyType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < ctors.Length; i++)
                {
                    ParameterInfo[] ps = ctors[i].GetParameters();
                    // The match is by shape: exactly four parameters whose first three are bool,
                    // string and string; the fourth type is not checked. The first match wins.
                    if (ps.Length == 4 && ps[0].ParameterType == typeof(bool) && ps[1].ParameterType == typeof(string) && ps[2].ParameterType == typeof(string))
                    {
                        targetCtor = ctors[i];
                        break;
                    }
                }

                if (targetCtor != null)
                {
                    var prefixInfo = AccessTools.Method(typeof(AvxModCompatibilityPolicyPatch), "Prefix");
                    if (prefixInfo != null)
                    {
                        harmony.Patch(targetCtor, prefix: new HarmonyMethod(prefixInfo) { priority = Priority.High });
                        if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Attached Valheim AVX ModCompatibilityPolicy coordination hook.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug(string.Format("[AvxCooperation] ModCompatibilityPolicy hook notice: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Walks the static OptimizationPatchGuard.current, then its instance field "policy", then
        /// that object's "cooperate" array, and returns quietly at any missing link. It merges in
        /// this plugin's peers and writes the array back only if something was added, so repeat
        /// calls leave an up-to-date array alone.
        /// </summary>
        private static void DeclareCooperativeCoordinationFallback()
        {
            try
            {
                if (_avxAssembly == null) return;
                Type guardType = _avxAssembly.GetType("ValheimAccel.Managed.OptimizationPatchGuard");
                if (guardType == null) return;

                FieldInfo currentField = guardType.GetField("current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (currentField == null) return;
                object guardInstance = currentField.GetValue(null);
                if (guardInstance == null) return;

                FieldInfo policyField = guardType.GetField("policy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (policyField == null) return;
                object policyInstance = policyField.GetValue(guardInstance);
                if (policyInstance == null) return;

                FieldInfo coopField = policyInstance.GetType().GetField("cooperate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only a string[] field is handled; a field of any other type is left alone.
                if (coopField != null && coopField.FieldType == typeof(string[]))
                {
                    string[] peers = coopField.GetValue(policyInstance) as string[];
                    List<string> combined = new List<string>();
                    if (peers != null)
                    {
                        for (int i = 0; i < peers.Length; i++)
                        {
                            // Existing entries are trimmed, and null, empty and case-insensitive
                            // duplicates are dropped. Example: existing ["A", " a ", "B"] plus
                            // ours ["A", "X"] writes ["A", "B", "X"]. If ours were only ["A"],
                            // nothing is written and the original duplicates remain.
                            string p = peers[i] != null ? peers[i].Trim() : null;
                            if (!string.IsNullOrEmpty(p) && !ContainsIgnoreCase(combined, p))
                            {
                                combined.Add(p);
                            }
                        }
                    }

                    bool changed = false;
                    string[] myPeers = AvxModCompatibilityPolicyPatch.GetCooperativePeers();
                    for (int i = 0; i < myPeers.Length; i++)
                    {
                        if (!ContainsIgnoreCase(combined, myPeers[i]))
                        {
                            combined.Add(myPeers[i]);
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        coopField.SetValue(policyInstance, combined.ToArray());
                        if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Registered active cooperative peers in Valheim AVX compatibility policy.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug(string.Format("[AvxCooperation] Policy fallback notice: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Resolves a method by name with a suffix fallback. "Refresh" falls back to
        /// "RefreshCompatibility", and "RefreshCompatibility" falls back to "Refresh". It then
        /// attaches the postfix and calls the patch class's static ApplyTo(Type) once. Failures are
        /// logged as warnings naming the label.
        /// </summary>
        private static void AttachCompatibilityPostfix(Harmony harmony, Assembly avxAssembly, string typeName, string methodName, Type patchClass, string patchMethodName, string label)
        {
            try
            {
                Type targetType = avxAssembly.GetType(typeName);
                if (targetType == null) return;

                MethodInfo targetMethod = AccessTools.Method(targetType, methodName);
                if (targetMethod == null && !methodName.EndsWith("Compatibility"))
                {
                    targetMethod = AccessTools.Method(targetType, methodName + "Compatibility");
                }
                if (targetMethod == null && methodName.EndsWith("Compatibility"))
                {
                    targetMethod = AccessTools.Method(targetType, methodName.Substring(0, methodName.Length - "Compatibility".Length));
                }

                if (targetMethod != null)
                {
                    MethodInfo postfixInfo = AccessTools.Method(patchClass, patchMethodName);
                    if (postfixInfo != null)
                    {
                        harmony.Patch(original: targetMethod, postfix: new HarmonyMethod(postfixInfo));
                        if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[AvxCooperation] Attached cooperation hook on Valheim AVX {0}.", label));

                        // Applying to the existing "current" instance right away means its flags
                        // are set without waiting for AVX's next Refresh call.
                        MethodInfo applyInfo = AccessTools.Method(patchClass, "ApplyTo", new Type[] { typeof(Type) });
                        if (applyInfo != null)
                        {
                            applyInfo.Invoke(null, new object[] { targetType });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning(string.Format("[AvxCooperation] Failed to attach hook on {0}: {1}", label, ex.Message));
            }
        }

        /// <summary>
        /// Prefixes profiler methods with AvxBenchmarkProfilerGuardPatch.Prefix. The targets are
        /// declared methods whose name contains the "g__Add|" marker and whose first parameter
        /// accepts a MethodBase, because the prefix reads argument 0 as MethodBase. The "Patch"
        /// method is also prefixed, without that parameter check.
        /// </summary>
        private static void AttachAvxProfilerGuard(Assembly avxAssembly, Harmony harmony)
        {
            try
            {
                Type profilerType = avxAssembly.GetType("ValheimAccel.Managed.BenchmarkBehaviourProfiler");
                if (profilerType == null) return;

                MethodInfo shieldPrefix = AccessTools.Method(typeof(AvxBenchmarkProfilerGuardPatch), "Prefix");
                if (shieldPrefix == null) return;

                int patched = 0;
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(profilerType))
                {
                    string methodName = method.Name;
                    if (methodName != null && methodName.Contains("g__Add|"))
                    {
                        ParameterInfo[] ps = method.GetParameters();
                        if (ps.Length >= 1 && typeof(MethodBase).IsAssignableFrom(ps[0].ParameterType))
                        {
                            harmony.Patch(method, prefix: new HarmonyMethod(shieldPrefix) { priority = Priority.High });
                            patched++;
                        }
                    }
                }

                MethodInfo profilerPatch = AccessTools.Method(profilerType, "Patch");
                if (profilerPatch != null)
                {
                    harmony.Patch(profilerPatch, prefix: new HarmonyMethod(shieldPrefix) { priority = Priority.High });
                    patched++;
                }

                // Logs success only if at least one method was patched.
                if (patched > 0 && Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Attached AVX profiler crash shield to BenchmarkBehaviourProfiler.");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug(string.Format("[AvxCooperation] Profiler shield notice: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Linear scan with ordinal, case-insensitive comparison; the lists hold at most a few
        /// entries.
        /// </summary>
        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // =========================================================================
    // AVX / CalvaTo cooperative compatibility policy helpers
    // =========================================================================
    public static class AvxModCompatibilityPolicyPatch
    {
        /// <summary>
        /// Builds the peer ids to declare. The CalvaTo id comes first when CalvaTo is loaded, and this
        /// add-on's own id is always included. The rest depend on both the matching coop toggle and
        /// the presence of the named assembly. For example, FarLands with only terrain or grass
        /// enabled adds the two grass ids.
        /// </summary>
        internal static string[] GetCooperativePeers()
        {
            // A capacity of 8 equals the most ids this method can add: the CalvaTo id, the
            // plugin's own id, one pieces id, two grass ids, the HD terrain id, the HD textures id
            // and the acoustics id.
            List<string> peers = new List<string>(8);
            if (Plugin.IsCalvatoLoaded) peers.Add("prirazo.pathofvalheiman");
            peers.Add(Plugin.PluginGuid);

            bool creation = Plugin.ConfigEnableAvxSceneCreationCoop != null && Plugin.ConfigEnableAvxSceneCreationCoop.Value;
            bool terrain = Plugin.ConfigEnableAvxTerrainCoop != null && Plugin.ConfigEnableAvxTerrainCoop.Value;
            bool grass = Plugin.ConfigEnableAvxGrassGroundCoop != null && Plugin.ConfigEnableAvxGrassGroundCoop.Value;
            bool dungeonRoom = Plugin.ConfigEnableAvxDungeonRoomCoop != null && Plugin.ConfigEnableAvxDungeonRoomCoop.Value;
            // The assembly checks run on every call, whatever the toggles are set to.
            bool farLands = Plugin.IsAssemblyLoaded("FarLands");
            bool hdTerrain = Plugin.IsAssemblyLoaded("ValheimHDTerrain");
            bool hdTextures = Plugin.IsAssemblyLoaded("HDValheimTextures");
            bool wiresAcoustics = Plugin.IsAssemblyLoaded("WiresAcoustics");

            if (creation)
            {
                if (farLands) peers.Add("ru.ivest.farlands.pieces");
            }
            if (terrain || grass)
            {
                if (farLands)
                {
                    peers.Add("ValheimMods.Shared.GpuGrass");
                    peers.Add("ValheimMods.Shared.GrassPatches");
                }
                if (hdTerrain) peers.Add("Badgers.ValheimHDTerrain");
            }
            if (dungeonRoom)
            {
                if (hdTextures) peers.Add("Badgers.HDValheimTextures");
                if (wiresAcoustics) peers.Add("wire.valheim.acoustics");
            }

            return peers.ToArray();
        }

        /// <summary>
        /// Harmony binds __2 to the constructor's third argument, the second string. The value is
        /// split on commas and semicolons, trimmed, deduplicated case-insensitively and extended
        /// with this plugin's peers, then joined with ", ". Example: "a; B" with peers ["b", "c"]
        /// becomes "a, B, c". If no peer is new, the argument passes through unchanged, separators
        /// included.
        /// </summary>
        public static void Prefix(ref string __2)
        {
            try
            {
                List<string> combined = new List<string>();
                if (!string.IsNullOrEmpty(__2))
                {
                    string[] existing = __2.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < existing.Length; i++)
                    {
                        string peer = existing[i].Trim();
                        if (!string.IsNullOrEmpty(peer) && !ContainsIgnoreCase(combined, peer)) combined.Add(peer);
                    }
                }

                bool changed = false;
                string[] myPeers = GetCooperativePeers();
                for (int i = 0; i < myPeers.Length; i++)
                {
                    if (!ContainsIgnoreCase(combined, myPeers[i]))
                    {
                        combined.Add(myPeers[i]);
                        changed = true;
                    }
                }

                if (changed)
                {
                    __2 = string.Join(", ", combined.ToArray());
                    if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[AvxCooperation] Declared cooperative peers in Valheim AVX ModCompatibilityPolicy: {0}", __2));
                }
            }
            catch (Exception ex)
            {
                // An exception before the join leaves the argument as passed, and the constructor
                // still runs normally.
                if (Plugin.Log != null) Plugin.Log.LogDebug(string.Format("[AvxCooperation] Policy prefix notice: {0}", ex.Message));
            }
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Per-type reflection handles: the static "current" field and the instance flag fields on an
    /// AVX budget type. A type's handles are built once and reused.
    /// </summary>
    internal sealed class AvxCoopFieldCache
    {
        internal readonly Func<object> GetCurrent;
        internal readonly Action<object, bool> SetCompatible;
        internal readonly Action<object, bool> SetGenCompatible;
        internal readonly Action<object, bool> SetExploreCompatible;
        internal readonly Action<object, bool> SetResetCompatible;
        internal readonly Action<object, long> SetNextCheck;
        internal readonly FieldInfo CurrentField;
        internal readonly FieldInfo CompatibleField;
        internal readonly FieldInfo GenCompatibleField;
        internal readonly FieldInfo ExploreCompatibleField;
        internal readonly FieldInfo ResetCompatibleField;
        internal readonly FieldInfo NextCheckField;

        private AvxCoopFieldCache(Type type, bool includeGenCompatible)
        {
            CurrentField = AccessTools.Field(type, "current");
            CompatibleField = AccessTools.Field(type, "compatible");
            // generationCompatible is looked up only if the first request for this type asks for
            // it.
            GenCompatibleField = includeGenCompatible ? AccessTools.Field(type, "generationCompatible") : null;
            ExploreCompatibleField = AccessTools.Field(type, "exploreCompatible");
            ResetCompatibleField = AccessTools.Field(type, "resetCompatible");
            FieldInfo nextCheck = AccessTools.Field(type, "nextCheck");
            // nextCheck is kept only if it is a long, because ApplyInstance writes a Stopwatch
            // timestamp into it.
            NextCheckField = (nextCheck != null && nextCheck.FieldType == typeof(long)) ? nextCheck : null;

            GetCurrent = FastFieldAccess.CreateStaticGetter<object>(CurrentField);
            SetCompatible = FastFieldAccess.CreateSetter<object, bool>(CompatibleField);
            SetGenCompatible = FastFieldAccess.CreateSetter<object, bool>(GenCompatibleField);
            SetExploreCompatible = FastFieldAccess.CreateSetter<object, bool>(ExploreCompatibleField);
            SetResetCompatible = FastFieldAccess.CreateSetter<object, bool>(ResetCompatibleField);
            SetNextCheck = FastFieldAccess.CreateSetter<object, long>(NextCheckField);
        }

        /// <summary>
        /// Keyed by type. The first call for a type fixes whether generationCompatible was
        /// resolved; later calls with a different flag reuse that entry.
        /// </summary>
        private static readonly Dictionary<Type, AvxCoopFieldCache> _cache = new Dictionary<Type, AvxCoopFieldCache>();

        internal static AvxCoopFieldCache For(Type type, bool includeGenCompatible)
        {
            if (type == null)
            {
                return null;
            }
            AvxCoopFieldCache entry;
            if (!_cache.TryGetValue(type, out entry))
            {
                entry = new AvxCoopFieldCache(type, includeGenCompatible);
                _cache[type] = entry;
            }
            return entry;
        }

        /// <summary>
        /// Sets compatible, exploreCompatible and resetCompatible to true, and generationCompatible
        /// too when asked. Each write prefers the compiled setter, falls back to FieldInfo, and is
        /// skipped when the field was not found. A null instance does nothing.
        /// </summary>
        internal void ApplyInstance(object instance, bool includeGenCompatible)
        {
            if (instance == null) return;

            if (SetCompatible != null)
            {
                SetCompatible(instance, true);
            }
            else if (CompatibleField != null)
            {
                CompatibleField.SetValue(instance, true);
            }

            if (SetExploreCompatible != null)
            {
                SetExploreCompatible(instance, true);
            }
            else if (ExploreCompatibleField != null)
            {
                ExploreCompatibleField.SetValue(instance, true);
            }

            if (SetResetCompatible != null)
            {
                SetResetCompatible(instance, true);
            }
            else if (ResetCompatibleField != null)
            {
                ResetCompatibleField.SetValue(instance, true);
            }

            // Needs both the argument and a field resolved when the cache entry was built.
            if (includeGenCompatible)
            {
                if (SetGenCompatible != null)
                {
                    SetGenCompatible(instance, true);
                }
                else if (GenCompatibleField != null)
                {
                    GenCompatibleField.SetValue(instance, true);
                }
            }
            // An unbound config entry counts as enabled here. The deadline is 30 seconds from now
            // in Stopwatch ticks; with a frequency of 10,000,000 it lies 300,000,000 ticks ahead.
            if (Plugin.ConfigEnableMinimapSpikeGuard == null || Plugin.ConfigEnableMinimapSpikeGuard.Value)
            {
                long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 30L;
                if (SetNextCheck != null)
                {
                    SetNextCheck(instance, deadline);
                }
                else if (NextCheckField != null)
                {
                    NextCheckField.SetValue(instance, deadline);
                }
            }
        }
    }

    /// <summary>
    /// Cooperation patch for budgets without a generation flag. The postfix updates the instance
    /// that was just refreshed; ApplyTo updates the type's static "current" instance.
    /// </summary>
    public static class AvxGenericCooperationPatch
    {
        public static void ApplyTo(Type type)
        {
            if (type == null) return;
            try
            {
                AvxCoopFieldCache cache = AvxCoopFieldCache.For(type, false);
                if (cache == null) return;
                // The static "current" value is read through the compiled getter if there is one,
                // otherwise through FieldInfo, and is null if neither exists.
                object currentInstance = (cache.GetCurrent != null) ? cache.GetCurrent() : cache.CurrentField != null ? cache.CurrentField.GetValue(null) : null;
                if (currentInstance != null)
                {
                    cache.ApplyInstance(currentInstance, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The declaring type comes from the original method, or from the instance's runtime type
        /// when that is missing. For a static target with no instance, it falls back to ApplyTo.
        /// Exceptions are swallowed, so the AVX method's own work is not disturbed.
        /// </summary>
        public static void Postfix(MethodBase __originalMethod, object __instance)
        {
            Type declaringType = (__originalMethod != null) ? __originalMethod.DeclaringType : null;
            if (declaringType == null && __instance != null)
            {
                declaringType = __instance.GetType();
            }
            if (declaringType == null) return;

            if (__instance != null)
            {
                try
                {
                    AvxCoopFieldCache cache = AvxCoopFieldCache.For(declaringType, false);
                    if (cache != null)
                    {
                        cache.ApplyInstance(__instance, false);
                    }
                }
                catch
                {
                }
            }
            else
            {
                ApplyTo(declaringType);
            }
        }
    }

    /// <summary>
    /// Same flow as AvxGenericCooperationPatch, but it passes true, so generationCompatible is set
    /// as well.
    /// </summary>
    public static class AvxDungeonCooperationPatch
    {
        public static void ApplyTo(Type type)
        {
            if (type == null) return;
            try
            {
                AvxCoopFieldCache cache = AvxCoopFieldCache.For(type, true);
                if (cache == null) return;
                object currentInstance = (cache.GetCurrent != null) ? cache.GetCurrent() : cache.CurrentField != null ? cache.CurrentField.GetValue(null) : null;
                if (currentInstance != null)
                {
                    cache.ApplyInstance(currentInstance, true);
                }
            }
            catch
            {
            }
        }

        public static void Postfix(MethodBase __originalMethod, object __instance)
        {
            Type declaringType = (__originalMethod != null) ? __originalMethod.DeclaringType : null;
            if (declaringType == null && __instance != null)
            {
                declaringType = __instance.GetType();
            }
            if (declaringType == null) return;

            if (__instance != null)
            {
                try
                {
                    AvxCoopFieldCache cache = AvxCoopFieldCache.For(declaringType, true);
                    if (cache != null)
                    {
                        cache.ApplyInstance(__instance, true);
                    }
                }
                catch
                {
                }
            }
            else
            {
                ApplyTo(declaringType);
            }
        }
    }

    public static class AvxBenchmarkProfilerGuardPatch
    {
        /// <summary>
        /// Returning false skips the profiler method. That happens when the profiled method's
        /// declaring type has "SelfTest" in its full name (case-insensitive), or when the method is
        /// MoveNext on a type that implements IEnumerable. Every other case, including errors,
        /// returns true.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        public static bool Prefix(MethodBase __0)
        {
            // Only an explicit false disables the shield. An unbound entry (null) leaves it
            // active, unlike the toggle gates elsewhere in this file.
            if (Plugin.ConfigEnableAvxProfilerCrashShield != null && !Plugin.ConfigEnableAvxProfilerCrashShield.Value)
            {
                return true; // Proceed normally if crash shield is disabled
            }

            if (__0 == null) return true;
            try
            {
                Type locationType = __0.DeclaringType;
                if (locationType == null) return true;

                string typeName = locationType.FullName;
                if (!string.IsNullOrEmpty(typeName) && typeName.IndexOf("SelfTest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                string methodName = __0.Name;
                if (methodName != null)
                {
                    // Matches a plain "MoveNext" as well as an explicitly implemented name ending
                    // in ".MoveNext".
                    bool isMoveNext = (methodName == "MoveNext" || methodName.EndsWith(".MoveNext", StringComparison.Ordinal));
                    if (isMoveNext)
                    {
                        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(locationType))
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
            }
            return true;
        }
    }
}
