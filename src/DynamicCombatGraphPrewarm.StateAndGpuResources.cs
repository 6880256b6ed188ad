/*
 * Holds the shared static state, GPU scratch resources and record types for a prewarming system
 * that runs queued work passes on calm gameplay frames. Feature switches and limits are delegates
 * with defaults, so whatever function is assigned later is what every check reads. Session-wide
 * hash sets and caches record what has already been walked or warmed so that repeat passes skip
 * it. IsQuietGameplayFrame and IsLoadingOrTeleporting decide whether a frame may do work, and
 * EmitPassSummary logs a finished WorkPass in a format chosen by its Kind. A render texture,
 * command buffer and quad mesh are created lazily together and released together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MeldaDex
{
    internal static partial class DynamicCombatGraphPrewarm
    {
        /// <summary>
        /// Shared zero-length array, so callers that need an empty keyword set do not allocate one
        /// each time.
        /// </summary>
        private static readonly string[] EmptyKeywords = new string[0];
        private static readonly ShaderTagId LightModeTagId = new ShaderTagId("LightMode");
        /// <summary>
        /// Built once, when the class's static fields are initialized, rather than each time glyphs
        /// are warmed.
        /// </summary>
        private static readonly string CombatGlyphCharset = BuildCombatGlyphCharset();
        /// <summary>
        /// UTC origin for Unix-second values; because its Kind is Utc, subtracting it from a UTC
        /// time gives elapsed seconds with no local offset.
        /// </summary>
        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Every switch defaults to a function returning true, so all features are on until a
        /// different function is assigned; the assigned function is then called on every check.
        /// </summary>
        internal static Func<bool> IsMasterEnabled = () => true;
        internal static Func<bool> IsDynamicGraphEnabled = () => true;
        internal static Func<bool> IsBiomeGraphEnabled = () => true;
        internal static Func<bool> IsSceneShaderVariantWarmupEnabled = () => true;
        internal static Func<bool> IsCombatUiGlyphPrewarmEnabled = () => true;
        internal static Func<bool> IsShaderVariantManifestEnabled = () => true;
        internal static Func<bool> IsWeatherShaderResyncEnabled = () => true;
        internal static Func<bool> IsAltarSoftRefPrewarmEnabled = () => true;
        internal static Func<bool> IsSmallAudioSweepEnabled = () => true;
        internal static Func<bool> IsUiAnvilMaterialPrewarmEnabled = () => true;
        /// <summary>
        /// Limit defaults: 2 live materials per frame, 384 materials per session, 768 variants per
        /// session and per manifest, 128 small audio clips. EmitPassSummary reads the session
        /// variant cap through GetClampedMaxSessionShaderVariants rather than calling this delegate
        /// directly.
        /// </summary>
        internal static Func<int> GetLiveMaterialsPerFrame = () => 2;
        internal static Func<int> GetMaxMaterialsPerSession = () => 384;
        internal static Func<int> GetMaxSessionShaderVariants = () => 768;
        internal static Func<int> GetMaxManifestShaderVariants = () => 768;
        internal static Func<int> GetMaxSmallAudioClips = () => 128;

        /// <summary>
        /// Optional hooks that stay null unless assigned, so anything invoking them has to allow
        /// for null.
        /// </summary>
        internal static Action<List<TMP_FontAsset>, List<Material>> ExtraCombatUiProvider = null;
        internal static Action<List<Material>> ExtraUiAnvilMaterialsProvider = null;

        /// <summary>
        /// These sets are static and nothing in this file clears them, so a key, biome or instance
        /// id added once stays marked and is skipped by later passes. Item keys compare ordinally,
        /// so they are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> _walkedItemKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<Heightmap.Biome> _walkedBiomes = new HashSet<Heightmap.Biome>();
        private static readonly HashSet<int> _walkedObjectIds = new HashSet<int>();
        private static readonly HashSet<int> _warmedMaterialIds = new HashSet<int>();
        private static readonly HashSet<int> _warmedAudioIds = new HashSet<int>();
        private static readonly HashSet<int> _warmedFontIds = new HashSet<int>();
        private static readonly HashSet<int> _warmedFallbackFontIds = new HashSet<int>();
        private static readonly HashSet<int> _seenRuntimeVfxIds = new HashSet<int>();
        private static readonly Queue<GameObject> _runtimeVfxQueue = new Queue<GameObject>(16);
        /// <summary>
        /// Uses VariantKey equality, which also compares the canonical keyword string, so two
        /// variants whose keyword hashes collide are still stored as separate entries.
        /// </summary>
        private static readonly HashSet<VariantKey> _sessionWarmedVariantKeys = new HashSet<VariantKey>();
        /// <summary>
        /// Lookup caches keyed by shader instance id and by shader name; the 64 is only a starting
        /// capacity, not a limit.
        /// </summary>
        private static readonly Dictionary<int, ShaderPassFlags> _shaderPassCache = new Dictionary<int, ShaderPassFlags>(64);
        private static readonly Dictionary<string, Shader> _shaderFindCache =
            new Dictionary<string, Shader>(64, StringComparer.Ordinal);
        private static readonly List<Material> _sessionKnownMaterials = new List<Material>(128);
        private static readonly List<Material> _sessionBossMaterials = new List<Material>(32);

        private static readonly List<SoftReference<GameObject>> _heldAltarSoftRefs = new List<SoftReference<GameObject>>(8);
        private static readonly List<string> _sceneGlobalKeywordNames = new List<string>(32);
        private static string _lastSceneGlobalSignature = string.Empty;

        /// <summary>
        /// FIFO of passes, so work runs in the order it was queued.
        /// </summary>
        private static readonly Queue<WorkPass> _pendingPasses = new Queue<WorkPass>();

        /// <summary>
        /// Keyed ordinally by string; 512 is an initial capacity and sets no bound on the entry
        /// count.
        /// </summary>
        private static readonly Dictionary<string, ManifestEntry> _manifestLru = new Dictionary<string, ManifestEntry>(512, StringComparer.Ordinal);
        private static readonly List<ManifestEntry> _manifestReplayQueue = new List<ManifestEntry>(512);
        /// <summary>
        /// Status used in the combat pass summary whenever the pass carries no status of its own.
        /// </summary>
        private static string _manifestStatus = "disabled";
        /// <summary>
        /// Starting at -100 s means Time.unscaledTime minus this is at least 100 at startup, far
        /// past the 2 s combat cooldown in IsQuietGameplayFrame, so early frames are not blocked by
        /// it.
        /// </summary>
        private static float _lastCombatActivityUnscaledTime = -100f;
        /// <summary>
        /// Initial estimate of about 1/60 s, which serves as the base of the quiet-frame dt ceiling
        /// until the smoothed value is updated.
        /// </summary>
        private static float _smoothedUnscaledDt = 0.01667f;

        /// <summary>
        /// Projection covering -1..1 on every axis; the quad from CreateWarmupQuadMesh spans -1..1
        /// in x and y at z = 0, so under this matrix it fills the target.
        /// </summary>
        private static readonly Matrix4x4 _warmupOrtho = Matrix4x4.Ortho(-1f, 1f, -1f, 1f, -1f, 1f);
        /// <summary>
        /// One cached yield instruction reused for every idle poll instead of a new one per wait.
        /// </summary>
        private static readonly WaitForSeconds _idleWait = new WaitForSeconds(IdlePollSeconds);

        /// <summary>
        /// Does nothing when LogInfo or the pass is null. Combat, biome and equip passes always
        /// log, weather passes log only when they warmed at least one variant, and any other kind
        /// logs nothing. Session variant totals are shown against the clamped cap.
        /// </summary>
        private static void EmitPassSummary(WorkPass pass)
        {
            if (LogInfo == null || pass == null)
                return;
            int cap = GetClampedMaxSessionShaderVariants();
            if (pass.Kind == PassKind.DynamicCombatGraph)
            {
                // Frames spent before the pass became active are added to its active frames, e.g.
                // 3 pre-frames plus 12 active frames reports 15.
                int totalFrames = pass.CoreMetrics.PreFramesUsed + pass.ActiveFrames;
                string lootStatus = !string.IsNullOrEmpty(pass.LootTablesStatus)
                    ? pass.LootTablesStatus
                    : "skipped(unconfigured)";
                // A status stored on the pass takes precedence; otherwise the global manifest
                // status is shown.
                string manifestStatus = !string.IsNullOrEmpty(pass.ManifestStatus)
                    ? pass.ManifestStatus
                    : _manifestStatus;
                string maxStage = !string.IsNullOrEmpty(pass.MaxSliceStage) ? pass.MaxSliceStage : "none";
                LogInfo(string.Format(
                    "[CalvatoCombatPrewarm] Staggered spawn pass complete (Biome={0}, loadout={1}, creatures={2}, {3} frames, maxSlice={4:F1}ms({5})): Ascend={6:F1}ms, AilmentHud={7:F1}ms, LootBeam={8:F1}ms, ImpactCaches={9:F1}ms ({10}), GraphWalk={11:F1}ms ({12} prefabs), Audio={13:F1}ms (asyncLoad={14}/{15}), CalvatoAudio={16}/{17}, SmallAudio={18}/{19}, UiGlyphs={20}+{21} fonts ({22} chars, {23:F1}ms), LootTables={24}, AltarRefs={25}/{26}, Manifest={27}/{28} (status={29}), Shaders={30:F1}ms, Variants={31}/{32} (skipped={33}, fallbackDrawMesh={34}, session={35}/{36}).",
                    pass.Biome,
                    pass.LoadoutCount,
                    pass.CreatureCount,
                    totalFrames,
                    pass.MaxSliceMs,
                    maxStage,
                    pass.CoreMetrics.AscendMs,
                    pass.CoreMetrics.AilmentMs,
                    pass.CoreMetrics.LootBeamMs,
                    pass.CoreMetrics.ImpactCacheMs,
                    pass.CoreMetrics.ImpactCacheCount,
                    pass.WalkMs,
                    pass.WalkedPrefabs,
                    pass.AudioMs,
                    pass.AsyncLoadedClips,
                    pass.TotalNewClips,
                    pass.CalvatoAudioLoaded,
                    pass.CalvatoAudioScanned,
                    pass.SmallAudioLoaded,
                    pass.SmallAudioEligible,
                    pass.UiPrimaryFontsWarmed,
                    pass.UiFallbackFontsWarmed,
                    pass.UiCharsAdded,
                    pass.UiGlyphMs,
                    lootStatus,
                    pass.AltarRefsLoaded,
                    pass.AltarRefsQueued,
                    pass.ManifestReplayed,
                    pass.ManifestCached,
                    manifestStatus,
                    pass.ShaderMs,
                    pass.VariantsWarmed,
                    pass.VariantsQueued,
                    pass.VariantsSkipped,
                    pass.FallbackDrawMeshCount,
                    _sessionWarmedVariants,
                    cap));
                return;
            }
            if (pass.Kind == PassKind.Biome)
            {
                LogInfo(string.Format(
                    "[CalvatoCombatPrewarm] Dynamic biome pass complete ({0}, creatures={1}, {2} quiet frames, maxSlice={3:F1}ms({4})): walked={5} prefabs, newAudio={6}, Shaders={7:F1}ms, Variants={8}/{9} (skipped={10}, fallbackDrawMesh={11}, session={12}/{13}).",
                    pass.Biome,
                    pass.CreatureCount,
                    pass.ActiveFrames,
                    pass.MaxSliceMs,
                    !string.IsNullOrEmpty(pass.MaxSliceStage) ? pass.MaxSliceStage : "none",
                    pass.WalkedPrefabs,
                    pass.AsyncLoadedClips,
                    pass.ShaderMs,
                    pass.VariantsWarmed,
                    pass.VariantsQueued,
                    pass.VariantsSkipped,
                    pass.FallbackDrawMeshCount,
                    _sessionWarmedVariants,
                    cap));
                return;
            }
            if (pass.Kind == PassKind.Equip)
            {
                LogInfo(string.Format(
                    "[CalvatoCombatPrewarm] Dynamic equip pass complete ({0}, {1} quiet frames, maxSlice={2:F1}ms({3})): walked={4} prefabs, newAudio={5}, Shaders={6:F1}ms, Variants={7}/{8} (skipped={9}, fallbackDrawMesh={10}, session={11}/{12}).",
                    pass.Label,
                    pass.ActiveFrames,
                    pass.MaxSliceMs,
                    !string.IsNullOrEmpty(pass.MaxSliceStage) ? pass.MaxSliceStage : "none",
                    pass.WalkedPrefabs,
                    pass.AsyncLoadedClips,
                    pass.ShaderMs,
                    pass.VariantsWarmed,
                    pass.VariantsQueued,
                    pass.VariantsSkipped,
                    pass.FallbackDrawMeshCount,
                    _sessionWarmedVariants,
                    cap));
                return;
            }
            // A weather resync that warmed nothing produces no log line.
            if (pass.Kind == PassKind.Weather && pass.VariantsWarmed > 0)
            {
                LogInfo(string.Format(
                    "[CalvatoCombatPrewarm] Weather keyword resync complete ({0}, {1} quiet frames): Shaders={2:F1}ms, Variants={3}/{4} (skipped={5}, session={6}/{7}).",
                    pass.Label,
                    pass.ActiveFrames,
                    pass.ShaderMs,
                    pass.VariantsWarmed,
                    pass.VariantsQueued,
                    pass.VariantsSkipped,
                    _sessionWarmedVariants,
                    cap));
            }
        }

        /// <summary>
        /// Returns true only when every check passes: frame time, main-thread cost, loading state,
        /// attack or block, and both combat cooldowns. Any single failure rejects the frame.
        /// </summary>
        private static bool IsQuietGameplayFrame(Player player)
        {
            if (player == null || ZNetScene.instance == null)
                return false;
            // The dt ceiling follows recent frame times plus headroom and is clamped to a fixed
            // range, so a slow average cannot raise it without bound.
            float dtCeiling = Mathf.Clamp(_smoothedUnscaledDt + QuietDtHeadroomSeconds,
                MinQuietDtCeiling, MaxQuietDtCeiling);
            int targetFps = Application.targetFrameRate;
            // Only frame caps from 20 to 59 fps inclusive widen the ceiling. At 30 fps the budget
            // is about 0.0333 s plus headroom and replaces a smaller ceiling; uncapped or 60+ fps
            // settings leave the ceiling unchanged.
            if (targetFps >= 20 && targetFps <= 59)
            {
                float frameBudget = 1f / targetFps + TargetFpsHeadroomSeconds;
                if (frameBudget > dtCeiling)
                    dtCeiling = frameBudget;
            }
            if (Time.unscaledDeltaTime > dtCeiling)
                return false;

            // The CPU ceiling starts at 8 ms and drops to 45% of the target frame budget when that
            // is lower. A 16.67 ms budget gives 7.5 ms; a 33.3 ms budget gives 15 ms, so 8 ms is
            // kept.
            double cpuCeiling = 8.0;
            if (GetTargetFrameBudgetMs != null)
            {
                double budget = GetTargetFrameBudgetMs();
                if (budget > 0.0)
                {
                    double budgetDerived = budget * 0.45;
                    if (budgetDerived < cpuCeiling)
                        cpuCeiling = budgetDerived;
                }
            }

            // The comparison is >=, so a frame costing exactly the ceiling is rejected.
            if (GetMainThreadFrameMs != null && GetMainThreadFrameMs() >= cpuCeiling)
                return false;
            if (IsLoadingOrTeleporting(player))
                return false;
            // An exception from these state queries is ignored, so the check counts as passed and
            // evaluation goes on.
            try
            {
                if (player.InAttack() || player.IsBlocking())
                    return false;
            }
            catch
            {
            }
            // Work is held off for 2 s of unscaled time after recorded combat activity.
            if (Time.unscaledTime - _lastCombatActivityUnscaledTime < 2.0f)
                return false;
            // This check runs only when the accessor is assigned; a throw from it is ignored.
            if (_getHumanoidLastCombatTimer != null)
            {
                try
                {
                    if (_getHumanoidLastCombatTimer(player) < 2.0f)
                        return false;
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// A null player or missing scene counts as loading. An exception in any later check falls
        /// through to false, so a failed query is treated as not loading.
        /// </summary>
        private static bool IsLoadingOrTeleporting(Player player)
        {
            if (player == null || ZNetScene.instance == null)
                return true;
            try
            {
                if (player.IsTeleporting())
                    return true;
                if (_getPlayerIsLoading != null && _getPlayerIsLoading(player))
                    return true;

                Hud hud = Hud.instance;
                // The loading screen counts only while it is active in the hierarchy and its alpha
                // is above 0.01, so a fully faded screen still in the hierarchy does not block.
                if (hud != null && hud.m_loadingScreen != null &&
                    hud.m_loadingScreen.gameObject.activeInHierarchy &&
                    hud.m_loadingScreen.alpha > 0.01f)
                {
                    return true;
                }

                Vector3 playerPos = player.transform.position;
                ZoneSystem zoneSys = ZoneSystem.instance;
                // The zone containing the player's position must be loaded.
                if (zoneSys != null && !zoneSys.IsZoneLoaded(ZoneSystem.GetZone(playerPos)))
                    return true;

                ZNet net = ZNet.instance;
                // The player must lie inside the active area around the network reference
                // position.
                if (net != null && !ZNetScene.InActiveArea(playerPos, net.GetReferencePosition()))
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The field is nulled even if Destroy throws, so calling this again does nothing.
        /// </summary>
        private static void ReleaseActiveVariantCollection()
        {
            if (_activeVariantCollection != null)
            {
                try { Object.Destroy(_activeVariantCollection); } catch { }
                _activeVariantCollection = null;
            }
        }

        /// <summary>
        /// Creates only the resources that are missing and returns true only when all three exist.
        /// Any exception releases everything, so a partial set is never kept; the next call starts
        /// from scratch.
        /// </summary>
        private static bool EnsureGpuWarmupResources()
        {
            if (_warmupRt != null && _warmupCmd != null && _warmupQuad != null)
                return true;
            try
            {
                if (_warmupRt == null)
                {
                    _warmupRt = RenderTexture.GetTemporary(VariantMaterialsPerRegSlice,
                        VariantMaterialsPerRegSlice, VariantMaterialsPerRegSlice,
                        RenderTextureFormat.ARGB32);
                }
                if (_warmupCmd == null)
                {
                    _warmupCmd = new CommandBuffer();
                    // The name labels this buffer's work in Unity's frame debugging and profiling
                    // tools.
                    _warmupCmd.name = "DynamicCombatGraphPrewarm_PSO";
                }
                if (_warmupQuad == null)
                    _warmupQuad = CreateWarmupQuadMesh();
                return _warmupRt != null && _warmupCmd != null && _warmupQuad != null;
            }
            catch
            {
                ReleaseGpuWarmupResources();
                return false;
            }
        }

        /// <summary>
        /// Each field is nulled even when its release throws, so EnsureGpuWarmupResources will
        /// recreate it on the next call. The render texture is handed back to the temporary pool
        /// rather than destroyed.
        /// </summary>
        private static void ReleaseGpuWarmupResources()
        {
            if (_warmupCmd != null)
            {
                try { _warmupCmd.Dispose(); } catch { }
                _warmupCmd = null;
            }
            if (_warmupRt != null)
            {
                try { RenderTexture.ReleaseTemporary(_warmupRt); } catch { }
                _warmupRt = null;
            }
            if (_warmupQuad != null)
            {
                try { Object.Destroy(_warmupQuad); } catch { }
                _warmupQuad = null;
            }
        }

        /// <summary>
        /// Clearing the pass's reference after destroying makes a second call for the same pass a
        /// no-op.
        /// </summary>
        private static void DestroyTempMaterials(WorkPass pass)
        {
            if (pass == null || pass.TempMaterialsToDestroy == null)
                return;
            DestroyTempMaterialList(pass.TempMaterialsToDestroy);
            pass.TempMaterialsToDestroy = null;
        }

        /// <summary>
        /// Null entries are skipped, and an exception on one material does not stop the rest from
        /// being destroyed; the list is emptied afterward so it cannot be reused with stale
        /// entries.
        /// </summary>
        private static void DestroyTempMaterialList(List<Material> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                try { if (list[i] != null) Object.Destroy(list[i]); } catch { }
            }
            list.Clear();
        }

        /// <summary>
        /// Builds a four-vertex quad with corners at ±1, UVs from 0 to 1, normals facing -z and
        /// white vertex colors. It is split into two triangles, (0,1,2) and (0,2,3), that share the
        /// diagonal from vertex 0 to vertex 2.
        /// </summary>
        private static Mesh CreateWarmupQuadMesh()
        {
            Mesh mesh = new Mesh();
            mesh.name = "DynamicCombatGraphPrewarm_Quad";
            mesh.vertices = new[]
            {
                new Vector3(-1f, -1f, 0f),
                new Vector3( 1f, -1f, 0f),
                new Vector3( 1f,  1f, 0f),
                new Vector3(-1f,  1f, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f)
            };
            mesh.normals = new[]
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return mesh;
        }

        /// <summary>
        /// Static scratch buffers reused across calls to avoid allocation; each can serve only one
        /// user at a time, and contents from a previous use must be cleared before filling.
        /// </summary>
        private static readonly List<Renderer> _scratchRenderers = new List<Renderer>(32);
        private static readonly List<Material> _scratchMaterials = new List<Material>(16);
        private static readonly List<ZSFX> _scratchZsfx = new List<ZSFX>(8);
        private static readonly List<AudioSource> _scratchAudioSources = new List<AudioSource>(8);
        private static readonly List<TMP_Text> _scratchTmpTexts = new List<TMP_Text>(32);
        private static readonly List<Graphic> _scratchUiGraphics = new List<Graphic>(64);
        private static readonly List<string> _scratchMatKeywords = new List<string>(16);
        private static readonly List<string> _scratchCombinedKeywords = new List<string>(32);
        private static readonly List<string> _scratchBirpDirOnlyKeywords = new List<string>(20);
        private static readonly List<string> _scratchBirpNoFogKeywords = new List<string>(24);
        private static readonly List<string> _scratchBirpCoreKeywords = new List<string>(24);
        private static readonly List<string> _scratchBirpFullKeywords = new List<string>(32);
        private static readonly List<string> _scratchPassKeywords = new List<string>(16);
        private static readonly StringBuilder _scratchKeyBuilder = new StringBuilder(128);

        /// <summary>
        /// Arrays of lists per component type, named by depth, so that nested walks can each take
        /// their own list instead of sharing one buffer.
        /// </summary>
        private static readonly List<ItemDrop>[] _scratchItemDropsByDepth = CreateScratchPool<ItemDrop>(5, 4);
        private static readonly List<Projectile>[] _scratchProjectilesByDepth = CreateScratchPool<Projectile>(5, 4);
        private static readonly List<Aoe>[] _scratchAoesByDepth = CreateScratchPool<Aoe>(5, 4);
        private static readonly List<SpawnAbility>[] _scratchSpawnAbilitiesByDepth = CreateScratchPool<SpawnAbility>(5, 2);
        private static readonly List<Character>[] _scratchCharactersByDepth = CreateScratchPool<Character>(5, 2);
        private static readonly List<Humanoid>[] _scratchHumanoidsByDepth = CreateScratchPool<Humanoid>(5, 2);
        private static readonly List<OfferingBowl>[] _scratchOfferingBowlsByDepth = CreateScratchPool<OfferingBowl>(5, 2);
        private static readonly List<CharacterDrop>[] _scratchCharacterDropsByDepth = CreateScratchPool<CharacterDrop>(5, 2);

        /// <summary>
        /// One manifest record: shader name, pass type stored as an int, keyword string, and when
        /// it was last seen in Unix seconds.
        /// </summary>
        private sealed class ManifestEntry
        {
            public string ShaderName;
            public int PassTypeInt;
            public string Keywords;
            public long LastSeenUnixSec;
        }

        /// <summary>
        /// Identifies a shader variant. Two keys are equal only when all four fields match, but the
        /// hash mixes just the three ints, so keys differing only in the keyword string share a
        /// bucket and are then separated by Equals.
        /// </summary>
        private struct VariantKey : IEquatable<VariantKey>
        {
            public int ShaderId;
            public int PassTypeInt;
            public int KeywordHash;
            public string CanonicalKeywords;

            public bool Equals(VariantKey other)
            {
                return ShaderId == other.ShaderId
                    && PassTypeInt == other.PassTypeInt
                    && KeywordHash == other.KeywordHash
                    && string.Equals(CanonicalKeywords, other.CanonicalKeywords, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is VariantKey && Equals((VariantKey)obj);
            }

            public override int GetHashCode()
            {
                // Overflow wraps silently because of unchecked. With ShaderId 1, pass type 2 and
                // keyword hash 3: (1*397)^2 = 399, then 399*397 = 158403, and 158403^3 = 158400.
                unchecked
                {
                    int hash = ShaderId;
                    hash = (hash * 397) ^ PassTypeInt;
                    hash = (hash * 397) ^ KeywordHash;
                    return hash;
                }
            }
        }

        /// <summary>
        /// Mutable record of one queued pass. Kind selects the summary format; the *Ms fields are
        /// durations in milliseconds, the counters accumulate as the pass runs, and the material
        /// lists hold work still to do or temporary copies to destroy.
        /// </summary>
        private sealed class WorkPass
        {
            public PassKind Kind;
            public string Label;
            public Heightmap.Biome Biome;
            public int LoadoutCount;
            public int CreatureCount;
            public bool WalkPlayerCombatEffects;
            public SpawnCoreMetrics CoreMetrics;
            public List<ItemDrop.ItemData> ItemRoots;
            public List<GameObject> PrefabRoots;
            public List<Material> PendingMaterials;
            public List<Material> FallbackDrawMeshMaterials;
            public List<Material> TempMaterialsToDestroy;
            public HashSet<int> TempMaterialIds;
            public double WalkMs;
            public double AudioMs;
            public double ShaderMs;
            public double UiGlyphMs;
            public double MaxSliceMs;
            public string MaxSliceStage;
            public int WalkedPrefabs;
            public int TotalNewClips;
            public int AsyncLoadedClips;
            public int WarmedMaterials;
            public int WarmedPasses;
            public int VariantsQueued;
            public int VariantsWarmed;
            public int VariantsSkipped;
            public int PendingVariantCount;
            public int FallbackDrawMeshCount;
            public int CalvatoAudioScanned;
            public int CalvatoAudioLoaded;
            public int SmallAudioEligible;
            public int SmallAudioLoaded;
            public int AltarRefsQueued;
            public int AltarRefsLoaded;
            public int ManifestCached;
            public int ManifestReplayed;
            public string ManifestStatus;
            public int UiPrimaryFontsWarmed;
            public int UiFallbackFontsWarmed;
            public int UiCharsAdded;
            public string LootTablesStatus;
            public int ActiveFrames;
        }
    }
}
