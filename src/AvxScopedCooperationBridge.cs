/*
 * Lets the AVX add-on keep its optimizations on when the only patches on the game methods it
 * watches come from a fixed list of recognized patches. ApplyDynamicPatches reads the config
 * switches and resolves the game methods. It also checks the other add-ons' patch bodies through
 * reflection and IL. It then hooks either AVX's per-patch approval method or its legacy inspection
 * method, and wraps each chosen AVX refresh method with a prefix and a finalizer. Each prefix sets
 * a thread-static scope bit, so the approval hook whitelists patches only while that refresh runs,
 * and the finalizer restores the previous mask; when the refresh never reached the approval hook,
 * the finalizer repeats the compatibility check itself and writes the result into the AVX
 * instance's fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace MeldaDex
{
    /// <summary>
    /// Static state here is filled by ApplyDynamicPatches and OnAllPluginsStarted and read by the
    /// Harmony callbacks on every hooked AVX refresh.
    /// </summary>
    public static class AvxScopedCooperationBridge
    {
        /// <summary>
        /// Scope bits are distinct powers of two, so several can be OR-ed into _activeScopeMask
        /// when one hooked refresh runs inside another; each bit also selects the prefix and
        /// finalizer pair in HookScopedRefresh.
        /// </summary>
        private const int ScopeTerrain = 1;
        private const int ScopeGrassGround = 2;
        private const int ScopeDungeonRooms = 4;
        private const int ScopeSceneCreation = 8;
        private const int ScopeSceneRemoval = 16;

        /// <summary>
        /// Harmony owner IDs, compared by exact string equality with Patch.owner in
        /// IsWhitelistedPatch; OwnerGpuGrass is also used as the full type name searched for in the
        /// loaded assemblies.
        /// </summary>
        private const string OwnerGpuGrass = "ValheimMods.Shared.GpuGrass";
        private const string OwnerHdTerrain = "Badgers.ValheimHDTerrain";
        private const string OwnerHdTextures = "Badgers.HDValheimTextures";
        private const string OwnerWiresAcoustics = "wire.valheim.acoustics";
        private const string OwnerFarLandsPieces = "ru.ivest.farlands.pieces";
        /// <summary>
        /// OwnerSelf lets this plugin's own transpiler and prefix on the ZNetScene methods pass the
        /// scene scopes.
        /// </summary>
        private const string OwnerSelf = Plugin.PluginGuid;

        /// <summary>
        /// Per thread, so a refresh on one thread never widens the whitelist for checks on another;
        /// zero means no scoped refresh is running, and both postfixes then return at once.
        /// </summary>
        [ThreadStatic] private static int _activeScopeMask;
        /// <summary>
        /// Set by either postfix whenever AVX consults it during a scoped refresh, even if nothing
        /// was changed; the terrain, grass and dungeon finalizers read it to decide whether the
        /// inlined fallback check is needed.
        /// </summary>
        [ThreadStatic] private static bool _inspectHitDuringRefresh;

        /// <summary>
        /// Result of VerifyDungeonPlaceRoomIlCoexistence; while it is false the dungeon scope hooks
        /// no refresh and never treats PlaceRoom as eligible.
        /// </summary>
        private static bool _dungeonIlVerified = false;
        private static bool _gpuGrassForgetSyncVerified = false;
        /// <summary>
        /// True when GpuGrass has no build prefix or its prefix returns void; grass-ground
        /// cooperation is hooked only in that case or when GpuGrass is absent.
        /// </summary>
        private static bool _gpuGrassBuildReturnsVoid = false;
        private static bool _gpuGrassFound = false;
        private static bool _farLandsPiecesFound = false;
        private static bool _hdTerrainFound = false;
        private static bool _wiresAcousticsFound = false;

        /// <summary>
        /// Game methods resolved with exact signatures in ResolveGameTargetMethods; a null entry
        /// never matches in SameMethod, so the whitelist rules that use it stop applying.
        /// </summary>
        private static MethodBase _hmOnDisable;
        private static MethodBase _hmRegenerate;
        private static MethodBase _hmPaintCleared;
        private static MethodBase _hmAwake;
        private static MethodBase _hmInitialize;
        private static MethodBase _clutterGenerateVegPatch;
        private static MethodBase _dungeonPlaceRoom5;
        private static MethodBase _znsCreateObject;
        private static MethodBase _znsCreateObjectsSorted;
        private static MethodBase _znsRemoveObjects;

        /// <summary>
        /// Becomes true only once _gpuGrassFound and _hdTerrainFound are both set, so resolution is
        /// retried on later near-terrain refreshes and in OnAllPluginsStarted until both groups are
        /// found.
        /// </summary>
        private static bool _observerMethodsResolved = false;
        /// <summary>
        /// Patch methods from other add-ons that NearTerrainRefreshPrefix copies into the AVX
        /// observer set on each refresh; duplicates are kept out when adding.
        /// </summary>
        private static readonly List<MethodInfo> _verifiedTerrainObserverMethods = new List<MethodInfo>(6);
        private static FieldInfo _nearTerrainObserversField;
        /// <summary>
        /// Cleared when the GpuGrass paint and regenerate postfixes do anything other than a single
        /// Forget call, which keeps TerrainModifierBatch unhooked.
        /// </summary>
        private static bool _terrainModifierBatchAllowed = true;

        /// <summary>
        /// Field handles for one AVX refresh type, looked up by name in HookScopedRefresh; any
        /// handle may be null when the type lacks that field, and RunInlinedInspectFallback chooses
        /// its path by which handles are present.
        /// </summary>
        private sealed class FallbackTypeInfo
        {
            public FieldInfo CompatibleField;
            public FieldInfo GroundCompatibleField;
            public FieldInfo MaskCompatibleField;
            public FieldInfo GroundFailedField;
            public FieldInfo MaskFailedField;
            public FieldInfo MethodsDictField;
            public FieldInfo WatchedArrayField;
            public FieldInfo PinsArrayField;
            public FieldInfo MethodsArrayField;
        }

        /// <summary>
        /// Keyed by the AVX type whose refresh was hooked; the finalizers find the entry again
        /// through __originalMethod.DeclaringType.
        /// </summary>
        private static readonly Dictionary<Type, FallbackTypeInfo> _fallbackCache = new Dictionary<Type, FallbackTypeInfo>();

        /// <summary>
        /// Entry point, given the loaded AVX assembly and this plugin's Harmony instance. Method
        /// resolution and the IL checks must run before any hook, because the flags they set decide
        /// which refresh methods get patched. An exception is logged as a warning, and any hooks
        /// already applied stay in place.
        /// </summary>
        internal static void ApplyDynamicPatches(Assembly avxAssembly, Harmony harmony)
        {
            if (avxAssembly == null || harmony == null) return;

            try
            {
                // A config entry that was never bound reads as off.
                bool wantsTerrain = Plugin.ConfigEnableAvxTerrainCoop != null && Plugin.ConfigEnableAvxTerrainCoop.Value;
                bool wantsGrassGround = Plugin.ConfigEnableAvxGrassGroundCoop != null && Plugin.ConfigEnableAvxGrassGroundCoop.Value;
                bool wantsDungeonRooms = Plugin.ConfigEnableAvxDungeonRoomCoop != null && Plugin.ConfigEnableAvxDungeonRoomCoop.Value;
                bool wantsDungeonStreaming = Plugin.ConfigEnableAvxDungeonStreamingCoop != null && Plugin.ConfigEnableAvxDungeonStreamingCoop.Value;
                bool wantsSceneCreation = Plugin.ConfigEnableAvxSceneCreationCoop != null && Plugin.ConfigEnableAvxSceneCreationCoop.Value;
                bool wantsSceneRemoval = Plugin.ConfigEnableAvxSceneRemovalCoop != null && Plugin.ConfigEnableAvxSceneRemovalCoop.Value;

                // Dungeon streaming alone does not count here; its budget refresh is hooked only
                // together with a successful dungeon-rooms hook.
                if (!wantsTerrain && !wantsGrassGround && !wantsDungeonRooms && !wantsSceneCreation && !wantsSceneRemoval)
                    return;

                // Observer resolution and both GpuGrass checks run whatever scopes are wanted,
                // because the grass flags feed the needStatePatch test below.
                ResolveGameTargetMethods();
                ResolvePassiveObserverMethods();
                VerifyGpuGrassPaintMaskSync();
                VerifyGpuGrassBuildPrefix();

                if (wantsDungeonRooms)
                {
                    _dungeonIlVerified = VerifyDungeonPlaceRoomIlCoexistence();
                    if (!_dungeonIlVerified && Plugin.Log != null)
                        Plugin.Log.LogWarning("[AvxCooperation] DungeonGenerator.PlaceRoom IL verification failed; standing down DungeonRoomComponents cooperation.");
                }

                // Grass-ground counts only when GpuGrass is absent or its build prefix returns
                // void, and dungeon rooms counts only when the PlaceRoom IL passed verification;
                // if no scope remains, no AVX method is patched.
                bool needStatePatch = wantsTerrain || (wantsGrassGround && (!_gpuGrassFound || _gpuGrassBuildReturnsVoid)) || (wantsDungeonRooms && _dungeonIlVerified) || wantsSceneCreation || wantsSceneRemoval;
                if (!needStatePatch) return;

                // The per-patch approval method is preferred, and the legacy inspection method is
                // used only when it is missing. With neither method present there is nothing to
                // whitelist through, so cooperation stands down.
                MethodInfo allowedMethod = FindPatchCompatibilityAllowedMethod(avxAssembly);
                string entryMode;
                if (allowedMethod != null)
                {
                    // Priority.Last makes this postfix see AVX's verdict after other postfixes,
                    // and it can only turn a refusal into an approval.
                    var allowedPost = new HarmonyMethod(typeof(AvxScopedCooperationBridge).GetMethod("AllowedPostfix", BindingFlags.Static | BindingFlags.NonPublic)) { priority = HarmonyLib.Priority.Last };
                    harmony.Patch(allowedMethod, postfix: allowedPost);
                    entryMode = "PatchCompatibility.Allowed (AVX 1.1.27+)";
                }
                else
                {
                    // Legacy path: the postfix rewrites the Patches list returned by
                    // Inspect(MethodBase) instead of a single yes or no.
                    Type guardType = avxAssembly.GetType("ValheimAccel.Managed.OptimizationPatchGuard");
                    MethodInfo inspectTarget = guardType != null ? guardType.GetMethod("Inspect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(MethodBase) }, null) : null;
                    if (inspectTarget == null)
                    {
                        if (Plugin.Log != null)
                            Plugin.Log.LogWarning("[AvxCooperation] Neither PatchCompatibility.Allowed nor OptimizationPatchGuard.Inspect found; standing down scoped cooperation.");
                        return;
                    }
                    var inspectPost = new HarmonyMethod(typeof(AvxScopedCooperationBridge).GetMethod("InspectPostfix", BindingFlags.Static | BindingFlags.NonPublic)) { priority = HarmonyLib.Priority.Last };
                    harmony.Patch(inspectTarget, postfix: inspectPost);
                    entryMode = "OptimizationPatchGuard.Inspect (legacy AVX)";
                }

                if (wantsTerrain)
                {
                    List<string> terrainRefreshed = new List<string>(5);
                    // Only NearTerrainRebuilds passes isNearTerrain, which captures its
                    // upscalerObservers field and selects the prefix that feeds the observer
                    // methods.
                    if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.NearTerrainRebuilds", "RefreshCompatibility", ScopeTerrain, true)) terrainRefreshed.Add("NearTerrainRebuilds");
                    if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.TerrainModifierCache", "RefreshCompatibility", ScopeTerrain, false)) terrainRefreshed.Add("TerrainModifierCache");
                    // Skipped when the GpuGrass paint and regenerate postfixes were not shown to
                    // call only Forget.
                    if (_terrainModifierBatchAllowed && HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.TerrainModifierBatch", "Refresh", ScopeTerrain, false)) terrainRefreshed.Add("TerrainModifierBatch");
                    if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.FastSupportCallbacks", "Refresh", ScopeTerrain, false)) terrainRefreshed.Add("FastSupportCallbacks");
                    if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.TerrainNotificationBounds", "Refresh", ScopeTerrain, false)) terrainRefreshed.Add("TerrainNotificationBounds");

                    if (terrainRefreshed.Count > 0 && Plugin.Log != null)
                    {
                        // The log suffix says whether the Forget-only check passed or
                        // TerrainModifierBatch was left out; it is empty when GpuGrass was not
                        // found.
                        string gpuNote = _gpuGrassFound ? (_gpuGrassForgetSyncVerified ? " (GpuGrass Forget sync verified)" : " (TerrainModifierBatch conservative)") : "";
                        Plugin.Log.LogInfo("[AvxCooperation] Enabled terrain cooperation (" + string.Join(", ", terrainRefreshed.ToArray()) + ") via " + entryMode + gpuNote + ".");
                    }
                }

                if (wantsGrassGround)
                {
                    if (!_gpuGrassFound || _gpuGrassBuildReturnsVoid)
                    {
                        if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.GrassGroundSampling", "Refresh", ScopeGrassGround, false))
                        {
                            if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Enabled GrassGroundSampling cooperation.");
                        }
                    }
                }

                if (wantsDungeonRooms && _dungeonIlVerified)
                {
                    if (HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.DungeonRoomComponents", "Refresh", ScopeDungeonRooms, false))
                    {
                        // The streaming budget refresh shares the dungeon-rooms scope bit, so it
                        // whitelists the same PlaceRoom patches.
                        if (wantsDungeonStreaming) HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.DungeonSpawnBudget", "RefreshCompatibility", ScopeDungeonRooms, false);
                        if (Plugin.Log != null) Plugin.Log.LogInfo("[AvxCooperation] Enabled DungeonRoomComponents cooperation (disjoint PlaceRoom IL verified).");
                    }
                }

                List<string> scopedRefreshed = new List<string>(2);
                if (wantsSceneCreation && HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.SceneCreationBudget", "Refresh", ScopeSceneCreation, false)) scopedRefreshed.Add("SceneCreationBudget");
                if (wantsSceneRemoval && HookScopedRefresh(avxAssembly, harmony, "ValheimAccel.Managed.SceneRemovalBudget", "Refresh", ScopeSceneRemoval, false)) scopedRefreshed.Add("SceneRemovalBudget");

                if (scopedRefreshed.Count > 0 && Plugin.Log != null)
                    Plugin.Log.LogInfo("[AvxCooperation] Enabled scoped streaming cooperation (" + string.Join(", ", scopedRefreshed.ToArray()) + ") via " + entryMode + " (farLandsDetected=" + _farLandsPiecesFound + ").");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[AvxCooperation] Scoped cooperation notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans the methods instead of calling GetMethod by signature, so extra trailing
        /// parameters are tolerated. The first static Allowed returning bool whose first three
        /// parameters are MethodBase, Patch and HarmonyPatchType is returned. Returns null when the
        /// type or such an overload is missing.
        /// </summary>
        private static MethodInfo FindPatchCompatibilityAllowedMethod(Assembly avxAssembly)
        {
            if (avxAssembly == null) return null;
            Type type = avxAssembly.GetType("ValheimAccel.Managed.PatchCompatibility");
            if (type == null) return null;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (m.Name != "Allowed" || m.ReturnType != typeof(bool)) continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length >= 3 && p[0].ParameterType == typeof(MethodBase) && p[1].ParameterType == typeof(Patch) && p[2].ParameterType == typeof(HarmonyPatchType))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Second pass after every plugin has started, for assemblies that were not yet loaded when
        /// ApplyDynamicPatches ran; any exception is swallowed.
        /// </summary>
        internal static void OnAllPluginsStarted()
        {
            try
            {
                if (!_observerMethodsResolved) ResolvePassiveObserverMethods();
                if (!_gpuGrassFound)
                {
                    VerifyGpuGrassPaintMaskSync();
                    VerifyGpuGrassBuildPrefix();
                }
            }
            catch { }
        }

        /// <summary>
        /// Every lookup uses the game method's exact parameter list, so a changed signature yields
        /// null instead of a different overload.
        /// </summary>
        private static void ResolveGameTargetMethods()
        {
            var instanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type heightmapT = typeof(Heightmap);
            _hmOnDisable = heightmapT.GetMethod("OnDisable", instanceFlags, null, Type.EmptyTypes, null);
            _hmRegenerate = heightmapT.GetMethod("Regenerate", instanceFlags, null, Type.EmptyTypes, null);
            // PaintCleared is matched only by its six-parameter overload.
            _hmPaintCleared = heightmapT.GetMethod("PaintCleared", instanceFlags, null, new[] { typeof(Vector3), typeof(float), typeof(TerrainModifier.PaintType), typeof(bool), typeof(bool), typeof(float) }, null);
            _hmAwake = heightmapT.GetMethod("Awake", instanceFlags, null, Type.EmptyTypes, null);
            _hmInitialize = heightmapT.GetMethod("Initialize", instanceFlags, null, Type.EmptyTypes, null);

            _clutterGenerateVegPatch = typeof(ClutterSystem).GetMethod("GenerateVegPatch", instanceFlags, null, new[] { typeof(Vector2Int), typeof(float) }, null);
            _dungeonPlaceRoom5 = typeof(DungeonGenerator).GetMethod("PlaceRoom", instanceFlags, null, new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) }, null);

            Type znsT = typeof(ZNetScene);
            _znsCreateObject = znsT.GetMethod("CreateObject", instanceFlags, null, new[] { typeof(ZDO) }, null);
            // The third parameter of CreateObjectsSorted is a by-ref int, hence MakeByRefType.
            _znsCreateObjectsSorted = znsT.GetMethod("CreateObjectsSorted", instanceFlags, null, new[] { typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType() }, null);
            _znsRemoveObjects = znsT.GetMethod("RemoveObjects", instanceFlags, null, new[] { typeof(List<ZDO>), typeof(List<ZDO>) }, null);
        }

        /// <summary>
        /// Clears and rebuilds the observer list on each call by scanning all loaded assemblies by
        /// simple name, collecting the known patch methods and setting the presence flags. The
        /// found flags only ever go from false to true here.
        /// </summary>
        private static void ResolvePassiveObserverMethods()
        {
            _verifiedTerrainObserverMethods.Clear();
            var publicStaticNonPublic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                Assembly asm = loaded[i];
                string name = asm.GetName().Name;
                if (name == "FarLands")
                {
                    Type gpuType = asm.GetType(OwnerGpuGrass);
                    if (gpuType != null)
                    {
                        _gpuGrassFound = true;
                        AddNestedMethod(gpuType, "Patch_HeightmapOff", "Postfix", publicStaticNonPublic);
                        AddNestedMethod(gpuType, "Patch_Regenerate", "Postfix", publicStaticNonPublic);
                        AddNestedMethod(gpuType, "Patch_PaintCleared", "Postfix", publicStaticNonPublic);
                    }
                    // This presence flag appears only in the scene-creation log line; whitelisting
                    // the CreateObject postfix does not depend on it.
                    if (asm.GetType("FarLands.InstanceCreated") != null) _farLandsPiecesFound = true;
                }
                else if (name == "ValheimHDTerrain")
                {
                    Type hdType = asm.GetType("ValheimHDTerrain.HarmonyPatches");
                    if (hdType != null)
                    {
                        _hdTerrainFound = true;
                        AddNestedMethod(hdType, "HeightMap_Awake", "Prefix", publicStaticNonPublic);
                        AddNestedMethod(hdType, "Heightmap_Initialize", "Postfix", publicStaticNonPublic);
                    }
                }
                else if (name == "WiresAcoustics")
                {
                    // Only presence is recorded; VerifyDungeonPlaceRoomIlCoexistence uses it to
                    // decide whether to inspect the AtDungeonRoom patch class.
                    if (asm.GetType("WiresAcoustics.Spawned") != null) _wiresAcousticsFound = true;
                }
            }

            // With only one of the two groups found, the flag stays false and the next call
            // rescans.
            if (_gpuGrassFound && _hdTerrainFound) _observerMethodsResolved = true;
        }

        /// <summary>
        /// Returns the first method with the name in reflection order and ignores overloads. A null
        /// type or empty name gives null, so callers can pass the result of a nested-type lookup
        /// without checking it first.
        /// </summary>
        private static MethodInfo FindFirstMethodByName(Type type, string methodName, BindingFlags flags)
        {
            if (type == null || string.IsNullOrEmpty(methodName)) return null;
            MethodInfo[] methods = type.GetMethods(flags);
            for (int i = 0; i < methods.Length; i++) if (methods[i].Name == methodName) return methods[i];
            return null;
        }

        /// <summary>
        /// Reflection can return distinct MethodBase objects for one method, so when the reference
        /// and Equals comparisons fail, matching module and metadata token identify the same
        /// definition. Two nulls count as the same.
        /// </summary>
        private static bool SameMethod(MethodBase a, MethodBase b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Equals(b)) return true;
            return a.Module == b.Module && a.MetadataToken == b.MetadataToken;
        }

        /// <summary>
        /// Returns without adding anything when the nested patch class or method is absent, so a
        /// partial layout contributes only the methods that exist.
        /// </summary>
        private static void AddNestedMethod(Type parentType, string nestedName, string methodName, BindingFlags flags)
        {
            if (parentType == null) return;
            Type nested = parentType.GetNestedType(nestedName, BindingFlags.Public | BindingFlags.NonPublic);
            if (nested == null) return;
            MethodInfo m = FindFirstMethodByName(nested, methodName, flags);
            if (m != null && !_verifiedTerrainObserverMethods.Contains(m)) _verifiedTerrainObserverMethods.Add(m);
        }

        /// <summary>
        /// Decides whether TerrainModifierBatch may be hooked: both GpuGrass postfixes must call
        /// Forget(Heightmap) and nothing else. When GpuGrass is missing, or any of the three
        /// methods cannot be found, it returns with the batch still allowed and the Forget check
        /// unverified.
        /// </summary>
        private static void VerifyGpuGrassPaintMaskSync()
        {
            _gpuGrassForgetSyncVerified = false;
            _terrainModifierBatchAllowed = true;

            Type gpuType = FindTypeInLoadedAssemblies(OwnerGpuGrass);
            if (gpuType == null) return;
            _gpuGrassFound = true;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            Type paintPatch = gpuType.GetNestedType("Patch_PaintCleared", BindingFlags.Public | BindingFlags.NonPublic);
            Type regenPatch = gpuType.GetNestedType("Patch_Regenerate", BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo postPaint = FindFirstMethodByName(paintPatch, "Postfix", flags);
            MethodInfo postRegen = FindFirstMethodByName(regenPatch, "Postfix", flags);
            MethodInfo forgetMethod = gpuType.GetMethod("Forget", flags, null, new[] { typeof(Heightmap) }, null);

            if (postPaint == null || postRegen == null || forgetMethod == null) return;

            // Any other call in either postfix, or a second Forget call, clears
            // _terrainModifierBatchAllowed.
            if (CallsOnlyTargetMethod(postPaint, forgetMethod) && CallsOnlyTargetMethod(postRegen, forgetMethod))
            {
                _gpuGrassForgetSyncVerified = true;
                _terrainModifierBatchAllowed = true;
            }
            else
            {
                _gpuGrassForgetSyncVerified = false;
                _terrainModifierBatchAllowed = false;
            }
        }

        /// <summary>
        /// Reads the caller's unpatched IL and requires every call or callvirt operand to be
        /// expectedCallee, exactly once. A body of ldarg.0, call Forget, ret gives one match and
        /// true. Adding a logging call returns false at that call, and a body with no calls gives
        /// zero matches and false. Opcodes such as newobj are not counted, and any reflection error
        /// yields false.
        /// </summary>
        private static bool CallsOnlyTargetMethod(MethodInfo caller, MethodInfo expectedCallee)
        {
            try
            {
                List<CodeInstruction> instr = PatchProcessor.GetOriginalInstructions(caller);
                if (instr == null || instr.Count == 0) return false;
                int matches = 0;
                for (int i = 0; i < instr.Count; i++)
                {
                    OpCode op = instr[i].opcode;
                    if (op == OpCodes.Call || op == OpCodes.Callvirt)
                    {
                        MethodBase target = instr[i].operand as MethodBase;
                        if (!SameMethod(target, expectedCallee)) return false;
                        matches++;
                    }
                }
                return matches == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// If GpuGrass has no Patch_Build class, or its Prefix is missing or returns void, the flag
        /// is set true, because a void Harmony prefix cannot skip GenerateVegPatch; a
        /// bool-returning prefix leaves it false.
        /// </summary>
        private static void VerifyGpuGrassBuildPrefix()
        {
            _gpuGrassBuildReturnsVoid = false;
            Type gpuType = FindTypeInLoadedAssemblies(OwnerGpuGrass);
            if (gpuType == null) return;
            _gpuGrassFound = true;

            Type buildPatch = gpuType.GetNestedType("Patch_Build", BindingFlags.Public | BindingFlags.NonPublic);
            if (buildPatch == null)
            {
                _gpuGrassBuildReturnsVoid = true;
                return;
            }

            MethodInfo prefix = FindFirstMethodByName(buildPatch, "Prefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _gpuGrassBuildReturnsVoid = (prefix == null || prefix.ReturnType == typeof(void));
        }

        /// <summary>
        /// Confirms that the unpatched PlaceRoom body has the layout the dungeon whitelist expects.
        /// It needs at least 10 instructions and exactly one ldarg.1, ldflda, call, callvirt,
        /// stloc.0 run. It also needs exactly three generic Utils.GetEnabledComponentsInChildren
        /// calls, all after that run. Any mismatch or exception returns false.
        /// </summary>
        private static bool VerifyDungeonPlaceRoomIlCoexistence()
        {
            try
            {
                if (_dungeonPlaceRoom5 == null) return false;
                List<CodeInstruction> baseline = PatchProcessor.GetOriginalInstructions(_dungeonPlaceRoom5);
                if (baseline == null || baseline.Count < 10) return false;

                int mainBodyStart = -1;
                int initRunCount = 0;
                // The bound keeps i + 4 inside the list, and mainBodyStart records the index of
                // the stloc.0; with the run at indices 3 to 7 it becomes 7, and every component
                // call must then sit at index 8 or later.
                for (int i = 0; i <= baseline.Count - 5; i++)
                {
                    if (baseline[i].opcode == OpCodes.Ldarg_1 && baseline[i + 1].opcode == OpCodes.Ldflda && baseline[i + 2].opcode == OpCodes.Call && baseline[i + 3].opcode == OpCodes.Callvirt && baseline[i + 4].opcode == OpCodes.Stloc_0)
                    {
                        initRunCount++;
                        mainBodyStart = i + 4;
                    }
                }
                if (initRunCount != 1) return false;

                int compCount = 0;
                for (int i = 0; i < baseline.Count; i++)
                {
                    if (baseline[i].opcode == OpCodes.Call)
                    {
                        MethodInfo mi = baseline[i].operand as MethodInfo;
                        if (mi != null && mi.IsGenericMethod && mi.DeclaringType == typeof(Utils) && mi.Name == "GetEnabledComponentsInChildren")
                        {
                            // A component call at or before that store means the body does not
                            // match, so the check fails at once.
                            if (i <= mainBodyStart) return false;
                            compCount++;
                        }
                    }
                }
                if (compCount != 3) return false;

                // A Prefix or Transpiler in the WiresAcoustics AtDungeonRoom class fails the
                // check, because only that class's Postfix is on the PlaceRoom whitelist.
                if (_wiresAcousticsFound)
                {
                    Type wiresType = FindTypeInLoadedAssemblies("WiresAcoustics.Spawned");
                    if (wiresType != null)
                    {
                        Type afterRoom = wiresType.GetNestedType("AtDungeonRoom", BindingFlags.Public | BindingFlags.NonPublic);
                        if (afterRoom != null)
                        {
                            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                            if (FindFirstMethodByName(afterRoom, "Prefix", flags) != null || FindFirstMethodByName(afterRoom, "Transpiler", flags) != null) return false;
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Patches one parameterless AVX instance refresh method with the scope's prefix and
        /// finalizer, and caches the type's field handles for the fallback check. Returns false,
        /// leaving the method unpatched, when the type, the method or a callback is missing.
        /// </summary>
        private static bool HookScopedRefresh(Assembly avxAssembly, Harmony harmony, string typeName, string methodName, int scopeFlag, bool isNearTerrain)
        {
            Type avxType = avxAssembly.GetType(typeName);
            if (avxType == null) return false;

            var instanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            MethodInfo refreshMethod = avxType.GetMethod(methodName, instanceFlags, null, Type.EmptyTypes, null);
            if (refreshMethod == null) return false;

            // Only the near-terrain type has its observer field captured; a later call with
            // isNearTerrain replaces the handle.
            if (isNearTerrain) _nearTerrainObserversField = avxType.GetField("upscalerObservers", instanceFlags);

            FallbackTypeInfo info = new FallbackTypeInfo();
            info.CompatibleField = avxType.GetField("compatible", instanceFlags);
            info.GroundCompatibleField = avxType.GetField("groundCompatible", instanceFlags);
            info.MaskCompatibleField = avxType.GetField("maskCompatible", instanceFlags);
            info.GroundFailedField = avxType.GetField("groundFailed", instanceFlags);
            info.MaskFailedField = avxType.GetField("maskFailed", instanceFlags);
            info.MethodsDictField = avxType.GetField("methods", instanceFlags);
            info.WatchedArrayField = avxType.GetField("watched", instanceFlags);
            info.PinsArrayField = avxType.GetField("pins", instanceFlags);
            // Some refresh types keep their watched methods in a MethodInfo[] named methods; that
            // field moves to MethodsArrayField, so the dictionary path is not tried on it.
            info.MethodsArrayField = (info.MethodsDictField != null && info.MethodsDictField.FieldType == typeof(MethodInfo[])) ? info.MethodsDictField : null;
            if (info.MethodsArrayField != null) info.MethodsDictField = null;
            // Hooking the same type again replaces its cached entry.
            _fallbackCache[avxType] = info;

            string prefixName, finalizerName;
            // ScopeDungeonRooms has no branch of its own and reaches the final else, which both
            // dungeon refreshes use.
            if (scopeFlag == ScopeTerrain) { prefixName = isNearTerrain ? "NearTerrainRefreshPrefix" : "TerrainRefreshPrefix"; finalizerName = "TerrainRefreshFinalizer"; }
            else if (scopeFlag == ScopeGrassGround) { prefixName = "GrassGroundRefreshPrefix"; finalizerName = "GrassGroundRefreshFinalizer"; }
            else if (scopeFlag == ScopeSceneCreation) { prefixName = "SceneCreationRefreshPrefix"; finalizerName = "SceneCreationRefreshFinalizer"; }
            else if (scopeFlag == ScopeSceneRemoval) { prefixName = "SceneRemovalRefreshPrefix"; finalizerName = "SceneRemovalRefreshFinalizer"; }
            else { prefixName = "DungeonRoomsRefreshPrefix"; finalizerName = "DungeonRoomsRefreshFinalizer"; }

            MethodInfo prefix = typeof(AvxScopedCooperationBridge).GetMethod(prefixName, BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo finalizer = typeof(AvxScopedCooperationBridge).GetMethod(finalizerName, BindingFlags.Static | BindingFlags.NonPublic);
            if (prefix == null || finalizer == null) return false;

            // The prefix runs at Priority.First, ahead of default-priority prefixes, and the
            // finalizer runs last. This sets the scope before other callbacks see the call and
            // restores it after them, even when the refresh throws.
            harmony.Patch(refreshMethod, prefix: new HarmonyMethod(prefix) { priority = HarmonyLib.Priority.First }, finalizer: new HarmonyMethod(finalizer) { priority = HarmonyLib.Priority.Last });
            return true;
        }

        /// <summary>
        /// Besides opening the terrain scope, it copies the verified observer methods into the AVX
        /// instance's upscalerObservers set before the refresh runs; HashSet.Add ignores methods
        /// already present. Errors in this step are swallowed, so the scope still opens.
        /// </summary>
        private static void NearTerrainRefreshPrefix(object __instance, out int __state)
        {
            if (__instance != null && _nearTerrainObserversField != null)
            {
                try
                {
                    // Retries resolution until both observer groups have been found.
                    if (!_observerMethodsResolved) ResolvePassiveObserverMethods();
                    HashSet<MethodInfo> set = _nearTerrainObserversField.GetValue(__instance) as HashSet<MethodInfo>;
                    if (set != null)
                    {
                        for (int i = 0; i < _verifiedTerrainObserverMethods.Count; i++) set.Add(_verifiedTerrainObserverMethods[i]);
                    }
                }
                catch { }
            }
            // The caller's mask goes into __state for the finalizer, so nested refreshes restore
            // their caller's bits: an outer mask of 2 becomes 3 here and returns to 2 afterwards.
            // Clearing the hit flag lets the finalizer tell whether AVX consulted the hook during
            // this refresh.
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeTerrain;
        }

        /// <summary>
        /// Same scope handling as NearTerrainRefreshPrefix without the observer step; used by every
        /// terrain refresh except NearTerrainRebuilds.
        /// </summary>
        private static void TerrainRefreshPrefix(out int __state)
        {
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeTerrain;
        }

        /// <summary>
        /// Restores the caller's mask first. Then, for a refresh that returned without an exception
        /// and never reached AllowedPostfix or InspectPostfix, it runs the compatibility check
        /// itself. Returning __exception unchanged passes any exception on.
        /// </summary>
        private static Exception TerrainRefreshFinalizer(Exception __exception, object __instance, MethodBase __originalMethod, int __state)
        {
            _activeScopeMask = __state;
            if (__exception == null && !_inspectHitDuringRefresh && __instance != null && __originalMethod != null) RunInlinedInspectFallback(__instance, __originalMethod.DeclaringType, ScopeTerrain);
            return __exception;
        }

        /// <summary>
        /// Opens the grass-ground scope with the same save-and-set pattern as the terrain prefixes.
        /// </summary>
        private static void GrassGroundRefreshPrefix(out int __state)
        {
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeGrassGround;
        }

        /// <summary>
        /// Same as TerrainRefreshFinalizer, with the fallback check run under the grass-ground bit.
        /// </summary>
        private static Exception GrassGroundRefreshFinalizer(Exception __exception, object __instance, MethodBase __originalMethod, int __state)
        {
            _activeScopeMask = __state;
            if (__exception == null && !_inspectHitDuringRefresh && __instance != null && __originalMethod != null) RunInlinedInspectFallback(__instance, __originalMethod.DeclaringType, ScopeGrassGround);
            return __exception;
        }

        private static void DungeonRoomsRefreshPrefix(out int __state)
        {
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeDungeonRooms;
        }

        /// <summary>
        /// Same as TerrainRefreshFinalizer under the dungeon-rooms bit; the streaming budget
        /// refresh uses it too.
        /// </summary>
        private static Exception DungeonRoomsRefreshFinalizer(Exception __exception, object __instance, MethodBase __originalMethod, int __state)
        {
            _activeScopeMask = __state;
            if (__exception == null && !_inspectHitDuringRefresh && __instance != null && __originalMethod != null) RunInlinedInspectFallback(__instance, __originalMethod.DeclaringType, ScopeDungeonRooms);
            return __exception;
        }

        private static void SceneCreationRefreshPrefix(out int __state)
        {
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeSceneCreation;
        }

        /// <summary>
        /// The scene budgets get no fallback check: the mask is restored and the exception passed
        /// on, so if the approval hook is never reached, AVX's own verdict stands.
        /// </summary>
        private static Exception SceneCreationRefreshFinalizer(Exception __exception, int __state)
        {
            _activeScopeMask = __state;
            return __exception;
        }

        private static void SceneRemovalRefreshPrefix(out int __state)
        {
            __state = _activeScopeMask;
            _inspectHitDuringRefresh = false;
            _activeScopeMask = __state | ScopeSceneRemoval;
        }

        private static Exception SceneRemovalRefreshFinalizer(Exception __exception, int __state)
        {
            _activeScopeMask = __state;
            return __exception;
        }

        /// <summary>
        /// Runs after AVX's per-patch check; the positional parameters are the patched method, the
        /// patch and its kind. Outside any scope it does nothing. Inside a scope it records that
        /// the hook was reached, then changes a refusal to an approval only for a method eligible
        /// in the active scope and a patch on the whitelist.
        /// </summary>
        private static void AllowedPostfix(MethodBase __0, Patch __1, HarmonyPatchType __2, ref bool __result)
        {
            int scope = _activeScopeMask;
            if (scope == 0) return;
            _inspectHitDuringRefresh = true;

            // A patch AVX already approved, or a null method or patch, leaves the result as it is.
            if (__result || __0 == null || __1 == null) return;
            if (!IsMethodEligibleForScope(scope, __0)) return;

            string kind = PatchTypeToKind(__2);
            if (kind != null && IsWhitelistedPatch(scope, __0, kind, __1)) __result = true;
        }

        /// <summary>
        /// Maps Harmony patch kinds to the strings IsWhitelistedPatch compares; any other kind
        /// gives null, which AllowedPostfix treats as not whitelisted.
        /// </summary>
        private static string PatchTypeToKind(HarmonyPatchType kind)
        {
            switch (kind)
            {
                case HarmonyPatchType.Prefix: return "prefix";
                case HarmonyPatchType.Postfix: return "postfix";
                case HarmonyPatchType.Transpiler: return "transpiler";
                case HarmonyPatchType.Finalizer: return "finalizer";
                default: return null;
            }
        }

        /// <summary>
        /// Legacy counterpart of AllowedPostfix. AVX's Inspect returns every patch on the method,
        /// so whitelisted patches are removed and AVX judges only those that remain. A new Patches
        /// object is built only when at least one patch was removed.
        /// </summary>
        private static void InspectPostfix(MethodBase __0, ref Patches __result)
        {
            int scope = _activeScopeMask;
            if (scope == 0) return;
            _inspectHitDuringRefresh = true;

            if (__result == null || __0 == null) return;
            if (!IsMethodEligibleForScope(scope, __0)) return;

            bool changed = false;
            Patch[] prefix = FilterPatchList(__result.Prefixes, scope, __0, "prefix", ref changed);
            Patch[] postfix = FilterPatchList(__result.Postfixes, scope, __0, "postfix", ref changed);
            Patch[] transpiler = FilterPatchList(__result.Transpilers, scope, __0, "transpiler", ref changed);
            Patch[] finalizer = FilterPatchList(__result.Finalizers, scope, __0, "finalizer", ref changed);
            Patch[] innerPrefix = FilterPatchList(__result.InnerPrefixes, scope, __0, "innerprefix", ref changed);
            Patch[] innerPostfix = FilterPatchList(__result.InnerPostfixes, scope, __0, "innerpostfix", ref changed);

            if (changed) __result = new Patches(prefix, postfix, transpiler, finalizer, innerPrefix, innerPostfix);
        }

        /// <summary>
        /// True when the method is a game target for any bit set in the mask; with nested scopes, a
        /// mask of 9 makes the heightmap methods and both ZNetScene creation methods eligible.
        /// </summary>
        private static bool IsMethodEligibleForScope(int scope, MethodBase method)
        {
            if ((scope & ScopeTerrain) != 0)
            {
                if (SameMethod(method, _hmOnDisable) || SameMethod(method, _hmRegenerate) || SameMethod(method, _hmPaintCleared) || SameMethod(method, _hmAwake) || SameMethod(method, _hmInitialize)) return true;
            }
            if ((scope & ScopeGrassGround) != 0 && SameMethod(method, _clutterGenerateVegPatch)) return true;
            if ((scope & ScopeDungeonRooms) != 0 && _dungeonIlVerified && SameMethod(method, _dungeonPlaceRoom5)) return true;
            if ((scope & ScopeSceneCreation) != 0 && (SameMethod(method, _znsCreateObject) || SameMethod(method, _znsCreateObjectsSorted))) return true;
            if ((scope & ScopeSceneRemoval) != 0 && SameMethod(method, _znsRemoveObjects)) return true;
            return false;
        }

        /// <summary>
        /// Returns a new array in every case. The kept list is created at the first whitelisted
        /// patch, and the patches before it are copied in. For example, [A, W, B] with W
        /// whitelisted yields [A, B] and sets anyRemoved. A list with no whitelisted patch is
        /// copied unchanged and anyRemoved is left as passed in; a null or empty source gives an
        /// empty array.
        /// </summary>
        private static Patch[] FilterPatchList(ReadOnlyCollection<Patch> source, int scope, MethodBase targetMethod, string kind, ref bool anyRemoved)
        {
            if (source == null || source.Count == 0) return new Patch[0];
            List<Patch> kept = null;
            int count = source.Count;
            for (int i = 0; i < count; i++)
            {
                Patch p = source[i];
                if (IsWhitelistedPatch(scope, targetMethod, kind, p))
                {
                    // Capacity is count - 1 because at least this patch is dropped.
                    if (kept == null) { kept = new List<Patch>(count - 1); for (int j = 0; j < i; j++) kept.Add(source[j]); }
                    anyRemoved = true;
                }
                else if (kept != null) kept.Add(p);
            }
            if (kept != null) return kept.ToArray();
            Patch[] array = new Patch[count];
            for (int k = 0; k < count; k++) array[k] = source[k];
            return array;
        }

        /// <summary>
        /// A patch is whitelisted only when the target method, patch kind, Harmony owner, patch
        /// method name and declaring type's full name all match one rule for a scope bit in the
        /// mask. Patches with no owner, no patch method or no declaring type never match. Nested
        /// patch classes appear with a plus sign in FullName, as the rules spell them.
        /// </summary>
        private static bool IsWhitelistedPatch(int scope, MethodBase targetMethod, string kind, Patch p)
        {
            if (p == null) return false;
            string owner = p.owner;
            MethodInfo patchMethod = p.PatchMethod;
            if (string.IsNullOrEmpty(owner) || patchMethod == null || patchMethod.DeclaringType == null) return false;
            string patchType = patchMethod.DeclaringType.FullName;

            if ((scope & ScopeTerrain) != 0)
            {
                if (SameMethod(targetMethod, _hmOnDisable) && kind == "postfix" && owner == OwnerGpuGrass && patchMethod.Name == "Postfix" && patchType == "ValheimMods.Shared.GpuGrass+Patch_HeightmapOff") return true;
                if (SameMethod(targetMethod, _hmRegenerate) && kind == "postfix" && owner == OwnerGpuGrass && patchMethod.Name == "Postfix" && patchType == "ValheimMods.Shared.GpuGrass+Patch_Regenerate") return true;
                if (SameMethod(targetMethod, _hmPaintCleared) && kind == "postfix" && owner == OwnerGpuGrass && patchMethod.Name == "Postfix" && patchType == "ValheimMods.Shared.GpuGrass+Patch_PaintCleared") return true;
                if (SameMethod(targetMethod, _hmAwake) && kind == "prefix" && owner == OwnerHdTerrain && patchMethod.Name == "Prefix" && patchType == "ValheimHDTerrain.HarmonyPatches+HeightMap_Awake") return true;
                if (SameMethod(targetMethod, _hmInitialize) && kind == "postfix" && owner == OwnerHdTerrain && patchMethod.Name == "Postfix" && patchType == "ValheimHDTerrain.HarmonyPatches+Heightmap_Initialize") return true;
            }

            if ((scope & ScopeGrassGround) != 0 && SameMethod(targetMethod, _clutterGenerateVegPatch))
            {
                if (owner == OwnerGpuGrass && patchType == "ValheimMods.Shared.GpuGrass+Patch_Build")
                {
                    // Only a void Prefix is accepted, because it cannot skip GenerateVegPatch; a
                    // bool-returning Prefix is rejected even with the right owner and class.
                    if (kind == "prefix" && patchMethod.Name == "Prefix") return patchMethod.ReturnType == typeof(void);
                    if (kind == "postfix" && patchMethod.Name == "Postfix") return true;
                    if (kind == "finalizer" && patchMethod.Name == "Finalizer") return true;
                }
            }

            // Both PlaceRoom rules depend on the IL verification, which is checked here as well as
            // in IsMethodEligibleForScope.
            if ((scope & ScopeDungeonRooms) != 0 && _dungeonIlVerified && SameMethod(targetMethod, _dungeonPlaceRoom5))
            {
                if (kind == "transpiler" && owner == OwnerHdTextures && patchMethod.Name == "Transpiler" && patchType == "NS_HDValheimTextures.HarmonyPatches+DungeonGenerator_PlaceRoom") return true;
                if (kind == "postfix" && owner == OwnerWiresAcoustics && patchMethod.Name == "Postfix" && patchType == "WiresAcoustics.Spawned+AtDungeonRoom") return true;
            }

            if ((scope & ScopeSceneCreation) != 0)
            {
                if (SameMethod(targetMethod, _znsCreateObject) && kind == "postfix" && owner == OwnerFarLandsPieces && patchMethod.Name == "Postfix" && patchType == "FarLands.InstanceCreated" && patchMethod.ReturnType == typeof(void)) return true;
                if (SameMethod(targetMethod, _znsCreateObjectsSorted) && kind == "transpiler" && owner == OwnerSelf && patchMethod.Name == "Transpiler" && patchType == "MeldaDex.ZNetSceneCreateObjectsSortedBridge") return true;
            }

            // Scene removal accepts only this plugin's own prefix on RemoveObjects.
            if ((scope & ScopeSceneRemoval) != 0 && SameMethod(targetMethod, _znsRemoveObjects) && kind == "prefix" && owner == OwnerSelf && patchMethod.Name == "ZNetSceneRemoveObjectsPrefix" && patchType == "MeldaDex.ZNetSceneEvenOddSplitBridge") return true;
            return false;
        }

        /// <summary>
        /// Repeats AVX's compatibility decision for a refresh that did not consult the hooked
        /// postfix. It does nothing when the type has no cached entry or no compatibility field, or
        /// is already compatible. Otherwise it collects the instance's watched methods and marks it
        /// compatible only when none of them has a foreign patch that is off the whitelist.
        /// </summary>
        private static void RunInlinedInspectFallback(object instance, Type type, int scope)
        {
            if (instance == null || type == null) return;
            FallbackTypeInfo info;
            if (!_fallbackCache.TryGetValue(type, out info)) return;

            bool hasSingle = info.CompatibleField != null;
            // Types use either one compatible flag or separate ground and mask flags. A missing
            // split field counts as compatible, so when only maskCompatible exists, a false value
            // there still triggers the check.
            bool hasSplit = (info.GroundCompatibleField != null || info.MaskCompatibleField != null);
            if (!hasSingle && !hasSplit) return;

            try
            {
                if (hasSingle) { if ((bool)info.CompatibleField.GetValue(instance)) return; }
                else { bool gr = info.GroundCompatibleField == null || (bool)info.GroundCompatibleField.GetValue(instance); bool mk = info.MaskCompatibleField == null || (bool)info.MaskCompatibleField.GetValue(instance); if (gr && mk) return; }

                List<MethodBase> list = new List<MethodBase>(16);
                // Only the first present source is read, in the order: methods dictionary, watched
                // array, pins array, methods array; null entries are dropped.
                if (info.MethodsDictField != null) { var dict = info.MethodsDictField.GetValue(instance) as Dictionary<string, MethodInfo>; if (dict != null) foreach (var v in dict.Values) if (v != null) list.Add(v); }
                else if (info.WatchedArrayField != null) { var arr = info.WatchedArrayField.GetValue(instance) as MethodInfo[]; if (arr != null) for (int i = 0; i < arr.Length; i++) if (arr[i] != null) list.Add(arr[i]); }
                else if (info.PinsArrayField != null) { var arr = info.PinsArrayField.GetValue(instance) as MethodInfo[]; if (arr != null) for (int i = 0; i < arr.Length; i++) if (arr[i] != null) list.Add(arr[i]); }
                else if (info.MethodsArrayField != null) { var arr = info.MethodsArrayField.GetValue(instance) as MethodInfo[]; if (arr != null) for (int i = 0; i < arr.Length; i++) if (arr[i] != null) list.Add(arr[i]); }

                // For a TerrainNotificationBounds refresh, Heightmap.Regenerate and the static
                // GetAllHeightmaps and TerrainModifier.GetAllInstances methods are added to the
                // checked list when they can be found.
                if (type.Name == "TerrainNotificationBounds")
                {
                    if (_hmRegenerate != null) list.Add(_hmRegenerate);
                    MethodInfo getHeightmaps = typeof(Heightmap).GetMethod("GetAllHeightmaps", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (getHeightmaps != null) list.Add(getHeightmaps);
                    MethodInfo getMods = typeof(TerrainModifier).GetMethod("GetAllInstances", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (getMods != null) list.Add(getMods);
                }

                // With nothing to check, the instance keeps the values AVX set, and one
                // unwhitelisted foreign patch on any listed method also leaves it unchanged.
                if (list.Count == 0) return;
                for (int i = 0; i < list.Count; i++) if (HasUnwhitelistedForeignPatch(scope, list[i])) return;

                // In the split form each half is set only when its failed field is false or
                // missing, so a half whose groundFailed or maskFailed is true stays incompatible.
                if (hasSingle) info.CompatibleField.SetValue(instance, true);
                else { bool gFail = info.GroundFailedField != null && (bool)info.GroundFailedField.GetValue(instance); bool mFail = info.MaskFailedField != null && (bool)info.MaskFailedField.GetValue(instance); if (!gFail && info.GroundCompatibleField != null) info.GroundCompatibleField.SetValue(instance, true); if (!mFail && info.MaskCompatibleField != null) info.MaskCompatibleField.SetValue(instance, true); }
            }
            catch { }
        }

        /// <summary>
        /// Reads the current patch state through Harmony.GetPatchInfo; a method with no patches
        /// gives null and counts as clean. It returns true at the first kind that holds an
        /// offending patch.
        /// </summary>
        private static bool HasUnwhitelistedForeignPatch(int scope, MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            if (ListHasUnwhitelistedForeign(info.Prefixes, scope, method, "prefix")) return true;
            if (ListHasUnwhitelistedForeign(info.Postfixes, scope, method, "postfix")) return true;
            if (ListHasUnwhitelistedForeign(info.Transpilers, scope, method, "transpiler")) return true;
            if (ListHasUnwhitelistedForeign(info.Finalizers, scope, method, "finalizer")) return true;
            if (ListHasUnwhitelistedForeign(info.InnerPrefixes, scope, method, "innerprefix")) return true;
            if (ListHasUnwhitelistedForeign(info.InnerPostfixes, scope, method, "innerpostfix")) return true;
            return false;
        }

        /// <summary>
        /// Patches with an empty owner, or whose owner starts with the prefix tested here, are
        /// skipped; every other patch must pass IsWhitelistedPatch for the same scope, method and
        /// kind.
        /// </summary>
        private static bool ListHasUnwhitelistedForeign(ReadOnlyCollection<Patch> list, int scope, MethodBase method, string kind)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                Patch p = list[i];
                if (p != null && !string.IsNullOrEmpty(p.owner) && !p.owner.StartsWith("com.kewb.valheimavx", StringComparison.Ordinal) && !IsWhitelistedPatch(scope, method, kind, p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first match across the loaded assemblies in their listed order, or null; the
        /// GetType overload with throwOnError set to false returns null for a missing type instead
        /// of throwing.
        /// </summary>
        private static Type FindTypeInLoadedAssemblies(string fullTypeName)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++) { Type t = asms[i].GetType(fullTypeName, false); if (t != null) return t; }
            return null;
        }
    }
}
