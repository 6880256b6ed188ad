// Stand-in for TextMesh Pro: texts with their font and shared materials, font assets whose dynamic
// atlas takes any character (a static atlas takes none), and the global fallback font list.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material[] fontSharedMaterials { get; set; }
    }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Texture2D atlasTexture { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new StringBuilder();
            foreach (char c in characters ?? "")
                if (atlasPopulationMode != AtlasPopulationMode.Dynamic)
                    missing.Append(c);
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }
    }

    public class TMP_Settings : Object
    {
        public static TMP_Settings instance { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }
}
