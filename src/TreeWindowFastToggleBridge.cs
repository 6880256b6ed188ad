/*
 * Speeds up showing, hiding and reopening a passive-tree window by patching it with Harmony at
 * runtime. ApplyDynamicPatches finds the window's private fields and methods by name and installs
 * prefixes, postfixes and finalizers. Those hooks share static flags that pass state between the
 * prefix and postfix of one call, or between nested calls such as Close calling SetCraftMode.
 * Fingerprints of the passive and craft state are saved after each open or refresh, and the next
 * OpenNow compares against them to decide whether tile repaints or a craft rebuild can be skipped.
 * The cached component scans and all flags are dropped on Demolish or world unload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldaDex
{
    /// <summary>
    /// Performance-only fast-toggling for the CalvaTo Passive Tree + Craft Tree window.
    ///
    /// 1. Demolish: all other hooks stand aside while demolishing; caches reset afterwards.
    /// 2. Close: remember pending selections; when closing craft mode with a built craft
    ///    subtree, cancel craft resume and clear craft stateDirty afterwards (unless
    ///    selections were pending).
    /// 3. SetCraftMode: preserve the already-built craft subtree across craft
    ///    close/open, only clearing pending selections and UI helpers.
    /// 4. Passive OpenNow / Refresh: unchanged-state skip — avoid MarkTilesDirty
    ///    + per-tile repaint walk when the passive tree has not effectively changed.
    /// 5. PauseInside: short-circuit while shown; cache the ticking component scan.
    /// 6. Show: toggle canvas/raycasters directly using cached raycasters.
    /// </summary>
    internal static class TreeWindowFastToggleBridge
    {
        /// <summary>
        /// Set only after every required hook is installed, so a failed or partial attempt leaves
        /// it false and a later call can try again.
        /// </summary>
        private static bool _hooksApplied;
        /// <summary>
        /// Assembly that declares the TreeWindow type; PauseInsidePrefix uses it to keep only that
        /// assembly's behaviours as tick candidates.
        /// </summary>
        private static Assembly _calvatoAsm;

        /// <summary>
        /// Reflection handles resolved once in ApplyDynamicPatches. Any of them may stay null when
        /// the member is absent, and every use below null-checks before reading, so a missing
        /// member only turns off the feature that needs it.
        /// </summary>
        private static FieldInfo _fRoot, _fCanvas, _fShown, _fPaused, _fVersionText, _fContent;
        private static FieldInfo _fCraftMode, _fCraftResume, _fCraftBuilding, _fCraftRoot;
        private static FieldInfo _fCraftFog, _fCraftSearchList, _fCraftStateDirty;
        private static FieldInfo _fCraftTaken;
        private static FieldInfo _fPendingAdd, _fPendingChoice, _fRefundSel, _fRefundOpt, _fSwitchOpt, _fPendingAreas;
        private static FieldInfo _fConfirmBar, _fBound, _fApplyingBatch, _fFirstOpen, _fRespec, _fLod, _fClassShown, _fCustomShown;
        private static FieldInfo _fTileList;
        private static FieldInfo _fPhantom, _fPhantomDiff;
        private static MethodInfo _mGetBuilding, _mGetIsOpen, _mGetSearching;
        private static MethodInfo _mGetCraftViewStale, _mGetCraftOwnerChanged, _mGetCraft, _mGetCraftPointsLeft;
        private static MethodInfo _mSetCraftMode, _mPauseInside, _mTicks;
        private static MethodInfo _mCraftClosePending, _mClearConfirmation, _mHideTooltip, _mCraftTipHide;
        private static MethodInfo _mCraftHeader, _mRefreshConfirmBar, _mPaintTabs, _mUpdateCraftPoints;
        private static MethodInfo _mRefreshCraftPlaque, _mRefreshCraftTasks, _mRefreshCraftBadges;
        private static MethodInfo _mOpenEarnedChunks, _mCraftSourceChanged;
        private static MethodInfo _mJewelsReturnLoose, _mOrderedCount, _mOrderedClear;

        /// <summary>
        /// Handles into the tile, progress and craft-progress types, read only to build the state
        /// fingerprints and to decide per-tile repaint skips.
        /// </summary>
        private static FieldInfo _fTileDirty;
        private static FieldInfo _fProgRecomputeCount, _fProgLevel, _fProgXp, _fProgBonusPoints, _fProgAllocated, _fProgChoices;
        private static FieldInfo _fCraftLevel, _fCraftXp, _fCraftTakenSet, _fCraftOpenedSet, _fCraftPaidAreasSet, _fCraftVersion;
        private static MethodInfo _mCraftQuestPoints, _mCraftNoFog;

        /// <summary>
        /// True between DemolishPrefix and DemolishFinalizer; every other hook checks it and lets
        /// the original code run untouched during teardown.
        /// </summary>
        private static bool _inDemolish;
        private static bool _inClose;
        /// <summary>
        /// Captured in ClosePrefix before Close runs, because Close may clear the pending
        /// collections before CloseFinalizer could look at them.
        /// </summary>
        private static bool _closeHadPending;
        /// <summary>
        /// Read by SetCraftModePrefix, which only swallows SetCraftMode(false) while this is set
        /// during the current Close call.
        /// </summary>
        private static bool _preserveCraftOnClose;

        /// <summary>
        /// Set by OpenNowPrefix and cleared by OpenNowPostfix so RefreshPostfix can tell a nested
        /// Refresh inside OpenNow from a standalone one.
        /// </summary>
        private static bool _inOpenNow;
        private static bool _wasFirstOpen;
        /// <summary>
        /// When true, MarkTilesDirtyPrefix skips marking every tile, and PaintTilePrefix skips
        /// tiles whose Dirty flag is already false. It is only set when the passive fingerprint
        /// equals the last saved one.
        /// </summary>
        private static bool _skipUnchangedTileRepaint;

        /// <summary>
        /// Identity and child counts of the window hierarchy at the last scan;
        /// EnsureComponentCacheValid compares against these, and -1 marks "never recorded".
        /// </summary>
        private static GameObject _cachedRoot;
        private static Transform _cachedCraftRoot;
        private static int _cachedRootChildCount = -1;
        private static int _cachedContentChildCount = -1;
        private static int _cachedTileCount = -1;
        /// <summary>
        /// Lazily filled by ShowPrefix with every GraphicRaycaster under the window, including
        /// inactive ones, so later toggles skip the hierarchy walk.
        /// </summary>
        private static GraphicRaycaster[] _cachedRaycasters;
        /// <summary>
        /// Lazily filled by PauseInsidePrefix with behaviours whose type the window's Ticks method
        /// reports as ticking; null means a rescan is needed.
        /// </summary>
        private static List<Behaviour> _cachedTickers;

        /// <summary>
        /// Separate has-flags are kept because any long, including 0, is a valid fingerprint; with
        /// no saved fingerprint the next open always repaints in full.
        /// </summary>
        private static bool _hasPassiveStateSig;
        private static long _lastPassiveStateSig;
        private static bool _hasCraftStateSig;
        private static long _lastCraftStateSig;

        /// <summary>
        /// Resolves every member by name and installs the hooks once. Optional members that are
        /// missing just leave their handle null. If any of Close, OpenNow, SetCraftMode, Refresh,
        /// Show or PauseInside is missing, it logs a warning and patches nothing. Exceptions are
        /// logged rather than thrown, so the game keeps running without the speed-up.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            // Returns early on a repeat call once hooks are in place, so the same prefix is never
            // patched twice onto a method.
            if (harmony == null || _hooksApplied)
                return;
            try
            {
                // If the window type is not loaded, nothing is patched and no message is logged.
                var trType = AccessTools.TypeByName("PassiveTree.UI.TreeWindow");
                if (trType == null)
                    return;
                // Recorded before the required-method check, so it can be set even when patching
                // is later abandoned.
                _calvatoAsm = trType.Assembly;

                // Instance and private fields are included because the window keeps most of its
                // state in non-public members.
                _fRoot = trType.GetField("root", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCanvas = trType.GetField("canvas", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fShown = trType.GetField("shown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fPaused = trType.GetField("paused", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fVersionText = trType.GetField("versionText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fContent = trType.GetField("content", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftMode = trType.GetField("craftMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftResume = trType.GetField("craftResume", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftBuilding = trType.GetField("craftBuilding", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftRoot = trType.GetField("craftRoot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftFog = trType.GetField("craftFog", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftSearchList = trType.GetField("craftSearchList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftStateDirty = trType.GetField("craftStateDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCraftTaken = trType.GetField("craftTaken", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fPendingAdd = trType.GetField("pendingAdd", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fPendingChoice = trType.GetField("pendingChoice", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fRefundSel = trType.GetField("refundSel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fRefundOpt = trType.GetField("refundOpt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fSwitchOpt = trType.GetField("switchOpt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fPendingAreas = trType.GetField("pendingAreas", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fConfirmBar = trType.GetField("confirmBar", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fBound = trType.GetField("bound", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fApplyingBatch = trType.GetField("applyingBatch", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fFirstOpen = trType.GetField("firstOpen", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fRespec = trType.GetField("respec", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fLod = trType.GetField("lod", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fClassShown = trType.GetField("classShown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fCustomShown = trType.GetField("customShown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fTileList = trType.GetField("tileList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // These two are static members of the window type, so the fingerprint reads them
                // with a null target.
                _fPhantom = trType.GetField("phantom", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _fPhantomDiff = trType.GetField("phantomDiff", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // Property getters are looked up by their compiler-generated get_ names with an
                // empty parameter list, so an overload with parameters will not match.
                _mGetBuilding = trType.GetMethod("get_Building", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetIsOpen = trType.GetMethod("get_IsOpen", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetSearching = trType.GetMethod("get_Searching", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetCraftViewStale = trType.GetMethod("get_CraftViewStale", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetCraftOwnerChanged = trType.GetMethod("get_CraftOwnerChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetCraft = trType.GetMethod("get_Craft", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mGetCraftPointsLeft = trType.GetMethod("get_CraftPointsLeft", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mSetCraftMode = trType.GetMethod("SetCraftMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                _mPauseInside = trType.GetMethod("PauseInside", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // Ticks takes a Type and is static; PauseInsidePrefix invokes it once per
                // component found during a rescan.
                _mTicks = trType.GetMethod("Ticks", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Type) }, null);
                _mCraftClosePending = trType.GetMethod("CraftClosePending", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mClearConfirmation = trType.GetMethod("ClearConfirmation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mHideTooltip = trType.GetMethod("HideTooltip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mCraftTipHide = trType.GetMethod("CraftTipHide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mCraftHeader = trType.GetMethod("CraftHeader", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mRefreshConfirmBar = trType.GetMethod("RefreshConfirmBar", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mPaintTabs = trType.GetMethod("PaintTabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mUpdateCraftPoints = trType.GetMethod("UpdateCraftPoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mRefreshCraftPlaque = trType.GetMethod("RefreshCraftPlaque", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mRefreshCraftTasks = trType.GetMethod("RefreshCraftTasks", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mRefreshCraftBadges = trType.GetMethod("RefreshCraftBadges", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _mOpenEarnedChunks = trType.GetMethod("OpenEarnedChunks", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);

                // SourceChanged on the craft type is one of three signals OpenNowPostfix uses to
                // force a full craft rebuild.
                var ctType = AccessTools.TypeByName("PassiveTree.CraftTree");
                if (ctType != null)
                {
                    _mCraftSourceChanged = ctType.GetMethod("SourceChanged", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                var jwType = AccessTools.TypeByName("PassiveTree.Jewels");
                var pgType = AccessTools.TypeByName("PassiveTree.Progress");
                if (jwType != null && pgType != null)
                {
                    // ReturnLoose is matched by its single parameter of the progress type, the
                    // same type as the window's bound field that RefreshPrefix passes in.
                    _mJewelsReturnLoose = jwType.GetMethod("ReturnLoose", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { pgType }, null);
                }

                // Count and Clear on this selection type let GetCollectionCount and
                // SetCraftModePrefix handle it, since it may not implement the standard collection
                // interfaces.
                var ons = AccessTools.TypeByName("PassiveTree.UI.OrderedNodeSelection");
                if (ons != null)
                {
                    _mOrderedCount = ons.GetMethod("get_Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mOrderedClear = ons.GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                // The nested Tile type is needed both to find the Dirty flag and to match the
                // PaintTile(Tile) overload below.
                var tileType = trType.GetNestedType("Tile", BindingFlags.NonPublic | BindingFlags.Public);
                if (tileType != null)
                    _fTileDirty = tileType.GetField("Dirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pgType != null)
                {
                    _fProgRecomputeCount = pgType.GetField("RecomputeCount", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _fProgLevel = pgType.GetField("Level", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fProgXp = pgType.GetField("Xp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fProgBonusPoints = pgType.GetField("BonusPoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fProgAllocated = pgType.GetField("Allocated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fProgChoices = pgType.GetField("Choices", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                var cprType = AccessTools.TypeByName("PassiveTree.CraftProgress");
                if (cprType != null)
                {
                    _fCraftLevel = cprType.GetField("Level", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fCraftXp = cprType.GetField("Xp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fCraftTakenSet = cprType.GetField("Taken", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fCraftOpenedSet = cprType.GetField("Opened", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fCraftPaidAreasSet = cprType.GetField("PaidAreas", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _fCraftVersion = cprType.GetField("version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _mCraftQuestPoints = cprType.GetMethod("get_QuestPoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mCraftNoFog = cprType.GetMethod("get_NoFog", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                // Demolish is optional; the other six hooked methods are required by the check
                // that follows.
                var mDemolish = trType.GetMethod("Demolish", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var mClose = trType.GetMethod("Close", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var mOpenNow = trType.GetMethod("OpenNow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var mRefresh = trType.GetMethod("Refresh", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var mShow = trType.GetMethod("Show", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                var mMarkTilesDirty = trType.GetMethod("MarkTilesDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var mPaintTile = tileType != null ? trType.GetMethod("PaintTile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { tileType }, null) : null;

                // MarkTilesDirty and PaintTile are not in this check; without them only the
                // unchanged-state skip is lost, which is why they are patched conditionally
                // further down.
                if (mClose == null || mOpenNow == null || _mSetCraftMode == null || mRefresh == null || mShow == null || _mPauseInside == null)
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[TreeWindowFastToggle] Required TreeWindow methods not found; fast-toggle disabled.");
                    return;
                }

                if (mDemolish != null)
                {
                    // High-priority prefixes run before other patches' prefixes and low-priority
                    // postfixes or finalizers run after theirs. This keeps the shared flags set
                    // for the whole span of the call, including other mods' hooks.
                    harmony.Patch(mDemolish,
                        prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(DemolishPrefix)) { priority = Priority.High },
                        finalizer: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(DemolishFinalizer)) { priority = Priority.Low });
                }

                // A finalizer is used rather than a postfix because it also runs when Close
                // throws, so the close flags are always reset.
                harmony.Patch(mClose,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(ClosePrefix)) { priority = Priority.High },
                    finalizer: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(CloseFinalizer)) { priority = Priority.Low });

                harmony.Patch(_mSetCraftMode,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(SetCraftModePrefix)) { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(SetCraftModePostfix)) { priority = Priority.Low });

                harmony.Patch(mOpenNow,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(OpenNowPrefix)) { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(OpenNowPostfix)) { priority = Priority.Low });

                harmony.Patch(mRefresh,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(RefreshPrefix)) { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(RefreshPostfix)) { priority = Priority.Low });

                // Both tile hooks are installed together or not at all, because the skip only
                // works when marking and painting are both intercepted.
                if (mMarkTilesDirty != null && mPaintTile != null && _fTileDirty != null)
                {
                    harmony.Patch(mMarkTilesDirty,
                        prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(MarkTilesDirtyPrefix)) { priority = Priority.High });
                    harmony.Patch(mPaintTile,
                        prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(PaintTilePrefix)) { priority = Priority.High });
                }

                harmony.Patch(_mPauseInside,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(PauseInsidePrefix)) { priority = Priority.High });

                harmony.Patch(mShow,
                    prefix: new HarmonyMethod(typeof(TreeWindowFastToggleBridge), nameof(ShowPrefix)) { priority = Priority.High });

                // Set only after every Patch call succeeded; an exception above leaves it false.
                _hooksApplied = true;

                if (Plugin.Log != null)
                {
                    // Reports the config state at start-up only; every hook re-checks IsEnabled on
                    // each call, so changing the setting later takes effect without repatching.
                    var enabled = IsEnabled();
                    Plugin.Log.LogInfo($"[TreeWindowFastToggle] Fast Passive/Craft Tree toggling initialized (enabled={enabled}, craftPreserve=true, cachedScans=true, unchangedPassiveSkip={mMarkTilesDirty != null && mPaintTile != null && _fTileDirty != null}).");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the hooks installed before the exception stay in
                // place.
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning($"[TreeWindowFastToggle] Initialization notice: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears everything that may hold Unity object references or mid-call flags, so nothing
        /// carries over to a fresh window in the next world.
        /// </summary>
        internal static void OnWorldUnload()
        {
            ResetCaches();
            _inDemolish = false;
            _inClose = false;
            _closeHadPending = false;
            _preserveCraftOnClose = false;
            _inOpenNow = false;
            _wasFirstOpen = false;
            _skipUnchangedTileRepaint = false;
        }

        /// <summary>
        /// Drops both scan caches and both fingerprints, which forces the next Show or PauseInside
        /// to rescan and the next open to repaint fully.
        /// </summary>
        private static void ResetCaches()
        {
            _cachedRoot = null;
            _cachedCraftRoot = null;
            _cachedRootChildCount = -1;
            _cachedContentChildCount = -1;
            _cachedTileCount = -1;
            _cachedRaycasters = null;
            _cachedTickers = null;
            _hasPassiveStateSig = false;
            _lastPassiveStateSig = 0;
            _hasCraftStateSig = false;
            _lastCraftStateSig = 0;
        }

        /// <summary>
        /// The global switch wins: if it exists and is off, the feature is off. Otherwise a missing
        /// fast-toggle setting counts as enabled.
        /// </summary>
        private static bool IsEnabled()
        {
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
                return false;
            return Plugin.ConfigEnableFastTreeToggling == null || Plugin.ConfigEnableFastTreeToggling.Value;
        }

        /// <summary>
        /// Returns false for a missing field, a null target or a non-bool value, so callers can
        /// treat "unknown" as "not set".
        /// </summary>
        private static bool GetBoolField(FieldInfo fi, object obj)
        {
            if (fi == null || obj == null) return false;
            var v = fi.GetValue(obj);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// A null target is passed straight through, which is how static getters such as get_IsOpen
        /// are called.
        /// </summary>
        private static bool InvokeBool(MethodInfo mi, object obj)
        {
            if (mi == null) return false;
            var v = mi.Invoke(obj, null);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// Returns 0 for null and for any type it does not recognise. Unrecognised collections
        /// therefore count as empty both in pending checks and in fingerprints.
        /// </summary>
        private static int GetCollectionCount(object col)
        {
            if (col == null) return 0;
            // Covers arrays, List<T> and Dictionary, which implement the non-generic ICollection.
            var ic = col as ICollection;
            if (ic != null) return ic.Count;
            // HashSet<T> does not implement non-generic ICollection, so string sets need their own
            // branch.
            var hs = col as HashSet<string>;
            if (hs != null) return hs.Count;
            // Exact type match with the selection class resolved in ApplyDynamicPatches; a
            // subclass of it would count as 0.
            if (_mOrderedCount != null && col.GetType() == _mOrderedCount.DeclaringType)
            {
                var v = _mOrderedCount.Invoke(col, null);
                return v is int ? (int)v : 0;
            }

            return 0;
        }

        /// <summary>
        /// True as soon as any of the six pending or refund collections has at least one entry.
        /// Fields that could not be resolved are skipped.
        /// </summary>
        private static bool HasAnyPendingSelections(object tw)
        {
            if (_fPendingAdd != null && GetCollectionCount(_fPendingAdd.GetValue(tw)) > 0) return true;
            if (_fPendingChoice != null && GetCollectionCount(_fPendingChoice.GetValue(tw)) > 0) return true;
            if (_fRefundSel != null && GetCollectionCount(_fRefundSel.GetValue(tw)) > 0) return true;
            if (_fRefundOpt != null && GetCollectionCount(_fRefundOpt.GetValue(tw)) > 0) return true;
            if (_fSwitchOpt != null && GetCollectionCount(_fSwitchOpt.GetValue(tw)) > 0) return true;
            if (_fPendingAreas != null && GetCollectionCount(_fPendingAreas.GetValue(tw)) > 0) return true;
            return false;
        }

        /// <summary>
        /// Invalidate cached component lists when the window's hierarchy changes.
        /// We compare root/craftRoot identity, root.childCount, content.childCount
        /// and tileList.Count.
        /// </summary>
        private static bool EnsureComponentCacheValid(object tw, GameObject root)
        {
            // With no root there is nothing to compare, so the existing caches are left as they
            // are.
            if (root == null) return false;
            var craftRoot = _fCraftRoot != null ? _fCraftRoot.GetValue(tw) as Transform : null;
            var content = _fContent != null ? _fContent.GetValue(tw) as Transform : null;
            int rootChildren = root.transform.childCount;
            int contentChildren = content != null ? content.childCount : -1;
            int tileCount = _fTileList != null ? GetCollectionCount(_fTileList.GetValue(tw)) : -1;

            // Any change in root or craftRoot identity, or in any of the three counts, counts as a
            // hierarchy change. For example, tileList growing from 120 to 121 tiles fails this
            // test and empties both caches.
            if (_cachedRoot == root && _cachedCraftRoot == craftRoot
                && _cachedRootChildCount == rootChildren
                && _cachedContentChildCount == contentChildren
                && _cachedTileCount == tileCount)
            {
                return true;
            }

            // Records the new shape and nulls both caches; callers ignore the return value and
            // simply refill whichever cache is null.
            _cachedRoot = root;
            _cachedCraftRoot = craftRoot;
            _cachedRootChildCount = rootChildren;
            _cachedContentChildCount = contentChildren;
            _cachedTileCount = tileCount;
            _cachedRaycasters = null;
            _cachedTickers = null;
            return false;
        }

        /// <summary>
        /// One FNV-1a style step: xor the value in, then multiply by the 64-bit FNV prime, letting
        /// the product wrap.
        /// </summary>
        private static long MixHash(long h, long v)
        {
            // unchecked keeps the multiply wrapping even if the project is built with overflow
            // checking on.
            unchecked
            {
                h ^= v;
                h *= 1099511628211L;
            }
            return h;
        }

        /// <summary>
        /// Hashes the values that decide how passive tiles look: which progress object is bound,
        /// its level, xp, points and counts, the pending selections, phantom state, search, respec,
        /// lod, shown class and custom names, and tile count. Only counts of collections enter the
        /// hash, so a membership change that keeps every count equal gives the same fingerprint.
        /// </summary>
        private static long ComputePassiveFingerprint(object tw)
        {
            // Starts from the 64-bit FNV offset basis, reinterpreted as a signed long.
            long h = unchecked((long)14695981039346656037UL);
            var pg = _fBound != null ? _fBound.GetValue(tw) : null;
            // RuntimeHelpers.GetHashCode hashes object identity, ignoring any overridden
            // GetHashCode, so binding a different progress object changes the fingerprint even
            // when its values match.
            h = MixHash(h, pg != null ? RuntimeHelpers.GetHashCode(pg) : 0);
            if (_fProgRecomputeCount != null)
            {
                // RecomputeCount is static on the progress type, so it is read with a null target.
                var rc = _fProgRecomputeCount.GetValue(null);
                if (rc is int) h = MixHash(h, (int)rc);
            }

            if (pg != null)
            {
                if (_fProgLevel != null) { var v = _fProgLevel.GetValue(pg); if (v is int) h = MixHash(h, (int)v); }
                // Xp is scaled by 10 and truncated, so only changes of at least a tenth can show.
                // For example, 12.34 and 12.39 both hash as 123.
                if (_fProgXp != null) { var v = _fProgXp.GetValue(pg); if (v is float) h = MixHash(h, (int)((float)v * 10)); }
                if (_fProgBonusPoints != null) { var v = _fProgBonusPoints.GetValue(pg); if (v is int) h = MixHash(h, (int)v); }
                // Allocated and Choices contribute only their sizes.
                if (_fProgAllocated != null) h = MixHash(h, GetCollectionCount(_fProgAllocated.GetValue(pg)));
                if (_fProgChoices != null) h = MixHash(h, GetCollectionCount(_fProgChoices.GetValue(pg)));
            }

            // Pending selections are included so a reopen with new or cleared pending picks never
            // takes the skip path.
            h = MixHash(h, _fPendingAdd != null ? GetCollectionCount(_fPendingAdd.GetValue(tw)) : 0);
            h = MixHash(h, _fPendingChoice != null ? GetCollectionCount(_fPendingChoice.GetValue(tw)) : 0);
            h = MixHash(h, _fRefundSel != null ? GetCollectionCount(_fRefundSel.GetValue(tw)) : 0);
            h = MixHash(h, _fRefundOpt != null ? GetCollectionCount(_fRefundOpt.GetValue(tw)) : 0);
            h = MixHash(h, _fSwitchOpt != null ? GetCollectionCount(_fSwitchOpt.GetValue(tw)) : 0);
            // phantom and phantomDiff are static, read with a null target.
            h = MixHash(h, _fPhantom != null ? GetCollectionCount(_fPhantom.GetValue(null)) : 0);
            h = MixHash(h, _fPhantomDiff != null && (bool)_fPhantomDiff.GetValue(null) ? 1 : 0);
            h = MixHash(h, InvokeBool(_mGetSearching, tw) ? 1 : 0);
            h = MixHash(h, GetBoolField(_fRespec, tw) ? 1 : 0);
            if (_fLod != null) { var v = _fLod.GetValue(tw); if (v is int) h = MixHash(h, (int)v); }

            // Class and custom names are strings, so their value hash is used rather than
            // identity.
            var cs = _fClassShown != null ? _fClassShown.GetValue(tw) as string : null;
            h = MixHash(h, cs != null ? cs.GetHashCode() : 0);
            var cus = _fCustomShown != null ? _fCustomShown.GetValue(tw) as string : null;
            h = MixHash(h, cus != null ? cus.GetHashCode() : 0);
            h = MixHash(h, _fTileList != null ? GetCollectionCount(_fTileList.GetValue(tw)) : 0);

            return h;
        }

        /// <summary>
        /// Same scheme as the passive fingerprint, applied to the static craft progress object, the
        /// window's craft points and taken count, and the search state. OpenNowPostfix compares its
        /// result to decide whether to set craftStateDirty.
        /// </summary>
        private static long ComputeCraftFingerprint(object tw)
        {
            long h = unchecked((long)14695981039346656037UL);
            // get_Craft is static, so the progress object comes from the type, not from the
            // window.
            var cpr = _mGetCraft != null ? _mGetCraft.Invoke(null, null) : null;
            h = MixHash(h, cpr != null ? RuntimeHelpers.GetHashCode(cpr) : 0);
            if (cpr != null)
            {
                if (_fCraftLevel != null) { var v = _fCraftLevel.GetValue(cpr); if (v is int) h = MixHash(h, (int)v); }
                if (_fCraftXp != null) { var v = _fCraftXp.GetValue(cpr); if (v is float) h = MixHash(h, (int)((float)v * 10)); }
                if (_fCraftVersion != null) { var v = _fCraftVersion.GetValue(cpr); if (v is int) h = MixHash(h, (int)v); }
                if (_fCraftTakenSet != null) h = MixHash(h, GetCollectionCount(_fCraftTakenSet.GetValue(cpr)));
                if (_fCraftOpenedSet != null) h = MixHash(h, GetCollectionCount(_fCraftOpenedSet.GetValue(cpr)));
                if (_fCraftPaidAreasSet != null) h = MixHash(h, GetCollectionCount(_fCraftPaidAreasSet.GetValue(cpr)));
                if (_mCraftQuestPoints != null) { var v = _mCraftQuestPoints.Invoke(cpr, null); if (v is int) h = MixHash(h, (int)v); }
            }

            // NoFog is a static getter on the craft progress type.
            h = MixHash(h, InvokeBool(_mCraftNoFog, null) ? 1 : 0);
            // CraftPointsLeft is read from the window instance, while the other craft values come
            // from the progress object.
            if (_mGetCraftPointsLeft != null) { var v = _mGetCraftPointsLeft.Invoke(tw, null); if (v is int) h = MixHash(h, (int)v); }
            if (_fCraftTaken != null) h = MixHash(h, GetCollectionCount(_fCraftTaken.GetValue(tw)));
            h = MixHash(h, InvokeBool(_mGetSearching, tw) ? 1 : 0);

            return h;
        }

        // --- Lifecycle ---

        private static void DemolishPrefix()
        {
            // Set before Demolish runs so every hook that fires during teardown leaves the
            // original behaviour alone.
            _inDemolish = true;
        }

        /// <summary>
        /// As a finalizer this runs even when Demolish throws. Returning __exception rethrows it
        /// unchanged after the flag and caches are reset.
        /// </summary>
        private static Exception DemolishFinalizer(Exception __exception)
        {
            _inDemolish = false;
            ResetCaches();
            return __exception;
        }

        /// <summary>
        /// Flags reset first, so stale values from a previous Close never leak in. __state tells
        /// CloseFinalizer whether this call preserved the craft subtree. Preserving needs craft
        /// mode on, no build in progress and an existing craftRoot.
        /// </summary>
        private static void ClosePrefix(object __instance, out bool __state)
        {
            // Defaults to false on every early return so CloseFinalizer does nothing
            // craft-specific.
            __state = false;
            _inClose = false;
            _closeHadPending = false;
            _preserveCraftOnClose = false;
            if (!IsEnabled() || _inDemolish)
                return;
            if (__instance == null)
                return;

            try
            {
                _inClose = true;
                // Pending selections are noted before Close can clear them; CloseFinalizer uses
                // this to decide which dirty flags to keep.
                _closeHadPending = HasAnyPendingSelections(__instance);
                var cm = GetBoolField(_fCraftMode, __instance);
                var bld = GetBoolField(_fCraftBuilding, __instance);
                var crRoot = _fCraftRoot != null ? _fCraftRoot.GetValue(__instance) as UnityEngine.Object : null;

                // Preserving is only safe when the craft subtree is fully built; during a build or
                // without a craftRoot, Close runs its normal teardown.
                if (cm && !bld && crRoot != null)
                {
                    _preserveCraftOnClose = true;
                    __state = true;
                }
            }
            catch
            {
                // On any reflection failure all flags fall back to false so Close runs its normal
                // path.
                _inClose = false;
                _preserveCraftOnClose = false;
                __state = false;
            }
        }

        /// <summary>
        /// Reads and clears the shared flags before doing any work, so they are reset even if the
        /// work below throws.
        /// </summary>
        private static Exception CloseFinalizer(object __instance, bool __state, Exception __exception)
        {
            var hadPending = _closeHadPending;
            _inClose = false;
            _closeHadPending = false;
            _preserveCraftOnClose = false;

            if (__instance != null)
            {
                try
                {
                    // After a preserved craft close, craftResume is turned off so the craft view
                    // is not resumed automatically. craftStateDirty is cleared so the next open
                    // does not rebuild, unless pending selections were discarded, which needs a
                    // redraw.
                    if (__state)
                    {
                        if (_fCraftResume != null) _fCraftResume.SetValue(__instance, false);
                        if (!hadPending && _fCraftStateDirty != null) _fCraftStateDirty.SetValue(__instance, false);
                    }
                    else if (hadPending)
                    {
                        // In passive mode, pending selections present at close make the saved
                        // passive fingerprint unreliable, so it is dropped and the next OpenNow
                        // repaints all tiles.
                        _hasPassiveStateSig = false;
                    }
                }
                catch { }
            }

            // Returning the caught exception unchanged preserves Close's original failure
            // behaviour.
            return __exception;
        }

        /// <summary>
        /// Only intercepts SetCraftMode(false) issued from inside a preserving Close. Instead of
        /// destroying the craft subtree, it clears pending picks, the confirm bar, the search list
        /// and tooltips, then skips the original. Any other call, including SetCraftMode(true),
        /// runs normally.
        /// </summary>
        private static bool SetCraftModePrefix(object __instance, bool __0)
        {
            // __0 is the requested mode; true means entering craft mode, which is always left to
            // the original.
            if (!_preserveCraftOnClose || __0 || _inDemolish || !IsEnabled() || __instance == null)
                return true;

            try
            {
                // The fog must exist before CraftClosePending is called, so it is checked as a
                // Unity object, which also treats a destroyed fog as null.
                if (_fCraftFog != null && _mCraftClosePending != null)
                {
                    var fog = _fCraftFog.GetValue(__instance) as UnityEngine.Object;
                    if (fog != null) _mCraftClosePending.Invoke(__instance, null);
                }

                // pendingAdd is cleared through the selection type's own Clear because it is not a
                // standard collection.
                if (_fPendingAdd != null && _mOrderedClear != null)
                {
                    var pa = _fPendingAdd.GetValue(__instance);
                    if (pa != null) _mOrderedClear.Invoke(pa, null);
                }
                if (_fPendingChoice != null)
                {
                    var d = _fPendingChoice.GetValue(__instance) as IDictionary;
                    if (d != null) d.Clear();
                }
                if (_fRefundSel != null)
                {
                    var hs = _fRefundSel.GetValue(__instance) as HashSet<string>;
                    if (hs != null) hs.Clear();
                }
                if (_fSwitchOpt != null)
                {
                    var d = _fSwitchOpt.GetValue(__instance) as IDictionary;
                    if (d != null) d.Clear();
                }
                if (_fPendingAreas != null)
                {
                    var hs = _fPendingAreas.GetValue(__instance) as HashSet<string>;
                    if (hs != null) hs.Clear();
                }
                if (_fConfirmBar != null)
                {
                    var bar = _fConfirmBar.GetValue(__instance) as GameObject;
                    if (bar != null) bar.SetActive(false);
                }
                // ClearConfirmation runs after the confirm bar is hidden, so confirmation state
                // and bar visibility end up consistent.
                if (_mClearConfirmation != null) _mClearConfirmation.Invoke(__instance, null);
                if (_fCraftSearchList != null) _fCraftSearchList.SetValue(__instance, null);
                if (_mHideTooltip != null) _mHideTooltip.Invoke(__instance, null);
                if (_mCraftTipHide != null) _mCraftTipHide.Invoke(__instance, null);

                // Returning false skips the original SetCraftMode(false), which keeps craftRoot
                // and its children alive for the next open.
                return false;
            }
            catch
            {
                // If any clearing step throws, the original runs and performs a full teardown
                // instead.
                return true;
            }
        }

        /// <summary>
        /// Saves a fingerprint of whichever mode was just entered while the window is open, so the
        /// next OpenNow has a baseline. It is skipped during Close and Demolish, where the mode
        /// switch is part of teardown.
        /// </summary>
        private static void SetCraftModePostfix(object __instance, bool __0)
        {
            // Harmony still runs postfixes when a prefix skipped the original, so the _inClose
            // check stops the swallowed close-time call from saving a fingerprint.
            if (_inClose || _inDemolish || !IsEnabled() || __instance == null)
                return;
            try
            {
                // With the window closed there is no visible state worth saving.
                if (!InvokeBool(_mGetIsOpen, null))
                    return;
                if (__0)
                {
                    _lastCraftStateSig = ComputeCraftFingerprint(__instance);
                    _hasCraftStateSig = true;
                }
                else
                {
                    _lastPassiveStateSig = ComputePassiveFingerprint(__instance);
                    _hasPassiveStateSig = true;
                }
            }
            catch { }
        }

        // --- OpenNow / Refresh unchanged-state skip ---

        private static void OpenNowPrefix(object __instance)
        {
            // Clears all three flags before anything else, so an earlier OpenNow that never
            // reached its postfix cannot leave a skip in force.
            _inOpenNow = false;
            _wasFirstOpen = false;
            _skipUnchangedTileRepaint = false;
            if (!IsEnabled() || _inDemolish || __instance == null)
                return;

            try
            {
                _inOpenNow = true;
                _wasFirstOpen = GetBoolField(_fFirstOpen, __instance);
                var cm = GetBoolField(_fCraftMode, __instance);
                var bld = InvokeBool(_mGetBuilding, __instance);
                // The skip only applies to passive mode when no build is running, this is not the
                // first open, and a fingerprint was saved earlier.
                if (!cm && !bld && !_wasFirstOpen && _hasPassiveStateSig)
                {
                    var sig = ComputePassiveFingerprint(__instance);
                    // An equal fingerprint means tiles already show the current state, so marking
                    // every tile dirty and repainting them can be avoided.
                    if (sig == _lastPassiveStateSig)
                        _skipUnchangedTileRepaint = true;
                }
            }
            catch
            {
                // On failure no skip is taken, and OpenNowPostfix will not treat this call as an
                // OpenNow.
                _inOpenNow = false;
                _skipUnchangedTileRepaint = false;
            }
        }

        /// <summary>
        /// Clears the flags first, so tile hooks outside OpenNow always paint. For passive mode it
        /// saves a new fingerprint. For a preserved craft view it either rebuilds fully or runs the
        /// cheaper refresh calls and updates craftStateDirty.
        /// </summary>
        private static void OpenNowPostfix(object __instance)
        {
            // Copied before clearing so the rest of the method knows whether OpenNowPrefix
            // actually got through its setup.
            var didOpenNow = _inOpenNow;
            _inOpenNow = false;
            _skipUnchangedTileRepaint = false;
            if (!didOpenNow || !IsEnabled() || _inDemolish || __instance == null)
                return;

            try
            {
                if (!InvokeBool(_mGetIsOpen, null))
                    return;
                var cm = GetBoolField(_fCraftMode, __instance);
                // Passive mode only needs a new baseline, and only when no build is running,
                // because a mid-build state would not match the finished tiles.
                if (!cm)
                {
                    if (!InvokeBool(_mGetBuilding, __instance))
                    {
                        _lastPassiveStateSig = ComputePassiveFingerprint(__instance);
                        _hasPassiveStateSig = true;
                    }
                    return;
                }

                // Craft handling below only applies when the craft subtree already exists and is
                // not being built.
                var bld = GetBoolField(_fCraftBuilding, __instance);
                var crRoot = _fCraftRoot != null ? _fCraftRoot.GetValue(__instance) as UnityEngine.Object : null;
                if (bld || crRoot == null)
                    return;

                // Any of the three signals means the preserved subtree no longer matches its
                // source data, owner or view, so refreshing in place is not enough.
                var needsFullRebuild = InvokeBool(_mCraftSourceChanged, null)
                    || InvokeBool(_mGetCraftViewStale, __instance)
                    || InvokeBool(_mGetCraftOwnerChanged, __instance);

                // Dropping the craft fingerprint first means the postfix of the nested
                // SetCraftMode(true) stores a fresh one for the rebuilt view.
                if (needsFullRebuild)
                {
                    _hasCraftStateSig = false;
                    // _preserveCraftOnClose was already reset by CloseFinalizer, so
                    // SetCraftModePrefix lets this false call tear the subtree down. The true call
                    // then builds it again.
                    _mSetCraftMode.Invoke(__instance, new object[] { false });
                    _mSetCraftMode.Invoke(__instance, new object[] { true });
                    return;
                }

                // These calls update points, plaque, tasks, badges, header and tabs on the
                // existing subtree without rebuilding it; each is skipped if its method was not
                // found.
                if (_mOpenEarnedChunks != null) _mOpenEarnedChunks.Invoke(__instance, new object[] { false });
                if (_mUpdateCraftPoints != null) _mUpdateCraftPoints.Invoke(__instance, null);
                if (_mRefreshCraftPlaque != null) _mRefreshCraftPlaque.Invoke(__instance, null);
                if (_mRefreshCraftTasks != null) _mRefreshCraftTasks.Invoke(__instance, null);
                if (_mRefreshCraftBadges != null) _mRefreshCraftBadges.Invoke(__instance, null);
                if (_mCraftHeader != null) _mCraftHeader.Invoke(__instance, null);
                if (_mPaintTabs != null) _mPaintTabs.Invoke(__instance, null);

                // Compared after the refresh calls so the fingerprint reflects any chunks they
                // just opened.
                var sig = ComputeCraftFingerprint(__instance);
                // With no baseline or a changed fingerprint, craftStateDirty is raised so the
                // window's own update repaints the craft view. An unchanged fingerprint leaves the
                // flag as it is.
                if (!_hasCraftStateSig || sig != _lastCraftStateSig)
                {
                    if (_fCraftStateDirty != null) _fCraftStateDirty.SetValue(__instance, true);
                    _lastCraftStateSig = sig;
                    _hasCraftStateSig = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the original Refresh. Any Refresh during Close is skipped, passive
        /// mode always runs the original, and craft mode replaces the full refresh with a cheap
        /// one. Reflection errors fall back to the original.
        /// </summary>
        private static bool RefreshPrefix(object __instance)
        {
            if (!IsEnabled() || _inDemolish || __instance == null)
                return true;

            try
            {
                // A refresh during Close would redraw a window that is about to hide.
                if (_inClose)
                    return false;

                var cm = GetBoolField(_fCraftMode, __instance);
                // Passive mode refreshes normally; the tile hooks and fingerprints handle its
                // cost.
                if (!cm)
                    return true;

                // While a batch is being applied, refreshes are dropped entirely, and the batch is
                // left to finish first.
                if (GetBoolField(_fApplyingBatch, __instance))
                    return false;

                var pg = _fBound != null ? _fBound.GetValue(__instance) : null;
                // Loose jewels are returned even when pg is null or the window is closed, since
                // that call sits before the checks below.
                if (_mJewelsReturnLoose != null)
                    _mJewelsReturnLoose.Invoke(null, new object[] { pg });

                // Without a bound progress object or an open window, only the jewel step above
                // takes effect.
                if (pg == null || !InvokeBool(_mGetIsOpen, null))
                    return false;

                // Only the header and confirm bar are refreshed in craft mode; the craft tiles are
                // handled by OpenNowPostfix and craftStateDirty.
                if (_mCraftHeader != null) _mCraftHeader.Invoke(__instance, null);
                if (_mRefreshConfirmBar != null) _mRefreshConfirmBar.Invoke(__instance, null);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Saves a passive fingerprint after a standalone Refresh so a later unchanged reopen can
        /// skip repainting. Refreshes nested in OpenNow are left to OpenNowPostfix, which saves
        /// after the whole open completes.
        /// </summary>
        private static void RefreshPostfix(object __instance)
        {
            if (_inClose || _inOpenNow || _inDemolish || !IsEnabled() || __instance == null)
                return;
            try
            {
                // Requires passive mode, an open window and no build, the same conditions under
                // which OpenNowPostfix saves a baseline.
                if (!GetBoolField(_fCraftMode, __instance) && InvokeBool(_mGetIsOpen, null) && !InvokeBool(_mGetBuilding, __instance))
                {
                    _lastPassiveStateSig = ComputePassiveFingerprint(__instance);
                    _hasPassiveStateSig = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips MarkTilesDirty, so tiles keep whatever Dirty flag they already
        /// had.
        /// </summary>
        private static bool MarkTilesDirtyPrefix()
        {
            if (_skipUnchangedTileRepaint && IsEnabled())
                return false;
            return true;
        }

        /// <summary>
        /// __0 is the tile. While the skip is active, clean tiles are not repainted but dirty ones
        /// still are. A failed read of Dirty falls through to painting.
        /// </summary>
        private static bool PaintTilePrefix(object __0)
        {
            if (!_skipUnchangedTileRepaint || !IsEnabled() || __0 == null || _fTileDirty == null)
                return true;
            try
            {
                // The cast assumes Dirty is a bool; any cast or read failure is caught and
                // painting goes ahead.
                var dirty = (bool)_fTileDirty.GetValue(__0);
                if (!dirty)
                    return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Stands in for PauseInside. It disables the cached ticking behaviours under the window
        /// and records them in the window's paused list, which ShowPrefix later re-enables. It does
        /// nothing while the window is shown, and defers to the original during builds or when
        /// required members are missing.
        /// </summary>
        private static bool PauseInsidePrefix(object __instance)
        {
            if (!IsEnabled() || _inDemolish || __instance == null)
                return true;

            try
            {
                // A shown window must keep ticking, so the call is dropped rather than passed on.
                if (GetBoolField(_fShown, __instance))
                    return false;

                var root = _fRoot != null ? _fRoot.GetValue(__instance) as GameObject : null;
                // With no root there is nothing to pause, and the original is skipped as well.
                if (root == null)
                    return false;

                // During either build the hierarchy is changing, so a cached scan would be out of
                // date; the original does its own scan.
                if (InvokeBool(_mGetBuilding, __instance) || GetBoolField(_fCraftBuilding, __instance))
                    return true;

                var paused = _fPaused != null ? _fPaused.GetValue(__instance) as List<Behaviour> : null;
                if (paused == null || _mTicks == null || _calvatoAsm == null)
                    return true;

                // Empties the ticker cache when the hierarchy changed, so the block below rescans.
                EnsureComponentCacheValid(__instance, root);

                // The scan runs once per hierarchy shape; later pauses reuse the list and only
                // flip enabled flags.
                if (_cachedTickers == null)
                {
                    var list = new List<Behaviour>(16);
                    // Passing true includes inactive children, so behaviours on hidden objects are
                    // found as well.
                    var all = root.GetComponentsInChildren<MonoBehaviour>(true);
                    if (all != null)
                    {
                        for (var i = 0; i < all.Length; i++)
                        {
                            var mb = all[i];
                            // Graphic components are excluded because disabling them would hide UI
                            // elements rather than stop ticking; destroyed components compare
                            // equal to null and are skipped.
                            if (mb == null || mb is Graphic)
                                continue;
                            var t = mb.GetType();
                            // Only types from the window's own assembly are asked about, which
                            // avoids Ticks calls for engine and other-mod components.
                            if (t.Assembly != _calvatoAsm)
                                continue;
                            // Ticks is called once per component, not once per type, so a scan of
                            // n components costs n reflective calls.
                            var ticks = _mTicks.Invoke(null, new object[] { t });
                            if (ticks is bool && (bool)ticks)
                                list.Add(mb);
                        }
                    }
                    _cachedTickers = list;
                }

                // Only currently enabled behaviours are disabled and recorded, so ShowPrefix
                // re-enables exactly what was paused here and nothing that was already off.
                for (var i = 0; i < _cachedTickers.Count; i++)
                {
                    var b = _cachedTickers[i];
                    if (b != null && b.enabled)
                    {
                        b.enabled = false;
                        paused.Add(b);
                    }
                }

                // Returning false skips the original PauseInside, so behaviours are not disabled
                // twice or added to paused twice.
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Replaces Show(bool) with a direct toggle of the shown flag, canvas and cached
        /// raycasters. On show it re-enables paused behaviours; on hide it pauses them. The
        /// original still runs during builds, on the first show of an inactive root, and whenever a
        /// needed member is missing or an exception occurs.
        /// </summary>
        private static bool ShowPrefix(object __instance, bool __0)
        {
            if (!IsEnabled() || _inDemolish || __instance == null)
                return true;

            try
            {
                var root = _fRoot != null ? _fRoot.GetValue(__instance) as GameObject : null;
                // A missing root skips Show entirely, matching PauseInsidePrefix.
                if (root == null)
                    return false;

                // Builds leave the hierarchy half-formed, so the original Show handles them.
                if (InvokeBool(_mGetBuilding, __instance) || GetBoolField(_fCraftBuilding, __instance))
                    return true;

                // Showing while the root object is inactive falls through to the original.
                if (__0 && !root.activeSelf)
                    return true;

                var mb = __instance as Component;
                if (mb == null)
                    return true;

                var paused = _fPaused != null ? _fPaused.GetValue(__instance) as List<Behaviour> : null;
                if (paused == null)
                    return true;

                EnsureComponentCacheValid(__instance, root);
                // Filled only after EnsureComponentCacheValid, so raycasters added or removed by a
                // hierarchy change are found again.
                if (_cachedRaycasters == null)
                    _cachedRaycasters = mb.GetComponentsInChildren<GraphicRaycaster>(true);

                // shown must change before PauseInside is invoked below, because PauseInsidePrefix
                // returns early while shown is true.
                _fShown.SetValue(__instance, __0);

                // Moving the version text to the last sibling makes it draw above the other
                // children of its parent in Unity UI.
                if (__0 && _fVersionText != null)
                {
                    var ver = _fVersionText.GetValue(__instance) as Component;
                    if (ver != null) ver.transform.SetAsLastSibling();
                }

                var canvas = _fCanvas != null ? _fCanvas.GetValue(__instance) as Canvas : null;
                // Turning off the Canvas stops drawing without deactivating the objects, so
                // reopening does not rerun their enable logic.
                if (canvas != null) canvas.enabled = __0;

                if (_cachedRaycasters != null)
                {
                    for (var i = 0; i < _cachedRaycasters.Length; i++)
                    {
                        var gr = _cachedRaycasters[i];
                        if (gr != null) gr.enabled = __0;
                    }
                }

                // The paused list is emptied after re-enabling, so a later hide starts with an
                // empty list and nothing is enabled twice.
                if (__0)
                {
                    for (var i = 0; i < paused.Count; i++)
                    {
                        var b = paused[i];
                        if (b != null) b.enabled = true;
                    }
                    paused.Clear();
                }
                else
                {
                    // Calls through the patched PauseInside, so the cached ticker list is used
                    // because shown is already false.
                    _mPauseInside.Invoke(__instance, null);
                    var es = EventSystem.current;
                    // If the selected UI object is inside the window, selection is cleared so
                    // keyboard or gamepad input does not keep targeting a hidden control.
                    if (es != null && es.currentSelectedGameObject != null
                        && es.currentSelectedGameObject.transform.IsChildOf(mb.transform))
                    {
                        es.SetSelectedGameObject(null);
                    }
                }

                return false;
            }
            catch
            {
                // Any failure, including a missing shown field, falls back to the original Show.
                return true;
            }
        }
    }
}
