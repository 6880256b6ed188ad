// Stand-in for the ValheimHDTerrain mod (assembly ValheimHDTerrain): a BepInEx plug-in whose HarmonyPatches
// patch the game's Heightmap under the Harmony id Badgers.ValheimHDTerrain.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace ValheimHDTerrain
{
    [BepInPlugin("Badgers.ValheimHDTerrain", "ValheimHDTerrain", "1.0.0")]
    public class HDTerrainPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Badgers.ValheimHDTerrain").PatchAll(typeof(HDTerrainPlugin).Assembly);
    }

    public static class HarmonyPatches
    {
        /// <summary>Heightmaps given the high-resolution grid, and those built with it.</summary>
        public static readonly HashSet<Heightmap> s_upscaled = new HashSet<Heightmap>(), s_built = new HashSet<Heightmap>();

        [HarmonyPatch(typeof(Heightmap), "Awake")]
        public static class HeightMap_Awake
        {
            public static void Prefix(Heightmap __instance) => s_upscaled.Add(__instance);
        }

        [HarmonyPatch(typeof(Heightmap), "Initialize")]
        public static class Heightmap_Initialize
        {
            public static void Postfix(Heightmap __instance)
            {
                if (s_upscaled.Contains(__instance)) s_built.Add(__instance);
            }
        }
    }
}
