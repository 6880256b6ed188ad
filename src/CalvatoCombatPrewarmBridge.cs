using HarmonyLib;

namespace MeldaDex
{
    internal static class CalvatoCombatPrewarmBridge
    {
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
        }

        internal static void OnWorldUnload()
        {
        }
    }
}
