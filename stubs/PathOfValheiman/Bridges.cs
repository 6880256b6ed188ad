// Stand-in for the Path of Valheiman parts that the plug-in's lifecycle, minimap and save bridges act on:
// rune currency checks, the craft tree's exit sync, the runic build camera, the minimap pin snap, ore sight and
// monolith zones with the destructible registry, the world-key achievement saves, and the craft/jewel state
// that the tree window shows. The mod's own Harmony patches here hook the game (Minimap.Update, Player.Update,
// Game.Shutdown, Destructible.Awake and OnDestroy).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Runes
    {
        /// <summary>Consumables, whetstones and rune drops count as rune currency.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCurrency(ItemDrop.ItemData it) =>
            IsConsumable(it) || CraftItems.IsWhet(it.m_shared.m_name)
            || !(it.m_dropPrefab is null) && it.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name.StartsWith("$item_rune");

        public static bool IsConsumable(ItemDrop.ItemData it) => it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
    }

    public static class CraftItems
    {
        public static bool IsWhet(string name) => name.Contains("whetstone");
    }

    public static class CraftTreeSync
    {
        public static ZDOID SyncedOwner;

        /// <summary>On leaving the world the craft tree is synced for the local player.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
        public static class Exit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix() => SyncedOwner = Player.m_localPlayer.GetZDOID();
        }
    }

    /// <summary>The destructibles in the world: each is added when it awakes and dropped when it is destroyed.</summary>
    public static class Registry
    {
        public static List<Destructible> Destructibles = new List<Destructible>();

        [HarmonyPatch(typeof(Destructible), "Awake")]
        private static class Destructible_Awake
        {
            private static void Postfix(Destructible __instance) => Destructibles.Add(__instance);
        }

        [HarmonyPatch(typeof(Destructible), "OnDestroy")]
        private static class Destructible_OnDestroy
        {
            private static void Postfix(Destructible __instance) => Destructibles.Remove(__instance);
        }
    }

    public static class WeakSpots
    {
        public static readonly Dictionary<string, DropTable> Ores = new Dictionary<string, DropTable>
        {
            { "rock4_copper", new DropTable() }, { "MineRock_Tin", new DropTable() }
        };

        public static DropTable OreTable(Destructible d) => Ores.TryGetValue(Utils.GetPrefabName(d.gameObject), out DropTable t) ? t : null;
    }

    /// <summary>Shows the destructibles around the player on the minimap, rescanning once a second.</summary>
    public static class MapSight
    {
        public static float nextScan;
        public static int Scans;
        public static readonly List<Destructible> Seen = new List<Destructible>();

        [HarmonyPatch(typeof(Minimap), "Update")]
        public static class Minimap_Update_Sight
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Minimap __instance)
            {
                if (Time.time < nextScan || Player.m_localPlayer == null) return;
                nextScan = Time.time + 1f;
                Scans++;
                Seen.Clear();
                Vector3 pos = Player.m_localPlayer.transform.position;
                foreach (Destructible d in Registry.Destructibles)
                    if (d != null && (d.transform.position - pos).sqrMagnitude < 10000f) Seen.Add(d);
            }
        }
    }

    public static class WorldKeys
    {
        public static float saveAt = -1f;
        public static readonly HashSet<string> Keys = new HashSet<string>();

        /// <summary>A newly earned key schedules a character save.</summary>
        public static void Earn(string key)
        {
            if (Keys.Add(key)) saveAt = Time.time;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveIfDue()
        {
            if (saveAt < 0f || Time.time < saveAt) return;
            saveAt = -1f;
            Game.instance.SavePlayerProfile(false, false);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix() => SaveIfDue();
        }
    }

    public static class CraftTree
    {
        public static int Revision, BuiltRevision;

        public static bool SourceChanged() => Revision != BuiltRevision;
    }

    public class CraftProgress
    {
        public static CraftProgress Current = new CraftProgress();
        public int Level, version;
        public float Xp;
        public HashSet<string> Taken = new HashSet<string>(), Opened = new HashSet<string>(), PaidAreas = new HashSet<string>();
        public int QuestPoints { get; set; }
        public static bool NoFog { get; set; }
    }

    /// <summary>Jewels lifted out of their sockets and not placed again go back to the inventory.</summary>
    public static class Jewels
    {
        public static readonly List<ItemDrop.ItemData> Loose = new List<ItemDrop.ItemData>();

        public static void ReturnLoose(Progress p)
        {
            if (p == null || Player.m_localPlayer == null) return;
            foreach (ItemDrop.ItemData jewel in Loose) Player.m_localPlayer.GetInventory().AddItem(jewel);
            Loose.Clear();
        }
    }
}

namespace PassiveTree.Compat
{
    public static class RunicBuildCamera
    {
        public static int Searches;

        /// <summary>Looks for the camera the runic build tool renders through.</summary>
        public static Camera Find()
        {
            Searches++;
            return Camera.main;
        }
    }
}

namespace PassiveTree.UI
{
    /// <summary>Merges pins of one type (and name, with names shown) that lie within Radius of each other.</summary>
    public static class MapSnap
    {
        public static readonly HashSet<Minimap.PinData> hidden = new HashSet<Minimap.PinData>(), merged = new HashSet<Minimap.PinData>();
        public static int Recomputes;
        public static float Radius { get; set; } = 4f;
        public static bool Names { get; set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Recompute(Minimap map)
        {
            Recomputes++;
            hidden.Clear();
            merged.Clear();
            List<Minimap.PinData> pins = map.m_pins;
            for (int i = 0; i < pins.Count; i++)
                for (int j = i + 1; j < pins.Count; j++)
                    if (!hidden.Contains(pins[i]) && pins[i].m_type == pins[j].m_type && (!Names || pins[i].m_name == pins[j].m_name)
                        && (pins[i].m_pos - pins[j].m_pos).sqrMagnitude < Radius * Radius)
                    {
                        merged.Add(pins[i]);
                        hidden.Add(pins[j]);
                    }
            map.m_pinUpdateRequired = true;
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_Update
        {
            private static void Postfix(Minimap __instance) => Recompute(__instance);
        }
    }

    /// <summary>Scans the monolith zones around the player and refreshes their map pins, ten times a second.</summary>
    public static class MonolithZones
    {
        public static float nextScan, nextPins;
        public static int Scans, PinRefreshes;

        [HarmonyPatch(typeof(Minimap), "Update")]
        public static class Minimap_Update
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Minimap __instance)
            {
                if (Time.time >= nextScan)
                {
                    nextScan = Time.time + 0.1f;
                    Scans++;
                }
                if (Time.time >= nextPins)
                {
                    nextPins = Time.time + 0.1f;
                    PinRefreshes++;
                }
            }
        }
    }
}
