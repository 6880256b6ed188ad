/*
 * Batches WorldKeys achievement saves. A Harmony prefix on SaveIfDue catches each armed saveAt
 * timer (non-negative), writes -1 to it and records a pending save. Each new trigger restarts a
 * debounce window. Once triggers stop for that window and the local player looks out of combat,
 * the prefix writes 0 to saveAt and lets the original run; a save pending past the hard cap is
 * released without those checks. Death, shutdown and world unload call FlushPendingSaveImmediate,
 * which saves the profile directly. All state is static and shared between the hooks, and
 * ApplyDynamicPatches must succeed before any of it takes effect.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// Coalescer for <b>WorldKeys</b> achievement saves (<b>WorldKeys.SaveIfDue()</b> driven by the <c>saveAt</c> timer).
    /// Capture the pending trigger, defer bounded, and batch to one out-of-combat save when idle
    /// (or on forced boundary / hard cap).
    /// </summary>
    internal static class CalvatoWorldKeysSaveCoalesceBridge
    {
        /// <summary>
        /// Each capture pushes the earliest release 3 s past itself: triggers at 10 s and 12 s give
        /// an earliest release at 15 s.
        /// </summary>
        private const float DebounceSeconds = 3f;
        /// <summary>
        /// Measured from the first capture of a batch: a batch first captured at 100 s is released
        /// at any call from 115 s on, skipping debounce and combat checks.
        /// </summary>
        private const float MaxDeferSeconds = 15f;
        private const float OutOfCombatCooldownSeconds = 2f;
        /// <summary>
        /// An unscaled frame longer than 0.045 s counts as busy and postpones the release.
        /// </summary>
        private const float QuietFrameDtCeiling = 0.045f;

        private static bool _hooksApplied;
        /// <summary>
        /// Compiled accessors for the static float saveAt; while either is null the prefix leaves
        /// the original untouched.
        /// </summary>
        private static Func<float> _getSaveAt;
        private static Action<float> _setSaveAt;
        /// <summary>
        /// When null, the last-combat condition is treated as met.
        /// </summary>
        private static Func<Humanoid, float> _getHumanoidLastCombatTimer;

        /// <summary>
        /// Pending flag, start of the batch (for the hard cap) and debounce deadline, all in
        /// unscaled time.
        /// </summary>
        private static bool _pendingWorldKeysCharSave;
        private static float _firstPendingUnscaledTime;
        private static float _debounceUntilUnscaledTime;
        /// <summary>
        /// Set during an immediate flush so that SaveIfDue passes straight through and a nested
        /// flush returns at once.
        /// </summary>
        private static bool _inFlush;
        /// <summary>
        /// Set by the shutdown prefix so no new captures start; only OnWorldUnload clears it.
        /// </summary>
        private static bool _shuttingDown;
        private static int _coalescedTriggerCount;
        private static int _flushedCount;

        internal static bool IsHooksApplied => _hooksApplied;

        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            // Applies the patches at most once; a failed setup leaves the flag false.
            if (harmony == null || _hooksApplied)
                return;

            try
            {
                Type worldKeysType = AccessTools.TypeByName("PassiveTree.WorldKeys");
                if (worldKeysType == null)
                    return;

                MethodInfo saveIfDue = worldKeysType.GetMethod(
                    "SaveIfDue",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                FieldInfo saveAtField = worldKeysType.GetField(
                    "saveAt",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // Both members must exist and saveAt must be a float, or nothing is patched.
                if (saveIfDue == null || saveAtField == null || saveAtField.FieldType != typeof(float))
                    return;

                _getSaveAt = FastFieldAccess.CreateStaticGetter<float>(saveAtField);
                _setSaveAt = FastFieldAccess.CreateStaticSetter<float>(saveAtField);
                if (_getSaveAt == null || _setSaveAt == null)
                    return;

                _getHumanoidLastCombatTimer = FastFieldAccess.CreateGetter<Humanoid, float>(
                    typeof(Humanoid).GetField("m_lastCombatTimer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

                harmony.Patch(saveIfDue, prefix: new HarmonyMethod(typeof(CalvatoWorldKeysSaveCoalesceBridge), nameof(SaveIfDuePrefix)) { priority = Priority.First });

                MethodInfo playerOnDeath = AccessTools.Method(typeof(Player), "OnDeath", Type.EmptyTypes);
                if (playerOnDeath != null)
                    harmony.Patch(playerOnDeath, prefix: new HarmonyMethod(typeof(CalvatoWorldKeysSaveCoalesceBridge), nameof(PlayerOnDeathPrefix)) { priority = Priority.First });

                MethodInfo gameShutdown = AccessTools.Method(typeof(Game), "Shutdown", new[] { typeof(bool) }, null);
                if (gameShutdown != null)
                    harmony.Patch(gameShutdown, prefix: new HarmonyMethod(typeof(CalvatoWorldKeysSaveCoalesceBridge), nameof(GameShutdownPrefix)) { priority = Priority.First });

                // Set only after the SaveIfDue patch; the death and shutdown hooks are optional.
                _hooksApplied = true;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning($"[WorldKeysSaveCoalesce] Setup notice: {ex.Message}");
            }
        }

        private static bool IsActiveRuntime()
        {
            if (!_hooksApplied)
                return false;
            // Config entries that are null count as enabled.
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
                return false;
            if (Plugin.ConfigEnableDeferredAchievementSaves != null && !Plugin.ConfigEnableDeferredAchievementSaves.Value)
                return false;
            return true;
        }

        private static bool SaveIfDuePrefix()
        {
            if (_inFlush || _getSaveAt == null || _setSaveAt == null)
                return true;

            float stock = _getSaveAt();
            // Turned off at runtime: a held save is released by writing 0, and the original runs
            // on this same call.
            if (!IsActiveRuntime())
            {
                if (_pendingWorldKeysCharSave)
                {
                    _pendingWorldKeysCharSave = false;
                    _flushedCount++;
                    _setSaveAt(0f);
                }
                return true;
            }

            Player player = Player.m_localPlayer;
            // While not ready, the stock timer runs unintercepted and any pending batch waits.
            bool ready = ZNetScene.instance != null && player != null && !player.IsDead() && !player.IsTeleporting() && !_shuttingDown;
            if (!ready)
                return true;

            float now = Time.unscaledTime;
            bool hardCap = _pendingWorldKeysCharSave && now - _firstPendingUnscaledTime >= MaxDeferSeconds;

            // Capture path: the timer is disarmed with -1, and returning false skips the original
            // on this call.
            if (stock >= 0f && !hardCap)
            {
                _setSaveAt(-1f);
                _coalescedTriggerCount++;
                if (!_pendingWorldKeysCharSave)
                {
                    _pendingWorldKeysCharSave = true;
                    _firstPendingUnscaledTime = now;
                }
                _debounceUntilUnscaledTime = now + DebounceSeconds;
                return false;
            }

            // No batch pending and the timer is not armed, so there is nothing to hold.
            if (!_pendingWorldKeysCharSave)
                return true;

            // Still inside the debounce window, so the original runs on the disarmed timer.
            if (now < _debounceUntilUnscaledTime && !hardCap)
                return true;

            bool outOfCombat = false;
            if (!hardCap)
            {
                try
                {
                    bool notAttacking = !player.InAttack() && !player.IsBlocking();
                    // Requires at least 2 s since the last combat activity.
                    bool lastCombatQuiet = _getHumanoidLastCombatTimer == null || _getHumanoidLastCombatTimer(player) >= OutOfCombatCooldownSeconds;
                    bool frameQuiet = Time.unscaledDeltaTime <= QuietFrameDtCeiling;
                    outOfCombat = notAttacking && lastCombatQuiet && frameQuiet;
                }
                catch
                {
                    // A failing check counts as out of combat, so the batch is not held
                    // indefinitely.
                    outOfCombat = true;
                }
            }

            if (hardCap || outOfCombat)
            {
                _pendingWorldKeysCharSave = false;
                _flushedCount++;
                _setSaveAt(0f);
                return true;
            }

            // In combat: the batch stays pending and is retried on each later call until the hard
            // cap releases it.
            return true;
        }

        private static void PlayerOnDeathPrefix(Player __instance)
        {
            // Only the local player's death flushes.
            if (__instance == null || !object.ReferenceEquals(__instance, Player.m_localPlayer))
                return;
            FlushPendingSaveImmediate("Player.OnDeath");
        }

        private static void GameShutdownPrefix()
        {
            // Set before flushing so that later SaveIfDue calls stop capturing.
            _shuttingDown = true;
            FlushPendingSaveImmediate("Game.Shutdown");
        }

        internal static void FlushPendingSaveImmediate(string reason)
        {
            if (!_hooksApplied || _inFlush)
                return;

            bool pending = _pendingWorldKeysCharSave;
            // An armed stock timer also counts as pending even if it was never captured.
            if (!pending && _getSaveAt != null)
            {
                try
                {
                    if (_getSaveAt() >= 0f)
                        pending = true;
                }
                catch { }
            }

            if (!pending)
                return;

            _inFlush = true;
            try
            {
                try
                {
                    // The flag is cleared and the timer disarmed before the direct save, so the
                    // deferred path does not save the same batch again.
                    _pendingWorldKeysCharSave = false;
                    if (_setSaveAt != null)
                    {
                        try { _setSaveAt(-1f); } catch { }
                    }
                    Game game = Game.instance;
                    if (game != null)
                    {
                        game.SavePlayerProfile(saveCharacters: false, dieing: false);
                        // Counted only when a Game instance existed to save.
                        _flushedCount++;
                    }
                }
                catch (Exception ex)
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning($"[WorldKeysSaveCoalesce] Immediate flush notice ({reason ?? "teardown"}): {ex.Message}");
                }
            }
            finally
            {
                // Always cleared, even if the save throws.
                _inFlush = false;
            }
        }

        internal static void OnWorldUnload()
        {
            if (!_hooksApplied)
                return;

            // Flushes before logging so the final flush is included in the summary counts.
            FlushPendingSaveImmediate("WorldUnload");

            if (_coalescedTriggerCount > 0 && Plugin.Log != null)
            {
                Plugin.Log.LogInfo($"[WorldKeysSaveCoalesce] Coalesced {_coalescedTriggerCount} achievement character saves into {_flushedCount} out-of-combat flushes.");
            }

            _pendingWorldKeysCharSave = false;
            _firstPendingUnscaledTime = 0f;
            _debounceUntilUnscaledTime = 0f;
            _coalescedTriggerCount = 0;
            _flushedCount = 0;
            // Clearing this lets the next world capture saves again.
            _shuttingDown = false;
        }
    }
}
