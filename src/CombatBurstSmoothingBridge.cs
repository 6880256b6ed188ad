/*
 * Limits bursts of identical cosmetic effects spawned through EffectList.Create, using a Harmony
 * prefix and a finalizer. When the same eligible prefab has already been spawned the configured
 * number of times this frame within the configured radius, the prefix disables that entry so
 * Create skips it, and the finalizer turns it back on afterwards. A prefab is eligible only if its
 * name has a vfx_/fx_/sfx_ prefix and every component on it and its children is on an exact-type
 * allowlist. That verdict is cached per prefab instance ID. Per-frame counts live in a fixed
 * open-addressed table whose slots go stale when the frame number changes, so the table is never
 * cleared each frame. A one-time audit per world classifies the scene's effect prefabs and logs
 * the results, and ClearCaches resets the cache, the audit flag and the table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    internal static class CombatBurstSmoothingBridge
    {
        /// <summary>
        /// Must be a power of two, because BucketMask wraps probe indices with a bitwise AND
        /// instead of a modulo.
        /// </summary>
        private const int BucketCount = 128;
        private const int BucketMask = BucketCount - 1;
        /// <summary>
        /// Also a power of two, so PositionMask can wrap each slot's ring cursor. It is the upper
        /// clamp for maxPerFrame too.
        /// </summary>
        private const int MaxPositionsPerBucket = 32;
        private const int PositionMask = MaxPositionsPerBucket - 1;
        /// <summary>
        /// A prefab gets at most 16 consecutive slots to find its own slot or a stale one. If all
        /// of them belong to other prefabs this frame, it is not limited.
        /// </summary>
        private const int MaxLinearProbes = 16;
        /// <summary>
        /// Caps _prefabClassCache. The audit stops inserting at this size, while the runtime path
        /// clears the whole cache first.
        /// </summary>
        private const int EligibilityCacheMaxEntries = 4096;

        /// <summary>
        /// Classification codes stored in _prefabClassCache. Class 2 also carries a non-persistent
        /// ZNetView or a ZSyncTransform, and it only counts as eligible while solo-transient
        /// limiting is allowed.
        /// </summary>
        private const byte ClassRejected = 0;
        private const byte ClassPureNoNetView = 1;
        private const byte ClassSoloTransientNetView = 2;

        /// <summary>
        /// One hash-table slot. It is live only while Frame equals the current Time.frameCount, so
        /// any earlier frame marks it free for reuse. Count is how many stored positions are valid,
        /// up to 32. NextWrite is the ring cursor into the slot's 32 positions.
        /// </summary>
        private struct FrameEffectBucket
        {
            public int Frame;
            public int PrefabHash;
            public int Count;
            public int NextWrite;
        }

        /// <summary>
        /// Shared zero-length result returned when the prefix skips Create because every spawnable
        /// entry was suppressed.
        /// </summary>
        private static readonly GameObject[] EmptyGameObjects = new GameObject[0];
        private static readonly FrameEffectBucket[] _buckets = new FrameEffectBucket[BucketCount];
        /// <summary>
        /// Flat position store: slot i owns indices i*32 through i*32+31.
        /// </summary>
        private static readonly Vector3[] _positions = new Vector3[BucketCount * MaxPositionsPerBucket];
        /// <summary>
        /// Keyed by GetInstanceID of the prefab, with values ClassRejected, ClassPureNoNetView or
        /// ClassSoloTransientNetView.
        /// </summary>
        private static readonly Dictionary<int, byte> _prefabClassCache = new Dictionary<int, byte>(1024);
        private static readonly HashSet<Type> _cosmeticAllowlistTypes = BuildCosmeticAllowlistTypes();
        /// <summary>
        /// Only positive matches are cached, so a non-matching type is checked again on every call.
        /// </summary>
        private static readonly HashSet<Type> _passiveAudioFilterCache = new HashSet<Type>();
        /// <summary>
        /// Blocker reasons expected for gameplay prefabs. The audit leaves them out of its
        /// top-blocker tally so the log shows only unexpected ones. Matching is ordinal and
        /// case-sensitive against Type.Name or the classifier's reason strings, such as
        /// "ZNetView(persistent)".
        /// </summary>
        private static readonly HashSet<string> _obviousGameplayBlockerNames = BuildObviousGameplayBlockerNames();

        /// <summary>
        /// Stays null if the private field does not exist, and the audit then skips the
        /// named-prefab dictionary.
        /// </summary>
        private static FieldInfo _znetSceneNamedPrefabsField;
        /// <summary>
        /// Set once the audit has started for the current scene, and reset by ClearCaches.
        /// </summary>
        private static bool _auditedForWorld;

        static CombatBurstSmoothingBridge()
        {
            for (int i = 0; i < BucketCount; i++)
            {
                // Time.frameCount is never negative, so -1 makes every slot count as stale.
                _buckets[i].Frame = -1;
            }
            _znetSceneNamedPrefabsField = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Matched with c.GetType() against HashSet.Contains, so only these exact types count. A
        /// subclass of a listed type is rejected.
        /// </summary>
        private static HashSet<Type> BuildCosmeticAllowlistTypes()
        {
            HashSet<Type> set = new HashSet<Type>();
            set.Add(typeof(Transform));
            set.Add(typeof(RectTransform));
            set.Add(typeof(ParticleSystem));
            set.Add(typeof(ParticleSystemRenderer));
            set.Add(typeof(ParticleSystemForceField));
            set.Add(typeof(TrailRenderer));
            set.Add(typeof(LineRenderer));
            set.Add(typeof(MeshFilter));
            set.Add(typeof(MeshRenderer));
            set.Add(typeof(SkinnedMeshRenderer));
            set.Add(typeof(Light));
            set.Add(typeof(LODGroup));
            set.Add(typeof(Animator));
            set.Add(typeof(Animation));
            set.Add(typeof(UnityEngine.Animations.ParentConstraint));
            set.Add(typeof(AudioSource));
            set.Add(typeof(AudioLowPassFilter));
            set.Add(typeof(AudioHighPassFilter));
            set.Add(typeof(AudioReverbFilter));
            set.Add(typeof(AudioEchoFilter));
            set.Add(typeof(AudioDistortionFilter));
            set.Add(typeof(AudioChorusFilter));
            set.Add(typeof(ZSFX));
            set.Add(typeof(LightFlicker));
            set.Add(typeof(LightLod));
            set.Add(typeof(TimedDestruction));
            set.Add(typeof(EffectFade));
            set.Add(typeof(ParticleDecal));
            set.Add(typeof(CamShaker));
            set.Add(typeof(Billboard));
            set.Add(typeof(MaterialFader));
            set.Add(typeof(ObjectFlicker));
            set.Add(typeof(ParticleIntensityScaler));
            set.Add(typeof(LodFadeInOut));
            set.Add(typeof(EmitterRotation));
            set.Add(typeof(VortexParticles));
            set.Add(typeof(WrapParticles));
            set.Add(typeof(ShieldDomeParticleColor));
            set.Add(typeof(LineAttach));
            set.Add(typeof(RenderGroupSubscriber));
            set.Add(typeof(AnimationObjectToggle));
            return set;
        }

        private static HashSet<string> BuildObviousGameplayBlockerNames()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            set.Add("Aoe");
            set.Add("EffectArea");
            set.Add("Projectile");
            set.Add("Ragdoll");
            set.Add("Character");
            set.Add("Humanoid");
            set.Add("MonsterAI");
            set.Add("BaseAI");
            set.Add("ItemDrop");
            set.Add("MineRock");
            set.Add("MineRock5");
            set.Add("Piece");
            set.Add("SpawnAbility");
            set.Add("SpawnArea");
            set.Add("Container");
            set.Add("Destructible");
            set.Add("WearNTear");
            set.Add("DropOnDestroyed");
            set.Add("Fire");
            set.Add("ImpactEffect");
            set.Add("SmokeSpawner");
            set.Add("BoxCollider");
            set.Add("SphereCollider");
            set.Add("CapsuleCollider");
            set.Add("MeshCollider");
            set.Add("TerrainCollider");
            set.Add("Collider");
            set.Add("Rigidbody");
            set.Add("CharacterController");
            set.Add("ZNetView(persistent)");
            set.Add("Floating");
            set.Add("WaterVolume");
            return set;
        }

        /// <summary>
        /// Harmony runs the finalizer whether Create returns or throws, so entries the prefix
        /// disabled are always re-enabled. If the method is not found, a warning is logged and
        /// nothing is patched. Any other failure is logged as a notice rather than thrown.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                MethodInfo createMethod = typeof(EffectList).GetMethod("Create", BindingFlags.Instance | BindingFlags.Public);
                if (createMethod == null)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[HitEffectLimiter] EffectList.Create not found; hit effect limiter unavailable.");
                    }
                    return;
                }

                harmony.Patch(createMethod,
                    prefix: new HarmonyMethod(typeof(CombatBurstSmoothingBridge), nameof(EffectListCreatePrefix)) { priority = Priority.HigherThanNormal },
                    finalizer: new HarmonyMethod(typeof(CombatBurstSmoothingBridge), nameof(EffectListCreateFinalizer)) { priority = Priority.HigherThanNormal });

                if (Plugin.Log != null)
                {
                    // A missing config entry counts as enabled, here and wherever config is read
                    // in this class.
                    bool enabled = Plugin.ConfigEnableHitEffectLimiter == null || Plugin.ConfigEnableHitEffectLimiter.Value;
                    bool soloTransient = Plugin.ConfigAllowSoloTransientEffectLimit == null || Plugin.ConfigAllowSoloTransientEffectLimit.Value;
                    int max = GetMaxPerFrame();
                    float radius = GetRadiusMeters();
                    Plugin.Log.LogInfo($"[HitEffectLimiter] Strict-allowlist cosmetic hit-effect limiter initialized (enabled={enabled}, maxPerFrame={max}, radius={radius:F1}m, soloTransient={soloTransient}, allowlistTypes={_cosmeticAllowlistTypes.Count}, priority=500).");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[HitEffectLimiter] Initialization notice: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Forces lazy reclassification and a fresh audit on the next Create. Marking every slot's
        /// frame -1 discards all recorded positions.
        /// </summary>
        internal static void ClearCaches()
        {
            _prefabClassCache.Clear();
            _auditedForWorld = false;
            for (int i = 0; i < BucketCount; i++)
            {
                _buckets[i].Frame = -1;
            }
        }

        /// <summary>
        /// Returns false only when the option is explicitly off. Otherwise the answer comes from
        /// SoloMultiplayerStanddownPatch.IsSoloLocalSession.
        /// </summary>
        private static bool IsSoloTransientAllowedNow()
        {
            if (Plugin.ConfigAllowSoloTransientEffectLimit != null && !Plugin.ConfigAllowSoloTransientEffectLimit.Value)
            {
                return false;
            }
            return SoloMultiplayerStanddownPatch.IsSoloLocalSession();
        }

        /// <summary>
        /// Case-insensitive prefix test, so "VFX_Hit" passes and "hit_vfx" does not. Null or empty
        /// names return false.
        /// </summary>
        private static bool IsVisualOrAudioPrefix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a type in the "WiresAcoustics" namespace whose name contains "Filter", ignoring
        /// case. A type with a null namespace fails the equality test.
        /// </summary>
        private static bool IsPassiveWiresAcousticsFilter(Type t)
        {
            if (_passiveAudioFilterCache.Contains(t))
            {
                return true;
            }
            if (t.Namespace == "WiresAcoustics")
            {
                if (t.Name == "AcousticFilter" || t.Name.IndexOf("Filter", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _passiveAudioFilterCache.Add(t);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks every component on the prefab and its children, including inactive ones.
        /// Allowlisted types and passive acoustic filters are skipped. A persistent ZNetView, a
        /// missing script (a null component) or any other type rejects the prefab, and the reason
        /// is reported through blockingTypeName. For example, a vfx_ prefab with a ParticleSystem
        /// and a non-persistent ZNetView gives class 2. Adding a Rigidbody to it gives rejected
        /// with reason "Rigidbody".
        /// </summary>
        private static byte ClassifyPrefabDetailed(GameObject prefab, out string blockingTypeName)
        {
            blockingTypeName = null;
            if (prefab == null)
            {
                blockingTypeName = "NullPrefab";
                return ClassRejected;
            }
            if (!IsVisualOrAudioPrefix(prefab.name))
            {
                blockingTypeName = "Prefix";
                return ClassRejected;
            }

            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            if (components == null || components.Length == 0)
            {
                blockingTypeName = "NoComponents";
                return ClassRejected;
            }

            bool hasTransientNetComponent = false;
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null)
                {
                    blockingTypeName = "MissingScript";
                    return ClassRejected;
                }
                Type t = c.GetType();
                if (_cosmeticAllowlistTypes.Contains(t))
                {
                    continue;
                }
                // Exact type comparison, so a ZNetView subclass falls through and is rejected by
                // name.
                if (t == typeof(ZNetView))
                {
                    ZNetView view = (ZNetView)c;
                    if (view.m_persistent)
                    {
                        blockingTypeName = "ZNetView(persistent)";
                        return ClassRejected;
                    }
                    hasTransientNetComponent = true;
                    continue;
                }
                if (t == typeof(ZSyncTransform))
                {
                    hasTransientNetComponent = true;
                    continue;
                }
                if (IsPassiveWiresAcousticsFilter(t))
                {
                    continue;
                }
                blockingTypeName = t.Name;
                return ClassRejected;
            }

            return hasTransientNetComponent ? ClassSoloTransientNetView : ClassPureNoNetView;
        }

        /// <summary>
        /// ClassRejected and any unknown code are never eligible.
        /// </summary>
        private static bool IsClassEligibleNow(byte cls, bool allowSoloTransient)
        {
            if (cls == ClassPureNoNetView)
            {
                return true;
            }
            if (cls == ClassSoloTransientNetView)
            {
                return allowSoloTransient;
            }
            return false;
        }

        /// <summary>
        /// On first use per world, collects vfx/fx/sfx-named prefabs from m_prefabs,
        /// m_nonNetViewPrefabs and the private named-prefab dictionary, deduplicated by instance
        /// ID. It classifies each one, seeds the cache and logs eligible and excluded counts with
        /// the five most frequent unexpected blockers. If ZNetScene.instance is still null, it
        /// returns without setting the flag, so the next Create tries again.
        /// </summary>
        internal static void AuditVfxCorpusOnce()
        {
            if (_auditedForWorld)
            {
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            // Set before the try block, so an exception during the scan is logged once instead of
            // retrying on every Create.
            _auditedForWorld = true;

            try
            {
                HashSet<int> seenIds = new HashSet<int>();
                List<GameObject> candidates = new List<GameObject>(1024);
                CollectNamedVfxPrefabs(scene.m_prefabs, seenIds, candidates);
                CollectNamedVfxPrefabs(scene.m_nonNetViewPrefabs, seenIds, candidates);

                if (_znetSceneNamedPrefabsField != null)
                {
                    var dict = _znetSceneNamedPrefabsField.GetValue(scene) as Dictionary<int, GameObject>;
                    if (dict != null)
                    {
                        foreach (KeyValuePair<int, GameObject> kv in dict)
                        {
                            GameObject prefab = kv.Value;
                            if (prefab == null)
                            {
                                continue;
                            }
                            if (!IsVisualOrAudioPrefix(prefab.name))
                            {
                                continue;
                            }
                            if (!seenIds.Add(prefab.GetInstanceID()))
                            {
                                continue;
                            }
                            candidates.Add(prefab);
                        }
                    }
                }

                int pure = 0;
                int soloTransient = 0;
                int excluded = 0;
                bool allowSoloTransient = IsSoloTransientAllowedNow();
                Dictionary<string, int> blockerCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < candidates.Count; i++)
                {
                    GameObject prefab = candidates[i];
                    if (prefab == null)
                    {
                        continue;
                    }
                    string blockerName;
                    byte cls = ClassifyPrefabDetailed(prefab, out blockerName);
                    // Seeding stops at the cap rather than clearing, and prefabs left out are
                    // classified lazily later.
                    if (_prefabClassCache.Count < EligibilityCacheMaxEntries)
                    {
                        _prefabClassCache[prefab.GetInstanceID()] = cls;
                    }
                    if (cls == ClassPureNoNetView)
                    {
                        pure++;
                    }
                    else if (cls == ClassSoloTransientNetView)
                    {
                        soloTransient++;
                    }
                    else
                    {
                        excluded++;
                        // Reasons such as "MissingScript", "NoComponents" or an unlisted type name
                        // are tallied. Names in _obviousGameplayBlockerNames are not.
                        if (!string.IsNullOrEmpty(blockerName) && !_obviousGameplayBlockerNames.Contains(blockerName))
                        {
                            int existing;
                            blockerCounts.TryGetValue(blockerName, out existing);
                            blockerCounts[blockerName] = existing + 1;
                        }
                    }
                }

                // Solo-transient prefabs count as eligible only if solo limiting is allowed at
                // audit time, and this can change later.
                int eligibleNow = pure + (allowSoloTransient ? soloTransient : 0);
                string top = FormatTopBlockers(blockerCounts, 5);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo($"[HitEffectLimiter] Effect catalog audit: scanned={candidates.Count}, eligibleNow={eligibleNow} (pure={pure}, soloTransient={soloTransient}, soloModeActive={allowSoloTransient}), excluded={excluded} | topBlockers=[{top}] (maxPerFrame={GetMaxPerFrame()}, radius={GetRadiusMeters():F1}m).");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[HitEffectLimiter] Effect catalog audit notice: {ex.Message}");
                }
            }
        }

        private static void CollectNamedVfxPrefabs(List<GameObject> source, HashSet<int> seenIds, List<GameObject> dest)
        {
            if (source == null)
            {
                return;
            }
            for (int i = 0; i < source.Count; i++)
            {
                GameObject prefab = source[i];
                if (prefab == null)
                {
                    continue;
                }
                if (!IsVisualOrAudioPrefix(prefab.name))
                {
                    continue;
                }
                if (!seenIds.Add(prefab.GetInstanceID()))
                {
                    continue;
                }
                dest.Add(prefab);
            }
        }

        /// <summary>
        /// Sorts by count descending and breaks ties by ordinal name, then joins the first maxCount
        /// entries as "Name(count)". For example, {Foo:3, Bar:3, Baz:7} with maxCount 2 gives
        /// "Baz(7), Bar(3)". An empty or null dictionary gives "none".
        /// </summary>
        private static string FormatTopBlockers(Dictionary<string, int> counts, int maxCount)
        {
            if (counts == null || counts.Count == 0)
            {
                return "none";
            }
            List<KeyValuePair<string, int>> pairs = new List<KeyValuePair<string, int>>(counts);
            pairs.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp == 0)
                {
                    return string.CompareOrdinal(a.Key, b.Key);
                }
                return cmp;
            });
            int n = pairs.Count < maxCount ? pairs.Count : maxCount;
            string[] parts = new string[n];
            for (int i = 0; i < n; i++)
            {
                parts[i] = string.Format("{0}({1})", pairs[i].Key, pairs[i].Value);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Defaults to 4 and is clamped to 1..32. The upper bound matches the 32 positions a slot
        /// can hold.
        /// </summary>
        private static int GetMaxPerFrame()
        {
            int value = Plugin.ConfigMaxIdenticalEffectsPerFrame != null ? Plugin.ConfigMaxIdenticalEffectsPerFrame.Value : 4;
            if (value < 1)
            {
                value = 1;
            }
            if (value > MaxPositionsPerBucket)
            {
                value = MaxPositionsPerBucket;
            }
            return value;
        }

        /// <summary>
        /// Defaults to 3 m and is clamped to 0.5..16 m.
        /// </summary>
        private static float GetRadiusMeters()
        {
            float value = Plugin.ConfigEffectLimitRadiusMeters != null ? Plugin.ConfigEffectLimitRadiusMeters.Value : 3f;
            if (value < 0.5f)
            {
                value = 0.5f;
            }
            if (value > 16f)
            {
                value = 16f;
            }
            return value;
        }

        /// <summary>
        /// Classifies lazily on a cache miss. When the cache is full, it is cleared entirely before
        /// inserting, so it never exceeds EligibilityCacheMaxEntries.
        /// </summary>
        private static bool IsPrefabEligibleForCoalescing(GameObject prefab, bool allowSoloTransient)
        {
            int id = prefab.GetInstanceID();
            byte cls;
            if (!_prefabClassCache.TryGetValue(id, out cls))
            {
                string unusedReason;
                cls = ClassifyPrefabDetailed(prefab, out unusedReason);
                if (_prefabClassCache.Count >= EligibilityCacheMaxEntries)
                {
                    _prefabClassCache.Clear();
                }
                _prefabClassCache[id] = cls;
            }
            return IsClassEligibleNow(cls, allowSoloTransient);
        }

        /// <summary>
        /// Returns true (suppress) when at least maxPerFrame positions already recorded for this
        /// prefab this frame lie within the radius. Otherwise it records pos and returns false. The
        /// first sighting in a frame always claims a slot and is never suppressed.
        /// </summary>
        private static bool ShouldCoalesceAndRecord(int frame, int prefabHash, Vector3 pos, int maxPerFrame, float radiusSq)
        {
            // Multiplying by 2654435761 and keeping the top 7 of 32 bits gives a start slot from 0
            // to 127. For example, hash 1 gives 2654435761 >> 25 = 79.
            int start = (int)((unchecked((uint)prefabHash * 2654435761u) >> 25) & BucketMask);
            for (int step = 0; step < MaxLinearProbes; step++)
            {
                int index = (start + step) & BucketMask;
                FrameEffectBucket bucket = _buckets[index];
                // A slot from an earlier frame is free. It is overwritten for this prefab, and
                // position 0 is filled with pos.
                if (bucket.Frame != frame)
                {
                    bucket.Frame = frame;
                    bucket.PrefabHash = prefabHash;
                    bucket.Count = 1;
                    // Position 0 was just written, so the next write goes to index 1.
                    bucket.NextWrite = 1 & PositionMask;
                    _buckets[index] = bucket;

                    int baseIndex = index * MaxPositionsPerBucket;
                    _positions[baseIndex] = pos;
                    return false;
                }
                // A slot live this frame but owned by another prefab is skipped, and probing moves
                // to the next index.
                if (bucket.PrefabHash == prefabHash)
                {
                    int baseIndex = index * MaxPositionsPerBucket;
                    int count = bucket.Count;
                    int nearby = 0;
                    // Squared distances avoid a square root, and the scan stops as soon as
                    // maxPerFrame neighbours are found. With max 4 and radius 3, four spawns
                    // recorded within 3 m mean a fifth spawn within 3 m of all of them returns
                    // true.
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 p = _positions[baseIndex + i];
                        float dx = p.x - pos.x;
                        float dy = p.y - pos.y;
                        float dz = p.z - pos.z;
                        if (dx * dx + dy * dy + dz * dz <= radiusSq)
                        {
                            nearby++;
                            if (nearby >= maxPerFrame)
                            {
                                return true;
                            }
                        }
                    }
                    // Only spawns that were let through are recorded. Once all 32 positions are
                    // used, the ring overwrites the oldest one and Count stays at 32.
                    _positions[baseIndex + bucket.NextWrite] = pos;
                    bucket.NextWrite = (bucket.NextWrite + 1) & PositionMask;
                    if (bucket.Count < MaxPositionsPerBucket)
                    {
                        bucket.Count = bucket.Count + 1;
                    }
                    _buckets[index] = bucket;
                    return false;
                }
            }
            // All 16 probed slots belong to other prefabs this frame, so the spawn is let through
            // unrecorded.
            return false;
        }

        /// <summary>
        /// Sets m_enabled back to true for each entry whose bit is set. Only the first 64 entries
        /// fit in the mask, and the loop stops early once every bit is cleared.
        /// </summary>
        private static void RestoreSuppressedEntries(EffectList.EffectData[] prefabs, ulong mask)
        {
            int n = prefabs.Length < 64 ? prefabs.Length : 64;
            for (int i = 0; i < n && mask != 0UL; i++)
            {
                ulong bit = 1UL << i;
                if ((mask & bit) != 0UL)
                {
                    if (prefabs[i] != null)
                    {
                        prefabs[i].m_enabled = true;
                    }
                    mask &= ~bit;
                }
            }
        }

        /// <summary>
        /// Returning true lets Create run. Suppressed entries are left disabled for that call, and
        /// their bit mask is passed to the finalizer through __state. Returning false skips Create
        /// and uses __result instead.
        /// </summary>
        private static bool EffectListCreatePrefix(
            EffectList __instance,
            ref GameObject[] __result,
            out ulong __state,
            Vector3 basePos,
            int variant)
        {
            // Starts at zero so every early return leaves the finalizer with nothing to restore.
            __state = 0UL;

            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
            {
                return true;
            }
            if (__instance == null)
            {
                return true;
            }
            EffectList.EffectData[] prefabs = __instance.m_effectPrefabs;
            if (prefabs == null || prefabs.Length == 0)
            {
                return true;
            }

            // Runs before the limiter check, so the observer still sees every enabled prefab when
            // only the limiter is turned off.
            if (DynamicCombatGraphPrewarm.IsRuntimeVfxObserverActive())
            {
                for (int i = 0; i < prefabs.Length; i++)
                {
                    EffectList.EffectData entry = prefabs[i];
                    if (entry != null && entry.m_enabled && entry.m_prefab != null)
                    {
                        DynamicCombatGraphPrewarm.NotifyRuntimeEffectPrefab(entry.m_prefab);
                    }
                }
            }

            if (Plugin.ConfigEnableHitEffectLimiter != null && !Plugin.ConfigEnableHitEffectLimiter.Value)
            {
                return true;
            }
            AuditVfxCorpusOnce();

            int frame = Time.frameCount;
            int maxPerFrame = GetMaxPerFrame();
            float radius = GetRadiusMeters();
            float radiusSq = radius * radius;
            bool allowSoloTransient = IsSoloTransientAllowedNow();

            ulong enabledSuppressedMask = 0UL;
            int residual = 0;

            for (int i = 0; i < prefabs.Length; i++)
            {
                EffectList.EffectData entry = prefabs[i];
                if (entry == null || !entry.m_enabled || entry.m_prefab == null)
                {
                    continue;
                }
                // Entries whose variant does not match the requested one are neither counted nor
                // recorded in the table.
                if (variant >= 0 && entry.m_variant >= 0 && variant != entry.m_variant)
                {
                    continue;
                }
                // Checking i < 64 first keeps the bit shift in range. Ineligible prefabs never
                // reach the table, because ShouldCoalesceAndRecord only runs after eligibility
                // passes.
                if (i < 64
                    && IsPrefabEligibleForCoalescing(entry.m_prefab, allowSoloTransient)
                    && ShouldCoalesceAndRecord(frame, entry.m_prefab.GetInstanceID(), basePos, maxPerFrame, radiusSq))
                {
                    // This mutates the shared EffectList entry, so it must be undone either below
                    // or in the finalizer.
                    entry.m_enabled = false;
                    enabledSuppressedMask |= 1UL << i;
                    continue;
                }
                residual++;
            }

            if (enabledSuppressedMask == 0UL)
            {
                return true;
            }
            // residual counts entries that passed the filters and were not suppressed. If it is
            // zero, Create would spawn nothing, so entries are restored now and Create is skipped.
            // The finalizer then sees __state 0.
            if (residual == 0)
            {
                RestoreSuppressedEntries(prefabs, enabledSuppressedMask);
                __result = EmptyGameObjects;
                return false;
            }
            __state = enabledSuppressedMask;
            return true;
        }

        /// <summary>
        /// Restores the entries disabled by the prefix using the mask in __state. It returns the
        /// exception unchanged, so an error from Create still propagates.
        /// </summary>
        private static Exception EffectListCreateFinalizer(
            EffectList __instance,
            ulong __state,
            Exception __exception)
        {
            if (__state != 0UL && __instance != null && __instance.m_effectPrefabs != null)
            {
                RestoreSuppressedEntries(__instance.m_effectPrefabs, __state);
            }
            return __exception;
        }
    }
}
