/*
 * Caches results of PassiveTree.WeaponAffixes.For only while Attack.FireProjectileBurst is
 * running, so repeated lookups within one burst are served from memory. The burst prefix increases
 * a depth counter and empties the cache on the outermost entry, and the burst finalizer decreases
 * it and empties the cache when the outermost call exits, even on exceptions. Inside a burst, the
 * For prefix returns a stored result when item, flags, humanoid and hit tag all match. Otherwise
 * the original runs and its postfix stores the result while slots remain. The hit tag comes from a
 * generated call to HitContext.Current, or is 0 when that is unavailable.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MeldaDex
{
    /// <summary>
    /// Single-burst scoped WeaponAffixes.For cache for the upstream passive-tree assembly.
    /// Hit-tag keyed; lookups that miss fall through to the original For.
    /// </summary>
    internal static class CombatHotPathOptimizationBridge
    {
        /// <summary>
        /// At most four distinct argument combinations are stored per burst. Later ones always run
        /// the original For.
        /// </summary>
        private const int CacheCapacity = 4;

        private static readonly WeaponProfileCacheEntry[] _cache = new WeaponProfileCacheEntry[CacheCapacity];
        private static int _cacheCount;
        /// <summary>
        /// Nesting depth of FireProjectileBurst calls. Caching is active only while it is above
        /// zero.
        /// </summary>
        private static int _burstDepth;
        /// <summary>
        /// Null when the HitContext type, its getter, or the dynamic method is unavailable, and
        /// every entry then uses tag 0.
        /// </summary>
        private static Func<int> _getHitContextTag;

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                // Nothing is patched if the passive-tree assembly is not loaded or either target
                // method is missing.
                Type affixesType = AccessTools.TypeByName("PassiveTree.WeaponAffixes");
                if (affixesType == null)
                {
                    return;
                }

                MethodInfo forInfo = affixesType.GetMethod("For",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                    null,
                    new[] { typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid) },
                    null);
                MethodInfo burstInfo = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
                if (forInfo == null || burstInfo == null)
                {
                    return;
                }

                Type hitContext = AccessTools.TypeByName("PassiveTree.HitContext");
                if (hitContext != null)
                {
                    MethodInfo current = hitContext.GetMethod("get_Current",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                        null, Type.EmptyTypes, null);
                    if (current != null)
                    {
                        try
                        {
                            // Emits a call to HitContext.Current and converts its return value to
                            // a 32-bit int. The last argument skips visibility checks.
                            DynamicMethod dm = new DynamicMethod("CalvatoBoosts_GetHitContextTag", typeof(int),
                                Type.EmptyTypes, typeof(CombatHotPathOptimizationBridge), true);
                            ILGenerator gen = dm.GetILGenerator();
                            gen.Emit(OpCodes.Call, current);
                            gen.Emit(OpCodes.Conv_I4);
                            gen.Emit(OpCodes.Ret);
                            _getHitContextTag = (Func<int>)dm.CreateDelegate(typeof(Func<int>));
                        }
                        catch
                        {
                            // Tag unavailable: fall back to untagged caching.
                        }
                    }
                }

                // The finalizer runs at Priority.Last and even when the burst throws, so the depth
                // counter always unwinds.
                harmony.Patch(burstInfo,
                    prefix: new HarmonyMethod(typeof(CombatHotPathOptimizationBridge), nameof(FireBurstPrefix)) { priority = 850 },
                    finalizer: new HarmonyMethod(typeof(CombatHotPathOptimizationBridge), nameof(FireBurstFinalizer)) { priority = Priority.Last });

                // The postfix runs at Priority.Last so it stores the final __result after other
                // postfixes have run.
                harmony.Patch(forInfo,
                    prefix: new HarmonyMethod(typeof(CombatHotPathOptimizationBridge), nameof(WeaponAffixesForPrefix)) { priority = 850 },
                    postfix: new HarmonyMethod(typeof(CombatHotPathOptimizationBridge), nameof(WeaponAffixesForPostfix)) { priority = Priority.Last });

                if (Plugin.Log != null)
                {
                    bool enabled = Plugin.ConfigEnableMultiShotBurstCache == null || Plugin.ConfigEnableMultiShotBurstCache.Value;
                    Plugin.Log.LogInfo($"[CombatBurstCache] Single-burst scoped WeaponAffixes.For cache initialized (enabled={enabled}, slots={CacheCapacity}, hitTagKeyed={_getHitContextTag != null}).");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning($"[CombatBurstCache] Initialization notice: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Resets depth as well as entries, so caching stays off until the next burst starts.
        /// </summary>
        internal static void ClearCache()
        {
            _burstDepth = 0;
            ResetEntries();
        }

        /// <summary>
        /// Clears the references so cached items, humanoids and results are not kept alive between
        /// bursts.
        /// </summary>
        private static void ResetEntries()
        {
            for (int i = 0; i < _cacheCount; i++)
            {
                _cache[i].Item = null;
                _cache[i].Who = null;
                _cache[i].BoxedProfile = null;
            }
            _cacheCount = 0;
        }

        private static bool IsActive()
        {
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
            {
                return false;
            }
            if (Plugin.ConfigEnableMultiShotBurstCache != null && !Plugin.ConfigEnableMultiShotBurstCache.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the cache is disabled, depth is not increased, so lookups inside that burst pass
        /// straight through.
        /// </summary>
        private static void FireBurstPrefix()
        {
            if (!IsActive())
            {
                return;
            }
            if (_burstDepth == 0)
            {
                ResetEntries();
            }
            _burstDepth++;
        }

        private static Exception FireBurstFinalizer(Exception __exception)
        {
            if (_burstDepth > 0)
            {
                _burstDepth--;
                if (_burstDepth == 0)
                {
                    ResetEntries();
                }
            }
            return __exception;
        }

        /// <summary>
        /// Item and humanoid are compared by reference, not by value. A hit returns the stored
        /// boxed result and skips the original For.
        /// </summary>
        private static bool WeaponAffixesForPrefix(ItemDrop.ItemData __0, bool __1, bool __2, Humanoid __3, ref object __result)
        {
            if (_burstDepth <= 0 || __0 == null)
            {
                return true;
            }

            int tag = _getHitContextTag != null ? _getHitContextTag() : 0;

            int count = _cacheCount;
            for (int i = 0; i < count; i++)
            {
                if (ReferenceEquals(_cache[i].Item, __0)
                    && _cache[i].Projectile == __1
                    && _cache[i].Unarmed == __2
                    && ReferenceEquals(_cache[i].Who, __3)
                    && _cache[i].HitTag == tag)
                {
                    __result = _cache[i].BoxedProfile;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// __runOriginal is false when a prefix skipped For, so results served from the cache or by
        /// another patch are not stored again. Null results are not cached.
        /// </summary>
        private static void WeaponAffixesForPostfix(ItemDrop.ItemData __0, bool __1, bool __2, Humanoid __3, object __result, bool __runOriginal)
        {
            if (!__runOriginal || _burstDepth <= 0 || __0 == null || __result == null)
            {
                return;
            }
            int next = _cacheCount;
            if (next >= CacheCapacity)
            {
                return;
            }

            int tag = _getHitContextTag != null ? _getHitContextTag() : 0;

            _cache[next].Item = __0;
            _cache[next].Who = __3;
            _cache[next].Projectile = __1;
            _cache[next].Unarmed = __2;
            _cache[next].HitTag = tag;
            _cache[next].BoxedProfile = __result;
            _cacheCount = next + 1;
        }

        private struct WeaponProfileCacheEntry
        {
            public ItemDrop.ItemData Item;
            public Humanoid Who;
            public bool Projectile;
            public bool Unarmed;
            public int HitTag;
            public object BoxedProfile;
        }
    }
}
