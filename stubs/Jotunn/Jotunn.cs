// Stand-in for the Jotunn mod (assembly Jotunn): a BepInEx plug-in whose SynchronizationManager watches the
// admin list in a coroutine that the plug-in starts.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        private void Start()
        {
            StartCoroutine(Managers.SynchronizationManager.Instance.AdminListWatchdog());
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
