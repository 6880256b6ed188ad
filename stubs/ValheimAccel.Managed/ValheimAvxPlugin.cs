// Stand-in for the Valheim AVX mod (assembly ValheimAccel.Managed): a BepInEx plug-in whose optimisation
// budgets check the patches on the game methods they watch.
using BepInEx;

namespace ValheimAccel.Managed
{
    [BepInPlugin("com.avxdev.valheimavx", "Valheim AVX", "1.1.27")]
    public class ValheimAvxPlugin : BaseUnityPlugin
    {
    }
}
