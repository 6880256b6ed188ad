// Stand-in for Valheim AVX's patch compatibility (PatchCompatibility, ModCompatibilityPolicy,
// OptimizationPatchGuard), its budgets and caches, which keep an optimisation on only while every patch on the
// game methods they watch is allowed, and its BenchmarkBehaviourProfiler.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimAccel.Managed
{
    public static class PatchCompatibility
    {
        /// <summary>Only AVX's own patches are allowed on a method it optimises.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Allowed(MethodBase original, Patch patch, HarmonyPatchType kind)
        {
            return patch.owner.StartsWith(ValheimAvxPlugin.HarmonyId, StringComparison.Ordinal);
        }
    }

    public class ModCompatibilityPolicy
    {
        public string[] cooperate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModCompatibilityPolicy(bool strict, string owner, string cooperating, int revision)
        {
            cooperate = Array.ConvertAll(cooperating.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), p => p.Trim());
        }
    }

    public class OptimizationPatchGuard
    {
        public static OptimizationPatchGuard current;
        public ModCompatibilityPolicy policy;
    }

    public static class BenchmarkBehaviourProfiler
    {
        public static readonly List<MethodBase> profiled = new List<MethodBase>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Patch(MethodBase method)
        {
            Add(method);

            [MethodImpl(MethodImplOptions.NoInlining)]
            static void Add(MethodBase target) => profiled.Add(target);
        }
    }

    /// <summary>An optimisation that stays on (compatible) only while AVX allows every patch on the methods it watches.</summary>
    public abstract class WatchedOptimisation
    {
        public bool compatible = true, exploreCompatible = true, resetCompatible = true;
        public MethodInfo[] watched;

        protected WatchedOptimisation(Type type, params string[] methods)
        {
            watched = Array.ConvertAll(methods, m => AccessTools.Method(type, m));
        }

        protected void Check()
        {
            bool allowed = true;
            foreach (MethodInfo method in watched)
            {
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                allowed &= Check(method, info.Prefixes, HarmonyPatchType.Prefix) & Check(method, info.Postfixes, HarmonyPatchType.Postfix)
                    & Check(method, info.Transpilers, HarmonyPatchType.Transpiler) & Check(method, info.Finalizers, HarmonyPatchType.Finalizer);
            }
            compatible = exploreCompatible = resetCompatible = allowed;
        }

        private bool Check(MethodInfo method, IEnumerable<Patch> patches, HarmonyPatchType kind)
        {
            bool allowed = true;
            foreach (Patch patch in patches)
            {
                if (PatchCompatibility.Allowed(method, patch, kind)) continue;
                allowed = false;
                ValheimAvxPlugin.Log?.LogInfo($"{GetType().Name} off: {kind} of {patch.owner} on {method.DeclaringType.Name}.{method.Name} is not allowed.");
            }
            return allowed;
        }
    }

    public class SceneCreationBudget : WatchedOptimisation
    {
        public static SceneCreationBudget current = new SceneCreationBudget();
        public int maximum = 10;
        public long budget;
        public SceneCreationBudget() : base(typeof(ZNetScene), "CreateObject", "CreateObjectsSorted") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class SceneRemovalBudget : WatchedOptimisation
    {
        public static SceneRemovalBudget current = new SceneRemovalBudget();
        public SceneRemovalBudget() : base(typeof(ZNetScene), "RemoveObjects") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class DungeonSpawnBudget : WatchedOptimisation
    {
        public static DungeonSpawnBudget current = new DungeonSpawnBudget();
        public bool generationCompatible = true;
        public DungeonSpawnBudget() : base(typeof(DungeonGenerator), "PlaceRoom") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshCompatibility()
        {
            Check();
            generationCompatible = compatible;
        }
    }

    public class AiSenseFilter : WatchedOptimisation
    {
        public static AiSenseFilter current = new AiSenseFilter();
        public AiSenseFilter() : base(typeof(Character), "RPC_Damage") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class MinimapFog : WatchedOptimisation
    {
        public static MinimapFog current = new MinimapFog();
        public MinimapFog() : base(typeof(Minimap), "Update") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class NearTerrainRebuilds : WatchedOptimisation
    {
        public static NearTerrainRebuilds current = new NearTerrainRebuilds();
        public HashSet<MethodInfo> upscalerObservers = new HashSet<MethodInfo>();
        public NearTerrainRebuilds() : base(typeof(Heightmap), "Awake", "Initialize", "OnDisable") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshCompatibility() => Check();
    }

    public class TerrainModifierCache : WatchedOptimisation
    {
        public static TerrainModifierCache current = new TerrainModifierCache();
        public TerrainModifierCache() : base(typeof(Heightmap), "PaintCleared") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshCompatibility() => Check();
    }

    public class TerrainModifierBatch : WatchedOptimisation
    {
        public static TerrainModifierBatch current = new TerrainModifierBatch();
        public TerrainModifierBatch() : base(typeof(Heightmap), "PaintCleared", "Regenerate") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class FastSupportCallbacks : WatchedOptimisation
    {
        public static FastSupportCallbacks current = new FastSupportCallbacks();
        public FastSupportCallbacks() : base(typeof(Heightmap), "Regenerate") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class TerrainNotificationBounds : WatchedOptimisation
    {
        public static TerrainNotificationBounds current = new TerrainNotificationBounds();
        public TerrainNotificationBounds() : base(typeof(Heightmap), "OnDisable", "Regenerate") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class GrassGroundSampling : WatchedOptimisation
    {
        public static GrassGroundSampling current = new GrassGroundSampling();
        public GrassGroundSampling() : base(typeof(ClutterSystem), "GenerateVegPatch") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }

    public class DungeonRoomComponents : WatchedOptimisation
    {
        public static DungeonRoomComponents current = new DungeonRoomComponents();
        public DungeonRoomComponents() : base(typeof(DungeonGenerator), "PlaceRoom") { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => Check();
    }
}
