/*
 * Adds Harmony patches, resolved by reflection, to methods in the loaded PathOfValheiman assembly,
 * and can invoke that assembly's build-camera lookup once at startup. ApplyDynamicPatches finds
 * the types, caches helper methods through InitializeRunesHelpers, and patches Runes.IsCurrency
 * and CraftTreeSync+Exit.Prefix. The IsCurrency prefix reads the cached helpers, so they must be
 * set before the patch is applied. Each missing type, method or helper makes that step a no-op
 * rather than an error.
 */
using System;
using System.Reflection;
using System.Runtime;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace MeldaDex
{
    internal static class CalvatoLifecycleAndBuildToolBridge
    {
        /// <summary>
        /// Reflection fallbacks. These are used only when binding a typed delegate in
        /// InitializeRunesHelpers fails.
        /// </summary>
        private static MethodInfo _isConsumableMethod;
        private static MethodInfo _isWhetMethod;

        /// <summary>
        /// Typed delegates avoid a boxing, array-allocating Invoke on each IsCurrency call; they
        /// stay null if the target signature does not match.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> _isConsumableDelegate;
        private static Func<string, bool> _isWhetDelegate;

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null) return;

            // A missing config entry does not block patching; only an explicit false disables it.
            if (Plugin.ConfigEnableStartupBuildToolPrewarm != null && !Plugin.ConfigEnableStartupBuildToolPrewarm.Value)
                return;

            try
            {
                Assembly calvato = Plugin.FindLoadedAssembly("PathOfValheiman");
                if (calvato == null) return;

                Type runesType = calvato.GetType("PassiveTree.Runes");
                Type craftItemsType = calvato.GetType("PassiveTree.CraftItems");
                if (runesType != null)
                {
                    MethodInfo isCurrency = runesType.GetMethod("IsCurrency", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (isCurrency != null)
                    {
                        InitializeRunesHelpers(runesType, craftItemsType);
                        MethodInfo prefix = typeof(CalvatoLifecycleAndBuildToolBridge).GetMethod("RunesIsCurrencyPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                        // Priority 850 is above Harmony's First (800), so this prefix runs before
                        // prefixes registered at the standard priorities.
                        harmony.Patch(isCurrency, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    }
                }

                Type exitType = calvato.GetType("PassiveTree.CraftTreeSync+Exit");
                if (exitType != null)
                {
                    MethodInfo exitPrefix = exitType.GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (exitPrefix != null)
                    {
                        MethodInfo finalizer = typeof(CalvatoLifecycleAndBuildToolBridge).GetMethod("CraftTreeExitFinalizer", BindingFlags.Static | BindingFlags.NonPublic);
                        // A finalizer sees any exception the target throws, including one from its
                        // own body.
                        harmony.Patch(exitPrefix, finalizer: new HarmonyMethod(finalizer));
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug("[CalvatoLifecycle] Setup notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the static, parameterless Find once, so that lookup has already run at startup;
        /// any failure is only logged at debug level.
        /// </summary>
        internal static void PrewarmCalvatoRunicBuildCamera()
        {
            try
            {
                Assembly calvato = Plugin.FindLoadedAssembly("PathOfValheiman");
                if (calvato == null) return;

                Type camType = calvato.GetType("PassiveTree.Compat.RunicBuildCamera");
                if (camType != null)
                {
                    MethodInfo find = camType.GetMethod("Find", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (find != null)
                    {
                        // A null target is correct for a static method; a signature with
                        // parameters would throw here and be caught below.
                        find.Invoke(null, null);
                        if (Plugin.Log != null) Plugin.Log.LogInfo("[CalvatoLifecycle] Pre-warmed Path of Valheiman build-tool check at startup.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug("[CalvatoLifecycle] Startup build-tool pre-warm notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Either lookup may fail on its own, leaving its fields null; the outer catch keeps a
        /// reflection error from stopping the patching.
        /// </summary>
        private static void InitializeRunesHelpers(Type runesType, Type craftItemsType)
        {
            try
            {
                if (runesType != null)
                {
                    _isConsumableMethod = runesType.GetMethod("IsConsumable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (_isConsumableMethod != null)
                    {
                        // CreateDelegate throws if the return or parameter types differ, so the
                        // Invoke fallback remains.
                        try { _isConsumableDelegate = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), _isConsumableMethod); } catch { }
                    }
                }

                if (craftItemsType != null)
                {
                    _isWhetMethod = craftItemsType.GetMethod("IsWhet", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (_isWhetMethod != null)
                    {
                        try { _isWhetDelegate = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), _isWhetMethod); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the original IsCurrency and uses __result; returning true runs it
        /// unchanged.
        /// </summary>
        private static bool RunesIsCurrencyPrefix(ItemDrop.ItemData it, ref bool __result)
        {
            if (it == null)
            {
                __result = false;
                return false;
            }

            GameObject drop = it.m_dropPrefab;
            // The original runs when the prefab reference is truly null or a live Unity object.
            // Only a reference Unity reports as destroyed, non-null but false, reaches the custom
            // checks below.
            if (ReferenceEquals(drop, null) || drop)
                return true;

            try
            {
                // A consumable match returns true at once; a non-match falls through to the whet
                // check.
                if (_isConsumableDelegate != null)
                {
                    if (_isConsumableDelegate(it))
                    {
                        __result = true;
                        return false;
                    }
                }
                else if (_isConsumableMethod != null)
                {
                    object consumableResult = _isConsumableMethod.Invoke(null, new object[] { it });
                    if (consumableResult is bool && (bool)consumableResult)
                    {
                        __result = true;
                        return false;
                    }
                }

                // With no shared data or an empty name, the whet check is skipped and the result
                // is false.
                string name = it.m_shared != null ? it.m_shared.m_name : null;
                if (!string.IsNullOrEmpty(name))
                {
                    if (_isWhetDelegate != null)
                    {
                        // The delegate path returns IsWhet's answer, true or false, directly.
                        __result = _isWhetDelegate(name);
                        return false;
                    }
                    else if (_isWhetMethod != null)
                    {
                        // The reflection path returns early only on true; false or a non-bool
                        // falls through to the default false.
                        object whetResult = _isWhetMethod.Invoke(null, new object[] { name });
                        if (whetResult is bool && (bool)whetResult)
                        {
                            __result = true;
                            return false;
                        }
                    }
                }

                // Every path past the prefab check skips the original, even when no helper was
                // cached.
                __result = false;
                return false;
            }
            catch
            {
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Harmony passes any exception thrown by the patched Exit.Prefix; returning null
        /// suppresses it, so teardown errors never propagate to the caller.
        /// </summary>
        private static Exception CraftTreeExitFinalizer(Exception __exception)
        {
            if (__exception != null && Plugin.Log != null)
            {
                Plugin.Log.LogDebug("[CalvatoLifecycle] Cleanly handled CraftTreeSync exit teardown exception: " + __exception.Message);
            }
            // Null is returned on every path, so even unexpected exceptions are swallowed after
            // the debug log.
            return null;
        }
    }
}
