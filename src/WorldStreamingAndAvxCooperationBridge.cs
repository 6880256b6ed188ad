/*
 * Replaces the first Mathf.Max(int,int) call in ZNetScene.CreateObjectsSorted with
 * GetAdaptiveCreationBudget, which receives the same two arguments and whose result takes that
 * call's place. The budget turns a smoothed frame time, this frame's fixed-step count and any
 * depth render into a pressure value, then maps that pressure against a target frame time onto
 * configured caps. It next raises the budget for entries queued close by, read from the scene's
 * private temporary object list. When scene-creation cooperation is enabled, the computed budget
 * and multiplier are passed on through AvxCooperationManager. The patch is not installed when the
 * AVX component is loaded with that cooperation off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    public static class WorldStreamingBudget
    {
        /// <summary>
        /// Read on every budget call. The getter delegate is built once, and reflection GetValue is
        /// the fallback when the delegate is null.
        /// </summary>
        private static readonly FieldInfo _tempCurrentObjects2Field =
            AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects2");
        private static readonly Func<ZNetScene, List<ZDO>> _getTempCurrentObjects2 =
            FastFieldAccess.CreateGetter<ZNetScene, List<ZDO>>(_tempCurrentObjects2Field);

        /// <summary>
        /// An exponential average of frame time, starting at the 60 fps value.
        /// </summary>
        private static float _smoothedFrameMs = 16.67f;

        internal static void ApplyCreateObjectsSortedPatch(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            // Installing nothing here leaves CreateObjectsSorted to the other component.
            if (AvxCooperationManager.IsAvxLoaded && !AvxCooperationManager.IsSceneCreationCoopEnabled)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[WorldStreaming] Valheim AVX detected with AVX SceneCreation cooperation Off; standing down ZNetScene.CreateObjectsSorted hook to yield cleanly to Valheim AVX.");
                }
                return;
            }

            try
            {
                var targetMethod = AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted");
                if (targetMethod != null)
                {
                    var transpilerMethod = AccessTools.Method(typeof(ZNetSceneCreateObjectsSortedBridge), "Transpiler");
                    // Priority 850 and the before list order this transpiler ahead of those two
                    // Harmony IDs, so it sees the Mathf.Max call before they change the method.
                    harmony.Patch(
                        targetMethod,
                        transpiler: new HarmonyMethod(transpilerMethod)
                        {
                            priority = 850,
                            before = new[] { "prirazo.pathofvalheiman", "com.avxmodder.valheimavx.scenecreation" }
                        });

                    if (Plugin.Log != null)
                    {
                        // Logs the raw configured value; GetAdaptiveCreationBudget later clamps it
                        // to 10–40.
                        int highCap = Plugin.ConfigMaxObjectsPerFrameHighHeadroom != null
                            ? Plugin.ConfigMaxObjectsPerFrameHighHeadroom.Value
                            : 28;
                        Plugin.Log.LogInfo($"[WorldStreaming] Universal FPS-adaptive object streaming active on ZNetScene.CreateObjectsSorted (highCap={highCap}, avxCoop={AvxCooperationManager.IsSceneCreationCoopEnabled}).");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[WorldStreaming] CreateObjectsSorted setup notice: {ex.Message}");
                }
            }
        }

        internal static bool IsLoadingActive()
        {
            // No local player, or a teleport in progress, counts as loading, and during loading
            // the budget does not throttle.
            return Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();
        }

        internal static float GetActiveTargetFrameMs()
        {
            float ideal;

            int targetFps = Application.targetFrameRate;
            // An explicit target of 20–240 fps is used directly (60 gives 16.67 ms). Otherwise
            // vsync is used (vSyncCount 2 at 60 Hz gives 33.33 ms), else 60 fps, the rate the
            // smoothed frame time starts from. The result is clamped to 8–33.33 ms, so 144 fps
            // becomes 8 ms.
            if (targetFps >= 20 && targetFps <= 240)
            {
                ideal = 1000f / targetFps;
            }
            else
            {
                double refreshHz = 0.0;
                try
                {
                    if (QualitySettings.vSyncCount > 0)
                    {
                        refreshHz = Screen.currentResolution.refreshRateRatio.value;
                    }
                }
                catch { }

                if (QualitySettings.vSyncCount > 0 && refreshHz >= 24.0)
                {
                    ideal = (float)(1000.0 * QualitySettings.vSyncCount / refreshHz);
                }
                else
                {
                    ideal = 16.67f;
                }
            }

            return Mathf.Clamp(ideal, 8.0f, 33.33f);
        }

        /// <summary>
        /// Returns a value of at least 1 and at most the queue length.
        /// </summary>
        public static int GetAdaptiveCreationBudget(int calculatedMax, int fallbackMax)
        {
            // Reproduces the replaced Mathf.Max, and this value is returned unchanged while
            // loading or when the feature is disabled.
            int baseBudget = Mathf.Max(calculatedMax, fallbackMax);

            if (IsLoadingActive())
            {
                if (AvxCooperationManager.IsSceneCreationCoopEnabled)
                {
                    // During loading, the cooperating limits are raised to 9999 objects with a
                    // multiplier of 50.
                    AvxCooperationManager.SyncAvxCreationLimits(9999, 50f);
                }
                return baseBudget;
            }

            if ((Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
                || (Plugin.ConfigEnableAdaptiveWorldStreaming != null && !Plugin.ConfigEnableAdaptiveWorldStreaming.Value))
            {
                return baseBudget;
            }

            float frameMs = Time.unscaledDeltaTime * 1000.0f;
            // Non-positive deltas, or deltas above 500 ms, are replaced with 16.67 ms so that a
            // single stall does not distort the average.
            if (frameMs <= 0.0f || frameMs > 500.0f)
            {
                frameMs = 16.67f;
            }

            // A 0.7/0.3 average: a previous value of 16.67 and a 30 ms frame give 20.67.
            _smoothedFrameMs = _smoothedFrameMs <= 0f
                ? frameMs
                : (_smoothedFrameMs * 0.7f) + (frameMs * 0.3f);

            float targetFrameMs = GetActiveTargetFrameMs();
            // For a 16.67 ms target, the thresholds are 12.0, 14.67 and 16.0 ms.
            float comfyMs = targetFrameMs * 0.72f;
            float tightMs = targetFrameMs * 0.88f;
            float heavyMs = targetFrameMs * 0.96f;

            int currentFixedSteps = Plugin.GetFixedStepsThisFrame();

            // Takes the larger of 88% of this frame and the average, so a sudden spike registers
            // before the average catches up.
            float estimatedLocalWorkMs = Mathf.Max(frameMs * 0.88f, _smoothedFrameMs);
            float pressureMs = estimatedLocalWorkMs;
            // Zero fixed steps lowers pressure by 2.5 ms, floored at 40% of the target. Two steps
            // add 3 ms. Three or more add 6 ms with a floor of 98% of the target, which is above
            // heavyMs, so that case always falls into the heaviest band.
            if (currentFixedSteps == 0)
            {
                pressureMs = Mathf.Max(targetFrameMs * 0.4f, estimatedLocalWorkMs - 2.5f);
            }
            else if (currentFixedSteps == 2)
            {
                pressureMs = estimatedLocalWorkMs + 3.0f;
            }
            else if (currentFixedSteps >= 3)
            {
                pressureMs = Mathf.Max(estimatedLocalWorkMs + 6.0f, targetFrameMs * 0.98f);
            }

            if (Plugin.IsDepthRenderActiveThisFrame())
            {
                // The depth penalty applies unless both toggles exist and are both off.
                if (Plugin.ConfigEnableMinimapSpikeGuard == null
                    || Plugin.ConfigEnableMinimapSpikeGuard.Value
                    || Plugin.ConfigEnableSmartDepthRefresh == null
                    || Plugin.ConfigEnableSmartDepthRefresh.Value)
                {
                    // Adds 75% of the last render's duration, clamped to 6–14 ms: a 10 ms render
                    // adds 7.5 ms, and a 4 ms render adds 6.
                    pressureMs += Mathf.Clamp(Plugin.LastDepthRenderMs * 0.75f, 6.0f, 14.0f);
                }
            }

            int highHeadroomCap = Plugin.ConfigMaxObjectsPerFrameHighHeadroom != null
                ? Mathf.Clamp(Plugin.ConfigMaxObjectsPerFrameHighHeadroom.Value, 10, 40)
                : 28;
            int heavyLoadCap = Plugin.ConfigMaxObjectsPerFrameHeavyLoad != null
                ? Mathf.Clamp(Plugin.ConfigMaxObjectsPerFrameHeavyLoad.Value, 2, 16)
                : 8;

            // Keeps the heavy cap no higher than the high cap, so the Lerp bands stay ordered.
            if (heavyLoadCap > highHeadroomCap)
            {
                heavyLoadCap = highHeadroomCap;
            }

            // Uses 14 within the caps, so a high cap of 10 gives a normal cap of 10.
            int normalCap = Mathf.Clamp(14, heavyLoadCap, highHeadroomCap);

            int calculatedBudget;
            float scalingMultiplier;

            // With a 16.67 ms target and the default caps of 28, 14 and 8, a pressure of about
            // 13.34 ms gives a blend of 0.5 in the second band: budget 21, multiplier 2.65.
            if (pressureMs <= comfyMs)
            {
                calculatedBudget = highHeadroomCap;
                scalingMultiplier = 3.5f;
            }
            else if (pressureMs <= tightMs)
            {
                float bandWidth = Mathf.Max(0.01f, tightMs - comfyMs);
                float blend = (tightMs - pressureMs) / bandWidth;
                calculatedBudget = Mathf.RoundToInt(Mathf.Lerp(normalCap, highHeadroomCap, blend));
                scalingMultiplier = Mathf.Lerp(1.8f, 3.5f, blend);
            }
            else if (pressureMs <= heavyMs)
            {
                float bandWidth = Mathf.Max(0.01f, heavyMs - tightMs);
                float blend = (heavyMs - pressureMs) / bandWidth;
                calculatedBudget = Mathf.RoundToInt(Mathf.Lerp(heavyLoadCap, normalCap, blend));
                scalingMultiplier = Mathf.Lerp(1.0f, 1.8f, blend);
            }
            else
            {
                // Past heavyMs the heavy cap applies, and with three or more fixed steps it is
                // further limited to at most 6, with a multiplier of 0.6.
                calculatedBudget = currentFixedSteps >= 3 ? Mathf.Min(heavyLoadCap, 6) : heavyLoadCap;
                scalingMultiplier = currentFixedSteps >= 3 ? 0.6f : 1.0f;
            }

            // Defaults to 64 m and is clamped to 25–64 m. The immediate and close radii are capped
            // at 30 and 50 m but never exceed it.
            float nearFieldPriorityDistance = Plugin.ConfigNearFieldPriorityDistance != null
                ? Mathf.Clamp(Plugin.ConfigNearFieldPriorityDistance.Value, 25.0f, 64.0f)
                : 64.0f;

            float immediatePriorityDistance = Mathf.Min(30.0f, nearFieldPriorityDistance);
            float closePriorityDistance = Mathf.Min(50.0f, nearFieldPriorityDistance);

            // Sort values are compared with squared radii, so 30 m becomes 900.
            float immediateSort = immediatePriorityDistance * immediatePriorityDistance;
            float closeSort = closePriorityDistance * closePriorityDistance;
            float creationRadiusSort = nearFieldPriorityDistance * nearFieldPriorityDistance;

            // If the list cannot be read, queueCount stays at baseBudget for the final clamp.
            int queueCount = baseBudget;
            int immediateCount = 0;
            int closeCount = 0;
            int criticalNearFieldCount = 0;

            ZNetScene currentScene = ZNetScene.instance;
            if (currentScene != null)
            {
                try
                {
                    var tempObjects2 = _getTempCurrentObjects2 != null
                        ? _getTempCurrentObjects2(currentScene)
                        : (_tempCurrentObjects2Field != null ? _tempCurrentObjects2Field.GetValue(currentScene) as List<ZDO> : null);

                    if (tempObjects2 != null)
                    {
                        queueCount = tempObjects2.Count;
                        // Scans at most 120 entries and assumes ascending sort values, so the
                        // first entry beyond the creation radius ends the scan.
                        int scanLimit = Mathf.Min(queueCount, 120);

                        for (int i = 0; i < scanLimit; i++)
                        {
                            var zdo = tempObjects2[i];
                            if (zdo == null)
                            {
                                continue;
                            }

                            float sortValue = zdo.m_tempSortValue;
                            if (sortValue > creationRadiusSort)
                            {
                                break;
                            }

                            // The counts are nested: every immediate entry is also close, and
                            // every close entry is also near-field.
                            criticalNearFieldCount++;

                            if (sortValue <= closeSort)
                            {
                                closeCount++;
                                if (sortValue <= immediateSort)
                                {
                                    immediateCount++;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Immediate entries raise the budget to at least their count, and the multiplier to
            // 0.16 per entry up to 3.5, so 10 entries give at least 1.6.
            if (immediateCount > 0)
            {
                calculatedBudget = Mathf.Max(calculatedBudget, immediateCount);
                scalingMultiplier = Mathf.Max(scalingMultiplier, Mathf.Min(3.5f, immediateCount * 0.16f));
            }

            // Only one follow-up boost applies: for close entries beyond the immediate ones,
            // otherwise for near-field entries beyond the close ones. Each boost uses smaller caps
            // under heavier pressure.
            if (closeCount > immediateCount)
            {
                if (pressureMs <= tightMs)
                {
                    int adaptiveCloseBudget = Mathf.Min(closeCount, 22);
                    float closeMult = 2.8f;
                    calculatedBudget = Mathf.Max(calculatedBudget, adaptiveCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, closeMult);
                }
                else if (pressureMs <= heavyMs)
                {
                    int adaptiveCloseBudget = Mathf.Min(closeCount, 14);
                    float closeMult = 1.6f;
                    calculatedBudget = Mathf.Max(calculatedBudget, adaptiveCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, closeMult);
                }
                else
                {
                    int adaptiveCloseBudget = Mathf.Min(closeCount, 10);
                    float closeMult = 1.0f;
                    calculatedBudget = Mathf.Max(calculatedBudget, adaptiveCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, closeMult);
                }
            }
            else if (criticalNearFieldCount > closeCount)
            {
                if (pressureMs <= tightMs)
                {
                    int urgentCloseBudget = Mathf.Min(criticalNearFieldCount, 16);
                    float urgentMult = 2.0f;

                    calculatedBudget = Mathf.Max(calculatedBudget, urgentCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, urgentMult);
                }
                else if (pressureMs <= heavyMs)
                {
                    int urgentCloseBudget = Mathf.Min(criticalNearFieldCount, 10);
                    float urgentMult = 1.2f;

                    calculatedBudget = Mathf.Max(calculatedBudget, urgentCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, urgentMult);
                }
                else
                {
                    int urgentCloseBudget = Mathf.Min(criticalNearFieldCount, 6);
                    float urgentMult = 0.8f;

                    calculatedBudget = Mathf.Max(calculatedBudget, urgentCloseBudget);
                    scalingMultiplier = Mathf.Max(scalingMultiplier, urgentMult);
                }
            }

            if (AvxCooperationManager.IsSceneCreationCoopEnabled)
            {
                // Passes on the budget before it is clamped to the queue length.
                AvxCooperationManager.SyncAvxCreationLimits(calculatedBudget, scalingMultiplier);
            }

            // A budget of 21 with 5 queued returns 5, and an empty queue still returns 1.
            return Mathf.Max(1, Mathf.Min(queueCount, calculatedBudget));
        }
    }

    public static class ZNetSceneCreateObjectsSortedBridge
    {
        /// <summary>
        /// Ensures the miss warning is written at most once, even if the transpiler runs again.
        /// </summary>
        private static bool _logged;

        [HarmonyPriority(850)]
        [HarmonyBefore(new[] { "prirazo.pathofvalheiman", "com.avxmodder.valheimavx.scenecreation" })]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var mathMaxInt = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new[] { typeof(int), typeof(int) });
            var boosterMethod = AccessTools.Method(
                typeof(WorldStreamingBudget),
                nameof(WorldStreamingBudget.GetAdaptiveCreationBudget),
                new[] { typeof(int), typeof(int) });

            bool patchedSite = false;

            foreach (var instruction in instructions)
            {
                // Only the first matching call is rewritten. Both methods take two ints and return
                // one, so the evaluation stack is unchanged.
                if (!patchedSite
                    && instruction.opcode == OpCodes.Call
                    && instruction.operand is MethodInfo op
                    && op == mathMaxInt)
                {
                    instruction.operand = boosterMethod;
                    patchedSite = true;
                }

                yield return instruction;
            }

            // This code runs only after Harmony has enumerated every instruction, so patchedSite
            // is final at this point.
            if (!_logged && Plugin.Log != null)
            {
                _logged = true;
                if (!patchedSite)
                {
                    Plugin.Log.LogWarning("[WorldStreaming] Could not locate Mathf.Max call site in ZNetScene.CreateObjectsSorted; retaining vanilla pacing.");
                }
            }
        }
    }
}
