// Stand-in for a few of Path of Valheiman's combat hooks, each its own Harmony patch on a game method: a shield
// bash, a crossbow magazine gate (prefix and postfix), a Jotun heir attack cue and the per-projectile affix lookup
// of a volley. Each gated hook's body notes its run in HookLog.Ran.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class HookLog
    {
        public static readonly List<string> Ran = new List<string>();
    }

    public static class ShieldOps
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPriority(Priority.High)]
        public static class Bash
        {
            /// <summary>A secondary attack with a shield in the left hand bashes instead of attacking.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(bool secondaryAttack, ItemDrop.ItemData ___m_leftItem)
            {
                HookLog.Ran.Add("ShieldOps.Bash");
                return !(secondaryAttack && ___m_leftItem != null && ___m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            }
        }
    }

    public static class CrossbowMagazine
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        public static class Gate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix()
            {
                HookLog.Ran.Add("CrossbowMagazine.Gate.Prefix");
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix() => HookLog.Ran.Add("CrossbowMagazine.Gate.Postfix");
        }
    }

    public static class JotunHeir
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        public static class Begin
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix() => HookLog.Ran.Add("JotunHeir.Begin");
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class Volley
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            for (int i = 0; i < __instance.m_projectiles; i++) WeaponAffixes.For(___m_weapon, true, false, ___m_character);
        }
    }
}
