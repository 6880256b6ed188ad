// Stand-in for the Path of Valheiman mod (assembly PathOfValheiman, namespace PassiveTree): a BepInEx plug-in
// that applies its own Harmony patches to the game under its Harmony id.
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    [BepInPlugin("povdev.pathofvalheiman", "Path of Valheiman", "6.0.15")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        public const string HarmonyId = "prirazo.pathofvalheiman";

        private void Awake()
        {
            new Harmony(HarmonyId).PatchAll(typeof(PathOfValheimanPlugin).Assembly);
        }
    }
}
