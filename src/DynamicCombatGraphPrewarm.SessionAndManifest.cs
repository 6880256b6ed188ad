/*
 * Runs a per-world prewarm session. The session works through core stages and passes on quiet
 * gameplay frames and keeps a manifest of shader variants across runs. StartSession bumps a
 * generation counter, loads the manifest into a replay queue and LRU, and starts two coroutines
 * that stop as soon as the generation moves on. QueueSpawnPass runs the core stages one per quiet
 * frame and enqueues a spawn WorkPass; once that pass is marked complete, it enqueues an Equip
 * pass for the loadout. RecordManifestVariant stamps variants in the shared LRU, and OnWorldUnload
 * bumps the generation and clears the per-world state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
        /// <summary>
        /// Per-clip cap of 4 MiB and per-session cap of 32 MiB. The session total lives in
        /// _sessionSmallAudioBytes, which OnWorldUnload resets to zero.
        /// </summary>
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
        /// <summary>
        /// Each of these hooks is read with a null check or `?.` where it is used, so any of them
        /// may stay unset.
        /// </summary>
        internal static Action<Heightmap.Biome, List<GameObject>> ExtraBiomePrefabsProvider;
        internal static QuietAudioStepDelegate ExtraQuietAudioStep;
        internal static Func<Heightmap.Biome, string> ExtraLootTablePrewarm;
        internal static Action<List<SoftReference<GameObject>>> AltarSoftRefProvider;
        /// <summary>
        /// The four core stages (named in CoreStageNames) run one per quiet frame before the spawn
        /// pass is queued. A stage adds the prefabs it wants warmed to the list and returns how many
        /// things it prepared. ExtraSpawnPrefabsProvider adds more prefabs to the spawn pass.
        /// </summary>
        internal static Func<List<GameObject>, int>[] CoreStages;
        internal static Action<List<GameObject>> ExtraSpawnPrefabsProvider;
        /// <summary>
        /// Indexed by the same stage number as CoreStages, both when the slowest slice is recorded
        /// in QueueSpawnPass and in the metrics there.
        /// </summary>
        private static readonly string[] CoreStageNames = { "Ascend", "AilmentHud", "LootBeam", "ImpactCaches" };

        /// <summary>
        /// Built in ApplyDynamicPatches from private game fields and left null when a field cannot
        /// be found.
        /// </summary>
        private static Func<Humanoid, float> _getHumanoidLastCombatTimer;
        private static Func<Player, bool> _getPlayerIsLoading;
        /// <summary>
        /// Holds only the equip slot fields that were found, in the order right, left, hidden
        /// right, hidden left, so it can have fewer than four entries.
        /// </summary>
        private static FieldInfo[] _fHumanoidEquipSlotFields;
        private static FieldInfo _fSpawnSystemInstances;

        /// <summary>
        /// StartSession and OnWorldUnload both increment this. Each coroutine captures the value it
        /// started with and yields break once the two differ, so stale loops end on their next
        /// frame.
        /// </summary>
        private static int _sessionGeneration;
        private static int _sessionWarmedVariants;
        private static int _sessionWarmedMaterials;
        private static long _sessionSmallAudioBytes;
        /// <summary>
        /// QueueSpawnPass waits on this before queuing the Equip pass, and the runtime VFX observer
        /// reports active only once it is set. OnWorldUnload resets it.
        /// </summary>
        private static bool _spawnPassCompleted;
        private static bool _weatherPassQueued;
        /// <summary>
        /// Set whenever RecordManifestVariant adds an entry or moves its timestamp.
        /// </summary>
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
        /// <summary>
        /// For example, a setting of 3000 becomes 2048 and a setting of 10 becomes 64.
        /// </summary>
        private static int GetClampedMaxSessionMaterials() => Mathf.Clamp(GetMaxMaterialsPerSession(), 64, 1024);
        private static int GetClampedMaxSessionShaderVariants() => Mathf.Clamp(GetMaxSessionShaderVariants(), 128, 2048);
        private static int GetClampedMaxManifestShaderVariants() => Mathf.Clamp(GetMaxManifestShaderVariants(), 128, 2048);
        /// <summary>
        /// The lower bound is 0 here, unlike the other budgets, so a negative setting yields 0
        /// clips instead of an error.
        /// </summary>
        private static int GetClampedMaxSmallAudioClips() => Mathf.Clamp(GetMaxSmallAudioClips(), 0, 512);

        /// <summary>
        /// Printable ASCII plus the digits, signs and symbols that damage numbers and HUD labels use.
        /// </summary>
        private static string BuildCombatGlyphCharset()
        {
            var sb = new StringBuilder(128);
            // Characters 32 through 126 give 95 printable ASCII characters. The 10 symbols after
            // them bring the set to 105, within the builder's initial capacity of 128.
            for (char c = ' '; c <= '~'; c++) sb.Append(c);
            sb.Append("×°±·–—…•√∞");
            return sb.ToString();
        }

        /// <summary>
        /// Preallocates count lists of the given capacity, so the per-depth scratch buffers can be
        /// filled without growing.
        /// </summary>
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
            // The loop bound comes from the item-drop array alone, and the same index is used on
            // all eight depth arrays.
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

        /// <summary>
        /// Keeps only the slowest slice of a pass and the stage that took it. A null pass is
        /// ignored, and an equal time does not replace the stored one. For example, slices of 1.2,
        /// 3.0 and 2.5 ms leave 3.0 with its stage.
        /// </summary>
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
            // Ordinal sorting makes the hash independent of the order Unity reports keywords in.
            // The fog token is appended after the sort, so it is always the last input.
            names.Sort(StringComparer.Ordinal);
            names.Add(RenderSettings.fog ? ((int)RenderSettings.fogMode).ToString() : "0");
            // These are the 64-bit FNV offset basis and prime. The multiplication wraps on
            // overflow in the default unchecked context.
            ulong hash = 14695981039346656037UL;
            foreach (string name in names)
            {
                foreach (char c in name) hash = (hash ^ c) * 1099511628211UL;
                // A newline after each name keeps boundaries distinct, so the names "ab" and "c"
                // hash differently from "a" and "bc".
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
            // The key has the same tab-separated layout LoadManifest rebuilds from a file line's
            // first three fields. A recorded variant therefore updates a loaded entry instead of
            // duplicating it, e.g. keywords A and B in pass type 0 give name, "0" and "A;B".
            string key = shader.name + "\t" + (int)passType + "\t" + keywords;
            long now = (long)(DateTime.UtcNow - UnixEpochUtc).TotalSeconds;
            if (_manifestLru.TryGetValue(key, out ManifestEntry entry))
            {
                // A repeat within the same whole second changes nothing and leaves the dirty flag
                // alone, so a burst of identical records marks the manifest dirty once.
                if (entry.LastSeenUnixSec == now) return;
                entry.LastSeenUnixSec = now;
            }
            else
            {
                _manifestLru[key] = new ManifestEntry { ShaderName = shader.name, PassTypeInt = (int)passType, Keywords = keywords, LastSeenUnixSec = now };
            }
            _manifestDirty = true;
        }

        /// <summary>
        /// As a comparison, this puts larger LastSeenUnixSec values first, i.e. newest entries
        /// first.
        /// </summary>
        private static int CompareManifestEntriesDesc(ManifestEntry a, ManifestEntry b) => b.LastSeenUnixSec.CompareTo(a.LastSeenUnixSec);

        internal static bool IsRuntimeVfxObserverActive() => _spawnPassCompleted && IsSceneShaderVariantWarmupActive();

        internal static void NotifyRuntimeEffectPrefab(GameObject prefab)
        {
            // The queue holds at most 64 prefabs. A prefab rejected while the queue is full is not
            // added to the seen set, so it can still be queued later. Accepted ones are
            // deduplicated by instance ID until OnWorldUnload clears the set.
            if (prefab == null || _runtimeVfxQueue.Count >= 64) return;
            if (_seenRuntimeVfxIds.Add(prefab.GetInstanceID())) _runtimeVfxQueue.Enqueue(prefab);
        }

        /// <summary>
        /// Hooks the weather, equip and damage postfixes and builds the readers of the game's private
        /// fields. A field that is missing leaves its reader null, which the callers skip.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null) return;
            try
            {
                _getHumanoidLastCombatTimer = FastFieldAccess.CreateGetter<Humanoid, float>(AccessTools.Field(typeof(Humanoid), "m_lastCombatTimer"));
                _getPlayerIsLoading = FastFieldAccess.CreateGetter<Player, bool>(AccessTools.Field(typeof(Player), "m_isLoading"));
                // Only equip slot fields that resolve are kept, so a renamed field drops one slot
                // instead of failing setup.
                var slots = new List<FieldInfo>(4);
                foreach (string name in new[] { "m_rightItem", "m_leftItem", "m_hiddenRightItem", "m_hiddenLeftItem" })
                {
                    FieldInfo f = AccessTools.Field(typeof(Humanoid), name);
                    if (f != null) slots.Add(f);
                }
                _fHumanoidEquipSlotFields = slots.ToArray();
                _fSpawnSystemInstances = AccessTools.Field(typeof(SpawnSystem), "m_instances");

                // The patches are applied in order inside one try. An exception at any step skips
                // the ones after it, while patches already applied stay in place.
                harmony.Patch(AccessTools.Method(typeof(EnvMan), "SetEnv"),
                    postfix: new HarmonyMethod(typeof(DynamicCombatGraphPrewarm), nameof(EnvManSetEnvPostfix)));
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }),
                    postfix: new HarmonyMethod(typeof(DynamicCombatGraphPrewarm), nameof(HumanoidEquipItemPostfix)));
                harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                    postfix: new HarmonyMethod(typeof(DynamicCombatGraphPrewarm), nameof(CharacterApplyDamagePostfix)));
            }
            catch (Exception ex)
            {
                LogInfo?.Invoke("[CalvatoCombatPrewarm] Hook setup notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the session of a local player who just spawned: a new generation of
        /// PersistentPrewarmLoop on host (which ends any older one) and the spawn pass.
        /// </summary>
        internal static void StartSession(MonoBehaviour host)
        {
            // Nothing is incremented or started when there is no host or the master switch is off.
            if (host == null || !IsMasterEnabled()) return;
            int gen = ++_sessionGeneration;
            // Runs before the coroutines start, so the spawn pass can snapshot the replay queue
            // size into ManifestCached.
            LoadManifest();
            host.StartCoroutine(PersistentPrewarmLoop(gen));
            host.StartCoroutine(QueueSpawnPass(gen));
        }

        /// <summary>
        /// Runs the core stages on quiet frames (they count as the pass's pre-frames), then queues
        /// the spawn pass over the loadout, the current biome's creatures and the extra prefabs.
        /// </summary>
        private static IEnumerator QueueSpawnPass(int myGen)
        {
            WorkPass pass = new WorkPass
            {
                Kind = PassKind.DynamicCombatGraph,
                PrefabRoots = new List<GameObject>(16),
                PendingMaterials = new List<Material>(64),
                FallbackDrawMeshMaterials = new List<Material>(8)
            };
            // CoreStages is captured once, so reassigning the array later does not change this
            // session's stages.
            Func<List<GameObject>, int>[] stages = CoreStages;
            int stage = 0;
            Player player;
            while (true)
            {
                // Yields first, so no stage runs in the frame StartSession was called.
                yield return null;
                if (_sessionGeneration != myGen) yield break;
                UpdateFrameDtEma();
                player = Player.m_localPlayer;
                // Frames without a local player or that are not quiet are skipped without
                // advancing the stage, so each stage waits for its own quiet frame.
                if (player == null || !IsQuietGameplayFrame(player)) continue;
                // This check comes after the player test, so the loop only exits with a non-null
                // player. A null CoreStages exits on the first quiet frame.
                if (stages == null || stage >= stages.Length) break;

                long start = Stopwatch.GetTimestamp();
                int count = 0;
                // A stage that throws counts as zero prepared. Its time is still measured and
                // recorded.
                try { count = stages[stage](pass.PrefabRoots); } catch { }
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                // Stages 0 to 2 have their own timings. Stage 3 and any later index write the
                // impact-cache time and count.
                if (stage == 0) pass.CoreMetrics.AscendMs = ms;
                else if (stage == 1) pass.CoreMetrics.AilmentMs = ms;
                else if (stage == 2) pass.CoreMetrics.LootBeamMs = ms;
                else
                {
                    pass.CoreMetrics.ImpactCacheMs = ms;
                    pass.CoreMetrics.ImpactCacheCount = count;
                }
                RecordPassSlice(pass, ms, CoreStageNames[stage]);
                // Counts one pre-frame per stage, since each stage takes exactly one quiet frame.
                pass.CoreMetrics.PreFramesUsed++;
                stage++;
            }

            // The biome is read after the stages, so it reflects where the player stands when the
            // pass is queued.
            pass.Biome = player.GetCurrentBiome();
            if (IsDynamicGraphActive())
            {
                pass.ItemRoots = CollectPlayerLoadoutRoots(player);
                pass.LoadoutCount = pass.ItemRoots.Count;
                pass.WalkPlayerCombatEffects = true;
                // The spawn biome is walked here, so the biome poll does not queue it again.
                if (IsBiomeActive() && pass.Biome != Heightmap.Biome.None && _walkedBiomes.Add(pass.Biome))
                {
                    List<GameObject> creatures = CollectBiomeCreaturePrefabs(pass.Biome);
                    pass.CreatureCount = creatures.Count;
                    pass.PrefabRoots.AddRange(creatures);
                }
            }
            // Exceptions from the extra provider are ignored, and the pass is queued with whatever
            // roots were added before the throw.
            try { ExtraSpawnPrefabsProvider?.Invoke(pass.PrefabRoots); } catch { }
            pass.ManifestCached = _manifestReplayQueue.Count;
            _pendingPasses.Enqueue(pass);

            // The equip postfix ignores equips until the spawn pass completes; what was equipped
            // meanwhile is collected then and walked by one Equip pass.
            while (!_spawnPassCompleted)
            {
                yield return null;
                if (_sessionGeneration != myGen) yield break;
            }
            // Checked again because the setting can change while the spawn pass runs.
            if (!IsDynamicGraphActive()) yield break;
            List<ItemDrop.ItemData> late = CollectPlayerLoadoutRoots(Player.m_localPlayer);
            if (late.Count == 0) yield break;
            _pendingPasses.Enqueue(new WorkPass
            {
                Kind = PassKind.Equip,
                Label = string.Join(", ", late.ConvertAll(GetItemKey)),
                LoadoutCount = late.Count,
                ItemRoots = late,
                PendingMaterials = new List<Material>(VariantMaterialsPerRegSlice),
                FallbackDrawMeshMaterials = new List<Material>(8)
            });
        }

        /// <summary>
        /// Fills the replay queue (newest first, capped) from the manifest file. A file whose first
        /// line is not the current header was written for another game, mod set or graphics device
        /// and is deleted.
        /// </summary>
        private static void LoadManifest()
        {
            _manifestReplayQueue.Clear();
            if (!IsShaderVariantManifestActive())
            {
                // _manifestStatus ends as one of disabled, none, discarded, loaded or error,
                // depending on which branch returns.
                _manifestStatus = "disabled";
                return;
            }
            string path = GetManifestFilePath != null ? GetManifestFilePath() : null;
            string header = GetManifestHeader != null ? GetManifestHeader() : null;
            try
            {
                // A missing path or header hook counts the same as a missing file.
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(header) || !File.Exists(path))
                {
                    _manifestStatus = "none";
                    return;
                }
                string[] lines = File.ReadAllLines(path);
                // An empty file is treated like a header mismatch and is deleted too.
                if (lines.Length == 0 || lines[0] != header)
                {
                    File.Delete(path);
                    _manifestStatus = "discarded";
                    return;
                }
                int max = GetClampedMaxManifestShaderVariants();
                // Reading stops once the cap is reached. For example, with a cap of 128 and 500
                // valid lines, only the first 128 are queued.
                for (int i = 1; i < lines.Length && _manifestReplayQueue.Count < max; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    // Lines without exactly four fields, or with an unparsable pass type or
                    // timestamp, are skipped and do not count toward the cap.
                    if (parts.Length != 4 || !int.TryParse(parts[1], out int passType) || !long.TryParse(parts[3], out long seen)) continue;
                    var entry = new ManifestEntry { ShaderName = parts[0], PassTypeInt = passType, Keywords = parts[2], LastSeenUnixSec = seen };
                    _manifestReplayQueue.Add(entry);
                    // Kept in the LRU, so a variant not seen this session stays in the next file.
                    string key = parts[0] + "\t" + parts[1] + "\t" + parts[2];
                    // An entry already in the LRU is kept as it is. A new one is the same object
                    // as the one in the replay queue.
                    if (!_manifestLru.ContainsKey(key)) _manifestLru[key] = entry;
                }
                _manifestStatus = "loaded";
            }
            catch
            {
                _manifestStatus = "error";
            }
        }

        /// <summary>
        /// Ends the session and clears everything kept per world. The manifest's variants are kept for
        /// the next flush.
        /// </summary>
        internal static void OnWorldUnload()
        {
            // Bumping the generation ends the session's coroutines on their next frame check.
            _sessionGeneration++;
            _pendingPasses.Clear();
            _runtimeVfxQueue.Clear();
            _manifestReplayQueue.Clear();
            _walkedItemKeys.Clear();
            _walkedBiomes.Clear();
            _walkedObjectIds.Clear();
            _warmedMaterialIds.Clear();
            _warmedAudioIds.Clear();
            _warmedFontIds.Clear();
            _warmedFallbackFontIds.Clear();
            _seenRuntimeVfxIds.Clear();
            _sessionWarmedVariantKeys.Clear();
            _shaderPassCache.Clear();
            _shaderFindCache.Clear();
            _sessionKnownMaterials.Clear();
            _sessionBossMaterials.Clear();
            foreach (SoftReference<GameObject> held in _heldAltarSoftRefs)
            {
                // Each soft reference is released in its own try, so one failing release does not
                // stop the rest.
                try { held.Release(); } catch { }
            }
            _heldAltarSoftRefs.Clear();
            _sceneGlobalKeywordNames.Clear();
            _lastSceneGlobalSignature = string.Empty;
            _spawnPassCompleted = false;
            _weatherPassQueued = false;
            _lastEnvSetup = null;
            _nextEnvKeywordCheckTime = 0f;
            // Zero is the same value the field starts with before the first check.
            _lastEnvGlobalKeywordHash = 0UL;
            _sessionWarmedVariants = 0;
            _sessionWarmedMaterials = 0;
            _sessionSmallAudioBytes = 0L;
            _lastCombatActivityUnscaledTime = -100f;
            ClearScratchBuffers();
            // GPU-side objects are released last, after all the ID sets and queues that refer to
            // warmed work are cleared.
            ReleaseActiveVariantCollection();
            ReleaseGpuWarmupResources();
        }
    }
}
