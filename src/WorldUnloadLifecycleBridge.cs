/*
 * Clears per-world static state in other bridges when ZNetScene shuts down or is destroyed, so
 * cached data is not carried into the next world. Postfixes are added to Shutdown and OnDestroy,
 * each one optional, with Priority.Last. If both methods run in one teardown, the clearing runs
 * twice.
 */
using System;
using HarmonyLib;

namespace MeldaDex
{
    internal static class WorldUnloadLifecycleBridge
    {
        private static bool _applied;

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (_applied || harmony == null)
            {
                return;
            }
            // Set before patching, so a failed attempt is not retried and the postfixes are never
            // added twice.
            _applied = true;

            try
            {
                var type = typeof(ZNetScene);
                var shutdownMethod = AccessTools.Method(type, "Shutdown");
                var destroyMethod = AccessTools.Method(type, "OnDestroy");

                if (shutdownMethod != null)
                {
                    harmony.Patch(
                        shutdownMethod,
                        postfix: new HarmonyMethod(typeof(WorldUnloadLifecycleBridge), nameof(ZNetSceneTeardownPostfix))
                        {
                            priority = Priority.Last
                        });
                }

                if (destroyMethod != null)
                {
                    harmony.Patch(
                        destroyMethod,
                        postfix: new HarmonyMethod(typeof(WorldUnloadLifecycleBridge), nameof(ZNetSceneTeardownPostfix))
                        {
                            priority = Priority.Last
                        });
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[WorldUnload] Hook setup notice: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Takes no parameters, so the same postfix fits both teardown methods.
        /// </summary>
        private static void ZNetSceneTeardownPostfix()
        {
            ZNetSceneEvenOddSplitBridge.ClearDeferredState();
            CombatBurstSmoothingBridge.ClearCaches();
            CalvatoCombatPrewarmBridge.OnWorldUnload();
            CombatHotPathOptimizationBridge.ClearCache();
            CalvatoPlayerUpdatePacingBridge.OnWorldUnload();
            TreeWindowFastToggleBridge.OnWorldUnload();
            CalvatoWorldKeysSaveCoalesceBridge.OnWorldUnload();
            BuildCapabilityGate.OnWorldUnload();
            DiagnosticsTracer.OnWorldUnload();
        }
    }
}
