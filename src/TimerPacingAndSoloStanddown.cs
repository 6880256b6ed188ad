/*
 * Spreads out Unity timer callbacks and pauses some online services while a locally hosted game
 * has nobody else connected. Two Harmony prefixes on MonoBehaviour.InvokeRepeating and Invoke push
 * first delays later using a golden-ratio sequence, with RenderDepth aligned to a fixed point
 * within the second. SoloMultiplayerStanddownPatch hooks ZNet lifecycle methods at runtime to keep
 * a solo flag current. While the flag and config allow it, the class skips PlayFab, JoinCode and a
 * Jotunn watchdog, and restarts PlayFab token refresh once the session turns multiplayer.
 * CalvatoPlayerUpdatePacingBridge resolves named static float timers and, once per world on local
 * player spawn, offsets their next due times; both ApplyDynamicPatches methods must run before
 * these hooks act.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using TMPro;

namespace MeldaDex;

/// <summary>
/// Targets only the three-argument InvokeRepeating overload; the prefix changes the first delay
/// through the ref parameter and leaves the repeat rate as passed.
/// </summary>
[HarmonyPatch(typeof(MonoBehaviour), nameof(MonoBehaviour.InvokeRepeating), new Type[] { typeof(string), typeof(float), typeof(float) })]
public static class InvokeRepeatingJitterBridge
{
    // Shared by every jittered InvokeRepeating call and bumped once per call, so successive calls
    // land at different points of the sequence.
    private static int _counter;

    // High priority runs this prefix ahead of lower-priority prefixes on the same method, so those
    // see the adjusted delay.
    [HarmonyPriority(Priority.High)]
    [HarmonyPrefix]
    public static void Prefix(string methodName, ref float time, float repeatRate)
    {
        // A null ConfigEnabled counts as enabled, while the phase-spread check below treats a null
        // entry as disabled.
        if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
        {
            return;
        }

        if (Plugin.ConfigEnableTimerPhaseSpread == null || !Plugin.ConfigEnableTimerPhaseSpread.Value)
        {
            return;
        }

        // Start RenderDepth at a fixed offset past the next whole second
        if (methodName == "RenderDepth" && (Plugin.ConfigEnableMinimapSpikeGuard == null || Plugin.ConfigEnableMinimapSpikeGuard.Value))
        {
            // Because the fractional part of Time.time is in [0,1), the delay falls between about
            // 0.531 and 1.531 s, e.g. Time.time 12.9 gives target 13.531 and delay 0.631, and 12.2
            // gives 1.331; later repeats keep the original rate.
            float currentTime = Time.time;
            float targetTime = Mathf.Floor(currentTime) + 1.531f;
            time = Mathf.Max(0.1f, targetTime - currentTime);
            return;
        }

        // Repeats faster than 0.2 s keep their exact first delay.
        if (repeatRate >= 0.2f)
        {
            // The added delay is frac(counter × 0.618034) × 0.9 × repeatRate; for repeatRate 1.0,
            // counter 1 adds 0.556 s and counter 2 adds 0.212 s, so neighbouring calls stay well
            // apart within [0, 0.9 × rate).
            float range = repeatRate * 0.90f;
            _counter++;
            float jitter = (_counter * 0.618034f % 1.0f) * range;
            // The 0.01 floor catches a negative or zero starting delay that the jitter did not
            // lift above zero.
            time = Mathf.Max(0.01f, time + jitter);
        }
    }
}

/// <summary>
/// Same scheme for the two-argument Invoke; the delay is only ever increased, and only by a bounded
/// amount.
/// </summary>
[HarmonyPatch(typeof(MonoBehaviour), nameof(MonoBehaviour.Invoke), new Type[] { typeof(string), typeof(float) })]
public static class InvokeSingleShotJitterBridge
{
    // Separate from the InvokeRepeating counter, so the two sequences advance independently.
    private static int _singleCounter;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    public static void Prefix(string methodName, ref float time)
    {
        if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
        {
            return;
        }

        if (Plugin.ConfigEnableTimerPhaseSpread == null || !Plugin.ConfigEnableTimerPhaseSpread.Value)
        {
            return;
        }

        // Leave core sequence-critical delayed calls 100% unchanged
        if (time < 0.1f)
        {
            return;
        }

        // These three calls always keep their exact delay.
        if (methodName == "TransitionToMainScene" || methodName == "LoadMainSceneIfBackendSelected" || methodName == "RequestRespawn")
        {
            return;
        }

        // Jitter single-shot delayed calls by up to 25% (with a 120ms cap) to spread Awake/init/UI bursts
        float maxJitter = Mathf.Min(time * 0.25f, 0.12f);
        _singleCounter++;
        float jitter = (_singleCounter * 0.618034f % 1.0f) * maxJitter;
        time += jitter;
    }
}

/// <summary>
/// Keeps _isSoloLocalSession in step with ZNet state and, through runtime-installed prefixes, skips
/// network work while standdown is active.
/// </summary>
public static class SoloMultiplayerStanddownPatch
{
    /// <summary>
    /// MoveNext returns false at once, so a coroutine built from this ends on its first step; Reset
    /// has nothing to rewind.
    /// </summary>
    private sealed class EmptyEnumerator : IEnumerator
    {
        public object? Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
    }

    /// <summary>
    /// Holds no state, so one instance serves every skipped coroutine method.
    /// </summary>
    private static readonly IEnumerator _cachedEmptyEnumerator = new EmptyEnumerator();

    // True while running a local solo session.
    private static bool _isSoloLocalSession = true;
    /// <summary>
    /// Set by SetServer arguments or an incoming connection and cleared on ZNet destroy; read only
    /// while ZNet.instance is null, so the flag can lean multiplayer before ZNet exists.
    /// </summary>
    private static bool _pendingMultiplayerStart;
    /// <summary>
    /// Records that a token-refresh coroutine was stopped or skipped, which is what lets
    /// OnEnterMultiplayerSession restart it.
    /// </summary>
    private static bool _playFabTokenCoroutineSuppressed;

    /// <summary>
    /// The getter delegates are preferred; RefreshSoloSessionState falls back to these FieldInfo
    /// objects when a delegate is null.
    /// </summary>
    private static FieldInfo? _znetOpenServerField;
    private static FieldInfo? _znetPublicServerField;
    private static FieldInfo? _znetPeersField;
    private static Func<bool>? _getZnetOpenServer;
    private static Func<bool>? _getZnetPublicServer;
    private static Func<ZNet, IList?>? _getZnetPeers;
    /// <summary>
    /// PlayFab members are looked up by name and any of them may stay null; every user checks
    /// before use.
    /// </summary>
    private static Type? _playFabManagerType;
    private static PropertyInfo? _playFabInstanceProp;
    private static PropertyInfo? _playFabIsLoggedInProp;
    private static FieldInfo? _playFabTokenCoroutineField;
    private static MethodInfo? _playFabUpdateTokenMethod;

    /// <summary>
    /// Returns the raw flag and ignores config, unlike IsNetworkStanddownActive.
    /// </summary>
    internal static bool IsSoloLocalSession() => _isSoloLocalSession;

    /// <summary>
    /// Null config entries count as enabled, so this follows the solo flag until a setting
    /// explicitly turns it off.
    /// </summary>
    private static bool IsNetworkStanddownActive()
    {
        if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
        {
            return false;
        }

        if (Plugin.ConfigEnableSoloNetworkStanddown != null && !Plugin.ConfigEnableSoloNetworkStanddown.Value)
        {
            return false;
        }

        return _isSoloLocalSession;
    }

    /// <summary>
    /// Returns the first match in load order, or null, for types that may live outside the game
    /// assembly.
    /// </summary>
    private static Type? FindTypeInLoadedAssemblies(string fullTypeName)
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? t = asm.GetType(fullTypeName, throwOnError: false);
            if (t != null)
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Order matters: ZNet fields first, then ZNet hooks, then service guards, then a first
    /// refresh; a thrown exception is logged and leaves already-installed patches in place.
    /// </summary>
    internal static void ApplyDynamicPatches(Harmony harmony)
    {
        if (harmony is null)
        {
            return;
        }

        try
        {
            const BindingFlags bfStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            const BindingFlags bfInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            Type znetType = typeof(ZNet);
            _znetOpenServerField = znetType.GetField("m_openServer", bfStatic);
            _znetPublicServerField = znetType.GetField("m_publicServer", bfStatic);
            _znetPeersField = znetType.GetField("m_peers", bfInstance);

            // Without all three fields the session is marked non-solo and nothing is patched, so
            // every guard stays inactive.
            if (_znetOpenServerField == null || _znetPublicServerField == null || _znetPeersField == null)
            {
                _isSoloLocalSession = false;
                Plugin.Log?.LogWarning("[SoloNetworkStanddown] Expected ZNet session fields not found; standing down solo-only boosts safely.");
                return;
            }

            // Getters built by FastFieldAccess; they exist only after the fields were found, which
            // the fallback reads rely on.
            _getZnetOpenServer = FastFieldAccess.CreateStaticGetter<bool>(_znetOpenServerField);
            _getZnetPublicServer = FastFieldAccess.CreateStaticGetter<bool>(_znetPublicServerField);
            _getZnetPeers = FastFieldAccess.CreateGetter<ZNet, IList>(_znetPeersField);

            // The ZNet hooks are installed even when standdown is disabled, so IsSoloLocalSession
            // stays accurate for other callers.
            MethodInfo? setServer = znetType.GetMethod("SetServer", bfStatic);
            if (setServer != null)
            {
                MethodInfo postfix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(ZNetSetServerPostfix), bfStatic | BindingFlags.DeclaredOnly)!;
                harmony.Patch(setServer, postfix: new HarmonyMethod(postfix) { priority = 850 });
            }

            MethodInfo? awake = znetType.GetMethod("Awake", bfInstance);
            if (awake != null)
            {
                MethodInfo postfix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(ZNetAwakePostfix), bfStatic | BindingFlags.DeclaredOnly)!;
                harmony.Patch(awake, postfix: new HarmonyMethod(postfix) { priority = 850 });
            }

            // A prefix, so the flag flips before the new connection is handled.
            MethodInfo? onNewConnection = znetType.GetMethod("OnNewConnection", bfInstance);
            if (onNewConnection != null)
            {
                MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(ZNetOnNewConnectionPrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                harmony.Patch(onNewConnection, prefix: new HarmonyMethod(prefix) { priority = 850 });
            }

            MethodInfo? onDestroy = znetType.GetMethod("OnDestroy", bfInstance);
            if (onDestroy != null)
            {
                MethodInfo postfix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(ZNetOnDestroyPostfix), bfStatic | BindingFlags.DeclaredOnly)!;
                harmony.Patch(onDestroy, postfix: new HarmonyMethod(postfix) { priority = 850 });
            }

            // With standdown off, service guards are never installed here; the prefixes would also
            // recheck the config on each call.
            if (Plugin.ConfigEnableSoloNetworkStanddown != null && !Plugin.ConfigEnableSoloNetworkStanddown.Value)
            {
                RefreshSoloSessionState();
                return;
            }

            List<string> guardedSystems = new List<string>(3);

            // PlayFabManager and JoinCode are looked up in the same assembly as ZNet.
            Type? playFabType = typeof(ZNet).Assembly.GetType("PlayFabManager", throwOnError: false);
            _playFabManagerType = playFabType;
            if (playFabType != null)
            {
                _playFabInstanceProp = playFabType.GetProperty("instance", bfStatic);
                _playFabIsLoggedInProp = playFabType.GetProperty("IsLoggedIn", bfStatic);
                _playFabTokenCoroutineField = playFabType.GetField("m_updateEntityTokenCoroutine", bfInstance);
                _playFabUpdateTokenMethod = playFabType.GetMethod("UpdateEntityTokenCoroutine", bfInstance);

                bool playFabGuarded = false;

                // Any one successful patch marks PlayFab as guarded, and it is listed once however
                // many applied.
                MethodInfo? updateToken = _playFabUpdateTokenMethod;
                if (updateToken != null)
                {
                    MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(PlayFabUpdateEntityTokenPrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                    harmony.Patch(updateToken, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    playFabGuarded = true;
                }

                MethodInfo? retryLogin = playFabType.GetMethod("RetryLoginAfterDelay", bfInstance);
                if (retryLogin != null)
                {
                    MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(PlayFabRetryLoginPrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                    harmony.Patch(retryLogin, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    playFabGuarded = true;
                }

                MethodInfo? playFabUpdate = playFabType.GetMethod("Update", bfInstance);
                if (playFabUpdate != null)
                {
                    MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(SoloSkipVoidPrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                    harmony.Patch(playFabUpdate, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    playFabGuarded = true;
                }

                if (playFabGuarded)
                {
                    guardedSystems.Add("PlayFab");
                }
            }

            Type? joinCodeType = typeof(ZNet).Assembly.GetType("JoinCode", throwOnError: false);
            if (joinCodeType != null)
            {
                MethodInfo? joinCodeUpdate = joinCodeType.GetMethod("Update", bfInstance);
                if (joinCodeUpdate != null)
                {
                    MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(SoloSkipVoidPrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                    harmony.Patch(joinCodeUpdate, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    guardedSystems.Add("JoinCode");
                }
            }

            Type? jotunnSyncManager = FindTypeInLoadedAssemblies("Jotunn.Managers.SynchronizationManager");
            if (jotunnSyncManager != null)
            {
                MethodInfo? adminWatchdog = jotunnSyncManager.GetMethod("AdminListWatchdog", bfInstance);
                // The return-type check ensures the prefix's IEnumerator __result matches the
                // method it replaces.
                if (adminWatchdog != null && adminWatchdog.ReturnType == typeof(IEnumerator))
                {
                    MethodInfo prefix = typeof(SoloMultiplayerStanddownPatch).GetMethod(nameof(SoloEmptyCoroutinePrefix), bfStatic | BindingFlags.DeclaredOnly)!;
                    harmony.Patch(adminWatchdog, prefix: new HarmonyMethod(prefix) { priority = 850 });
                    guardedSystems.Add("Jotunn AdminListWatchdog");
                }
            }

            // Sets the initial state now that the hooks exist.
            RefreshSoloSessionState();

            if (guardedSystems.Count > 0)
            {
                Plugin.Log?.LogInfo($"[SoloNetworkStanddown] Active for local solo sessions ({string.Join(", ", guardedSystems.ToArray())} guarded; auto-resumes in multiplayer).");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[SoloNetworkStanddown] Initialization notice: {ex.Message}");
        }
    }

    /// <summary>
    /// With no ZNet instance, solo means no pending multiplayer start; otherwise it needs a server
    /// that is neither open nor public with zero peers, e.g. an open server with no peers is not
    /// solo.
    /// </summary>
    private static void RefreshSoloSessionState()
    {
        bool wasSolo = _isSoloLocalSession;

        bool isSolo;
        ZNet? znet = ZNet.instance;
        if (znet == null)
        {
            isSolo = !_pendingMultiplayerStart;
        }
        else
        {
            bool isServer = znet.IsServer();
            // The fallbacks are reached only from hooks installed after these fields resolved.
            bool openServer = _getZnetOpenServer is not null ? _getZnetOpenServer() : (bool)_znetOpenServerField!.GetValue(null)!;
            bool publicServer = _getZnetPublicServer is not null ? _getZnetPublicServer() : (bool)_znetPublicServerField!.GetValue(null)!;

            IList? peers = _getZnetPeers is not null ? _getZnetPeers(znet) : (_znetPeersField!.GetValue(znet) as IList);
            // A null peer list counts as zero peers.
            int peerCount = peers?.Count ?? 0;

            isSolo = isServer && !openServer && !publicServer && peerCount == 0;
        }

        _isSoloLocalSession = isSolo;

        // Only a solo-to-multiplayer change runs the resume path; returning to solo just updates
        // the flag, and any refresh that stays solo stops a running token coroutine.
        if (wasSolo && !isSolo)
        {
            OnEnterMultiplayerSession();
        }
        else if (isSolo && znet != null && IsNetworkStanddownActive())
        {
            StopRunningPlayFabTokenCoroutineIfSolo();
        }
    }

    /// <summary>
    /// Both callers clear the solo flag first, so when the token method is invoked below its own
    /// prefix sees standdown inactive and lets the real iterator through.
    /// </summary>
    private static void OnEnterMultiplayerSession()
    {
        ZNetSceneEvenOddSplitBridge.ClearDeferredState();

        if (!_playFabTokenCoroutineSuppressed)
        {
            return;
        }

        // Cleared before the attempt, so a failed restart is not retried on later transitions.
        _playFabTokenCoroutineSuppressed = false;

        try
        {
            if (_playFabInstanceProp is null || _playFabIsLoggedInProp is null || _playFabTokenCoroutineField is null || _playFabUpdateTokenMethod is null)
            {
                return;
            }

            MonoBehaviour? instance = _playFabInstanceProp.GetValue(null, null) as MonoBehaviour;
            if (instance == null)
            {
                return;
            }

            if (!(bool)_playFabIsLoggedInProp.GetValue(null, null)!)
            {
                return;
            }

            // The field ends up holding the new Coroutine, which lets
            // StopRunningPlayFabTokenCoroutineIfSolo find and stop it later.
            _playFabTokenCoroutineField.SetValue(instance, null);

            if (_playFabUpdateTokenMethod.Invoke(instance, null) is IEnumerator routine)
            {
                Coroutine started = instance.StartCoroutine(routine);
                _playFabTokenCoroutineField.SetValue(instance, started);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops the coroutine only when the field holds one, then clears it and marks it for restart.
    /// </summary>
    private static void StopRunningPlayFabTokenCoroutineIfSolo()
    {
        try
        {
            if (_playFabInstanceProp is null || _playFabTokenCoroutineField is null)
            {
                return;
            }

            MonoBehaviour? instance = _playFabInstanceProp.GetValue(null, null) as MonoBehaviour;
            if (instance == null)
            {
                return;
            }

            if (_playFabTokenCoroutineField.GetValue(instance) is Coroutine routine)
            {
                instance.StopCoroutine(routine);
                _playFabTokenCoroutineField.SetValue(instance, null);
                _playFabTokenCoroutineSuppressed = true;
            }
        }
        catch
        {
        }
    }

    private static void ZNetSetServerPostfix(bool __0, bool __1, bool __2)
    {
        // Pending becomes false only for arguments (true, false, false); any other combination
        // marks a multiplayer start.
        _pendingMultiplayerStart = !__0 || __1 || __2;
        RefreshSoloSessionState();
    }

    private static void ZNetAwakePostfix()
    {
        RefreshSoloSessionState();
    }

    /// <summary>
    /// Flips the flag directly rather than recomputing from ZNet fields, and runs the resume path
    /// on the first connection.
    /// </summary>
    private static void ZNetOnNewConnectionPrefix()
    {
        _pendingMultiplayerStart = true;

        if (_isSoloLocalSession)
        {
            _isSoloLocalSession = false;
            OnEnterMultiplayerSession();
        }
    }

    /// <summary>
    /// Clearing pending makes a later refresh without ZNet count as solo again.
    /// </summary>
    private static void ZNetOnDestroyPostfix()
    {
        _pendingMultiplayerStart = false;
        RefreshSoloSessionState();
    }

    /// <summary>
    /// Returning false skips the original; the empty enumerator gives callers a valid coroutine
    /// that ends at once, and the flag marks the refresh for restart.
    /// </summary>
    private static bool PlayFabUpdateEntityTokenPrefix(ref IEnumerator __result)
    {
        if (!IsNetworkStanddownActive())
        {
            return true;
        }

        _playFabTokenCoroutineSuppressed = true;
        __result = _cachedEmptyEnumerator;
        return false;
    }

    /// <summary>
    /// Skips the login retry entirely while standdown is active.
    /// </summary>
    private static bool PlayFabRetryLoginPrefix()
    {
        if (!IsNetworkStanddownActive())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared by every patched void method, such as the PlayFab and JoinCode Update methods.
    /// </summary>
    private static bool SoloSkipVoidPrefix()
    {
        if (!IsNetworkStanddownActive())
        {
            return true;
        }

        return false;
    }

    private static bool SoloEmptyCoroutinePrefix(ref IEnumerator __result)
    {
        if (!IsNetworkStanddownActive())
        {
            return true;
        }

        __result = _cachedEmptyEnumerator;
        return false;
    }
}

/// <summary>
/// Resolves a fixed list of static float timer fields and, once per world, moves those due within a
/// second to spread-out offsets.
/// </summary>
internal static class CalvatoPlayerUpdatePacingBridge
{
    private struct TimerFieldTarget
    {
        public FieldInfo Field;
        public bool UsesUnscaledTime;
    }

    /// <summary>
    /// Columns are type name ("+" marks a nested type), static field name, and "1" when the field
    /// is compared against unscaled time.
    /// </summary>
    private static readonly string[,] TimerSpecs = new string[,] {
        { "PassiveTree.CraftAttributes", "shipCheck", "0" },
        { "PassiveTree.CraftBeast", "nextMark", "0" },
        { "PassiveTree.CraftForager", "nextGlow", "0" },
        { "PassiveTree.CraftHerder", "nextTick", "0" },
        { "PassiveTree.MinionPassThrough", "next", "0" },
        { "PassiveTree.Gems.Curses", "nextAnim", "0" },
        { "PassiveTree.Gems.GemAuras", "nextPulse", "0" },
        { "PassiveTree.Gems.GemPlayer", "nextDeliver", "0" },
        { "PassiveTree.Encounters.Halls.HallsGate", "nextLook", "0" },
        { "PassiveTree.Encounters.Halls.HallsPoints", "next", "0" },
        { "PassiveTree.Encounters.Halls.HallsRun+SweepKept", "next", "0" },
        { "PassiveTree.Encounters.Halls.HallsDeath", "nextRelic", "0" },
        { "PassiveTree.Encounters.Halls.HallsDeath", "nextRescue", "0" },
        { "PassiveTree.Encounters.Halls.HallsAtmosphere", "next", "0" },
        { "PassiveTree.Encounters.HallMaps.HallMapRunDeath", "nextRescue", "0" },
        { "PassiveTree.Encounters.HallMaps.HallMapRunDeath", "nextWade", "0" },
        { "PassiveTree.Encounters.HallMaps.HallMapAtmo+Watch", "next", "0" },
        { "PassiveTree.Encounters.HallMaps.HallMapHugin+Tick", "next", "0" },
        { "PassiveTree.BlightMist", "nextOrphans", "0" },
        { "PassiveTree.BlightMist", "nextConvert", "0" },
        { "PassiveTree.BlightMist", "nextSpawn", "0" },
        { "PassiveTree.BlightMist", "nextSettle", "0" },
        { "PassiveTree.BeltSlot", "nextCheck", "0" },
        { "PassiveTree.QuiverSlot", "nextCheck", "0" },
        { "PassiveTree.MagicPurse", "nextCheck", "0" },
        { "PassiveTree.MasteryPieces", "next", "0" },
        { "PassiveTree.Rings", "nextPublish", "0" },
        { "PassiveTree.Trinkets", "next", "0" },
        { "PassiveTree.SunkenCargo", "tick", "0" },
        { "PassiveTree.Loot.EikthyrPowers", "next", "0" },
        { "PassiveTree.TradeMechanics+Player_Update_Rows", "next", "0" },
        { "PassiveTree.ElementWeaver+Tick", "next", "0" },
        { "PassiveTree.MeadJarlBarrel+Tick", "next", "0" },
        { "PassiveTree.PhantomAsc+Tick", "next", "0" },
        { "PassiveTree.SiegeMaster+Tick", "next", "0" },
        { "PassiveTree.SiegeFx", "nextRings", "0" },
        { "PassiveTree.StormLord+Tick", "nextSlow", "0" },
        { "PassiveTree.MeadJarl+Tick", "nextSlow", "0" },
        { "PassiveTree.CraftDelver", "nextSlow", "0" },
        { "PassiveTree.UI.MapHeadings", "nextSend", "0" },
        { "PassiveTree.Encounters.TreasureMaps", "nextScan", "1" },
    };
    /// <summary>
    /// Holds only fields that resolved, so indexes here do not match TimerSpecs rows once any row
    /// is skipped.
    /// </summary>
    private static TimerFieldTarget[] _resolvedTimers = null;
    private static bool _resolved = false;
    private static bool _staggeredForWorld = false;

    /// <summary>
    /// The OnSpawned postfix is installed only when at least one timer resolved; Priority.Last runs
    /// it after other postfixes.
    /// </summary>
    internal static void ApplyDynamicPatches(Harmony harmony)
    {
        if (harmony == null) return;
        try
        {
            ResolveTimerFields();
            if (_resolvedTimers == null || _resolvedTimers.Length == 0) return;

            MethodInfo target = AccessTools.Method(typeof(Player), "OnSpawned", new Type[] { typeof(bool) });
            if (target == null) return;

            harmony.Patch(target, postfix: new HarmonyMethod(typeof(CalvatoPlayerUpdatePacingBridge), nameof(PlayerOnSpawnedPostfix)) { priority = Priority.Last });
        }
        catch (Exception ex)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning($"[CalvatoUpdateStagger] Hook setup notice: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Clearing the flag lets the next local-player spawn apply offsets again.
    /// </summary>
    internal static void OnWorldUnload()
    {
        _staggeredForWorld = false;
    }

    /// <summary>
    /// Runs once even when nothing resolves; rows with a missing type, missing field or non-float
    /// field are dropped.
    /// </summary>
    private static void ResolveTimerFields()
    {
        if (_resolved) return;
        _resolved = true;

        int specCount = TimerSpecs.GetLength(0);
        var list = new List<TimerFieldTarget>(specCount);

        for (int i = 0; i < specCount; i++)
        {
            Type t = AccessTools.TypeByName(TimerSpecs[i, 0]);
            if (t == null) continue;

            FieldInfo f = t.GetField(TimerSpecs[i, 1], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null) continue;
            if (f.FieldType != typeof(float)) continue;

            list.Add(new TimerFieldTarget
            {
                Field = f,
                UsesUnscaledTime = TimerSpecs[i, 2] == "1"
            });
        }

        _resolvedTimers = list.ToArray();
    }

    /// <summary>
    /// Only the local player's first spawn per world acts; the flag is set before the loop, and a
    /// failing field is skipped without stopping the rest.
    /// </summary>
    private static void PlayerOnSpawnedPostfix(Player __instance)
    {
        if (_staggeredForWorld) return;
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value) return;
        if (Plugin.ConfigEnableCalvatoUpdateStagger != null && !Plugin.ConfigEnableCalvatoUpdateStagger.Value) return;
        if (_resolvedTimers == null || _resolvedTimers.Length == 0) return;

        _staggeredForWorld = true;

        float now = Time.time;
        float unscaledNow = Time.unscaledTime;
        int staggered = 0;
        for (int i = 0; i < _resolvedTimers.Length; i++)
        {
            TimerFieldTarget target = _resolvedTimers[i];
            try
            {
                float currentTime = target.UsesUnscaledTime ? unscaledNow : now;
                float curValue = (float)target.Field.GetValue(null);
                // Timers due more than one second ahead keep their value.
                if (curValue <= currentTime + 1f)
                {
                    // Offsets fall in [0.03, 0.97): index 0 gives 0.03 + 0.618 × 0.94 = 0.611 s,
                    // index 1 gives 0.252 s and index 2 gives 0.833 s.
                    double golden = ((i + 1) * 0.6180339887498949) % 1.0;
                    float phaseOffset = 0.03f + (float)(golden * 0.94);
                    target.Field.SetValue(null, currentTime + phaseOffset);
                    staggered++;
                }
            }
            catch
            {
            }
        }

        if (Plugin.Log != null)
        {
            // Reports how many resolved timers were moved out of the total.
            Plugin.Log.LogInfo($"[CalvatoUpdateStagger] Staggered {staggered}/{_resolvedTimers.Length} Path of Valheiman periodic timers with golden-ratio phase offsets.");
        }
    }
}
