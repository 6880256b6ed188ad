/*
 * Replaces the depth camera's own repeating render timer with a scheduler that renders only when
 * the target has moved far enough, nearby terrain was modified, or an idle interval has passed.
 * The Start postfix registers the camera and cancels its repeating invoke. TickLateUpdate then
 * checks whether a render is due and calls RenderDepth by reflection, deferring it by up to three
 * frames when the current frame is busy. The RenderDepth prefix and postfix time every render,
 * record the frame and duration on Plugin, and call NotifyRenderCompleted, which resets the
 * scheduler's dirty flag, deferral count and last time and position. Terrain-operation hooks,
 * installed separately through ApplyTerraformHooks, mark the scheduler dirty when an operation
 * lands near the target, and all state is static and tied to a single registered camera.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    [HarmonyPatch(typeof(DepthCamera), "RenderDepth")]
    public static class DepthCameraRenderDepthBridge
    {
        /// <summary>
        /// Captures a Stopwatch timestamp in Harmony's __state, which the postfix receives, so the
        /// duration of this exact call can be measured.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        [HarmonyPostfix]
        public static void Postfix(long __state)
        {
            // Recorded on every render, whether it was started by the scheduler or by the restored
            // vanilla timer.
            Plugin.LastDepthRenderFrame = Time.frameCount;
            // A non-positive timestamp is treated as missing, and timing is skipped for that call.
            if (__state > 0)
            {
                // Converts ticks to milliseconds: 30,000 ticks at a 10 MHz frequency gives 3 ms.
                double elapsedMs = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
                // Samples outside 1–100 ms are dropped, so LastDepthRenderMs keeps its previous
                // value rather than taking a near-zero or outlier reading.
                if (elapsedMs >= 1.0 && elapsedMs <= 100.0)
                {
                    Plugin.LastDepthRenderMs = (float)elapsedMs;
                }
            }
            // Runs after any render, including ones not started by TickLateUpdate, so the next due
            // check measures from this render.
            DepthCameraLateUpdateScheduler.NotifyRenderCompleted();
        }
    }

    internal static class DepthCameraLateUpdateScheduler
    {
        /// <summary>
        /// Resolved once. If RenderDepth cannot be found, this is null and the scheduler never
        /// enables, which leaves the camera's own timer running.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _renderDepthMethod =
            AccessTools.Method(typeof(DepthCamera), "RenderDepth");

        private static DepthCamera _activeCamera;
        private static bool _enabled;
        private static float _registeredTime;
        private static float _lastRenderTime;
        private static Vector3 _lastRenderPos;
        private static bool _hasLastRender;
        /// <summary>
        /// Set by nearby terrain operations, or by any operation while no target position exists;
        /// cleared by every completed render.
        /// </summary>
        private static bool _terraformDirty;
        /// <summary>
        /// Counts consecutive due frames skipped as busy. Capped at MaxDeferredFrames, so a due
        /// render waits at most three frames.
        /// </summary>
        private static int _deferredFrames;
        private static bool _terraformHooksApplied;

        private const float MinFastTravelCooldownSeconds = 0.5f;
        private const double BusyFrameThresholdMs = 6.0;
        private const int MaxDeferredFrames = 3;
        /// <summary>
        /// A 64 m horizontal radius, kept squared so it can be compared with squared XZ distances
        /// without a square root.
        /// </summary>
        private const float TerraformNearRadiusSqr = 64f * 64f;
        /// <summary>
        /// Starts at -1 so that no frame matches before the first mark.
        /// </summary>
        private static int _lastStreamingCreateFrame = -1;

        internal static void ApplyTerraformHooks(Harmony harmony)
        {
            // The flag is set before patching, so a failed attempt is not retried.
            if (_terraformHooksApplied || harmony == null)
            {
                return;
            }
            _terraformHooksApplied = true;

            try
            {
                var awakeMethod = AccessTools.Method(typeof(TerrainOp), "Awake");
                if (awakeMethod != null)
                {
                    // Priority.Last places this postfix after other postfixes on Awake.
                    harmony.Patch(
                        awakeMethod,
                        postfix: new HarmonyMethod(typeof(DepthCameraLateUpdateScheduler), nameof(TerrainOpAwakePostfix))
                        {
                            priority = Priority.Last
                        });
                }

                // The explicit parameter list selects the overload taking two Vector3 and a
                // Settings. If that overload is absent, this is null and the hook is skipped.
                var doOpMethod = AccessTools.Method(
                    typeof(TerrainComp),
                    "DoOperation",
                    new[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
                if (doOpMethod != null)
                {
                    harmony.Patch(
                        doOpMethod,
                        postfix: new HarmonyMethod(typeof(DepthCameraLateUpdateScheduler), nameof(TerrainCompDoOperationPostfix))
                        {
                            priority = Priority.Last
                        });
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[DepthCamera] Terraform trigger hook notice: {ex.Message}");
                }
            }
        }

        private static void TerrainOpAwakePostfix(TerrainOp __instance)
        {
            if (!_enabled || __instance == null)
            {
                return;
            }

            NotifyTerraformNear(__instance.transform.position);
        }

        /// <summary>
        /// __0 is Harmony's name for the first argument, here the first Vector3 of DoOperation,
        /// which is used as the operation position.
        /// </summary>
        private static void TerrainCompDoOperationPostfix(Vector3 __0)
        {
            if (!_enabled)
            {
                return;
            }
            NotifyTerraformNear(__0);
        }

        internal static void NotifyTerraformNear(Vector3 opPos)
        {
            Vector3 depthPos;
            // With no player or camera to measure against, any operation marks the scheduler
            // dirty, so a render follows as soon as the cooldown allows.
            if (!TryGetDepthTargetPosition(out depthPos))
            {
                _terraformDirty = true;
                return;
            }

            float dx = opPos.x - depthPos.x;
            float dz = opPos.z - depthPos.z;
            // Only horizontal distance counts: an operation 60 m away horizontally and 100 m below
            // still marks dirty.
            if ((dx * dx) + (dz * dz) <= TerraformNearRadiusSqr)
            {
                _terraformDirty = true;
            }
        }

        /// <summary>
        /// Lets IsCurrentFrameBusy treat the frame in which objects were streamed in as busy.
        /// </summary>
        internal static void MarkStreamingCreateThisFrame()
        {
            _lastStreamingCreateFrame = Time.frameCount;
        }

        internal static void NotifyRenderCompleted()
        {
            _lastRenderTime = Time.time;
            Vector3 pos;
            // With no target position, the previous position and _hasLastRender are left
            // unchanged.
            if (TryGetDepthTargetPosition(out pos))
            {
                _lastRenderPos = pos;
                _hasLastRender = true;
            }
            _terraformDirty = false;
            _deferredFrames = 0;
        }

        /// <summary>
        /// A newly registered camera replaces any earlier one, and all timing restarts, with the
        /// registration time serving as the first cooldown origin.
        /// </summary>
        internal static void Register(DepthCamera cam)
        {
            if (cam == null)
            {
                return;
            }

            _activeCamera = cam;
            _registeredTime = Time.time;
            _hasLastRender = false;
            _lastRenderTime = _registeredTime;
            _terraformDirty = false;
            _deferredFrames = 0;

            // A missing config entry counts as enabled, and RenderDepth must also resolve.
            bool desired = (Plugin.ConfigEnableSmartDepthRefresh == null
                            || Plugin.ConfigEnableSmartDepthRefresh.Value)
                           && _renderDepthMethod != null;
            _enabled = desired;

            if (_enabled)
            {
                // Stops the camera's own repeating render so that only the scheduler drives it.
                // When the scheduler is disabled, the timer is left in place.
                cam.CancelInvoke("RenderDepth");
                if (Plugin.Log != null)
                {
                    float moveThreshold = GetMoveThresholdMeters();
                    float maxInterval = GetMaxIntervalSeconds();
                    Plugin.Log.LogInfo(
                        $"[DepthCamera] Smart depth scheduler active (moveThreshold={moveThreshold:F1}m, maxInterval={maxInterval:F1}s, minCooldown={MinFastTravelCooldownSeconds:F2}s, collisionDefer=ON max {MaxDeferredFrames} frames).");
                }
            }
        }

        /// <summary>
        /// Switches at runtime and does nothing when the resulting state is unchanged.
        /// </summary>
        internal static void ApplyLiveToggle(bool enable)
        {
            bool desired = enable && _renderDepthMethod != null;
            if (_enabled == desired)
            {
                return;
            }

            _enabled = desired;
            if (_activeCamera == null)
            {
                return;
            }

            // Intervals of 0.05 s or less fall back to 1 s for the restored timer.
            float baseInterval = _activeCamera.m_updateInterval > 0.05f ? _activeCamera.m_updateInterval : 1.0f;

            if (_enabled)
            {
                _activeCamera.CancelInvoke("RenderDepth");
                _hasLastRender = false;
                _registeredTime = Time.time;
                _lastRenderTime = _registeredTime;
                _terraformDirty = false;
                _deferredFrames = 0;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[DepthCamera] Live toggle -> Enabled smart depth scheduler.");
                }
            }
            else
            {
                // Cancelling first prevents a second repeating invoke from stacking on an existing
                // one.
                _activeCamera.CancelInvoke("RenderDepth");
                _activeCamera.InvokeRepeating("RenderDepth", baseInterval, baseInterval);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[DepthCamera] Live toggle -> Restored vanilla depth refresh timer.");
                }
            }
        }

        /// <summary>
        /// Applies the same due test as TickLateUpdate, but without deferral or any change to
        /// state.
        /// </summary>
        internal static bool IsDueThisFrame()
        {
            if (!_enabled || _activeCamera == null || _renderDepthMethod == null)
            {
                return false;
            }
            return EvaluateRenderDue(Time.time);
        }

        internal static void TickLateUpdate()
        {
            if (!_enabled || _activeCamera == null || _renderDepthMethod == null)
            {
                return;
            }

            float now = Time.time;
            // Time.time more than 5 s behind the recorded times means the clock went backward.
            // State is reset, and this frame does not render.
            if (now < _lastRenderTime - 5.0f || now < _registeredTime - 5.0f)
            {
                _registeredTime = now;
                _lastRenderTime = now;
                _hasLastRender = false;
                _terraformDirty = false;
                _deferredFrames = 0;
                return;
            }

            if (!EvaluateRenderDue(now))
            {
                // A frame that is not due clears the deferral count, so deferrals only accumulate
                // across consecutive due frames.
                _deferredFrames = 0;
                return;
            }

            // A due render that meets three busy frames in a row renders on the fourth regardless.
            if (_deferredFrames < MaxDeferredFrames && IsCurrentFrameBusy())
            {
                _deferredFrames++;
                return;
            }

            _deferredFrames = 0;
            try
            {
                // On success, the RenderDepth postfix calls NotifyRenderCompleted, which resets
                // timing.
                _renderDepthMethod.Invoke(_activeCamera, null);
            }
            catch (Exception ex)
            {
                // A failed render still advances the last render time, so retries wait out the
                // cooldown instead of firing every frame.
                _lastRenderTime = now;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[DepthCamera] RenderDepth notice: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The cooldown gates every case, then come the terrain flag, the idle interval and
        /// movement, in that order. With the defaults of 4 m and 4 s, a check 1 s after a render
        /// with the player 5 m away horizontally returns true because of movement.
        /// </summary>
        private static bool EvaluateRenderDue(float now)
        {
            if (!_hasLastRender)
            {
                // Before the first render at a known position, only the cooldown from the last
                // render (at first, from registration) applies.
                return (now - _lastRenderTime) >= MinFastTravelCooldownSeconds;
            }

            float elapsed = now - _lastRenderTime;
            if (elapsed < MinFastTravelCooldownSeconds)
            {
                return false;
            }

            if (_terraformDirty)
            {
                return true;
            }

            float maxInterval = GetMaxIntervalSeconds();
            if (elapsed >= maxInterval)
            {
                return true;
            }

            Vector3 pos;
            if (TryGetDepthTargetPosition(out pos))
            {
                float moveThreshold = GetMoveThresholdMeters();
                float dx = pos.x - _lastRenderPos.x;
                float dz = pos.z - _lastRenderPos.z;
                if ((dx * dx) + (dz * dz) >= moveThreshold * moveThreshold)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsCurrentFrameBusy()
        {
            if (_lastStreamingCreateFrame == Time.frameCount)
            {
                return true;
            }
            // Any frame whose main-thread time has already reached 6 ms also counts as busy.
            return Plugin.GetElapsedFrameMainThreadMs() >= BusyFrameThresholdMs;
        }

        private static bool TryGetDepthTargetPosition(out Vector3 pos)
        {
            // The local player is preferred, with the main camera used when there is no player.
            var player = Player.m_localPlayer;
            if (player != null)
            {
                pos = player.transform.position;
                return true;
            }

            var mainCamera = Utils.GetMainCamera();
            if (mainCamera != null)
            {
                pos = mainCamera.transform.position;
                return true;
            }

            pos = Vector3.zero;
            return false;
        }

        private static float GetMoveThresholdMeters()
        {
            // A missing entry gives 4 m. Configured values are clamped to 1–32 m, so 50 becomes
            // 32.
            return Plugin.ConfigDepthRefreshMoveDistance == null
                ? 4.0f
                : Mathf.Clamp(Plugin.ConfigDepthRefreshMoveDistance.Value, 1f, 32f);
        }

        private static float GetMaxIntervalSeconds()
        {
            // A missing entry gives 4 s. Configured values are clamped to 1–15 s.
            return Plugin.ConfigDepthRefreshIdleInterval == null
                ? 4.0f
                : Mathf.Clamp(Plugin.ConfigDepthRefreshIdleInterval.Value, 1f, 15f);
        }
    }

    [HarmonyPatch(typeof(DepthCamera), "Start")]
    public static class DepthCameraStartBridge
    {
        [HarmonyPostfix]
        public static void Postfix(DepthCamera __instance)
        {
            // A missing master toggle counts as on. When it is off, the camera keeps its own
            // timer.
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
            {
                return;
            }
            DepthCameraLateUpdateScheduler.Register(__instance);
        }
    }
}
