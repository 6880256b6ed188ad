// Stand-in for Path of Valheiman's build state (namespace PassiveTree): allocated stats and their recompute, class
// trees, the gem board, the energy shield pool, weapon affix profiles with the hit context, and the resolvers that
// tell the mod's own weapons apart by prefab name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public enum Stat { EarthMemory }

    public class StatSet
    {
        private readonly HashSet<Stat> m_stats;

        public StatSet(IEnumerable<Stat> stats) => m_stats = new HashSet<Stat>(stats);

        public bool Mentions(Stat stat) => m_stats.Contains(stat);
    }

    public class Progress
    {
        public static int RecomputeCount;
        public static Progress Current { get; } = new Progress();
        public int Level, BonusPoints;
        public float Xp;
        public readonly List<Stat> Allocated = new List<Stat>();
        public Dictionary<string, string> Choices = new Dictionary<string, string>();
        public StatSet Stats = new StatSet(new Stat[0]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecomputeStats()
        {
            Stats = new StatSet(Allocated);
            RecomputeCount++;
        }
    }

    public static class ClassTrees
    {
        private static readonly Dictionary<Player, string> s_chosen = new Dictionary<Player, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Choose(Player player, string ascendancy)
        {
            if (player == null || Chosen(player) == ascendancy) return false;
            s_chosen[player] = ascendancy;
            return true;
        }

        public static string Chosen(Player player) => player != null && s_chosen.TryGetValue(player, out string id) ? id : null;
    }

    public static class EnergyShield
    {
        public static float Current;
        public static float Max { get; set; }
    }

    public static class HitContext
    {
        public static int Current { get; set; }
    }

    public class WeaponProfile
    {
        public int Kind;
        public int Groups;
    }

    public static class WeaponAffixes
    {
        public static int Lookups;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WeaponProfile For(ItemDrop.ItemData item, bool projectile, bool unarmed, Humanoid owner)
        {
            Lookups++;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return new WeaponProfile { Groups = type == ItemDrop.ItemData.ItemType.OneHandedWeapon ? 1 : type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 2 : 0 };
        }

        internal static bool Named(ItemDrop.ItemData item, string prefix) => item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(prefix);
    }

    public static class ThrownWeapons
    {
        public static bool Throws(ItemDrop.ItemData item) => WeaponAffixes.Named(item, "PT_Throwing");
    }

    public static class Sceptres
    {
        public static bool Is(ItemDrop.ItemData item) => WeaponAffixes.Named(item, "PT_Sceptre");
    }

    public static class LinkStaves
    {
        public static bool Is(ItemDrop.ItemData item) => WeaponAffixes.Named(item, "PT_LinkStaff");
    }

    public static class Bells
    {
        public static bool Mine_(Player player, ItemDrop.ItemData item) => WeaponAffixes.Named(item, "PT_Bell");
    }

    public static class Companions
    {
        public static bool IsWhistle(ItemDrop.ItemData item) => WeaponAffixes.Named(item, "PT_Whistle");
    }
}

namespace PassiveTree.Gems
{
    public class Scheme
    {
        public readonly Dictionary<int, string> Nodes = new Dictionary<int, string>();
    }

    public static class GemPlayer
    {
        public static int Version;
        public static Scheme Scheme { get; } = new Scheme();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Invalidate() => Version++;
    }
}
