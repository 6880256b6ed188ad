/*
 * Nested helper types for DynamicCombatGraphPrewarm: pass categories, shader-pass presence flags,
 * and a per-spawn timing record.
 */
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

namespace MeldaDex
{
    internal static partial class DynamicCombatGraphPrewarm
    {
        private enum PassKind
        {
            DynamicCombatGraph,
            Biome,
            Equip,
            Weather,
            RuntimeVfx
        }

        private struct ShaderPassFlags
        {
            public bool HasNormal;
            public bool HasForwardBase;
            public bool HasForwardAdd;
            public bool HasShadowCaster;
        }

        internal struct SpawnCoreMetrics
        {
            public double AscendMs;
            public double AilmentMs;
            public double LootBeamMs;
            public double ImpactCacheMs;
            public int ImpactCacheCount;
            public int PreFramesUsed;
            public double MaxSliceMs;
            public string MaxSliceStage;
        }

        /// <summary>
        /// Each call gets a millisecond budget per slice and updates the scanned and loaded
        /// counters by ref, so progress carries over between calls.
        /// </summary>
        internal delegate bool QuietAudioStepDelegate(double maxSliceMs, ref int scanned, ref int loaded);
    }
}
