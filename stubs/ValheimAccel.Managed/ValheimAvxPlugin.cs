// Stand-in for the Valheim AVX mod (assembly ValheimAccel.Managed): a BepInEx plug-in whose optimisation
// budgets check the patches on the game methods they watch.
using BepInEx;
using BepInEx.Logging;

namespace ValheimAccel.Managed
{
    [BepInPlugin("com.avxdev.valheimavx", "Valheim AVX", "1.1.27")]
    public class ValheimAvxPlugin : BaseUnityPlugin
    {
        public const string HarmonyId = "com.kewb.valheimavx";
        internal static ManualLogSource Log;
        private ZNetScene m_scene;

        private void Awake()
        {
            Log = Logger;
            OptimizationPatchGuard.current = new OptimizationPatchGuard { policy = new ModCompatibilityPolicy(true, HarmonyId, "", 1) };
        }

        /// <summary>When a world loads, every budget and cache checks the patches on the methods it watches.</summary>
        private void Update()
        {
            if (ZNetScene.instance == m_scene) return;
            m_scene = ZNetScene.instance;
            SceneCreationBudget.current.Refresh();
            SceneRemovalBudget.current.Refresh();
            DungeonSpawnBudget.current.RefreshCompatibility();
            AiSenseFilter.current.Refresh();
            MinimapFog.current.Refresh();
            NearTerrainRebuilds.current.RefreshCompatibility();
            TerrainModifierCache.current.RefreshCompatibility();
            TerrainModifierBatch.current.Refresh();
            FastSupportCallbacks.current.Refresh();
            TerrainNotificationBounds.current.Refresh();
            GrassGroundSampling.current.Refresh();
            DungeonRoomComponents.current.Refresh();
        }
    }
}
