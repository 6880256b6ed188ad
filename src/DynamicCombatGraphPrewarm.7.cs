using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldaDex
{
    internal static partial class DynamicCombatGraphPrewarm
    {
        /// <summary>
        /// Slice budgets and quiet-frame bounds. Time values are seconds unless named Ms.
        /// </summary>
        private const int VariantMaterialsPerRegSlice = 16;
        private const double MaxWalkSliceMs = 2.0;
        private const int MaxUiGraphicsToInspect = 256;
        private const int TmpGlyphChunkSize = 32;
        private const float QuietDtHeadroomSeconds = 0.004f;
        private const float MinQuietDtCeiling = 0.012f;
        private const float MaxQuietDtCeiling = 0.05f;
        private const float TargetFpsHeadroomSeconds = 0.004f;
        private const float IdlePollSeconds = 0.25f;
        private const float DtEmaAlpha = 0.1f;
        private const float BiomePollIntervalSeconds = 2f;
        private const float AltarSoftRefTimeoutSeconds = 5f;
        private const float SmallAudioMaxLengthSeconds = 12f;
        private const long SmallAudioMaxClipBytes = 4L * 1024 * 1024;
        private const long SmallAudioMaxSessionBytes = 32L * 1024 * 1024;

        /// <summary>
        /// Hooks set by CalvatoCombatPrewarmBridge. Null means the log, event, provider or budget
        /// source is absent.
        /// </summary>
        internal static Action<string> LogInfo;
        internal static Action<string> OnSignificantEvent;
        internal static Func<string> GetManifestFilePath;
        internal static Func<string> GetManifestHeader;
        internal static Func<double> GetTargetFrameBudgetMs;
        internal static Func<double> GetMainThreadFrameMs;
        internal static Action<Heightmap.Biome, List<GameObject>> ExtraBiomePrefabsProvider;
        internal static QuietAudioStepDelegate ExtraQuietAudioStep;
        internal static Func<Heightmap.Biome, string> ExtraLootTablePrewarm;
        internal static Action<List<SoftReference<GameObject>>> AltarSoftRefProvider;

        private static Func<Humanoid, float> _getHumanoidLastCombatTimer;
        private static Func<Player, bool> _getPlayerIsLoading;
        private static FieldInfo[] _fHumanoidEquipSlotFields;
        private static FieldInfo _fSpawnSystemInstances;

        private static int _sessionGeneration;
        private static int _sessionWarmedVariants;
        private static int _sessionWarmedMaterials;
        private static long _sessionSmallAudioBytes;
        private static bool _spawnPassCompleted;
        private static bool _weatherPassQueued;
        private static bool _manifestDirty;
        private static bool _smoothedDtInitialized;
        private static EnvSetup _lastEnvSetup;
        private static float _nextEnvKeywordCheckTime;
        private static ulong _lastEnvGlobalKeywordHash;
        private static ShaderVariantCollection _activeVariantCollection;
        private static RenderTexture _warmupRt;
        private static CommandBuffer _warmupCmd;
        private static Mesh _warmupQuad;

        private static bool IsDynamicGraphActive() => IsMasterEnabled() && IsDynamicGraphEnabled();
        private static bool IsBiomeActive() => IsMasterEnabled() && IsBiomeGraphEnabled();
        private static bool IsSceneShaderVariantWarmupActive() => IsMasterEnabled() && IsSceneShaderVariantWarmupEnabled();
        private static bool IsCombatUiGlyphPrewarmActive() => IsMasterEnabled() && IsCombatUiGlyphPrewarmEnabled();
        private static bool IsShaderVariantManifestActive() => IsMasterEnabled() && IsShaderVariantManifestEnabled();
        private static bool IsWeatherShaderResyncActive() => IsMasterEnabled() && IsWeatherShaderResyncEnabled();
        private static bool IsAltarSoftRefPrewarmActive() => IsMasterEnabled() && IsAltarSoftRefPrewarmEnabled();
        private static bool IsSmallAudioSweepActive() => IsMasterEnabled() && IsSmallAudioSweepEnabled();
        private static bool IsUiAnvilMaterialPrewarmActive() => IsMasterEnabled() && IsUiAnvilMaterialPrewarmEnabled();

        /// <summary>
        /// The budgets are clamped to the ranges of their settings, so a hook returning a stray
        /// value cannot stall or flood a pass.
        /// </summary>
        private static int GetClampedLiveMaterialsPerFrame() => Mathf.Clamp(GetLiveMaterialsPerFrame(), 1, 8);
        private static int GetClampedMaxSessionMaterials() => Mathf.Clamp(GetMaxMaterialsPerSession(), 64, 1024);
        private static int GetClampedMaxSessionShaderVariants() => Mathf.Clamp(GetMaxSessionShaderVariants(), 128, 2048);
        private static int GetClampedMaxManifestShaderVariants() => Mathf.Clamp(GetMaxManifestShaderVariants(), 128, 2048);
        private static int GetClampedMaxSmallAudioClips() => Mathf.Clamp(GetMaxSmallAudioClips(), 0, 512);

        /// <summary>
        /// Printable ASCII plus the digits, signs and symbols that damage numbers and HUD labels use.
        /// </summary>
        private static string BuildCombatGlyphCharset()
        {
            var sb = new StringBuilder(128);
            for (char c = ' '; c <= '~'; c++) sb.Append(c);
            sb.Append("×°±·–—…•√∞");
            return sb.ToString();
        }

        private static List<T>[] CreateScratchPool<T>(int count, int capacity)
        {
            var pool = new List<T>[count];
            for (int i = 0; i < count; i++) pool[i] = new List<T>(capacity);
            return pool;
        }

        private static void ClearScratchBuffers()
        {
            _scratchRenderers.Clear();
            _scratchMaterials.Clear();
            _scratchZsfx.Clear();
            _scratchAudioSources.Clear();
            _scratchTmpTexts.Clear();
            _scratchUiGraphics.Clear();
            for (int i = 0; i < _scratchItemDropsByDepth.Length; i++)
            {
                _scratchItemDropsByDepth[i].Clear();
                _scratchProjectilesByDepth[i].Clear();
                _scratchAoesByDepth[i].Clear();
                _scratchSpawnAbilitiesByDepth[i].Clear();
                _scratchCharactersByDepth[i].Clear();
                _scratchHumanoidsByDepth[i].Clear();
                _scratchOfferingBowlsByDepth[i].Clear();
                _scratchCharacterDropsByDepth[i].Clear();
            }
        }

        private static void RecordPassSlice(WorkPass pass, double ms, string stage)
        {
            if (pass == null || ms <= pass.MaxSliceMs) return;
            pass.MaxSliceMs = ms;
            pass.MaxSliceStage = stage;
        }

        /// <summary>
        /// FNV-1a over the sorted enabled global keyword names and the fog state, the inputs that
        /// decide which scene variants a material needs.
        /// </summary>
        private static ulong ComputeCurrentGlobalKeywordsHash()
        {
            var names = new List<string>();
            GlobalKeyword[] enabled = Shader.enabledGlobalKeywords;
            if (enabled != null)
                for (int i = 0; i < enabled.Length; i++)
                    if (!string.IsNullOrEmpty(enabled[i].name)) names.Add(enabled[i].name);
            names.Sort(StringComparer.Ordinal);
            names.Add(RenderSettings.fog ? ((int)RenderSettings.fogMode).ToString() : "0");
            ulong hash = 14695981039346656037UL;
            foreach (string name in names)
            {
                foreach (char c in name) hash = (hash ^ c) * 1099511628211UL;
                hash = (hash ^ '\n') * 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Keywords are joined with ';', the separator the manifest reader splits on.
        /// </summary>
        private static void RecordManifestVariant(Shader shader, PassType passType, string[] sortedKeywords)
        {
            if (shader == null || !IsShaderVariantManifestActive()) return;
            string keywords = sortedKeywords != null ? string.Join(";", sortedKeywords) : string.Empty;
            string key = shader.name + "\t" + (int)passType + "\t" + keywords;
            long now = (long)(DateTime.UtcNow - UnixEpochUtc).TotalSeconds;
            if (_manifestLru.TryGetValue(key, out ManifestEntry entry))
            {
                if (entry.LastSeenUnixSec == now) return;
                entry.LastSeenUnixSec = now;
            }
            else
            {
                _manifestLru[key] = new ManifestEntry { ShaderName = shader.name, PassTypeInt = (int)passType, Keywords = keywords, LastSeenUnixSec = now };
            }
            _manifestDirty = true;
        }

        private static int CompareManifestEntriesDesc(ManifestEntry a, ManifestEntry b) => b.LastSeenUnixSec.CompareTo(a.LastSeenUnixSec);

        internal static bool IsRuntimeVfxObserverActive() => _spawnPassCompleted && IsSceneShaderVariantWarmupActive();

        internal static void NotifyRuntimeEffectPrefab(GameObject prefab)
        {
            if (prefab == null || _runtimeVfxQueue.Count >= 64) return;
            if (_seenRuntimeVfxIds.Add(prefab.GetInstanceID())) _runtimeVfxQueue.Enqueue(prefab);
        }

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
        }

        internal static void OnWorldUnload()
        {
        }
    }
}
