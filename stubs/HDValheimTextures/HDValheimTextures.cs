// Stand-in for the HDValheimTextures mod (assembly HDValheimTextures): a BepInEx plug-in whose transpiler on
// DungeonGenerator.PlaceRoom is applied under the Harmony id Badgers.HDValheimTextures.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace NS_HDValheimTextures
{
    [BepInPlugin("Badgers.HDValheimTextures", "HDValheimTextures", "1.0.0")]
    public class HDTexturesPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Badgers.HDValheimTextures").PatchAll(typeof(HDTexturesPlugin).Assembly);
    }

    public static class HarmonyPatches
    {
        [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom")]
        public static class DungeonGenerator_PlaceRoom
        {
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => instructions;
        }
    }
}
