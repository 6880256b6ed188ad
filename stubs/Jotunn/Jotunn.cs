// Stand-in for the Jotunn mod (assembly Jotunn): a BepInEx plug-in whose SynchronizationManager watches the
// admin list in a coroutine that the plug-in starts, through its own Harmony patch, each time the game's ZNet
// awakes (a network session starts).
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        private static Main s_instance;

        private void Awake()
        {
            s_instance = this;
            new Harmony("com.jotunn.jotunn").CreateClassProcessor(typeof(ZNet_Awake)).Patch();
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNet_Awake
        {
            private static void Postfix() => s_instance.StartCoroutine(Managers.SynchronizationManager.Instance.AdminListWatchdog());
        }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static readonly SynchronizationManager Instance = new SynchronizationManager();
        public int m_adminListChecks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator AdminListWatchdog()
        {
            while (true)
            {
                m_adminListChecks++;
                yield return new WaitForSeconds(5f);
            }
        }
    }
}
