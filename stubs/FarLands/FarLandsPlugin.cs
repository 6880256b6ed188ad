// Stand-in for the FarLands mod (assembly FarLands): a BepInEx plug-in whose GPU grass (ValheimMods.Shared.GpuGrass)
// and pieces (FarLands.InstanceCreated) patch the game under their own Harmony ids.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimMods.Shared;

namespace FarLands
{
    [BepInPlugin("ru.ivest.farlands", "FarLands", "1.0.0")]
    public class FarLandsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var grass = new Harmony("ValheimMods.Shared.GpuGrass");
            foreach (Type patch in typeof(GpuGrass).GetNestedTypes()) grass.CreateClassProcessor(patch).Patch();
            new Harmony("ru.ivest.farlands.pieces").CreateClassProcessor(typeof(InstanceCreated)).Patch();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    public static class InstanceCreated
    {
        public static int s_created;

        public static void Postfix(GameObject __result)
        {
            if (__result != null) s_created++;
        }
    }
}

namespace ValheimMods.Shared
{
    /// <summary>Grass drawn on the GPU: built per clutter patch, dropped when a heightmap changes.</summary>
    public static class GpuGrass
    {
        public static readonly HashSet<Vector2Int> s_built = new HashSet<Vector2Int>();

        public static void Forget(Heightmap heightmap) => s_built.Clear();

        [HarmonyPatch(typeof(Heightmap), "OnDisable")]
        public static class Patch_HeightmapOff
        {
            public static void Postfix(Heightmap __instance) => Forget(__instance);
        }

        [HarmonyPatch(typeof(Heightmap), "Regenerate")]
        public static class Patch_Regenerate
        {
            public static void Postfix(Heightmap __instance) => Forget(__instance);
        }

        [HarmonyPatch(typeof(Heightmap), "PaintCleared")]
        public static class Patch_PaintCleared
        {
            public static void Postfix(Heightmap __instance) => Forget(__instance);
        }

        [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
        public static class Patch_Build
        {
            public static void Prefix(Vector2Int patchID) => s_built.Remove(patchID);
            public static void Postfix(Vector2Int patchID) => s_built.Add(patchID);
            public static Exception Finalizer(Exception __exception) => __exception;
        }
    }
}
