/*
 * Warms up native code for a set of combat methods off the main thread. ApplyDynamicPatches hooks
 * a postfix onto FejdStartup.Awake. That postfix runs at most once and gathers three kinds of
 * input: seed methods (named combat methods plus their Harmony prefixes, postfixes and
 * finalizers), seed types (PassiveTree types declaring those patches, plus types in selected
 * PassiveTree namespaces of one assembly), and the replacement and detour methods that Harmony and
 * MonoMod hold for the combat methods. It copies them into arrays for a worker thread, which adds
 * every declared method and instance constructor of the seed types, scans IL two levels deep for
 * PassiveTree callees, and requests native function pointers for those that pass a filter. The
 * worker never logs; it leaves its summary in static fields that only reach the log when the main
 * thread calls FlushCompletionLogIfReady.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

namespace MeldaDex
{
    /// <summary>
    /// Background native code warmup for Path of Valheiman combat hot paths and their PassiveTree callees.
    /// The main thread starts warmup after FejdStartup.Awake postfix; the worker walks IL for PassiveTree callees
    /// and resolves native function pointers for the collected methods and Harmony detour stubs.
    /// </summary>
    internal static class CombatJitWarmupBridge
    {
        /// <summary>
        /// Once-only launch guard: 0 until the first postfix run swaps it to 1, and it is never
        /// reset, so a failed launch is not retried.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Handoff flag the worker sets to 1 only after both pending strings are stored; the
        /// Interlocked writes keep that order visible to the reader, so seeing 1 means the strings
        /// are in place. The flush clears it back to 0.
        /// </summary>
        private static int _logReady;
        /// <summary>
        /// Summary line built by the worker; null when nothing is waiting or after a flush has
        /// taken it.
        /// </summary>
        private static string? _pendingCompletionLog;
        /// <summary>
        /// Optional notice stored only when the average compile time is below the threshold checked
        /// at the end of the worker; stays null otherwise.
        /// </summary>
        private static string? _pendingWarningLog;

        /// <summary>
        /// Registers the startup hook. A missing config entry counts as enabled; only an explicit
        /// false value skips patching. Hook failures are logged with the exception message and
        /// never rethrown, so plugin startup continues without warmup.
        /// </summary>
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            if (Plugin.ConfigEnableBackgroundCodeWarmup != null && !Plugin.ConfigEnableBackgroundCodeWarmup.Value)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[CombatJitWarmup] Disabled via config (EnableBackgroundCodeWarmup=false).");
                }

                return;
            }

            try
            {
                // AccessTools.Method finds the method by name regardless of visibility; null means
                // no method of that name exists on FejdStartup.
                var fejdAwake = AccessTools.Method(typeof(FejdStartup), "Awake");
                if (fejdAwake == null)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[CombatJitWarmup] FejdStartup.Awake not found; skipping background startup warmup.");
                    }

                    return;
                }

                // Priority.Last gives this postfix the lowest Harmony priority, so other postfixes
                // on Awake with higher priority run before it.
                harmony.Patch(
                    fejdAwake,
                    postfix: new HarmonyMethod(typeof(CombatJitWarmupBridge), nameof(FejdStartupAwakePostfix))
                    {
                        priority = Priority.Last,
                    });
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[CombatJitWarmup] Hook setup notice: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Delivers the worker's result on the calling thread. Until the worker sets the flag, a
        /// call costs one volatile read and returns. The flag is cleared before the strings are
        /// taken, and each string is exchanged with null, so every message is logged once even if
        /// calls overlap. If Plugin.Log is null at this point the messages are lost, because they
        /// have already been cleared.
        /// </summary>
        internal static void FlushCompletionLogIfReady()
        {
            if (Thread.VolatileRead(ref _logReady) == 0)
            {
                return;
            }

            Interlocked.Exchange(ref _logReady, 0);
            var line = Interlocked.Exchange(ref _pendingCompletionLog, null);
            var warn = Interlocked.Exchange(ref _pendingWarningLog, null);
            if (Plugin.Log != null)
            {
                if (line != null)
                {
                    Plugin.Log.LogInfo(line);
                }

                if (warn != null)
                {
                    Plugin.Log.LogWarning(warn);
                }
            }
        }

        /// <summary>
        /// Runs on the main thread after FejdStartup.Awake. Both config switches are checked again
        /// here, so turning either off by then prevents the launch. This method only does the
        /// reflection lookups and set building; the IL walk and compilation are left to the worker.
        /// </summary>
        private static void FejdStartupAwakePostfix()
        {
            if (Plugin.ConfigEnabled != null && !Plugin.ConfigEnabled.Value)
            {
                return;
            }

            if (Plugin.ConfigEnableBackgroundCodeWarmup != null && !Plugin.ConfigEnableBackgroundCodeWarmup.Value)
            {
                return;
            }

            // Exchange returns the previous value, so only the first caller sees 0 and continues;
            // later Awake runs return here even if the first launch threw below.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            try
            {
                MethodBase[] combatHotPaths = ResolveCombatHotPaths();
                // explicitTargetsSet keeps just the combat methods, which are the keys looked up
                // in the Harmony and MonoMod tables. methodsSetLocal also receives their patch
                // methods and becomes the worker's seed list; dmdMethodsSetLocal receives the live
                // replacement methods.
                var explicitTargetsSet = new HashSet<MethodBase>();
                var methodsSetLocal = new HashSet<MethodBase>();
                var dmdMethodsSetLocal = new HashSet<MethodBase>();

                var seedTypes = new HashSet<Type>();
                for (int i = 0; i < combatHotPaths.Length; i++)
                {
                    var method = combatHotPaths[i];
                    if (method == null)
                    {
                        continue;
                    }

                    explicitTargetsSet.Add(method);
                    methodsSetLocal.Add(method);

                    // GetPatchInfo failures are ignored, so the combat method stays seeded and
                    // only its patches are missed; null means the method has no Harmony patches.
                    Patches patchInfo = null;
                    try
                    {
                        patchInfo = Harmony.GetPatchInfo(method);
                    }
                    catch
                    {
                    }

                    if (patchInfo != null)
                    {
                        // Transpilers are not included; only prefix, postfix and finalizer methods
                        // are added.
                        CollectPatches(patchInfo.Prefixes, methodsSetLocal, seedTypes);
                        CollectPatches(patchInfo.Postfixes, methodsSetLocal, seedTypes);
                        CollectPatches(patchInfo.Finalizers, methodsSetLocal, seedTypes);
                    }
                }

                MethodInfo? mGetNativeStart;
                // Reads the Harmony and MonoMod tables here on the main thread. The call also
                // hands back the GetNativeStart method used later for dynamic methods, or null.
                CollectHarmonyDmdStubs(explicitTargetsSet, dmdMethodsSetLocal, out mGetNativeStart);

                // Adds more PassiveTree types to the same set that the patch declaring types went
                // into.
                CollectExpandedJitTypes(seedTypes);

                // Private DynamicMethod members are looked up by name; on a runtime without them
                // these are null and the worker skips that compile route.
                var mDynCreate = typeof(DynamicMethod).GetMethod("CreateDynMethod", BindingFlags.NonPublic | BindingFlags.Instance);
                var fDynMhandle = typeof(DynamicMethod).GetField("mhandle", BindingFlags.NonPublic | BindingFlags.Instance);

                // The sets are copied into arrays so the worker works only on its own data and
                // never touches the collections built on this thread.
                var methodsSnapshot = new MethodBase[methodsSetLocal.Count];
                methodsSetLocal.CopyTo(methodsSnapshot);
                var dmdsSnapshot = new MethodBase[dmdMethodsSetLocal.Count];
                dmdMethodsSetLocal.CopyTo(dmdsSnapshot);
                var typesSnapshot = new Type[seedTypes.Count];
                seedTypes.CopyTo(typesSnapshot);

                // IsBackground lets the process exit without waiting for warmup, and BelowNormal
                // lowers the worker's scheduling priority relative to the main thread.
                var worker = new Thread(() => RunBackgroundNativeJit(
                    methodsSnapshot,
                    dmdsSnapshot,
                    typesSnapshot,
                    mGetNativeStart,
                    mDynCreate,
                    fDynMhandle))
                {
                    Name = "MeldaDex.CombatJitWarmup",
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                };
                worker.Start();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; _started stays 1, so no second attempt is
                // made.
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[CombatJitWarmup] Failed to launch worker: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds every overload with the exact, case-sensitive name, public or not, static or
        /// instance. DeclaredOnly leaves out inherited members, so a name defined only on a base
        /// type adds nothing. A null type or an empty name is a no-op.
        /// </summary>
        private static void AddAllMethodOverloads(List<MethodBase> list, Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i] != null && methods[i].Name == name)
                {
                    list.Add(methods[i]);
                }
            }
        }

        /// <summary>
        /// Builds the fixed list of combat entry points by name. A name absent from a type
        /// contributes nothing and raises no error, so the array can hold fewer entries than the
        /// names listed; 32 is only the starting capacity.
        /// </summary>
        private static MethodBase[] ResolveCombatHotPaths()
        {
            var list = new List<MethodBase>(32);
            AddAllMethodOverloads(list, typeof(Character), "RPC_Damage");
            AddAllMethodOverloads(list, typeof(Character), "Damage");
            AddAllMethodOverloads(list, typeof(Character), "ApplyDamage");
            AddAllMethodOverloads(list, typeof(Character), "OnDeath");
            AddAllMethodOverloads(list, typeof(CharacterDrop), "OnDeath");
            AddAllMethodOverloads(list, typeof(CharacterDrop), "GenerateDropList");

            AddAllMethodOverloads(list, typeof(Attack), "Start");
            AddAllMethodOverloads(list, typeof(Attack), "OnAttackTrigger");
            AddAllMethodOverloads(list, typeof(Attack), "DoMeleeAttack");
            AddAllMethodOverloads(list, typeof(Attack), "DoAreaAttack");
            AddAllMethodOverloads(list, typeof(Attack), "FireProjectileBurst");
            AddAllMethodOverloads(list, typeof(Humanoid), "StartAttack");

            AddAllMethodOverloads(list, typeof(Projectile), "Awake");
            AddAllMethodOverloads(list, typeof(Projectile), "Setup");
            AddAllMethodOverloads(list, typeof(Projectile), "OnHit");
            AddAllMethodOverloads(list, typeof(Projectile), "FixedUpdate");
            AddAllMethodOverloads(list, typeof(Projectile), "IsValidTarget");

            AddAllMethodOverloads(list, typeof(HitData), "Clone");
            AddAllMethodOverloads(list, typeof(HitData), "Serialize");
            AddAllMethodOverloads(list, typeof(HitData), "Deserialize");

            AddAllMethodOverloads(list, typeof(SEMan), "AddStatusEffect");
            AddAllMethodOverloads(list, typeof(SEMan), "ModifyAttack");

            AddAllMethodOverloads(list, typeof(EffectList), "Create");
            AddAllMethodOverloads(list, typeof(DamageText), "AddInworldText");

            return list.ToArray();
        }

        /// <summary>
        /// Adds each patch method to the seed methods and records PassiveTree types along its
        /// declaring chain. Null collections, null entries and entries without a PatchMethod are
        /// skipped.
        /// </summary>
        private static void CollectPatches(ReadOnlyCollection<Patch> patches, HashSet<MethodBase> seedMethods, HashSet<Type> seedTypes)
        {
            if (patches == null)
            {
                return;
            }

            for (int i = 0; i < patches.Count; i++)
            {
                var p = patches[i];
                if (p == null)
                {
                    continue;
                }

                var patchMethod = p.PatchMethod;
                if (patchMethod == null)
                {
                    continue;
                }

                seedMethods.Add(patchMethod);

                // Walks outward through enclosing types so that nested classes also seed their
                // parents: for a patch in a nested class PassiveTree.X+Y, both PassiveTree.X+Y and
                // PassiveTree.X are added. The SelfTest check is a prefix test, so any name
                // starting with PassiveTree.SelfTest is left out, including types nested inside
                // such a class.
                var declaring = patchMethod.DeclaringType;
                while (declaring != null)
                {
                    var full = declaring.FullName;
                    if (full != null && full.StartsWith("PassiveTree.", StringComparison.Ordinal) && !full.StartsWith("PassiveTree.SelfTest", StringComparison.Ordinal))
                    {
                        seedTypes.Add(declaring);
                    }

                    declaring = declaring.DeclaringType;
                }
            }
        }

        /// <summary>
        /// Collects the live methods that stand in for the target methods, from three places:
        /// Harmony's replacement-to-original list, each method patcher's IL hook, and MonoMod's
        /// detour map. All lookups use reflection on non-public members; any member that does not
        /// exist yields null and that source is skipped. The outer catch swallows any failure and
        /// keeps whatever was already added. mGetNativeStart stays null when the target set is
        /// empty or DetourHelper is not found.
        /// </summary>
        private static void CollectHarmonyDmdStubs(
            HashSet<MethodBase> targetSet,
            HashSet<MethodBase> dmdMethods,
            out MethodInfo mGetNativeStart)
        {
            mGetNativeStart = null;

            if (targetSet == null || targetSet.Count == 0)
            {
                return;
            }

            try
            {
                var helperType = AccessTools.TypeByName("MonoMod.RuntimeDetour.DetourHelper");
                if (helperType != null)
                {
                    var runtimeProp = helperType.GetProperty("Runtime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (runtimeProp != null)
                    {
                        try
                        {
                            // The value is discarded; the getter is evaluated only for its side
                            // effects, and any exception from it is ignored.
                            runtimeProp.GetValue(null, null);
                        }
                        catch
                        {
                        }
                    }

                    // Looked up with exactly one MethodBase parameter; overloads with other
                    // signatures are not matched.
                    mGetNativeStart = helperType.GetMethod("GetNativeStart", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(MethodBase) }, null);
                }

                var harmonyAsm = typeof(Harmony).Assembly;
                var patchManagerType = harmonyAsm.GetType("HarmonyLib.Public.Patching.PatchManager", false);
                if (patchManagerType != null)
                {
                    var replField = patchManagerType.GetField("ReplacementToOriginals", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (replField != null)
                    {
                        // Each entry maps a weak reference to a replacement method onto the
                        // original it replaces. The loop holds a lock on the list object itself
                        // for the whole scan.
                        var list = replField.GetValue(null) as List<KeyValuePair<WeakReference, MethodBase>>;
                        if (list != null)
                        {
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(list, ref lockTaken);
                                for (int i = 0; i < list.Count; i++)
                                {
                                    var entry = list[i];
                                    if (entry.Value != null && targetSet.Contains(entry.Value) && entry.Key != null)
                                    {
                                        // The weak reference's target is null once the replacement
                                        // has been collected; such entries are skipped.
                                        var live = entry.Key.Target as MethodBase;
                                        if (live != null)
                                        {
                                            dmdMethods.Add(live);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(list);
                                }
                            }
                        }
                    }

                    var getPatcher = patchManagerType.GetMethod("GetMethodPatcher", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    var ilHookExtType = harmonyAsm.GetType("HarmonyLib.Internal.Util.ILHookExtensions", false);
                    var getCurrentTarget = ilHookExtType != null
                        ? ilHookExtType.GetMethod("GetCurrentTarget", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        : null;
                    // Asks Harmony for each target's patcher and reads its ilHook field to get the
                    // method that hook currently points to. Each target has its own try, so a
                    // failure on one does not stop the rest.
                    if (getPatcher != null && getCurrentTarget != null)
                    {
                        foreach (var baseMethod in targetSet)
                        {
                            try
                            {
                                var methodPatcher = getPatcher.Invoke(null, new object[] { baseMethod });
                                if (methodPatcher == null)
                                {
                                    continue;
                                }

                                var ilHookField = methodPatcher.GetType().GetField("ilHook", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                if (ilHookField == null)
                                {
                                    continue;
                                }

                                var ilHook = ilHookField.GetValue(methodPatcher);
                                if (ilHook == null)
                                {
                                    continue;
                                }

                                var current = getCurrentTarget.Invoke(null, new[] { ilHook }) as MethodBase;
                                if (current != null)
                                {
                                    dmdMethods.Add(current);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                var detourType = AccessTools.TypeByName("MonoMod.RuntimeDetour.Detour");
                if (detourType != null)
                {
                    var mapField = detourType.GetField("_DetourMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    var targetField = detourType.GetField("Target", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var targetRealField = detourType.GetField("TargetReal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    // The map is looked up with each original method as key, and each value is a
                    // list of detour objects. Both Target and, when the field exists, TargetReal
                    // of every detour are added. The lock on the map object is held for the whole
                    // scan.
                    var rawMap = mapField != null ? mapField.GetValue(null) as System.Collections.IDictionary : null;
                    if (rawMap != null && targetField != null)
                    {
                        bool lockTaken = false;
                        try
                        {
                            Monitor.Enter(rawMap, ref lockTaken);
                            foreach (var baseMethod in targetSet)
                            {
                                if (!rawMap.Contains(baseMethod))
                                {
                                    continue;
                                }

                                var list = rawMap[baseMethod] as System.Collections.IList;
                                if (list == null)
                                {
                                    continue;
                                }

                                for (int i = 0; i < list.Count; i++)
                                {
                                    var detourEntry = list[i];
                                    if (detourEntry == null)
                                    {
                                        continue;
                                    }

                                    var current = targetField.GetValue(detourEntry) as MethodBase;
                                    if (current != null)
                                    {
                                        dmdMethods.Add(current);
                                    }

                                    if (targetRealField != null)
                                    {
                                        var real = targetRealField.GetValue(detourEntry) as MethodBase;
                                        if (real != null)
                                        {
                                            dmdMethods.Add(real);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(rawMap);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds lookup tables from the public OpCodes fields, indexed by encoded value. One-byte
        /// opcodes go straight into singleByte; two-byte ones that start with 0xFE go into
        /// multiByte by their second byte. OpCode.Value is a short, so Ceq (0xFE01) reads as -511,
        /// and the cast to ushort turns it back into 0xFE01, which lands in multiByte[0x01]. Slots
        /// for values that no field uses keep the default OpCode.
        /// </summary>
        private static void BuildOpCodeTables(out OpCode[] singleByte, out OpCode[] multiByte)
        {
            singleByte = new OpCode[256];
            multiByte = new OpCode[256];

            var fields = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(OpCode))
                {
                    continue;
                }

                var op = (OpCode)fields[i].GetValue(null);
                ushort val = (ushort)op.Value;
                if (val < 256)
                {
                    singleByte[val] = op;
                }
                else if ((val & 0xFF00) == 0xFE00)
                {
                    multiByte[val & 0xFF] = op;
                }
            }
        }

        /// <summary>
        /// Returns how many operand bytes follow an opcode, with offset pointing just past the
        /// opcode. A switch operand is a 4-byte count followed by that many 4-byte targets, so a
        /// count of 3 gives 4 + 3*4 = 16. When the count cannot be read, or is negative or above
        /// 65536, the rest of the buffer is returned, which makes the caller's walk end at that
        /// instruction. Unknown operand types count as zero bytes.
        /// </summary>
        private static int GetOperandByteSize(OperandType operandType, byte[] il, int offset)
        {
            switch (operandType)
            {
                case OperandType.InlineNone:
                    return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineVar:
                case OperandType.ShortInlineI:
                    return 1;
                case OperandType.InlineVar:
                    return 2;
                case OperandType.InlineBrTarget:
                case OperandType.InlineField:
                case OperandType.InlineI:
                case OperandType.InlineMethod:
                case OperandType.InlineSig:
                case OperandType.InlineString:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                case OperandType.ShortInlineR:
                    return 4;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    return 8;
                case OperandType.InlineSwitch:
                    if (offset + 4 > il.Length)
                    {
                        return il.Length - offset;
                    }

                    int count = BitConverter.ToInt32(il, offset);
                    if (count < 0 || count > 65536)
                    {
                        return il.Length - offset;
                    }

                    return 4 + (count * 4);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Decodes the method's IL instruction by instruction and adds each PassiveTree callee
        /// (outside SelfTest) of a call, callvirt or newobj to workSet. A callee that is new to
        /// workSet is also appended to nextFrontier when one is given; with null, new callees are
        /// only recorded and never walked. A body that cannot be read ends the walk, and a token
        /// that fails to resolve is skipped.
        /// </summary>
        private static void WalkPassiveTreeCallees(
            MethodBase method,
            OpCode[] singleByte,
            OpCode[] multiByte,
            HashSet<MethodBase> workSet,
            List<MethodBase> nextFrontier)
        {
            if (method == null || method.IsAbstract || method is DynamicMethod)
            {
                return;
            }

            byte[] il;
            Module module;
            try
            {
                var body = method.GetMethodBody();
                if (body == null)
                {
                    return;
                }

                il = body.GetILAsByteArray();
                if (il == null || il.Length == 0)
                {
                    return;
                }

                module = method.Module;
                if (module == null)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            // Generic arguments of the declaring type and of the method let ResolveMethod resolve
            // tokens that refer to generic parameters; both stay null for non-generic code.
            // Constructors are excluded before the method's generic arguments are requested.
            Type[] classGeneric = null;
            Type[] methodGeneric = null;
            try
            {
                var declaring = method.DeclaringType;
                if (declaring != null && declaring.IsGenericType)
                {
                    classGeneric = declaring.GetGenericArguments();
                }

                if (method is not ConstructorInfo && method.IsGenericMethod)
                {
                    methodGeneric = method.GetGenericArguments();
                }
            }
            catch
            {
            }

            int offset = 0;
            int length = il.Length;

            while (offset < length)
            {
                // A 0xFE byte is the prefix of a two-byte opcode, so the next byte selects from
                // multiByte; a prefix at the very end of the buffer stops the walk.
                byte opCodeByte = il[offset++];
                OpCode opCode;
                if (opCodeByte == 0xFE)
                {
                    if (offset >= length)
                    {
                        break;
                    }

                    opCode = multiByte[il[offset++]];
                }
                else
                {
                    opCode = singleByte[opCodeByte];
                }

                int operandSize = GetOperandByteSize(opCode.OperandType, il, offset);
                // An operand that would run past the end stops the walk rather than reading out of
                // range.
                if (offset + operandSize > length)
                {
                    break;
                }

                if (opCode.OperandType == OperandType.InlineMethod)
                {
                    // Other InlineMethod opcodes such as ldftn, ldvirtftn and jmp are stepped
                    // over, so methods referenced only that way are not collected.
                    if (opCode.Value != OpCodes.Call.Value && opCode.Value != OpCodes.Callvirt.Value && opCode.Value != OpCodes.Newobj.Value)
                    {
                        offset += operandSize;
                        continue;
                    }

                    // The 4-byte operand is the callee's metadata token, resolved against this
                    // method's module.
                    int token = BitConverter.ToInt32(il, offset);
                    try
                    {
                        var callee = module.ResolveMethod(token, classGeneric, methodGeneric);
                        if (callee != null && callee.DeclaringType != null)
                        {
                            var declaring = callee.DeclaringType.FullName;
                            if (declaring != null
                                && declaring.StartsWith("PassiveTree.", StringComparison.Ordinal)
                                && !declaring.StartsWith("PassiveTree.SelfTest", StringComparison.Ordinal))
                            {
                                // Add returns false for a callee already known, which keeps each
                                // method from being queued twice.
                                if (workSet.Add(callee) && nextFrontier != null)
                                {
                                    nextFrontier.Add(callee);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                offset += operandSize;
            }
        }

        /// <summary>
        /// Returns false for abstract and open generic methods, static constructors, internal calls
        /// and P/Invoke methods. When isDmd is false it also rejects dynamic methods, members of
        /// open generic types, SelfTest types and anything in UnityEngine or its sub-namespaces;
        /// isDmd entries skip those extra checks.
        /// </summary>
        private static bool IsSafeToNativeCompile(MethodBase m, bool isDmd)
        {
            if (m == null)
            {
                return false;
            }
            
            if (m.IsAbstract)
            {
                return false;
            }

            if (m.IsGenericMethodDefinition || m.ContainsGenericParameters)
            {
                return false;
            }

            if (m.IsConstructor && m.IsStatic)
            {
                return false;
            }

            if ((m.GetMethodImplementationFlags() & MethodImplAttributes.InternalCall) != 0)
            {
                return false;
            }

            if ((m.Attributes & MethodAttributes.PinvokeImpl) != 0)
            {
                return false;
            }

            if (!isDmd)
            {
                if (m is DynamicMethod)
                {
                    return false;
                }

                var dt = m.DeclaringType;
                if (dt != null)
                {
                    if (dt.IsGenericTypeDefinition || dt.ContainsGenericParameters)
                    {
                        return false;
                    }

                    var fullName = dt.FullName;
                    if (fullName != null && fullName.StartsWith("PassiveTree.SelfTest", StringComparison.Ordinal))
                    {
                        return false;
                    }

                    var ns = dt.Namespace;
                    if (ns != null)
                    {
                        if (ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether a native entry point could be obtained. Dynamic methods are accepted
        /// only on the isDmd path: first DetourHelper.GetNativeStart, then, if that is missing,
        /// throws or returns zero, CreateDynMethod followed by reading the mhandle field, where
        /// both the handle and its function pointer must be non-zero. Any other method uses its own
        /// MethodHandle, and a non-zero function pointer counts as compiled.
        /// </summary>
        private static bool TryNativeCompileMethod(MethodBase m, bool isDmd, MethodInfo? mGetNativeStart, MethodInfo? mDynCreate, FieldInfo? fDynMhandle)
        {
            if (m is DynamicMethod dm)
            {
                if (!isDmd)
                {
                    return false;
                }

                if (mGetNativeStart != null)
                {
                    try
                    {
                        var fptrRaw = mGetNativeStart.Invoke(null, new object[] { m });
                        if (fptrRaw is IntPtr fptr && fptr != IntPtr.Zero)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                if (mDynCreate != null && fDynMhandle != null)
                {
                    try
                    {
                        mDynCreate.Invoke(dm, null);
                        var mhandleRaw = fDynMhandle.GetValue(dm);
                        if (mhandleRaw is RuntimeMethodHandle mhandle)
                        {
                            if (mhandle.Value != IntPtr.Zero && mhandle.GetFunctionPointer() != IntPtr.Zero)
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return false;
            }

            var mh = m.MethodHandle;
            if (mh.Value == IntPtr.Zero)
            {
                return false;
            }

            return mh.GetFunctionPointer() != IntPtr.Zero;
        }

        /// <summary>
        /// The checks are case-insensitive substring matches on the full name, so they cut across
        /// namespaces. A type named PassiveTree.UI.ChestPanel would be excluded even though its
        /// prefix matches. Null or empty names are excluded, which keeps null away from
        /// MatchesExpandedCalvatoNamespace.
        /// </summary>
        private static bool IsExcludedFromExpandedJit(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return true;
            }

            if (fullName.IndexOf("SelfTest", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (fullName.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fullName.IndexOf("Drawer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fullName.IndexOf("Smelter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fullName.IndexOf("Container", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ordinal prefix tests, so case matters and a sibling such as PassiveTree.UIExtras also
        /// matches the PassiveTree.UI prefix. The caller passes only names that passed
        /// IsExcludedFromExpandedJit, which are never null.
        /// </summary>
        private static bool MatchesExpandedCalvatoNamespace(string fullName)
        {
            return fullName.StartsWith("PassiveTree.RunicCraft", StringComparison.Ordinal)
                || fullName.StartsWith("PassiveTree.UI", StringComparison.Ordinal)
                || fullName.StartsWith("PassiveTree.Monolith", StringComparison.Ordinal)
                || fullName.StartsWith("PassiveTree.Encounters.Halls", StringComparison.Ordinal)
                || fullName.StartsWith("PassiveTree.Encounters.HallMaps", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the loadable types when some fail to load; ex.Types then holds null in place of
        /// each type that failed, so callers must skip nulls. Any other exception gives null.
        /// </summary>
        private static Type[] GetTypesSafely(Assembly asm)
        {
            if (asm == null)
            {
                return null;
            }

            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans the loaded assemblies for the one whose simple name equals the literal below, and
        /// adds its non-interface, closed types whose names pass both filters. Assemblies whose
        /// name cannot be read are skipped; any other failure ends the scan silently and keeps the
        /// types already added.
        /// </summary>
        private static void CollectExpandedJitTypes(HashSet<Type> seedTypes)
        {
            if (seedTypes == null)
            {
                return;
            }

            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    var asm = assemblies[a];
                    if (asm == null)
                    {
                        continue;
                    }

                    string asmName = null;
                    try
                    {
                        asmName = asm.GetName().Name;
                    }
                    catch
                    {
                    }

                    if (string.IsNullOrEmpty(asmName))
                    {
                        continue;
                    }

                    if (!string.Equals(asmName, "PathOfValheiman", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var types = GetTypesSafely(asm);
                    if (types == null)
                    {
                        continue;
                    }

                    for (int t = 0; t < types.Length; t++)
                    {
                        var type = types[t];
                        if (type == null || type.IsInterface || type.IsGenericTypeDefinition || type.ContainsGenericParameters)
                        {
                            continue;
                        }

                        var fullName = type.FullName;
                        // The exclusion runs first, so the namespace test never sees a null or
                        // empty name.
                        if (IsExcludedFromExpandedJit(fullName))
                        {
                            continue;
                        }

                        if (!MatchesExpandedCalvatoNamespace(fullName))
                        {
                            continue;
                        }

                        seedTypes.Add(type);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the worker thread. It seeds workSet from the seed methods plus every declared
        /// method and instance constructor of each seed type, walks IL for PassiveTree callees,
        /// then compiles the entries from dmdMethods first and the rest of workSet after. The
        /// stopwatch covers seeding and the IL walk as well as compilation, so the per-method
        /// average includes them.
        /// </summary>
        private static void RunBackgroundNativeJit(MethodBase[] seedMethods, MethodBase[] dmdMethods, Type[] seedTypes, MethodInfo mGetNativeStart, MethodInfo mDynCreate, FieldInfo fDynMhandle)
        {
            var sw = Stopwatch.StartNew();
            int compiledTotal = 0;
            int compiledDmd = 0;
            int compileSkipped = 0;

            try
            {
                // As a set, these can be skipped in the workSet loop with a quick lookup, so no
                // method is tried twice.
                var explicitDmds = new HashSet<MethodBase>();
                if (dmdMethods != null)
                {
                    for (int i = 0; i < dmdMethods.Length; i++)
                    {
                        if (dmdMethods[i] != null)
                        {
                            explicitDmds.Add(dmdMethods[i]);
                        }
                    }
                }

                var workSet = new HashSet<MethodBase>();
                var frontier = new List<MethodBase>(2048);

                // Deduplicated through workSet.Add, so a combat method that is also a declared
                // method of a seed type enters the frontier once.
                if (seedMethods != null)
                {
                    for (int i = 0; i < seedMethods.Length; i++)
                    {
                        var m = seedMethods[i];
                        if (m != null && workSet.Add(m))
                        {
                            frontier.Add(m);
                        }
                    }
                }

                if (seedTypes != null)
                {
                    for (int t = 0; t < seedTypes.Length; t++)
                    {
                        var type = seedTypes[t];
                        if (type == null || type.IsInterface || type.IsGenericTypeDefinition || type.ContainsGenericParameters)
                        {
                            continue;
                        }

                        try
                        {
                            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                            for (int i = 0; i < methods.Length; i++)
                            {
                                if (methods[i] != null && workSet.Add(methods[i]))
                                {
                                    frontier.Add(methods[i]);
                                }
                            }

                            var ctors = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                            for (int i = 0; i < ctors.Length; i++)
                            {
                                if (ctors[i] != null && workSet.Add(ctors[i]))
                                {
                                    frontier.Add(ctors[i]);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                BuildOpCodeTables(out var singleByte, out var multiByte);

                var nextFrontier = new List<MethodBase>(1024);
                // Two-level walk: the first pass covers every seeded method and queues new
                // PassiveTree callees; the second walks those callees with no further queue.
                // Example: seed A calls PassiveTree method B, which calls C, which calls D; B and
                // C end up in workSet, while D is not found because C is never walked.
                for (int i = 0; i < frontier.Count; i++)
                {
                    WalkPassiveTreeCallees(frontier[i], singleByte, multiByte, workSet, nextFrontier);
                }
                for (int i = 0; i < nextFrontier.Count; i++)
                {
                    WalkPassiveTreeCallees(nextFrontier[i], singleByte, multiByte, workSet, null);
                }

                // compileStride is shared by both loops, so the yield points continue from the
                // first loop's count: after 20 entries there, the first yield in the second loop
                // comes 12 methods later, when the count reaches 32. Thread.Sleep(0) gives up the
                // rest of the current time slice.
                int compileStride = 0;
                foreach (var m in explicitDmds)
                {
                    if (!IsSafeToNativeCompile(m, true))
                    {
                        compileSkipped++;
                        continue;
                    }

                    try
                    {
                        if (TryNativeCompileMethod(m, true, mGetNativeStart, mDynCreate, fDynMhandle))
                        {
                            compiledTotal++;
                            compiledDmd++;
                        }
                        else
                        {
                            compileSkipped++;
                        }
                    }
                    catch
                    {
                        compileSkipped++;
                    }

                    if ((++compileStride & 15) == 0)
                    {
                        Thread.Sleep(0);
                    }
                }

                // Skipped counts filter rejections, zero pointers and exceptions alike.
                foreach (var m in workSet)
                {
                    if (explicitDmds.Contains(m))
                    {
                        continue;
                    }

                    if (!IsSafeToNativeCompile(m, false))
                    {
                        compileSkipped++;
                        continue;
                    }

                    try
                    {
                        if (TryNativeCompileMethod(m, false, mGetNativeStart, mDynCreate, fDynMhandle))
                        {
                            compiledTotal++;
                        }
                        else
                        {
                            compileSkipped++;
                        }
                    }
                    catch
                    {
                        compileSkipped++;
                    }

                    if ((++compileStride & 31) == 0)
                    {
                        Thread.Sleep(0);
                    }
                }
            }
            catch
            {
            }

            // Reached even when the outer catch swallowed an error, so the counts gathered up to
            // that point are still reported.
            sw.Stop();
            // ElapsedTicks are Stopwatch ticks, so they are divided by Stopwatch.Frequency: with a
            // frequency of 10,000,000 and 25,000,000 ticks, this gives 2500 ms.
            double totalMs = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;
            // Averages over successes only, in microseconds: 2500 ms across 5000 compiled methods
            // gives 500 us per method. With nothing compiled it stays 0, and no notice is raised.
            double usPerMethod = compiledTotal > 0 ? (totalMs * 1000.0) / compiledTotal : 0.0;

            const string logFormat = "[CombatJitWarmup] Native-JIT compiled {0} methods ({1} Harmony DMDs, {2} skipped) on worker thread in {3:F1} ms ({4:F1} us/method).";
            var logLine = string.Format(logFormat, compiledTotal, compiledDmd, compileSkipped, totalMs, usPerMethod);

            // The notice fires only for a positive count averaging under 15 us per method; for
            // example, 60 ms over 5000 methods gives 12 us.
            if (compiledTotal > 0 && usPerMethod < 15.0)
            {
                const string warnFormat = "[CombatJitWarmup] Sanity notice: average compile time was {0:F1} us/method (<15 us); verify Mono JIT codegen.";
                Interlocked.Exchange(ref _pendingWarningLog, string.Format(warnFormat, usPerMethod));
            }

            // The warning and the summary are stored before the flag, so a flush that sees the
            // flag finds both in place.
            Interlocked.Exchange(ref _pendingCompletionLog, logLine);
            Interlocked.Exchange(ref _logReady, 1);
        }
    }
}
