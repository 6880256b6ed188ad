// Stand-in for the WiresAcoustics mod (assembly WiresAcoustics): a BepInEx plug-in whose postfix on
// DungeonGenerator.PlaceRoom is applied under the Harmony id wire.valheim.acoustics.
using BepInEx;
using HarmonyLib;

namespace WiresAcoustics
{
    [BepInPlugin("wire.valheim.acoustics", "WiresAcoustics", "1.0.0")]
    public class AcousticsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("wire.valheim.acoustics").PatchAll(typeof(AcousticsPlugin).Assembly);
    }

    public static class Spawned
    {
        /// <summary>Dungeon rooms placed, whose reverb is set up.</summary>
        public static int s_rooms;

        [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom")]
        public static class AtDungeonRoom
        {
            public static void Postfix() => s_rooms++;
        }
    }
}
