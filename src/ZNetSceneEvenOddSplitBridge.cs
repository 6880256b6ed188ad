/*
 * Splits ZNetScene's create/destroy tick so object creation and the RemoveObjects pass run on
 * different frames. When a Update prefix predicts a create/destroy tick and conditions allow, it
 * arms a one-shot flag; the RemoveObjects prefix then skips the original call and copies its two
 * lists into static buffers. On the next Update that is not a create/destroy tick, the prefix
 * replays RemoveObjects through reflection with those buffers. Between the deferral and the
 * replay, the AddInstance postfix appends each created ZDO to the near buffer. All coordination
 * runs through static fields, and ApplyDynamicPatches must run before any of this takes effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// Splits ZNetScene.Update's 30 Hz Create + Remove burst across two frames.
    /// Only active in solo local sessions.
    /// </summary>
    public static class ZNetSceneEvenOddSplitBridge
    {
        /// <summary>
        /// An Update counts as a create/destroy tick when timer plus deltaTime reaches this value;
        /// e.g. timer 0.02 plus delta 0.016 gives 0.036, which is at least 0.0333, so the tick is
        /// taken.
        /// </summary>
        private const float CreateDestroyInterval = 0.03333334f;
        /// <summary>
        /// The split is armed only when the frame's delta is under 32 ms; a 0.040 s frame lets
        /// Remove run in order.
        /// </summary>
        private const float MaxDeltaTimeForSplit = 0.032f;
        /// <summary>
        /// If m_tempCurrentObjects2 holds more than 100 entries, the RemoveObjects prefix does not
        /// defer, and Remove runs in the same tick.
        /// </summary>
        private const int MaxPendingCreatesForSplit = 100;

        /// <summary>
        /// Set before patching is attempted, so a second call returns early even if the first one
        /// failed.
        /// </summary>
        private static bool _patchesApplied;
        /// <summary>
        /// Each getter below is checked for null at use: a missing timer reads as 0, and missing
        /// loading readers skip that stand-down check.
        /// </summary>
        private static MethodInfo _removeObjectsMethod;
        private static Func<ZNetScene, float> _getCreateDestroyTimer;
        private static Func<ZNetScene, List<ZDO>> _getTempCurrentObjects2;
        private static Func<Player, bool> _getPlayerIsLoading;
        private static Func<Hud, Component> _getHudLoadingScreen;
        /// <summary>
        /// First argument of the replayed RemoveObjects call: a copy of the skipped call's first
        /// list, plus ZDOs added by AddInstance while the remove is pending.
        /// </summary>
        private static readonly List<ZDO> _deferredNear = new List<ZDO>(4096);
        private static readonly List<ZDO> _deferredDistant = new List<ZDO>(1024);
        /// <summary>
        /// Reused argument array for MethodInfo.Invoke; its slots are nulled again after every
        /// replay.
        /// </summary>
        private static readonly object[] _removeInvokeArgs = new object[2];

        /// <summary>
        /// Scene whose Remove was deferred; the replay happens only if the next Update is on this
        /// same instance.
        /// </summary>
        private static ZNetScene _deferredScene;
        /// <summary>
        /// Set by the RemoveObjects prefix and consumed by the very next Update prefix, whether it
        /// replays or drops.
        /// </summary>
        private static bool _hasDeferredRemove;
        /// <summary>
        /// True from the Update prefix to the finalizer, but only on a predicted create/destroy
        /// tick.
        /// </summary>
        private static bool _inCreateDestroyUpdate;
        /// <summary>
        /// One-shot arm: cleared by the first RemoveObjects prefix in the tick, so at most one call
        /// is deferred.
        /// </summary>
        private static bool _armSplitForThisTick;
        /// <summary>
        /// Set when a pending remove had to be dropped on a create/destroy tick, so that tick's own
        /// Remove is not deferred again.
        /// </summary>
        private static bool _forceRunRemoveThisTick;

        /// <summary>
        /// Installs the Update prefix/finalizer, AddInstance postfix and RemoveObjects prefix once;
        /// a null harmony, a missing method or an exception leaves the split inactive.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (_patchesApplied || harmony == null)
            {
                return;
            }

            // Stand down when Valheim AVX is loaded without SceneRemoval cooperation.
            if (AvxCooperationManager.IsAvxLoaded && !AvxCooperationManager.IsSceneRemovalCoopEnabled)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[ZNetSceneSplit] Valheim AVX detected with AVX SceneRemoval cooperation Off; standing down solo Create/Remove split to yield cleanly to Valheim AVX.");
                }
                return;
            }

            _patchesApplied = true;

            try
            {
                Type sceneType = typeof(ZNetScene);
                MethodInfo update = AccessTools.Method(sceneType, "Update");
                MethodInfo addInstance = AccessTools.Method(
                    sceneType,
                    "AddInstance",
                    new Type[] { typeof(ZDO), typeof(ZNetView) });
                MethodInfo removeObjects = AccessTools.Method(
                    sceneType,
                    "RemoveObjects",
                    new Type[] { typeof(List<ZDO>), typeof(List<ZDO>) });

                // All three methods are required: without them there is nothing to detect, track
                // or replay.
                if (update == null || addInstance == null || removeObjects == null)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[ZNetSceneSplit] Required ZNetScene methods not found; alternating Create/Remove split inactive.");
                    }
                    return;
                }

                _removeObjectsMethod = removeObjects;
                _getCreateDestroyTimer = FastFieldAccess.CreateGetter<ZNetScene, float>(
                    AccessTools.Field(sceneType, "m_createDestroyTimer"));
                _getTempCurrentObjects2 = FastFieldAccess.CreateGetter<ZNetScene, List<ZDO>>(
                    AccessTools.Field(sceneType, "m_tempCurrentObjects2"));
                _getPlayerIsLoading = FastFieldAccess.CreateGetter<Player, bool>(
                    AccessTools.Field(typeof(Player), "m_isLoading"));
                _getHudLoadingScreen = FastFieldAccess.CreateGetter<Hud, Component>(
                    AccessTools.Field(typeof(Hud), "m_loadingScreen"));

                // Priority.First makes this prefix read the timer before other prefixes on Update
                // run; the finalizer runs even if Update throws, so the tick flags never stay set.
                harmony.Patch(
                    update,
                    prefix: new HarmonyMethod(typeof(ZNetSceneEvenOddSplitBridge), nameof(ZNetSceneUpdatePrefix)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(ZNetSceneEvenOddSplitBridge), nameof(ZNetSceneUpdateFinalizer)));

                harmony.Patch(
                    addInstance,
                    postfix: new HarmonyMethod(typeof(ZNetSceneEvenOddSplitBridge), nameof(ZNetSceneAddInstancePostfix)));

                // Returning false from this prefix skips the original RemoveObjects.
                harmony.Patch(
                    removeObjects,
                    prefix: new HarmonyMethod(typeof(ZNetSceneEvenOddSplitBridge), nameof(ZNetSceneRemoveObjectsPrefix)) { priority = Priority.High });

                // Refresh AVX cooperation after local patches register.
                if (AvxCooperationManager.IsSceneRemovalCoopEnabled)
                {
                    AvxCooperationManager.ReassertSceneRemovalCooperation();
                }

                if (Plugin.Log != null)
                {
                    // A missing config entry is reported as enabled, matching IsSplitActive.
                    bool enabled = Plugin.ConfigEnableSoloCreateRemoveSplit == null || Plugin.ConfigEnableSoloCreateRemoveSplit.Value;
                    Plugin.Log.LogInfo(
                        "[ZNetSceneSplit] Alternating Create/Remove frame split initialized " +
                        "(enabled=" + enabled + ", soloOnly=true, pendingStanddown>" + MaxPendingCreatesForSplit + ").");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[ZNetSceneSplit] Initialization notice: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drops any pending remove without running it and resets every flag and buffer.
        /// </summary>
        internal static void ClearDeferredState()
        {
            _hasDeferredRemove = false;
            _deferredScene = null;
            _inCreateDestroyUpdate = false;
            _armSplitForThisTick = false;
            _forceRunRemoveThisTick = false;
            _removeInvokeArgs[0] = null;
            _removeInvokeArgs[1] = null;
            _deferredNear.Clear();
            _deferredDistant.Clear();
        }

        /// <summary>
        /// A null config entry counts as enabled; beyond the two switches, the split requires a
        /// solo local session.
        /// </summary>
        private static bool IsSplitActive()
        {
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
            {
                return false;
            }

            if (Plugin.ConfigEnableSoloCreateRemoveSplit != null && !Plugin.ConfigEnableSoloCreateRemoveSplit.Value)
            {
                return false;
            }

            return SoloMultiplayerStanddownPatch.IsSoloLocalSession();
        }

        /// <summary>
        /// Returns true (do not split) whenever a core singleton is missing, the game is shutting
        /// down, or the local player is absent, teleporting or loading.
        /// </summary>
        private static bool IsStanddownCondition(ZNetScene scene)
        {
            if (scene == null ||
                ZNet.instance == null ||
                ZDOMan.instance == null ||
                ZoneSystem.instance == null)
            {
                return true;
            }

            Game game = Game.instance;
            if (game == null || game.IsShuttingDown())
            {
                return true;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsTeleporting())
            {
                return true;
            }

            if (_getPlayerIsLoading != null && _getPlayerIsLoading(localPlayer))
            {
                return true;
            }

            Hud hud = Hud.instance;
            if (hud != null && _getHudLoadingScreen != null)
            {
                Component loading = _getHudLoadingScreen(hud);
                // A loading screen counts only while its GameObject is active in the hierarchy.
                if (loading != null && loading.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }

        private static void ZNetSceneUpdatePrefix(ZNetScene __instance)
        {
            Plugin.MarkFrameStartIfNeeded();

            if (__instance == null)
            {
                return;
            }

            // With no timer getter the timer reads as 0, so only deltaTime decides whether this is
            // a create/destroy tick.
            float beforeTimer = _getCreateDestroyTimer != null ? _getCreateDestroyTimer(__instance) : 0f;
            float delta = Time.deltaTime;
            bool isCreateDestroyUpdate = (beforeTimer + delta) >= CreateDestroyInterval;

            // Pending state is cleared before any replay, so an exception inside RemoveObjects
            // cannot cause a second replay.
            if (_hasDeferredRemove)
            {
                ZNetScene pendingScene = _deferredScene;
                _hasDeferredRemove = false;
                _deferredScene = null;

                // Replays only on an off-tick for the same scene while the split is still allowed;
                // otherwise the saved lists are discarded.
                if (!isCreateDestroyUpdate &&
                    ReferenceEquals(pendingScene, __instance) &&
                    _removeObjectsMethod != null &&
                    IsSplitActive() &&
                    !IsStanddownCondition(__instance))
                {
                    try
                    {
                        _removeInvokeArgs[0] = _deferredNear;
                        _removeInvokeArgs[1] = _deferredDistant;
                        _removeObjectsMethod.Invoke(__instance, _removeInvokeArgs);
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.Log != null)
                        {
                            Plugin.Log.LogWarning("[ZNetSceneSplit] Phase B RemoveObjects notice: " + ex.Message);
                        }
                    }
                    finally
                    {
                        // Runs whether Invoke succeeded or threw, so the buffers are empty before
                        // the next deferral.
                        _removeInvokeArgs[0] = null;
                        _removeInvokeArgs[1] = null;
                        _deferredNear.Clear();
                        _deferredDistant.Clear();
                    }
                }
                else
                {
                    _deferredNear.Clear();
                    _deferredDistant.Clear();

                    // On a create/destroy tick the dropped remove must not be followed by another
                    // deferral, hence the force flag.
                    if (isCreateDestroyUpdate)
                    {
                        // The deferred Remove was dropped; let this tick's Remove run in order.
                        _forceRunRemoveThisTick = true;
                    }
                }
            }

            if (isCreateDestroyUpdate)
            {
                _inCreateDestroyUpdate = true;
                // Arms only if no dropped remove is being made up, the frame is under 32 ms, and
                // the session allows splitting.
                _armSplitForThisTick = !_forceRunRemoveThisTick &&
                                       delta < MaxDeltaTimeForSplit &&
                                       IsSplitActive() &&
                                       !IsStanddownCondition(__instance);
                // The force flag covers a single tick and is consumed here.
                _forceRunRemoveThisTick = false;
            }
            else
            {
                _inCreateDestroyUpdate = false;
                _armSplitForThisTick = false;
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets Harmony rethrow it after the flags are cleared.
        /// </summary>
        private static Exception ZNetSceneUpdateFinalizer(Exception __exception)
        {
            _inCreateDestroyUpdate = false;
            _armSplitForThisTick = false;
            return __exception;
        }

        private static void ZNetSceneAddInstancePostfix(ZDO __0)
        {
            if (_inCreateDestroyUpdate)
            {
                // Flags creations made during a create/destroy Update for the depth-camera
                // scheduler.
                DepthCameraLateUpdateScheduler.MarkStreamingCreateThisFrame();
            }

            // While a remove is pending, each created ZDO is also passed to the replayed
            // RemoveObjects in its first list.
            if (_hasDeferredRemove && __0 != null)
            {
                _deferredNear.Add(__0);
            }
        }

        private static bool ZNetSceneRemoveObjectsPrefix(
            ZNetScene __instance,
            List<ZDO> __0,
            List<ZDO> __1)
        {
            // Defer this tick's Remove to the next frame. If too many creates are
            // pending, let Remove run in-order and clear the arm.
            if (!_inCreateDestroyUpdate || !_armSplitForThisTick)
            {
                return true;
            }

            // The arm is cleared before the other checks, so a later RemoveObjects call in the
            // same tick always runs.
            _armSplitForThisTick = false;

            // Null lists or a change in conditions since arming let the original run.
            if (__0 == null || __1 == null || !IsSplitActive() || IsStanddownCondition(__instance))
            {
                return true;
            }

            if (_getTempCurrentObjects2 != null)
            {
                List<ZDO> pending = _getTempCurrentObjects2(__instance);
                if (pending != null && pending.Count > MaxPendingCreatesForSplit)
                {
                    return true;
                }
            }

            // The lists are copied rather than kept; the copies are what the next frame replays.
            _deferredNear.Clear();
            _deferredNear.AddRange(__0);
            _deferredDistant.Clear();
            _deferredDistant.AddRange(__1);

            _deferredScene = __instance;
            _hasDeferredRemove = true;

            // Skips the original RemoveObjects for this tick; the next Update prefix replays or
            // drops it.
            return false;
        }
    }
}
