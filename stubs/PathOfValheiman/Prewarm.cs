// Stand-in for the Path of Valheiman content that the combat prewarm reads: ascendancy tables, ailment HUD icon,
// loot beam, impact effects, monolith dome and shield generator, altar models, loot sounds and chest loot tables.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace PassiveTree
{
    public static class Ascendancy
    {
        public static readonly Dictionary<string, float[]> Tables = new Dictionary<string, float[]>();

        /// <summary>Builds the stat table of each ascendancy once; returns how many there are.</summary>
        public static int BuildTables()
        {
            if (Tables.Count == 0)
                foreach (string id in new[] { "jotun", "berserker", "mead", "forge", "marksman", "venom", "storm", "weaver", "spear", "phantom", "siege", "warden" })
                    Tables[id] = new float[64];
            return Tables.Count;
        }
    }

    public static class ImpactEffects
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>
        {
            PrewarmAssets.Effect("vfx_pov_impact_fire", "PoV/ImpactFire"),
            PrewarmAssets.Effect("vfx_pov_impact_frost", "PoV/ImpactFrost"),
            PrewarmAssets.Effect("vfx_pov_impact_lightning", "PoV/ImpactLightning")
        };
    }

    public static class Altars
    {
        public static readonly List<SoftReference<GameObject>> Models = new List<SoftReference<GameObject>>
        {
            new SoftReference<GameObject>(PrewarmAssets.Effect("pov_altar_power", "PoV/AltarPower")),
            new SoftReference<GameObject>(PrewarmAssets.Effect("pov_altar_blight", "PoV/AltarBlight"))
        };
    }

    internal static class PrewarmAssets
    {
        /// <summary>An inactive prefab that renders with one material of its own shader.</summary>
        internal static GameObject Effect(string name, string shader)
        {
            var prefab = new GameObject(name, typeof(MeshRenderer));
            prefab.SetActive(false);
            prefab.GetComponent<MeshRenderer>().sharedMaterials = new[]
            {
                new Material(new Shader(shader, new[] { "ForwardBase", "ShadowCaster" }, "DIRECTIONAL", "SHADOWS_DEPTH"))
            };
            return prefab;
        }
    }
}

namespace PassiveTree.UI
{
    public static class AilmentHud
    {
        public static readonly GameObject IconPrefab = PrewarmAssets.Effect("pov_ailment_icon", "PoV/AilmentIcon");
    }
}

namespace PassiveTree.Loot
{
    public static class LootBeam
    {
        public static readonly GameObject Prefab = PrewarmAssets.Effect("vfx_pov_lootbeam", "PoV/LootBeam");
    }

    public static class LootSounds
    {
        public static readonly AudioClip[] Clips =
        {
            new AudioClip { name = "sfx_pov_loot_common", length = 1f, samples = 44100 },
            new AudioClip { name = "sfx_pov_loot_rare", length = 1.5f, samples = 66150 },
            new AudioClip { name = "sfx_pov_loot_unique", length = 2f, samples = 88200 }
        };
    }

    public static class ChestLoot
    {
        public static readonly Dictionary<Heightmap.Biome, List<string>> Tables = new Dictionary<Heightmap.Biome, List<string>>();

        /// <summary>Rolls the chest loot table of the biome once; returns its entry count.</summary>
        public static int BuildTable(Heightmap.Biome biome)
        {
            if (!Tables.TryGetValue(biome, out List<string> table))
            {
                Tables[biome] = table = new List<string>();
                foreach (string tier in new[] { "common", "magic", "rare", "unique" })
                    table.Add(biome + "_" + tier);
            }
            return table.Count;
        }
    }
}

namespace PassiveTree.Monolith
{
    public static class MonolithDome
    {
        public static readonly GameObject Dome = PrewarmAssets.Effect("vfx_pov_monolith_dome", "PoV/MonolithDome");
        public static readonly GameObject ShieldGenerator = PrewarmAssets.Effect("vfx_pov_shield_generator", "PoV/ShieldGenerator");
    }
}
