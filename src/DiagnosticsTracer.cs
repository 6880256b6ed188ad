/*
 * Times slow frames and writes one log line for each hitch that qualifies. ApplyDynamicPatches
 * installs Harmony prefix/finalizer pairs on six game methods. Each prefix pushes a bucket index
 * onto a fixed-size stack through EnterBucket, and each finalizer pops it through ExitBucket, so
 * ticks add up per bucket between frame evaluations. OnFrameStart compares the last frame's
 * duration with a clamped threshold, picks a combat or a non-combat log line, then clears the
 * buckets and the stack. Focus callbacks, the player-spawn postfix and RecordEvent update shared
 * static state that this evaluation reads, and OnWorldUnload resets all of it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// Opt-in (StutterLogger = Off default) diagnostics. When enabled, splits per-frame delay into
    /// C# method buckets using nested Harmony prefix/finalizer pairs. Exclusive (stack-based) timing:
    /// time spent inside an inner bucket is not double-counted in an outer bucket, so buckets are
    /// additive and the "nativeOrOther" remainder shows the untracked time.
    /// When the setting is Off, no patches are installed and per-frame cost is one read of a
    /// cached bool.
    /// </summary>
    internal static class DiagnosticsTracer
    {
        /// <summary>
        /// Bucket indices into _bucketTicks. The prefix/finalizer pairs push them, and OnFrameStart
        /// reads them back by the same constants.
        /// </summary>
        private const int BucketAttackStart = 0;
        private const int BucketTrigger = 1;
        private const int BucketRpcDmg = 2;
        private const int BucketFxCreate = 3;
        private const int BucketDmgText = 4;
        private const int BucketEnemyHud = 5;
        /// <summary>
        /// Sizes _bucketTicks and bounds every loop that clears it, so it must stay one above the
        /// highest bucket index.
        /// </summary>
        private const int BucketCount = 6;
        /// <summary>
        /// Depth limit of the timing stack. Entries past it are refused, so their time stays in the
        /// enclosing bucket.
        /// </summary>
        private const int MaxNestingDepth = 32;

        // Combat activity within this window (unscaled seconds) counts as "in combat".
        private const float RecentCombatWindowSeconds = 2f;
        // After world spawn, non-combat hitches are suppressed for this long.
        private const float NonCombatPostSpawnGraceSeconds = 10f;
        // Min spacing between logged events of the same category.
        private const float LogRateLimitSeconds = 0.5f;

        /// <summary>
        /// Exclusive ticks per bucket since the last OnFrameStart, in Stopwatch units, not
        /// milliseconds.
        /// </summary>
        private static readonly long[] _bucketTicks = new long[BucketCount];
        /// <summary>
        /// Parallel stack arrays: slot i holds the bucket at depth i and the timestamp at which
        /// that bucket last started or resumed counting.
        /// </summary>
        private static readonly int[] _stackBucket = new int[MaxNestingDepth];
        private static readonly long[] _stackResumeTicks = new long[MaxNestingDepth];

        /// <summary>
        /// Set only when at least one of the six timed hooks was patched. The UI hooks and the
        /// spawn hook do not count toward it.
        /// </summary>
        private static bool _installed;
        private static int _patchedCount;
        private static int _uiPatchedCount;
        private static int _stackDepth;
        /// <summary>
        /// Frame number whose bucket data is being gathered. The value -1 means no frame has been
        /// evaluated since the last reset.
        /// </summary>
        private static int _accumFrame = -1;
        /// <summary>
        /// Guards the first evaluation, when the previous GC counts are not yet valid.
        /// </summary>
        private static bool _hasPrevFrame;
        private static int _prevGc0;
        private static int _prevGc1;
        private static int _prevGc2;
        private static bool _combatInCurrentFrame;

        /// <summary>
        /// The -999 sentinels sit far in the past, so every window and rate-limit check passes or
        /// fails as if nothing had happened yet.
        /// </summary>
        private static float _lastCombatUnscaledTime = -999f;
        private static float _lastLogUnscaledTime = -999f;
        private static float _lastHitchLogUnscaledTime = -999f;
        private static float _worldSpawnUnscaledTime = -999f;
        // Focus state seen at the previous frame evaluation.
        private static bool _wasFocused = true;

        // True between an Application.focusChanged(false) callback and the next OnFrameStart that
        // evaluates it.
        private static bool _lostFocusSinceLastFrame = false;
        // Number of upcoming OnFrameStart evaluations to report as focus-return grace frames.
        private static int _focusReturnGraceFrames = 0;

        /// <summary>
        /// Last event tag and weapon/target names for the log lines. "none" marks that nothing was
        /// recorded since the last reset.
        /// </summary>
        private static string _lastEventTag = "none";
        private static long _lastEventTicks;
        private static string _lastWeapon = "none";
        private static string _lastTarget = "none";

        /// <summary>
        /// Reports whether the timed hooks were installed, not whether either logger is switched on
        /// at runtime.
        /// </summary>
        internal static bool IsActive => _installed;
        internal static int PatchedMethodCount => _patchedCount;

        /// <summary>
        /// Stamps the spawn time, which starts the non-combat grace period, and clears pending
        /// focus-return state so focus changes before the spawn are not carried over.
        /// </summary>
        internal static void OnWorldSpawned()
        {
            if (!_installed) return;
            _worldSpawnUnscaledTime = Time.unscaledTime;
            _wasFocused = Application.isFocused;
            _lostFocusSinceLastFrame = false;
            _focusReturnGraceFrames = 0;
        }

        /// <summary>
        /// Losing focus arms three grace frames and marks a pending loss for OnFrameStart.
        /// Regaining focus re-arms three frames only if a loss was seen or is still pending, so a
        /// redundant focus-true callback does not extend an already running grace.
        /// </summary>
        internal static void OnApplicationFocusChanged(bool hasFocus)
        {
            if (!_installed) return;
            if (!hasFocus)
            {
                _wasFocused = false;
                _lostFocusSinceLastFrame = true;
                _focusReturnGraceFrames = 3;
            }
            else
            {
                if (!_wasFocused || _lostFocusSinceLastFrame)
                {
                    _focusReturnGraceFrames = 3;
                }
                _wasFocused = true;
            }
        }

        /// <summary>
        /// Records a coarse gameplay/system event with a monotonic timestamp.
        /// Cost is a single stopwatch read.
        /// </summary>
        internal static void RecordEvent(string tag)
        {
            // A null or empty tag is ignored and leaves the previous tag and its timestamp in
            // place.
            if (!_installed || string.IsNullOrEmpty(tag)) return;
            _lastEventTag = tag;
            _lastEventTicks = Stopwatch.GetTimestamp();
        }

        // ---- Dynamic Harmony installation --------------------------------------------------

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            // Nothing is patched unless at least one of the two loggers is enabled at install
            // time. Turning one on later has no effect without reinstalling.
            if (harmony == null) return;

            bool combatEnabled = Plugin.ConfigEnableCombatSpikeLogger != null && Plugin.ConfigEnableCombatSpikeLogger.Value;
            bool generalEnabled = Plugin.ConfigEnableGeneralHitchLogger != null && Plugin.ConfigEnableGeneralHitchLogger.Value;

            if (!combatEnabled && !generalEnabled) return;

            try
            {
                // Counters are reset here so that a repeated call reports only the hooks it
                // patched itself.
                _patchedCount = 0;
                _uiPatchedCount = 0;

                // Each target is null-checked and patched individually, so one unavailable
                // method does not prevent the loggers from functioning.
                PatchTarget(harmony,
                    AccessTools.Method(typeof(Attack), "Start"),
                    "AttackStartPrefix", "AttackStartFinalizer");
                // Each PatchTarget call adds one to _patchedCount on success, which gives the "/6"
                // in the startup log line.
                PatchTarget(harmony,
                    AccessTools.Method(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes),
                    "AttackTriggerPrefix", "AttackTriggerFinalizer");
                PatchTarget(harmony,
                    AccessTools.Method(typeof(Character), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) }),
                    "RpcDamagePrefix", "RpcDamageFinalizer");
                PatchTarget(harmony,
                    typeof(EffectList).GetMethod("Create", BindingFlags.Public | BindingFlags.Instance),
                    "FxCreatePrefix", "FxCreateFinalizer");
                PatchTarget(harmony,
                    AccessTools.Method(typeof(DamageText), "AddInworldText"),
                    "DamageTextPrefix", "DamageTextFinalizer");
                PatchTarget(harmony,
                    AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
                    "EnemyHudPrefix", "EnemyHudFinalizer");
                // The spawn postfix is patched directly, bypasses PatchTarget and does not count
                // toward _patchedCount. An exception here falls into the outer catch and skips the
                // rest of installation.
                harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned"), postfix: new HarmonyMethod(typeof(DiagnosticsTracer), nameof(PlayerOnSpawnedPostfix)));

                // UI open tagging for the non-combat logger only. One postfix each on Show /
                // OpenNow records an event tag.
                if (generalEnabled)
                {
                    // The same postfix method serves both UI hooks. Each hook is patched in its
                    // own try, so a failure on one does not block the other.
                    MethodInfo uiPostfix = typeof(DiagnosticsTracer).GetMethod(
                        nameof(UiOpenPostfix), BindingFlags.NonPublic | BindingFlags.Static);
                    if (uiPostfix != null)
                    {
                        try
                        {
                            MethodInfo showMethod = typeof(InventoryGui).GetMethod(
                                "Show", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (showMethod != null)
                            {
                                harmony.Patch(showMethod, postfix: new HarmonyMethod(uiPostfix) { priority = Priority.Last });
                                _uiPatchedCount++;
                            }
                        }
                        catch { }

                        try
                        {
                            // TypeByName yields null when that window type is not loaded, and the
                            // null-conditional then skips the patch.
                            Type treeWindowType = AccessTools.TypeByName("PassiveTree.UI.TreeWindow");
                            MethodInfo openNowMethod = treeWindowType?.GetMethod(
                                "OpenNow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                            if (openNowMethod != null)
                            {
                                harmony.Patch(openNowMethod, postfix: new HarmonyMethod(uiPostfix) { priority = Priority.Last });
                                _uiPatchedCount++;
                            }
                        }
                        catch { }
                    }
                }

                // Installation counts as successful only if a timed hook landed. OnWorldUnload
                // then starts every counter and timestamp from a clean state.
                _installed = _patchedCount > 0;
                OnWorldUnload();

                if (_installed && Plugin.Log != null)
                {
                    float threshold = GetThresholdMs();
                    Plugin.Log.LogWarning(
                        $"[StutterLogger] Opt-in diagnostic logger is ENABLED (combat={(combatEnabled ? "ON" : "OFF")}, nonCombat={(generalEnabled ? "ON" : "OFF")}, hooks={_patchedCount}/6, uiHooks={_uiPatchedCount}, threshold={threshold:F1}ms). Turn both loggers Off in Section 06 for zero-overhead gameplay.");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning($"[StutterLogger] Initialization notice: {ex.Message}");
            }
        }

        /// <summary>
        /// Silently skips a target that was not found or a handler name that does not resolve. The
        /// prefix gets Priority.First and the finalizer Priority.Last, so the timed span encloses
        /// lower-priority prefixes and finalizers on the same method.
        /// </summary>
        private static void PatchTarget(Harmony harmony, MethodInfo target, string prefixName, string finalizerName)
        {
            if (target == null) return;
            MethodInfo pre = typeof(DiagnosticsTracer).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo fin = typeof(DiagnosticsTracer).GetMethod(finalizerName, BindingFlags.NonPublic | BindingFlags.Static);
            if (pre == null || fin == null) return;

            harmony.Patch(
                target,
                prefix: new HarmonyMethod(pre) { priority = Priority.First },
                finalizer: new HarmonyMethod(fin) { priority = Priority.Last });
            _patchedCount++;
        }

        /// <summary>Postfix for InventoryGui.Show and PassiveTree TreeWindow.OpenNow: tags a UI-open event.</summary>
        private static void UiOpenPostfix()
        {
            RecordEvent("UiOpen");
        }

        /// <summary>
        /// Only the local player's spawn starts the non-combat grace. Spawns of other players are
        /// ignored.
        /// </summary>
        private static void PlayerOnSpawnedPostfix(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer)) OnWorldSpawned();
        }

        /// <summary>
        /// Clears everything, including the timing stack and the buckets. The next OnFrameStart
        /// then skips evaluation and only records GC counts, because _hasPrevFrame is false.
        /// </summary>
        internal static void OnWorldUnload()
        {
            _hasPrevFrame = false;
            _accumFrame = -1;
            _stackDepth = 0;
            _combatInCurrentFrame = false;
            _lastCombatUnscaledTime = -999f;
            _lastLogUnscaledTime = -999f;
            _lastHitchLogUnscaledTime = -999f;
            _worldSpawnUnscaledTime = -999f;
            _wasFocused = Application.isFocused;
            _lostFocusSinceLastFrame = false;
            _focusReturnGraceFrames = 0;
            _lastEventTag = "none";
            _lastEventTicks = 0;
            _lastWeapon = "none";
            _lastTarget = "none";
            for (int i = 0; i < BucketCount; i++) _bucketTicks[i] = 0;
        }

        private static bool IsCombatTraceEnabledRuntime()
        {
            return Plugin.ConfigEnableCombatSpikeLogger != null && Plugin.ConfigEnableCombatSpikeLogger.Value;
        }

        private static bool IsNonCombatTraceEnabledRuntime()
        {
            return Plugin.ConfigEnableGeneralHitchLogger != null && Plugin.ConfigEnableGeneralHitchLogger.Value;
        }

        /// <summary>
        /// A null master setting counts as enabled. Both the prefixes and OnFrameStart check this,
        /// so turning the loggers off at runtime stops timing without removing patches.
        /// </summary>
        private static bool IsEnabledRuntime()
        {
            if (!_installed) return false;
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value) return false;
            return IsCombatTraceEnabledRuntime() || IsNonCombatTraceEnabledRuntime();
        }

        /// <summary>
        /// Clamps the configured value to 15–500 ms and uses 65 ms when no setting exists. For
        /// example, 10 becomes 15 and 800 becomes 500.
        /// </summary>
        private static float GetThresholdMs()
        {
            float v = Plugin.ConfigSpikeLogThresholdMs != null ? Plugin.ConfigSpikeLogThresholdMs.Value : 65f;
            if (v < 15f) v = 15f;
            if (v > 500f) v = 500f;
            return v;
        }

        // ---- Called once per render frame ---------------------------------------------------

        internal static void OnFrameStart()
        {
            // Returns early when disabled, so a stale _accumFrame or stale buckets remain until
            // the next evaluation or reset.
            if (!IsEnabledRuntime()) return;

            int fc = Time.frameCount;
            // A second call within the same render frame is a no-op, so each frame is evaluated
            // and cleared once.
            if (_accumFrame == fc) return;

            // Cumulative GC counts per generation. Their deltas against the values stored at the
            // end of the last evaluation show the collections that happened in the measured frame.
            int gc0 = GC.CollectionCount(0);
            int gc1 = GC.CollectionCount(1);
            int gc2 = GC.CollectionCount(2);

            // Focus-return grace: the explicit focusChanged signal takes priority.
            bool isFocusedNow = Application.isFocused;
            bool focusReturnGraceActive = false;
            // A pending loss from the focus callback wins over the polled state. It marks this
            // frame as grace and keeps at least two further grace frames without using one up.
            if (_lostFocusSinceLastFrame)
            {
                focusReturnGraceActive = true;
                _lostFocusSinceLastFrame = false;
                if (_focusReturnGraceFrames < 2) _focusReturnGraceFrames = 2;
            }
            else if (isFocusedNow && !_wasFocused)
            {
                // Rising edge caught at OnFrameStart directly.
                focusReturnGraceActive = true;
                if (_focusReturnGraceFrames < 2) _focusReturnGraceFrames = 2;
            }
            else if (_focusReturnGraceFrames > 0)
            {
                // Counts down grace frames that are still armed. For example, three frames armed
                // give three more frames reported as focus-return before the count reaches zero.
                focusReturnGraceActive = true;
                _focusReturnGraceFrames--;
            }
            _wasFocused = isFocusedNow;

            // Evaluation needs a previous frame and a loaded world with a local player. Outside of
            // these, the code still falls through to the reset below.
            if (_hasPrevFrame &&
                ZNetScene.instance != null &&
                Player.m_localPlayer != null)
            {
                // Time.unscaledDeltaTime is the length of the frame just finished, which matches
                // the bucket ticks gathered since the last call.
                float frameDeltaMs = Time.unscaledDeltaTime * 1000f;
                float threshold = GetThresholdMs();
                if (frameDeltaMs >= threshold)
                {
                    float now = Time.unscaledTime;
                    bool combatEnabled = IsCombatTraceEnabledRuntime();
                    bool nonCombatEnabled = IsNonCombatTraceEnabledRuntime();

                    // Combat counts as recent if a combat hook fired since the last evaluation or
                    // within two seconds. For example, combat at 50.0 s and a hitch at 51.5 s
                    // gives 1.5 ≤ 2, so it counts.
                    bool recentCombat = _combatInCurrentFrame ||
                                        (now - _lastCombatUnscaledTime) <= RecentCombatWindowSeconds;

                    // Mutually exclusive branch selection — combat first, non-combat second.
                    bool isCombatFrame = combatEnabled &&
                                         recentCombat &&
                                         (now - _lastLogUnscaledTime) >= LogRateLimitSeconds;
                    // The non-combat line needs a spawn stamp (the sentinel is negative) and more
                    // than ten seconds since it. A spawn at 100 s suppresses a hitch at 108 s but
                    // logs one at 111 s.
                    bool isGeneralHitchFrame = !isCombatFrame &&
                                               nonCombatEnabled &&
                                               _worldSpawnUnscaledTime > 0f &&
                                               (now - _worldSpawnUnscaledTime) > NonCombatPostSpawnGraceSeconds &&
                                               (now - _lastHitchLogUnscaledTime) >= LogRateLimitSeconds;

                    if (isCombatFrame || isGeneralHitchFrame)
                    {
                        // Converts Stopwatch ticks to milliseconds.
                        double msPerTick = 1000.0 / Stopwatch.Frequency;
                        double attackStartMs = _bucketTicks[BucketAttackStart] * msPerTick;
                        double triggerMs = _bucketTicks[BucketTrigger] * msPerTick;
                        double rpcDamageMs = _bucketTicks[BucketRpcDmg] * msPerTick;
                        double fxCreateMs = _bucketTicks[BucketFxCreate] * msPerTick;
                        double damageTextMs = _bucketTicks[BucketDmgText] * msPerTick;
                        double enemyHudMs = _bucketTicks[BucketEnemyHud] * msPerTick;
                        double trackedMs = attackStartMs + triggerMs + rpcDamageMs + fxCreateMs + damageTextMs + enemyHudMs;
                        // Remainder not covered by any bucket, clamped at zero. For example, an 80
                        // ms frame with 12.5 ms tracked gives 67.5 ms.
                        double nativeMs = frameDeltaMs - trackedMs;
                        if (nativeMs < 0.0) nativeMs = 0.0;

                        int gcDelta0 = gc0 - _prevGc0;
                        int gcDelta1 = gc1 - _prevGc1;
                        int gcDelta2 = gc2 - _prevGc2;

                        if (isCombatFrame)
                        {
                            // The combat and non-combat lines keep separate rate-limit stamps, so
                            // logging one does not delay the other.
                            _lastLogUnscaledTime = now;
                            if (Plugin.Log != null)
                            {
                                Plugin.Log.LogInfo(
                                    $"[CombatSpikeTrace] frame={_accumFrame} total={frameDeltaMs:F1}ms " +
                                    $"gc={gcDelta0}/{gcDelta1}/{gcDelta2} weapon={_lastWeapon} target={_lastTarget} | " +
                                    $"AttackStart={attackStartMs:F1}ms Trigger={triggerMs:F1}ms " +
                                    $"RpcDmg={rpcDamageMs:F1}ms FxCreate={fxCreateMs:F1}ms " +
                                    $"DmgText={damageTextMs:F1}ms EnemyHud={enemyHudMs:F1}ms " +
                                    $"nativeOrOther={nativeMs:F1}ms");
                            }
                        }
                        else
                        {
                            // The elapsed time uses integer division, so it truncates to whole
                            // milliseconds.
                            _lastHitchLogUnscaledTime = now;
                            // The value is in milliseconds. It is -1 when no event has been
                            // recorded since the last reset.
                            long sinceLastEventMs = _lastEventTicks > 0
                                ? (Stopwatch.GetTimestamp() - _lastEventTicks) * 1000L / Stopwatch.Frequency
                                : -1L;
                            // Clamps a negative elapsed value to zero whenever an event timestamp
                            // exists.
                            if (sinceLastEventMs < 0 && _lastEventTicks > 0) sinceLastEventMs = 0;

                            // If the biome lookup throws, the line still logs with Biome.None.
                            Heightmap.Biome biome = Heightmap.Biome.None;
                            try { biome = Player.m_localPlayer.GetCurrentBiome(); } catch { }

                            if (Plugin.Log != null)
                            {
                                Plugin.Log.LogInfo(
                                    $"[HitchTrace] frame={_accumFrame} total={frameDeltaMs:F1}ms " +
                                    $"gc={gcDelta0}/{gcDelta1}/{gcDelta2} " +
                                    $"focused={(isFocusedNow ? "true" : "false")} " +
                                    $"focusReturn={(focusReturnGraceActive ? "true" : "false")} " +
                                    $"biome={biome} | " +
                                    $"lastEvent={_lastEventTag}@{sinceLastEventMs}ms | " +
                                    $"combatCSharp={trackedMs:F1}ms " +
                                    $"nativeOrOther={nativeMs:F1}ms");
                            }
                        }
                    }
                }
            }

            // Clears the per-frame data on every evaluated frame, logged or not. Resetting the
            // depth discards any entries still pushed, and ExitBucket's depth guard then ignores
            // their pops.
            for (int i = 0; i < BucketCount; i++) _bucketTicks[i] = 0;
            _stackDepth = 0;
            _combatInCurrentFrame = false;

            // Stamps this frame as the one now gathering data and stores the GC baselines for the
            // next delta.
            _accumFrame = fc;
            _prevGc0 = gc0;
            _prevGc1 = gc1;
            _prevGc2 = gc2;
            _hasPrevFrame = true;
        }

        // ---- Exclusive (stack-based) bucket timing ------------------------------------------

        private static bool EnterBucket(int bucket)
        {
            // Refuses to push when timing is disabled or the stack is full. The returned false
            // travels as Harmony __state to the finalizer, which then skips its pop.
            if (!IsEnabledRuntime() || _stackDepth >= MaxNestingDepth) return false;

            long now = Stopwatch.GetTimestamp();
            // Before pushing, charges the parent bucket with the time since it last resumed, so
            // its clock pauses while the child runs.
            if (_stackDepth > 0)
            {
                int parent = _stackDepth - 1;
                long segment = now - _stackResumeTicks[parent];
                if (segment > 0) _bucketTicks[_stackBucket[parent]] += segment;
            }
            _stackBucket[_stackDepth] = bucket;
            _stackResumeTicks[_stackDepth] = now;
            _stackDepth++;
            return true;
        }

        private static void ExitBucket(bool pushed)
        {
            // Pops the top entry without checking which bucket it is, so this relies on finalizers
            // running in reverse order of prefixes. Charging the popped bucket and restarting the
            // parent's resume time keeps the buckets additive. For example, RpcDmg entered at
            // t=100, FxCreate at 130 (RpcDmg +30), FxCreate exits at 150 (+20) and RpcDmg exits at
            // 160 (+10): 40 + 20 equals the 60 ticks elapsed.
            if (!pushed || _stackDepth <= 0) return;

            long now = Stopwatch.GetTimestamp();
            _stackDepth--;
            long segment = now - _stackResumeTicks[_stackDepth];
            if (segment > 0) _bucketTicks[_stackBucket[_stackDepth]] += segment;
            if (_stackDepth > 0) _stackResumeTicks[_stackDepth - 1] = now;
        }

        /// <summary>
        /// Sets both the per-frame flag and the timestamp read by the two-second recent-combat
        /// window.
        /// </summary>
        private static void MarkCombatActivity()
        {
            _combatInCurrentFrame = true;
            _lastCombatUnscaledTime = Time.unscaledTime;
        }

        /// <summary>
        /// Prefers the drop prefab name, then the shared item name. It returns "unknown" when both
        /// are empty and "none" for a null item.
        /// </summary>
        private static string ExtractWeaponName(ItemDrop.ItemData weapon)
        {
            if (weapon == null) return "none";
            if (weapon.m_dropPrefab != null && !string.IsNullOrEmpty(weapon.m_dropPrefab.name))
                return weapon.m_dropPrefab.name;
            if (weapon.m_shared != null && !string.IsNullOrEmpty(weapon.m_shared.m_name))
                return weapon.m_shared.m_name;
            return "unknown";
        }

        // ---- Method Prefix/Finalizer pairs --------------------------------------------------

        private static void AttackStartPrefix(Humanoid __0, ItemDrop.ItemData __5, out bool __state)
        {
            // __0 and __5 bind Attack.Start's first and sixth arguments by position. Weapon and
            // combat are recorded only when that first argument is the local player.
            __state = EnterBucket(BucketAttackStart);
            if (__state)
            {
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer != null && object.ReferenceEquals(__0, localPlayer))
                {
                    _lastWeapon = ExtractWeaponName(__5);
                    MarkCombatActivity();
                }
            }
        }

        /// <summary>
        /// Every finalizer pops only if its prefix pushed. Returning __exception unchanged lets
        /// Harmony rethrow the method's own exception, if any.
        /// </summary>
        private static Exception AttackStartFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }

        private static void AttackTriggerPrefix(out bool __state)
        {
            // Marks combat for any trigger whenever a local player exists, without checking who
            // the attacker is.
            __state = EnterBucket(BucketTrigger);
            if (__state && Player.m_localPlayer != null) MarkCombatActivity();
        }

        private static Exception AttackTriggerFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }

        /// <summary>
        /// Any damage RPC marks combat and records the prefab name of the character, falling back
        /// to m_name. Lookup failures keep the previous target.
        /// </summary>
        private static void RpcDamagePrefix(Character __instance, out bool __state)
        {
            __state = EnterBucket(BucketRpcDmg);
            if (__state)
            {
                MarkCombatActivity();
                if (__instance != null)
                {
                    try
                    {
                        string prefab = Utils.GetPrefabName(__instance.gameObject);
                        if (string.IsNullOrEmpty(prefab)) prefab = __instance.m_name;
                        if (!string.IsNullOrEmpty(prefab)) _lastTarget = prefab;
                    }
                    catch { }
                }
            }
        }

        private static Exception RpcDamageFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }

        /// <summary>
        /// Effect creation and enemy HUD updates are timed but do not mark combat activity.
        /// </summary>
        private static void FxCreatePrefix(out bool __state)
        {
            __state = EnterBucket(BucketFxCreate);
        }

        private static Exception FxCreateFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }

        private static void DamageTextPrefix(out bool __state)
        {
            // Adding in-world damage text counts as combat activity.
            __state = EnterBucket(BucketDmgText);
            if (__state) MarkCombatActivity();
        }

        private static Exception DamageTextFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }

        /// <summary>
        /// HUD time is tracked even outside combat, so it also feeds the combatCSharp total in the
        /// non-combat line.
        /// </summary>
        private static void EnemyHudPrefix(out bool __state)
        {
            __state = EnterBucket(BucketEnemyHud);
        }

        private static Exception EnemyHudFinalizer(bool __state, Exception __exception)
        {
            ExitBucket(__state);
            return __exception;
        }
    }
}
