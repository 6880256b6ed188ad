/*
 * Attaches Harmony hooks to types found by reflection in a separately loaded assembly, so that
 * per-frame minimap work can be skipped or delayed when nothing relevant has changed.
 * ApplyDynamicPatches must run first because it resolves the fields, properties and fast delegates
 * that every hook reads later. A lookup that fails leaves only that hook or helper unset. Each
 * prefix passes data to its matching postfix or finalizer through Harmony's __state, and static
 * fields carry the last pin hash, scan positions and times from one frame to the next. A coroutine
 * started by StartTimeSlicedScanner builds the ore-only list that the MapSight prefix swaps into
 * the registry and the finalizer swaps back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// CalvaTo Minimap Spike Eliminator
    /// ---------------------------
    /// Fixes three specific stutter sources in the minimap:
    ///  1. MapSnap.Recompute: skips the recompute when the pin snapshot hash is unchanged.
    ///  2. MapSight.Minimap_Update_Sight: throttles scans by time and player movement, and temporarily
    ///     swaps Registry.Destructibles for a time-sliced ore-only list unless native Registry.OreDeposits exists.
    ///  3. MonolithZones.Minimap_Update: throttles scans while the large map is closed and refreshes on open.
    /// </summary>
    public static class CalvatoMinimapSpikeEliminatorPatch
    {
        /// <summary>
        /// These are Minimap's private pin list and pin-update flag, resolved once when the type
        /// loads. If either lookup returns null, the pin helpers below return null or false instead
        /// of touching the map.
        /// </summary>
        private static readonly FieldInfo _minimapPinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo _minimapPinUpdateRequiredField = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        // ---- MapSnap snapshot state ----
        private static FieldInfo _hiddenField;
        private static FieldInfo _mergedField;
        private static PropertyInfo _radiusProp;
        private static PropertyInfo _namesProp;
        /// <summary>
        /// Getter delegates are bound once from MapSnap's static Radius and Names properties. When
        /// they are null, ComputePinSnapshot falls back to the slower PropertyInfo.GetValue.
        /// </summary>
        private static Func<float> _getRadius;
        private static Func<bool> _getNames;
        /// <summary>
        /// This stays false until a Recompute has actually run under the postfix. That keeps the
        /// prefix from skipping on a match against the initial count of -1 and hash of 0.
        /// </summary>
        private static bool _hasValidSnapshot;
        private static int _lastPinCount = -1;
        private static int _lastPinSnapshot;

        // ---- MapSight time-sliced destructible scanner state ----
        private static FieldInfo _calvatoMapSightNextScanField;
        /// <summary>
        /// This writes MapSight's static nextScan after the player moves a long way. It is null if
        /// the field was not found.
        /// </summary>
        private static Action<float> _setCalvatoMapSightNextScan;
        private static Vector3 _lastMapSightScanPos = Vector3.zero;
        /// <summary>
        /// The scan time starts at -100 so that the first elapsed value is large and no throttle
        /// window applies to the first scan.
        /// </summary>
        private static float _lastMapSightScanTime = -100f;
        private static float _nextMapSightPosCheckTime = -100f;

        // ---- Monolith Zones state ----
        private static Func<float> _getMonolithNextScan;
        /// <summary>
        /// These are static accessors for MonolithZones.nextScan and nextPins. Each one is null
        /// when its field is missing, and the hooks then skip that timer.
        /// </summary>
        private static Action<float> _setMonolithNextScan;
        private static Func<float> _getMonolithNextPins;
        private static Action<float> _setMonolithNextPins;
        private static Vector3 _lastMonolithScanPos = Vector3.zero;
        private static bool _hasMonolithScanPos;
        /// <summary>
        /// This holds the map mode from the previous call, so the prefix can catch the single frame
        /// on which the large map opens.
        /// </summary>
        private static bool _wasLargeMapOpen;

        // ---- Native Registry / Ore Table I/O ----
        private static bool _nativeOreDepositsPresent;
        private static FieldInfo _calvatoRegistryDestructiblesField;
        private static Func<Destructible, DropTable> _getOreTable;
        /// <summary>
        /// The temp list is filled across several frames, while the active list keeps the last
        /// complete sweep. The swap therefore never exposes a half-built list.
        /// </summary>
        private static readonly List<Destructible> _activeOreDestructibles = new List<Destructible>(64);
        private static readonly List<Destructible> _tempOreDestructibles = new List<Destructible>(64);
        private static Coroutine _timeSliceCoroutine;
        private static bool _hasFirstSweepCompleted;

        /// <summary>
        /// Each of the three patches is independent, and a missing type or member skips only that
        /// patch. patched counts the attached hooks, from 0 to 3, for the log line. An exception
        /// anywhere stops the remaining steps and is logged at debug level only.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null) return;
            Assembly asm = Plugin.FindLoadedAssembly("PathOfValheiman");
            if (asm == null) return;

            try
            {
                int patched = 0;

                // --- Patch 1: MapSnap.Recompute with incremental diff-check ---
                Type mapSnapType = asm.GetType("PassiveTree.UI.MapSnap");
                if (mapSnapType != null)
                {
                    _hiddenField = AccessTools.Field(mapSnapType, "hidden");
                    _mergedField = AccessTools.Field(mapSnapType, "merged");
                    _radiusProp = AccessTools.Property(mapSnapType, "Radius");
                    _namesProp = AccessTools.Property(mapSnapType, "Names");

                    if (_radiusProp != null)
                    {
                        try
                        {
                            // GetGetMethod(true) also returns non-public getters. CreateDelegate
                            // without a target binds only a static getter that returns float;
                            // anything else throws and leaves _getRadius null.
                            MethodInfo m = _radiusProp.GetGetMethod(true);
                            if (m != null)
                                _getRadius = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), m);
                        }
                        catch { }
                    }
                    if (_namesProp != null)
                    {
                        try
                        {
                            MethodInfo m = _namesProp.GetGetMethod(true);
                            if (m != null)
                                _getNames = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
                        }
                        catch { }
                    }

                    MethodInfo recompute = AccessTools.Method(mapSnapType, "Recompute");
                    if (recompute != null)
                    {
                        MethodInfo prefix = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MapSnapRecomputePrefix));
                        MethodInfo postfix = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MapSnapRecomputePostfix));

                        // The prefix's skip decision comes ahead of lower-priority prefixes. The
                        // low-priority postfix sees __runOriginal after every prefix has voted.
                        harmony.Patch(recompute,
                            prefix: new HarmonyMethod(prefix) { priority = Priority.High },
                            postfix: new HarmonyMethod(postfix) { priority = Priority.Low });
                        patched++;
                    }
                }

                // --- Patch 2: MapSight.Minimap_Update_Sight with time-sliced scanner ---
                Type registryType = asm.GetType("PassiveTree.Registry");
                if (registryType != null)
                {
                    // Only the field's existence matters here; its value is never read.
                    FieldInfo oreField = AccessTools.Field(registryType, "OreDeposits");
                    if (oreField != null)
                    {
                        _nativeOreDepositsPresent = true;
                    }
                    _calvatoRegistryDestructiblesField = AccessTools.Field(registryType, "Destructibles");
                }

                Type weakSpotsType = asm.GetType("PassiveTree.WeakSpots");
                if (weakSpotsType != null)
                {
                    MethodInfo oreTableMi = AccessTools.Method(weakSpotsType, "OreTable", new Type[] { typeof(Destructible) });
                    if (oreTableMi != null)
                    {
                        try
                        {
                            // This binds only if OreTable is static, takes a Destructible and
                            // returns a DropTable. Otherwise _getOreTable stays null and the
                            // scanner does nothing.
                            _getOreTable = (Func<Destructible, DropTable>)Delegate.CreateDelegate(typeof(Func<Destructible, DropTable>), oreTableMi);
                        }
                        catch { }
                    }
                }

                // The target is itself a Postfix method on a nested class, and '+' is the
                // reflection separator for nested type names.
                Type sightUpdateType = asm.GetType("PassiveTree.MapSight+Minimap_Update_Sight");
                if (sightUpdateType != null)
                {
                    MethodInfo postfixMi = AccessTools.Method(sightUpdateType, "Postfix");
                    if (postfixMi != null)
                    {
                        MethodInfo prefix = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MapSightUpdateSightPrefix));
                        MethodInfo finalizer = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MapSightUpdateSightFinalizer));

                        // The prefix runs first so the list swap happens before any other prefix.
                        // The finalizer runs last and even when the target throws, so the swapped
                        // list is restored on every path where a swap took place.
                        harmony.Patch(postfixMi,
                            prefix: new HarmonyMethod(prefix) { priority = Priority.First },
                            finalizer: new HarmonyMethod(finalizer) { priority = Priority.Last });
                        patched++;
                    }
                }

                Type mapSightClassType = asm.GetType("PassiveTree.MapSight");
                if (mapSightClassType != null)
                {
                    _calvatoMapSightNextScanField = AccessTools.Field(mapSightClassType, "nextScan");
                    // If the field is missing this setter is null. The prefix then falls back to
                    // FieldInfo.SetValue, which it also skips when the field itself is null.
                    _setCalvatoMapSightNextScan = FastFieldAccess.CreateStaticSetter<float>(_calvatoMapSightNextScanField);
                }

                // --- Patch 3: MonolithZones.Minimap_Update throttling ---
                Type monoType = asm.GetType("PassiveTree.UI.MonolithZones");
                Type monoNestedType = asm.GetType("PassiveTree.UI.MonolithZones+Minimap_Update");
                if (monoType != null && monoNestedType != null)
                {
                    FieldInfo scanField = AccessTools.Field(monoType, "nextScan");
                    FieldInfo pinsField = AccessTools.Field(monoType, "nextPins");
                    // CreateStaticGetter and CreateStaticSetter return null when the field is
                    // null, so a missing nextScan or nextPins disables only that timer's logic.
                    _getMonolithNextScan = FastFieldAccess.CreateStaticGetter<float>(scanField);
                    _setMonolithNextScan = FastFieldAccess.CreateStaticSetter<float>(scanField);
                    _getMonolithNextPins = FastFieldAccess.CreateStaticGetter<float>(pinsField);
                    _setMonolithNextPins = FastFieldAccess.CreateStaticSetter<float>(pinsField);

                    MethodInfo monoPostfix = AccessTools.Method(monoNestedType, "Postfix");
                    if (monoPostfix != null)
                    {
                        MethodInfo prefix = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MonolithZonesUpdatePrefix));
                        MethodInfo postfix = AccessTools.Method(typeof(CalvatoMinimapSpikeEliminatorPatch), nameof(MonolithZonesUpdatePostfix));
                        harmony.Patch(monoPostfix,
                            prefix: new HarmonyMethod(prefix) { priority = Priority.First },
                            postfix: new HarmonyMethod(postfix) { priority = Priority.Last });
                        patched++;
                    }
                }

                if (patched > 0 && Plugin.Log != null)
                {
                    string sightMode = _nativeOreDepositsPresent ? "Native Registry.OreDeposits" : "Time-Sliced Scanner";
                    Plugin.Log.LogInfo($"[MinimapGuard] Attached CalvaTo Minimap spike guards ({patched} hooks: MapSnap, MapSight [{sightMode}], MonolithZones).");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogDebug($"[MinimapGuard] Attach notice: {ex.Message}");
            }
        }

        /// <summary>
        /// This restarts the background ore sweep on the given runner. It must be called after
        /// ApplyDynamicPatches, since before that _nativeOreDepositsPresent is still false and the
        /// scanner would start even when OreDeposits exists. Any earlier coroutine is stopped
        /// first, so only one sweep runs at a time.
        /// </summary>
        public static void StartTimeSlicedScanner(MonoBehaviour runner)
        {
            if (runner == null || _nativeOreDepositsPresent) return;

            if (_timeSliceCoroutine != null)
            {
                runner.StopCoroutine(_timeSliceCoroutine);
                _timeSliceCoroutine = null;
            }
            _timeSliceCoroutine = runner.StartCoroutine(TimeSlicedDestructibleScanner());
        }

        /// <summary>
        /// Every 0.5 s this walks the registry list in batches of 500 entries, one batch per frame.
        /// For example, 1200 entries are checked as 0–499, 500–999 and 1000–1199 over three frames,
        /// and then the result is published. While a required delegate or field is missing, the
        /// loop only waits.
        /// </summary>
        private static IEnumerator TimeSlicedDestructibleScanner()
        {
            WaitForSeconds wait = new WaitForSeconds(0.5f);
            while (true)
            {
                if (_calvatoRegistryDestructiblesField != null && _getOreTable != null)
                {
                    List<Destructible> masterList = null;
                    try
                    {
                        masterList = _calvatoRegistryDestructiblesField.GetValue(null) as List<Destructible>;
                    }
                    catch { }

                    // If the list is null or empty, nothing is published and the previous ore list
                    // stays in use.
                    if (masterList != null && masterList.Count > 0)
                    {
                        _tempOreDestructibles.Clear();
                        int count = masterList.Count;
                        int i = 0;
                        while (i < count)
                        {
                            // The count is re-read before each batch because the list can change
                            // while the coroutine is suspended. A shrink ends the sweep early and
                            // growth extends it.
                            count = masterList.Count;
                            int batchEnd = Math.Min(i + 500, count);
                            for (int j = i; j < batchEnd; j++)
                            {
                                Destructible d = masterList[j];
                                if (d != null)
                                {
                                    try
                                    {
                                        // A non-null ore table marks the entry as ore. An
                                        // exception from OreTable just skips that entry.
                                        if (_getOreTable(d) != null)
                                        {
                                            _tempOreDestructibles.Add(d);
                                        }
                                    }
                                    catch { }
                                }
                            }
                            i = batchEnd;
                            // The coroutine yields only when more entries remain, so a list of 500
                            // or fewer is swept in a single frame.
                            if (i < count) yield return null;
                        }

                        _activeOreDestructibles.Clear();
                        _activeOreDestructibles.AddRange(_tempOreDestructibles);
                        _tempOreDestructibles.Clear();
                        // Until this first sweep completes, the prefix does no swap and the native
                        // code sees the full list.
                        _hasFirstSweepCompleted = true;
                    }
                }
                yield return wait;
            }
        }

        /// <summary>
        /// Each config entry disables the guard only if it exists and is false. A missing entry
        /// counts as enabled.
        /// </summary>
        private static bool IsActive()
        {
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value) return false;
            if (Plugin.ConfigEnableMinimapSpikeGuard != null && !Plugin.ConfigEnableMinimapSpikeGuard.Value) return false;
            return true;
        }

        /// <summary>
        /// This reads a static field. It returns 0 for a null field, a value that is not an
        /// ICollection, or any error.
        /// </summary>
        private static int GetCollectionCount(FieldInfo collectionField)
        {
            if (collectionField == null) return 0;
            try
            {
                ICollection coll = collectionField.GetValue(null) as ICollection;
                if (coll != null) return coll.Count;
            }
            catch { }
            return 0;
        }

        private static List<Minimap.PinData> GetMinimapPins(Minimap map)
        {
            if (map == null || _minimapPinsField == null) return null;
            try
            {
                return _minimapPinsField.GetValue(map) as List<Minimap.PinData>;
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing field or a read error gives false, which the Recompute prefix treats as "no
        /// update required", so the recompute can still be skipped.
        /// </summary>
        private static bool GetPinUpdateRequired(Minimap map)
        {
            if (map == null || _minimapPinUpdateRequiredField == null) return false;
            try
            {
                return (bool)_minimapPinUpdateRequiredField.GetValue(map);
            }
            catch { return false; }
        }

        private static void SetPinUpdateRequired(Minimap map, bool value)
        {
            if (map == null || _minimapPinUpdateRequiredField == null) return;
            try
            {
                _minimapPinUpdateRequiredField.SetValue(map, value);
            }
            catch { }
        }

        /// <summary>
        /// The hash mixes the pin count, MapSnap's Radius and Names values, and, for each pin, its
        /// object identity, position, type, checked flag and name. Each step multiplies the
        /// previous hash, so the result depends on pin order. With no pins, for example, only count
        /// 0, Radius and Names contribute. Null entries add nothing beyond the count.
        /// </summary>
        private static int ComputePinSnapshot(Minimap map, List<Minimap.PinData> pins)
        {
            if (map == null || pins == null) return 0;
            int count = pins.Count;
            int hash = count;
            try
            {
                float r = 0f;
                if (_getRadius != null) r = _getRadius();
                else if (_radiusProp != null) r = (float)_radiusProp.GetValue(null, null);
                // If reading Radius or Names throws, the hash keeps whatever was mixed in up to
                // that point and the pin loop still runs.
                hash = hash * 397 ^ r.GetHashCode();

                bool names = false;
                if (_getNames != null) names = _getNames();
                else if (_namesProp != null) names = (bool)_namesProp.GetValue(null, null);
                hash = hash * 397 ^ (names ? 1 : 0);
            }
            catch { }

            for (int i = 0; i < count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin != null)
                {
                    // Reference identity is used, so replacing a pin with an equal new object
                    // still changes the hash.
                    int pHash = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(pin);
                    pHash = pHash * 397 ^ pin.m_pos.GetHashCode();
                    pHash = pHash * 397 ^ (int)pin.m_type;
                    pHash = pHash * 397 ^ (pin.m_checked ? 1 : 0);
                    if (pin.m_name != null)
                    {
                        pHash = pHash * 397 ^ pin.m_name.GetHashCode();
                    }
                    hash = hash * 31 ^ pHash;
                }
            }
            return hash;
        }

        /// <summary>
        /// This skips Recompute by returning false only when all of these hold: the map's
        /// pin-update flag is clear, a snapshot exists, the pin count is unchanged and the hash
        /// matches. The flag and the merged-plus-hidden count are saved into __state before that
        /// decision.
        /// </summary>
        public static bool MapSnapRecomputePrefix(Minimap map, ref MapSnapRecomputeState __state)
        {
            if (!IsActive() || map == null) return true;
            bool isPinUpdateRequired = GetPinUpdateRequired(map);
            __state.WasPinUpdateRequired = isPinUpdateRequired;
            __state.PreActiveCount = GetCollectionCount(_mergedField) + GetCollectionCount(_hiddenField);
            if (!isPinUpdateRequired && _hasValidSnapshot)
            {
                List<Minimap.PinData> pins = GetMinimapPins(map);
                // Comparing the count first avoids hashing every pin whenever pins were added or
                // removed.
                if (pins != null && pins.Count == _lastPinCount)
                {
                    int currentSnapshot = ComputePinSnapshot(map, pins);
                    if (currentSnapshot == _lastPinSnapshot) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This runs only when Recompute actually ran, because __runOriginal is false if any prefix
        /// skipped it. It stores the new count and hash as the snapshot the next prefix compares
        /// against.
        /// </summary>
        public static void MapSnapRecomputePostfix(Minimap map, MapSnapRecomputeState __state, bool __runOriginal)
        {
            if (!__runOriginal || map == null || !IsActive()) return;
            List<Minimap.PinData> pins = GetMinimapPins(map);
            _lastPinCount = pins != null ? pins.Count : 0;
            _lastPinSnapshot = ComputePinSnapshot(map, pins);
            _hasValidSnapshot = true;
            int postActiveCount = GetCollectionCount(_mergedField) + GetCollectionCount(_hiddenField);
            // If the pin-update flag was false on entry and both merged and hidden were empty
            // before and after, the flag is forced back to false.
            if (!__state.WasPinUpdateRequired && __state.PreActiveCount == 0 && postActiveCount == 0)
            {
                SetPinUpdateRequired(map, false);
            }
        }

        /// <summary>
        /// Harmony creates this struct in the prefix and passes it by value to the postfix for the
        /// same call.
        /// </summary>
        public struct MapSnapRecomputeState
        {
            public bool WasPinUpdateRequired;
            public int PreActiveCount;
        }

        /// <summary>
        /// This returns false, skipping the native postfix, on depth-render frames or when
        /// throttled. After a scan, within 5 s the position is checked at most every 0.25 s. Within
        /// 50 units (2500 = 50²), a scan is skipped if the player moved under 4 units (16 = 4²) and
        /// under 5 s have passed, or if under 2 s have passed. For example, 3 s later and 10 units
        /// away, a scan runs. At 2 units away, it runs only after 5 s.
        /// </summary>
        public static bool MapSightUpdateSightPrefix(ref List<Destructible> __state)
        {
            if (!IsActive()) return true;
            if (Plugin.IsDepthRenderActiveThisFrame()) return false;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, the state is reset so the first frame with a player scans
                // at once and records its position.
                _hasMapSightScanRan = false;
                return true;
            }

            float now = Time.time;
            float elapsed = now - _lastMapSightScanTime;
            // If Time.time is now earlier than the recorded scan time, the state is reset so a
            // scan runs immediately instead of waiting.
            if (elapsed < 0f)
            {
                _hasMapSightScanRan = false;
                _nextMapSightPosCheckTime = 0f;
            }

            if (_hasMapSightScanRan)
            {
                if (elapsed < 5f)
                {
                    if (now < _nextMapSightPosCheckTime)
                    {
                        return false;
                    }
                    // The 0.25 s gate applies only in the first 5 s. After that, the position is
                    // checked on every call.
                    _nextMapSightPosCheckTime = now + 0.25f;
                }

                Vector3 currentPos = player.transform.position;
                float distSqr = (currentPos - _lastMapSightScanPos).sqrMagnitude;

                if (distSqr <= 2500f)
                {
                    if (distSqr < 16f && elapsed < 5f)
                    {
                        return false;
                    }
                    if (elapsed < 2f)
                    {
                        return false;
                    }
                }
                else
                {
                    // After a move of more than 50 units, MapSight's own nextScan timer is set to
                    // 0 before the native postfix runs.
                    if (_setCalvatoMapSightNextScan != null)
                    {
                        _setCalvatoMapSightNextScan(0f);
                    }
                    else if (_calvatoMapSightNextScanField != null)
                    {
                        try { _calvatoMapSightNextScanField.SetValue(null, 0f); } catch { }
                    }
                }
                _lastMapSightScanPos = currentPos;
            }
            else
            {
                _lastMapSightScanPos = player.transform.position;
            }

            // Every path that reaches this point lets the native code run, so this is the time
            // recorded as the last scan.
            _lastMapSightScanTime = now;
            _nextMapSightPosCheckTime = now + 0.25f;
            _hasMapSightScanRan = true;

            // Swap the registry's destructible list for the ore-only list while the native postfix runs;
            // the finalizer restores the original list afterwards.
            if (!_nativeOreDepositsPresent && _hasFirstSweepCompleted && _calvatoRegistryDestructiblesField != null)
            {
                try
                {
                    // The original list is saved into __state before the swap. If SetValue then
                    // throws, the finalizer writes back the same list it already holds.
                    __state = _calvatoRegistryDestructiblesField.GetValue(null) as List<Destructible>;
                    _calvatoRegistryDestructiblesField.SetValue(null, _activeOreDestructibles);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// This runs whether or not the native postfix threw, and returning __exception passes on
        /// any error unchanged. It restores nothing when __state is null, which happens when the
        /// prefix returned early or did no swap.
        /// </summary>
        public static Exception MapSightUpdateSightFinalizer(List<Destructible> __state, Exception __exception)
        {
            if (!_nativeOreDepositsPresent && __state != null && _calvatoRegistryDestructiblesField != null)
            {
                try { _calvatoRegistryDestructiblesField.SetValue(null, __state); } catch { }
            }
            return __exception; // Never swallow exceptions!
        }

        /// <summary>
        /// This becomes true after the first allowed scan. It is cleared when there is no player or
        /// when time goes backwards.
        /// </summary>
        private static bool _hasMapSightScanRan;

        /// <summary>
        /// This holds nextScan and nextPins as read just before the native postfix. The postfix
        /// compares against them to see which timers the native code advanced on this call.
        /// </summary>
        public struct MonolithZonesState
        {
            public float PreNextScan;
            public float PreNextPins;
        }

        /// <summary>
        /// On the one frame where the large map opens, any nextScan or nextPins still in the future
        /// is pulled back to now, so the native code refreshes immediately. Both timers are then
        /// recorded for the postfix.
        /// </summary>
        public static bool MonolithZonesUpdatePrefix(Minimap __0, ref MonolithZonesState __state)
        {
            if (!IsActive()) return true;
            // This returns false on depth-render frames, so the native postfix and its timers are
            // left alone on those frames.
            if (Plugin.IsDepthRenderActiveThisFrame()) return false;
            bool isLargeMap = __0 != null && __0.m_mode == Minimap.MapMode.Large;
            if (isLargeMap && !_wasLargeMapOpen)
            {
                float now = Time.time;
                if (_getMonolithNextScan != null && _setMonolithNextScan != null)
                {
                    if (_getMonolithNextScan() > now) _setMonolithNextScan(now);
                }
                if (_getMonolithNextPins != null && _setMonolithNextPins != null)
                {
                    if (_getMonolithNextPins() > now) _setMonolithNextPins(now);
                }
            }
            _wasLargeMapOpen = isLargeMap;
            __state.PreNextScan = _getMonolithNextScan != null ? _getMonolithNextScan() : 0f;
            __state.PreNextPins = _getMonolithNextPins != null ? _getMonolithNextPins() : 0f;
            return true;
        }

        /// <summary>
        /// While the large map is open, the native timers are left as they are. Otherwise, any
        /// timer the native code just advanced is replaced with a longer delay.
        /// </summary>
        public static void MonolithZonesUpdatePostfix(Minimap __0, MonolithZonesState __state, bool __runOriginal)
        {
            if (!__runOriginal || __0 == null || !IsActive()) return;
            if (__0.m_mode == Minimap.MapMode.Large)
            {
                return;
            }

            float now = Time.time;

            if (_getMonolithNextScan != null && _setMonolithNextScan != null)
            {
                float postNextScan = _getMonolithNextScan();
                // The 0.001 margin ignores float noise, so only a real advance counts as a scan.
                // The new delay is 0.5 s, or 2 s if the player moved under 4 units since the
                // previous scan. For example, a player who moved 1 unit gets the next scan at now
                // + 2.
                if (postNextScan > __state.PreNextScan + 0.001f)
                {
                    float throttle = 0.5f;
                    Player player = Player.m_localPlayer;
                    if (player != null)
                    {
                        Vector3 currentPos = player.transform.position;
                        if (_hasMonolithScanPos && (currentPos - _lastMonolithScanPos).sqrMagnitude < 16f)
                        {
                            throttle = 2f;
                        }
                        _lastMonolithScanPos = currentPos;
                        _hasMonolithScanPos = true;
                    }
                    else
                    {
                        // Forgetting the position here means the next scan after a player appears
                        // uses the 0.5 s delay.
                        _hasMonolithScanPos = false;
                    }
                    _setMonolithNextScan(now + throttle);
                }
            }

            if (_getMonolithNextPins != null && _setMonolithNextPins != null)
            {
                float postNextPins = _getMonolithNextPins();
                if (postNextPins > __state.PreNextPins + 0.001f)
                {
                    // A pin refresh done by the native code is held to at most one per second
                    // while the large map is closed.
                    _setMonolithNextPins(now + 1f);
                }
            }
        }
    }
}
