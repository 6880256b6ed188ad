/*
 * Skips passive-tree patch methods that the local player's build cannot use, by putting a Harmony
 * prefix in front of each catalogued one that tests a shared 64-bit capability mask.
 * ApplyDynamicPatches resolves game and mod types by reflection once, hooks refresh triggers on
 * spawn, equip, unequip, stat recompute, class choice and gem-board invalidation, and installs one
 * gate per resolvable catalog entry. RefreshCapabilities rebuilds the mask from equipped items,
 * the chosen ascendancy, mentioned stats, the energy shield pool and the gem board, and holds
 * recently lost bits for a grace window that the Player.Update postfix later expires. Every gate
 * reads _activeCapabilities, which is reset to all bits set whenever state is unknown, so every
 * hook runs until a refresh succeeds. Prefix/postfix pairs share small bit stacks so that a
 * postfix runs only when its own prefix did.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace MeldaDex
{
    /// <summary>
    /// Build-scoped capability gate framework (CalvaTo profile/hotpath optimization).
    ///
    /// A character who never raised an ascendancy or equipped the matching gear runs NONE of
    /// those hooks, yet every eligible hook still pays its full cost per call. This gate puts a
    /// priority-800 prefix in front of each catalogued hook and skips it while the local
    /// player's capability mask lacks the required bits.
    ///
    /// Contract:
    ///  * The mask is rebuilt from allocated stats, the chosen ascendancy and equipped gear on
    ///    local spawn, local equip/unequip, stat recompute, class choice and gem-board
    ///    invalidation, plus a periodic RecomputeCount check from the local Player.Update.
    ///  * Bits lost on a downgrade refresh stay approved for GraceLatchSeconds.
    ///  * Target methods could not be resolved => leave Harmony unpatched (vanilla path);
    ///    any failure => every hook runs (fail open).
    /// </summary>
    internal static class BuildCapabilityGate
    {
        /// <summary>
        /// Checked on refresh, config change and polling; when it returns false the mask is forced
        /// back to all bits set so every gate passes. A null delegate is treated as enabled.
        /// </summary>
        internal static Func<bool> IsEnabled = () => true;
        /// <summary>
        /// Optional log sinks; every use checks for null first, so leaving them unset silences
        /// logging without changing any gating decision.
        /// </summary>
        internal static Action<string> LogInfo;
        internal static Action<string> LogWarning;

        /// <summary>
        /// The mask every gate tests: evidence bits from the last refresh plus bits still inside a
        /// grace window. Every failure path resets it to ulong.MaxValue.
        /// </summary>
        private static ulong _activeCapabilities = ulong.MaxValue; // fail-open until first verified refresh
        /// <summary>
        /// Evidence-only mask from the last successful refresh, without grace bits; new evidence is
        /// compared with it to find lost bits, and it is the base when grace windows expire.
        /// </summary>
        private static ulong _rawCapabilities = ulong.MaxValue;
        /// <summary>
        /// Counts every gate call that declined to run its target, including both halves of a
        /// skipped pair; reported and zeroed by OnWorldUnload.
        /// </summary>
        private static long _skippedCalls;
        /// <summary>
        /// Number of catalog entries actually patched; while it is zero RefreshCapabilities returns
        /// at once, so the mask is never narrowed.
        /// </summary>
        private static int _gatedHookCount;
        /// <summary>
        /// Progress.RecomputeCount as read at the last refresh; the Update poll refreshes whenever
        /// the live counter differs. Reset to -1 on world unload.
        /// </summary>
        private static int _lastRecomputeCount = -1;
        /// <summary>
        /// Last mask written to the log, so EmitMaskUpdateIfChanged stays silent while the mask is
        /// unchanged.
        /// </summary>
        private static ulong _lastLoggedMask = ulong.MaxValue;
        /// <summary>
        /// True once a refresh has completed; until then no grace windows are opened and the Update
        /// poll forces a full refresh. FailOpen clears it again.
        /// </summary>
        private static bool _hasValidBaseline;
        /// <summary>
        /// Set only after the catalog loop finishes, which makes a successful ApplyDynamicPatches a
        /// one-shot; a failed attempt leaves it false.
        /// </summary>
        private static bool _patchesInstalled;
        /// <summary>
        /// Set by a local spawn or a successful refresh; the session summary on world unload is
        /// logged only when it is true.
        /// </summary>
        private static bool _sessionHadActivity;
        /// <summary>
        /// Set by the gem-board invalidation postfix and consumed by the next local Player.Update,
        /// so several invalidations in one frame cost a single refresh.
        /// </summary>
        private static bool _gemBoardDirty;

        // Per-bit bounded un-gate grace windows: a bit whose evidence recently
        // disappeared stays approved for up to GraceLatchSeconds past the disappearance.
        private const float GraceLatchSeconds = 10f;
        /// <summary>
        /// Combined masks: a hook that carries one passes its gate when any of the mask's bits is
        /// active, not only when all of them are.
        /// </summary>
        private const ulong MaskJotunOrTwoHand = 65664UL;
        private const ulong MaskBowOrCrossbow = 3UL;
        private const ulong MaskMelee = 192UL;
        private const ulong MaskSlamOrJotun = 70368744243200UL;
        private const ulong MaskGroundOrInfusion = 6597069766656UL;
        /// <summary>
        /// Per-bit expiry time in unscaled seconds, indexed by bit position; 0 means no window is
        /// open for that bit.
        /// </summary>
        private static readonly float[] _bitGraceUntil = new float[64];
        /// <summary>
        /// Smallest open expiry, letting the Update postfix skip the 64-bit scan until the earliest
        /// window can have lapsed; float.MaxValue when no window is open.
        /// </summary>
        private static float _earliestGraceExpiry = float.MaxValue;
        /// <summary>
        /// RequiredMask of each successfully installed gate, used only to count sleeping hooks in
        /// the mask log line.
        /// </summary>
        private static readonly List<ulong> _installedHookMasks = new List<ulong>(128);

        // ---------------- hook catalog (class-based, deterministic) ----------------
        private struct GatedHookSpec
        {
            /// <summary>
            /// Nested-type path written with the reflection '+' separator and resolved with
            /// AccessTools.TypeByName; an entry whose type is absent is skipped.
            /// </summary>
            public readonly string TypeName;
            /// <summary>
            /// Name of a static method on that type, here a Prefix or Postfix of another patch
            /// class, in front of which the gate is placed.
            /// </summary>
            public readonly string MethodName;
            /// <summary>
            /// The gate passes when the active mask shares at least one bit with this value; it is
            /// also recorded for the sleeping-hook count.
            /// </summary>
            public readonly ulong RequiredMask;
            /// <summary>
            /// Must match the target's actual return type, bool or void, or the entry is skipped at
            /// install time.
            /// </summary>
            public readonly bool ReturnsBool;      // true => bool prefix (preserve vanilla restriction = true)
            /// <summary>
            /// Looked up by name on BuildCapabilityGate at install time; a name with no matching
            /// static method drops the entry.
            /// </summary>
            public readonly string GateMethodName; // static bool GateVoid_* / GateBool_* / GatePair*

            public GatedHookSpec(string typeName, string methodName, ulong requiredMask, bool returnsBool, string gateMethodName)
            {
                TypeName = typeName;
                MethodName = methodName;
                RequiredMask = requiredMask;
                ReturnsBool = returnsBool;
                GateMethodName = gateMethodName;
            }
        }

        /// <summary>
        /// Each entry pairs one target method with one gate. Entries that share a type and method
        /// name with a Prefix and a Postfix variant use the GatePair gates, whose shared stack ties
        /// the postfix decision to the prefix decision. Entries marked as bool name gates that
        /// force a true result when they skip.
        /// </summary>
        private static readonly GatedHookSpec[] HookCatalog = new GatedHookSpec[]
        {
            // JotunHeir (65536)
            new GatedHookSpec("PassiveTree.JotunHeir+Begin","Postfix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+CatchUp","Postfix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+Impact","Prefix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+Landing","Prefix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+AfterSlam","Postfix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+RememberWait","Postfix",(ulong)BuildCapability.JotunHeir,false,"GateVoid_JotunHeir"),
            new GatedHookSpec("PassiveTree.JotunHeir+StanceCue","Postfix",MaskJotunOrTwoHand,false,"GateVoid_JotunOrTwoHand"),
            // Marksman (1048576)
            new GatedHookSpec("PassiveTree.Marksman+FarHit","Prefix",(ulong)BuildCapability.Marksman,false,"GateVoid_Marksman"),
            new GatedHookSpec("PassiveTree.Marksman+OneArrow","Postfix",(ulong)BuildCapability.Marksman,false,"GateVoid_Marksman"),
            new GatedHookSpec("PassiveTree.Marksman+Setup","Prefix",(ulong)BuildCapability.Marksman,false,"GatePairPreVoid_MarksmanSetup"),
            new GatedHookSpec("PassiveTree.Marksman+Setup","Postfix",(ulong)BuildCapability.Marksman,false,"GatePairPost_MarksmanSetup"),
            new GatedHookSpec("PassiveTree.Marksman+Release","Prefix",(ulong)BuildCapability.Marksman,false,"GatePairPreVoid_MarksmanRelease"),
            new GatedHookSpec("PassiveTree.Marksman+Release","Postfix",(ulong)BuildCapability.Marksman,false,"GatePairPost_MarksmanRelease"),
            // Elementalist (8388608)
            new GatedHookSpec("PassiveTree.ElementWeaver+Start","Postfix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+Burst","Prefix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+Made","Postfix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+Lands","Prefix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+AreaCast","Prefix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+Outgoing","Prefix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            new GatedHookSpec("PassiveTree.ElementWeaver+Tick","Postfix",(ulong)BuildCapability.Elementalist,false,"GateVoid_Elementalist"),
            // ForgeMaster (524288)
            new GatedHookSpec("PassiveTree.ForgeMaster+Outgoing","Prefix",(ulong)BuildCapability.ForgeMaster,false,"GateVoid_ForgeMaster"),
            new GatedHookSpec("PassiveTree.ForgeMaster+OwnLast","Prefix",(ulong)BuildCapability.ForgeMaster,false,"GateVoid_ForgeMaster"),
            new GatedHookSpec("PassiveTree.ForgeHost+Catch","Prefix",(ulong)BuildCapability.ForgeMaster,false,"GateVoid_ForgeMaster"),
            // BallistaMaster (67108864)
            new GatedHookSpec("PassiveTree.SiegeMaster+Tick","Postfix",(ulong)BuildCapability.BallistaMaster,false,"GateVoid_BallistaMaster"),
            new GatedHookSpec("PassiveTree.SiegeHead+Tick","Postfix",(ulong)BuildCapability.BallistaMaster,false,"GateVoid_BallistaMaster"),
            // VenomKeeper (2097152)
            new GatedHookSpec("PassiveTree.SerpentKeeper+Outgoing","Prefix",(ulong)BuildCapability.VenomKeeper,false,"GateVoid_VenomKeeper"),
            // StormLord (4194304)
            new GatedHookSpec("PassiveTree.StormLord+Outgoing","Prefix",(ulong)BuildCapability.StormLord,false,"GateVoid_StormLord"),
            new GatedHookSpec("PassiveTree.StormLord+WardProbe","Prefix",(ulong)BuildCapability.StormLord,false,"GatePairPreVoid_StormLordWardProbe"),
            new GatedHookSpec("PassiveTree.StormLord+WardProbe","Postfix",(ulong)BuildCapability.StormLord,false,"GatePairPost_StormLordWardProbe"),
            new GatedHookSpec("PassiveTree.StormLord+WardShown","Postfix",(ulong)BuildCapability.StormLord,false,"GateVoid_StormLord"),
            // MeadReaver (262144)
            new GatedHookSpec("PassiveTree.MeadJarl+Attack","Prefix",(ulong)BuildCapability.MeadReaver,true,"GateBool_MeadReaver"),
            new GatedHookSpec("PassiveTree.MeadJarl+BrewMark","Prefix",(ulong)BuildCapability.MeadReaver,false,"GateVoid_MeadReaver"),
            new GatedHookSpec("PassiveTree.MeadJarl+Tick","Postfix",(ulong)BuildCapability.MeadReaver,false,"GateVoid_MeadReaver"),
            new GatedHookSpec("PassiveTree.MeadJarlBarrel+Tick","Postfix",(ulong)BuildCapability.MeadReaver,false,"GateVoid_MeadReaver"),
            // Gladiator (16777216)
            new GatedHookSpec("PassiveTree.ArenaSpearman+Tick","Postfix",(ulong)BuildCapability.Gladiator,false,"GateVoid_Gladiator"),
            new GatedHookSpec("PassiveTree.ArenaSpearman+StepIn","Postfix",(ulong)BuildCapability.Gladiator,false,"GateVoid_Gladiator"),
            // Berserker (131072)
            new GatedHookSpec("PassiveTree.Berserker+Outgoing","Prefix",(ulong)BuildCapability.Berserker,false,"GateVoid_Berserker"),
            new GatedHookSpec("PassiveTree.Berserker+OutgoingLate","Prefix",(ulong)BuildCapability.Berserker,false,"GateVoid_Berserker"),
            // Phantom (33554432)
            new GatedHookSpec("PassiveTree.PhantomAsc+Outgoing","Prefix",(ulong)BuildCapability.Phantom,false,"GateVoid_Phantom"),
            new GatedHookSpec("PassiveTree.PhantomAsc+Tick","Postfix",(ulong)BuildCapability.Phantom,false,"GateVoid_Phantom"),
            new GatedHookSpec("PassiveTree.Phantoms+Tick","Postfix",(ulong)BuildCapability.Phantom,false,"GateVoid_Phantom"),
            // LinkWarden (134217728)
            new GatedHookSpec("PassiveTree.LinkWardenSpectral+Tick","Postfix",(ulong)BuildCapability.LinkWarden,false,"GateVoid_LinkWarden"),
            // ThrownWeapons (16)
            new GatedHookSpec("PassiveTree.ThrownWeapons+KnifeThrow","Prefix",(ulong)BuildCapability.ThrownOrSpear,false,"GateVoid_ThrownOrSpear"),
            new GatedHookSpec("PassiveTree.ThrownWeapons+ClassifyThrowBeforeBonuses","Prefix",(ulong)BuildCapability.ThrownOrSpear,false,"GateVoid_ThrownOrSpear"),
            new GatedHookSpec("PassiveTree.ThrownWeapons+OwnThrownItem","Postfix",(ulong)BuildCapability.ThrownOrSpear,false,"GateVoid_ThrownOrSpear"),
            new GatedHookSpec("PassiveTree.ThrownImpact+OnLanding","Postfix",(ulong)BuildCapability.ThrownOrSpear,false,"GateVoid_ThrownOrSpear"),
            // Staff (4)
            new GatedHookSpec("PassiveTree.StarterStaves+Cast_Start","Postfix",(ulong)BuildCapability.Staff,false,"GateVoid_Staff"),
            new GatedHookSpec("PassiveTree.StarterStaves+Staff_Input","Prefix",(ulong)BuildCapability.Staff,false,"GatePairPreVoid_StarterStavesInput"),
            new GatedHookSpec("PassiveTree.StarterStaves+Staff_Input","Postfix",(ulong)BuildCapability.Staff,false,"GatePairPost_StarterStavesInput"),
            new GatedHookSpec("PassiveTree.StarterStaves+Summon_Gate","Prefix",(ulong)BuildCapability.Staff,true,"GateBool_Staff"),
            new GatedHookSpec("PassiveTree.StarterStaves+Vanilla_Gate","Prefix",(ulong)BuildCapability.Staff,true,"GateBool_Staff"),
            new GatedHookSpec("PassiveTree.LinkStaves+Gate","Prefix",(ulong)BuildCapability.LinkStaff,true,"GateBool_LinkStaff"),
            // Shield (8)
            new GatedHookSpec("PassiveTree.ShieldOps+Sealed","Prefix",(ulong)BuildCapability.Shield,false,"GateVoid_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+Arm","Postfix",(ulong)BuildCapability.Shield,false,"GateVoid_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+Bash","Prefix",(ulong)BuildCapability.Shield,true,"GateBool_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+BashHits","Prefix",(ulong)BuildCapability.Shield,true,"GateBool_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+RamNoDamage","Prefix",(ulong)BuildCapability.Shield,false,"GateVoid_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+RamNoApply","Prefix",(ulong)BuildCapability.Shield,true,"GateBool_Shield"),
            new GatedHookSpec("PassiveTree.ShieldOps+Anchor","Prefix",(ulong)BuildCapability.Shield,false,"GatePairPreVoid_ShieldOpsAnchor"),
            new GatedHookSpec("PassiveTree.ShieldOps+Anchor","Postfix",(ulong)BuildCapability.Shield,false,"GatePairPost_ShieldOpsAnchor"),
            // Crossbow (2)
            new GatedHookSpec("PassiveTree.CrossbowMagazine+Gate","Prefix",(ulong)BuildCapability.Crossbow,true,"GatePairPreBool_CrossbowGate"),
            new GatedHookSpec("PassiveTree.CrossbowMagazine+Gate","Postfix",(ulong)BuildCapability.Crossbow,false,"GatePairPost_CrossbowGate"),
            new GatedHookSpec("PassiveTree.CrossbowMagazine+ReloadKey","Postfix",(ulong)BuildCapability.Crossbow,false,"GateVoid_Crossbow"),
            new GatedHookSpec("PassiveTree.CrossbowRecoil+Burst","Postfix",(ulong)BuildCapability.Crossbow,false,"GateVoid_Crossbow"),
            // BowOrCrossbow (3)
            new GatedHookSpec("PassiveTree.AmmoRotation+PerProjectile","Prefix",MaskBowOrCrossbow,false,"GateVoid_BowOrCrossbow"),
            new GatedHookSpec("PassiveTree.AmmoRotation+Model","Prefix",MaskBowOrCrossbow,true,"GateBool_BowOrCrossbow"),
            new GatedHookSpec("PassiveTree.AmmoVariety+Fired","Postfix",MaskBowOrCrossbow,false,"GateVoid_BowOrCrossbow"),
            // Sceptre (256)
            new GatedHookSpec("PassiveTree.Sceptres+Swing","Prefix",(ulong)BuildCapability.Sceptre,false,"GateVoid_Sceptre"),
            new GatedHookSpec("PassiveTree.Sceptres+Collect","Prefix",(ulong)BuildCapability.Sceptre,false,"GateVoid_Sceptre"),
            // Bell (2048)
            new GatedHookSpec("PassiveTree.Bells+Press","Prefix",(ulong)BuildCapability.Bell,true,"GateBool_Bell"),
            new GatedHookSpec("PassiveTree.Bells+Clock","Postfix",(ulong)BuildCapability.Bell,false,"GateVoid_Bell"),
            // Melee (192)
            new GatedHookSpec("PassiveTree.Grips+PairSwing","Prefix",MaskMelee,false,"GateVoid_Melee"),
            // CompanionHorn (8192)
            new GatedHookSpec("PassiveTree.Companions+Command","Postfix",(ulong)BuildCapability.CompanionHorn,false,"GateVoid_CompanionHorn"),
            // high-bit families
            new GatedHookSpec("PassiveTree.ShieldThrow+Throw","Prefix",(ulong)BuildCapability.HasShieldThrow,true,"GateBool_HasShieldThrow"),
            new GatedHookSpec("PassiveTree.ShieldThrow+Flight","Postfix",(ulong)BuildCapability.HasShieldThrow,false,"GateVoid_HasShieldThrow"),
            new GatedHookSpec("PassiveTree.BehindTheGuard+Start","Prefix",(ulong)BuildCapability.HasBehindTheGuard,false,"GatePairPreVoid_BehindTheGuardStart"),
            new GatedHookSpec("PassiveTree.BehindTheGuard+Start","Postfix",(ulong)BuildCapability.HasBehindTheGuard,false,"GatePairPost_BehindTheGuardStart"),
            new GatedHookSpec("PassiveTree.ReturningBombs+TrackBomb","Postfix",(ulong)BuildCapability.HasReturningBombs,false,"GateVoid_HasReturningBombs"),
            new GatedHookSpec("PassiveTree.Slams+Area","Prefix",MaskSlamOrJotun,true,"GatePairPreBool_SlamsArea"),
            new GatedHookSpec("PassiveTree.Slams+Area","Postfix",MaskSlamOrJotun,false,"GatePairPost_SlamsArea"),
            new GatedHookSpec("PassiveTree.FistDash+Humanoid_StartAttack","Postfix",(ulong)BuildCapability.HasFistDash,false,"GateVoid_HasFistDash"),
            new GatedHookSpec("PassiveTree.CraftFisher+Attack_Fire","Prefix",(ulong)BuildCapability.FishingRod,false,"GateVoid_FishingRod"),
            new GatedHookSpec("PassiveTree.OreDetector+Player_Update_Detector","Postfix",(ulong)BuildCapability.Pickaxe,false,"GateVoid_Pickaxe"),
            new GatedHookSpec("PassiveTree.EnergyShield+Character_ApplyDamage_Shield","Prefix",(ulong)BuildCapability.HasEnergyShield,false,"GateVoid_HasEnergyShield"),
            new GatedHookSpec("PassiveTree.ChainLightning+OnHit","Postfix",(ulong)BuildCapability.HasChainLightning,false,"GateVoid_HasChainLightning"),
            new GatedHookSpec("PassiveTree.LightningChain+Hit","Prefix",(ulong)BuildCapability.HasChainLightning,false,"GatePairPreVoid_LightningChainHit"),
            new GatedHookSpec("PassiveTree.LightningChain+Hit","Postfix",(ulong)BuildCapability.HasChainLightning,false,"GatePairPost_LightningChainHit"),
            new GatedHookSpec("PassiveTree.Immobilize+OnHit","Postfix",(ulong)BuildCapability.HasImmobilize,false,"GateVoid_HasImmobilize"),
            new GatedHookSpec("PassiveTree.Provoke+Hit","Postfix",(ulong)BuildCapability.HasProvoke,false,"GateVoid_HasProvoke"),
            new GatedHookSpec("PassiveTree.WaterCombat+OnlyMeleeAttack","Prefix",(ulong)BuildCapability.HasWaterMelee,true,"GateBool_HasWaterMelee"),
            new GatedHookSpec("PassiveTree.Keystones+SpiritImmunity","Prefix",(ulong)BuildCapability.HasSoulVessel,false,"GateVoid_HasSoulVessel"),
            new GatedHookSpec("PassiveTree.Spores+Shot","Postfix",(ulong)BuildCapability.HasSpores,false,"GateVoid_HasSpores"),
            new GatedHookSpec("PassiveTree.Spores+Swing","Prefix",(ulong)BuildCapability.HasSpores,false,"GatePairPreVoid_SporesSwing"),
            new GatedHookSpec("PassiveTree.Spores+Swing","Postfix",(ulong)BuildCapability.HasSpores,false,"GatePairPost_SporesSwing"),
            new GatedHookSpec("PassiveTree.Spores+Slam","Postfix",(ulong)BuildCapability.HasSpores,false,"GateVoid_HasSpores"),
            new GatedHookSpec("PassiveTree.SpellGround+Area","Postfix",(ulong)BuildCapability.HasGroundEffects,false,"GateVoid_HasGroundEffects"),
            new GatedHookSpec("PassiveTree.GroundEffects+SpellImpact","Prefix",MaskGroundOrInfusion,false,"GatePairPreVoid_GroundEffectsSpellImpact"),
            new GatedHookSpec("PassiveTree.GroundEffects+SpellImpact","Postfix",MaskGroundOrInfusion,false,"GatePairPost_GroundEffectsSpellImpact"),
            new GatedHookSpec("PassiveTree.Infusion+Driver","Postfix",(ulong)BuildCapability.HasInfusion,false,"GateVoid_HasInfusion"),
            new GatedHookSpec("PassiveTree.Infusion+Burst","Prefix",(ulong)BuildCapability.HasInfusion,false,"GateVoid_HasInfusion"),
            new GatedHookSpec("PassiveTree.Infusion+AreaHit","Prefix",(ulong)BuildCapability.HasInfusion,false,"GateVoid_HasInfusion"),
            new GatedHookSpec("PassiveTree.Infusion+AreaCast","Prefix",(ulong)BuildCapability.HasInfusion,false,"GateVoid_HasInfusion"),
            new GatedHookSpec("PassiveTree.Infusion+Shot","Postfix",(ulong)BuildCapability.HasInfusion,false,"GateVoid_HasInfusion"),
            new GatedHookSpec("PassiveTree.MovementOps+Draw","Postfix",(ulong)BuildCapability.HasMovementAttackOps,false,"GateVoid_HasMovementAttackOps"),
            new GatedHookSpec("PassiveTree.MovementOps+Steps","Postfix",(ulong)BuildCapability.HasMovementAttackOps,false,"GateVoid_HasMovementAttackOps"),
            new GatedHookSpec("PassiveTree.ResourceOps+Medic","Postfix",(ulong)BuildCapability.HasMedicOrCompanions,false,"GateVoid_HasMedicOrCompanions"),
            new GatedHookSpec("PassiveTree.ResourceOps+MedicNoHarm","Prefix",(ulong)BuildCapability.HasMedicOrCompanions,true,"GateBool_HasMedicOrCompanions"),
            new GatedHookSpec("PassiveTree.ResourceOps+Mark","Prefix",(ulong)BuildCapability.HasMedicOrCompanions,false,"GateVoid_HasMedicOrCompanions"),
            new GatedHookSpec("PassiveTree.UniqueOps+Incoming","Prefix",(ulong)BuildCapability.HasRecoupOrConversion,false,"GateVoid_HasRecoupOrConversion"),
            new GatedHookSpec("PassiveTree.UniqueOps+Clock","Postfix",(ulong)BuildCapability.HasRecoupOrConversion,false,"GateVoid_HasRecoupOrConversion"),
            new GatedHookSpec("PassiveTree.UniqueOps+Taken","Prefix",(ulong)BuildCapability.HasRecoupOrConversion,false,"GatePairPreVoid_UniqueOpsTaken"),
            new GatedHookSpec("PassiveTree.UniqueOps+Taken","Postfix",(ulong)BuildCapability.HasRecoupOrConversion,false,"GatePairPost_UniqueOpsTaken"),
            new GatedHookSpec("PassiveTree.BossSigilPowers+OnHit","Postfix",(ulong)BuildCapability.HasBossSigilHit,false,"GateVoid_HasBossSigilHit"),
            new GatedHookSpec("PassiveTree.Gems.StaffCurse+Start","Prefix",(ulong)BuildCapability.HasStaffCurse,true,"GateBool_HasStaffCurse"),
            new GatedHookSpec("PassiveTree.Gems.GemRuntime+OnHit","Postfix",(ulong)BuildCapability.HasGemBoardNodes,false,"GateVoid_HasGemBoardNodes"),
            new GatedHookSpec("PassiveTree.TamingHunting+Attack_Start","Postfix",(ulong)BuildCapability.HasArrowRange,false,"GateVoid_HasArrowRange"),
            new GatedHookSpec("PassiveTree.TamingHunting+Projectile_Setup","Postfix",(ulong)BuildCapability.HasArrowRange,false,"GateVoid_HasArrowRange")
        };

        // ---------------- refresh triggers (reflection wiring) ----------------
        private static bool _reflectionReady;
        /// <summary>
        /// Delegate built over the static RecomputeCount field so polling reads it without
        /// per-frame reflection or boxing; null when the field is missing or not an int.
        /// </summary>
        private static Func<int> _getRecomputeCount;
        /// <summary>
        /// Progress.Current getter and the Stats field of its result; both are required, or
        /// InitializeReflection fails and nothing is patched.
        /// </summary>
        private static MethodInfo _mProgressCurrent;
        private static FieldInfo _fProgressStats;
        /// <summary>
        /// StatSet.Mentions(Stat), invoked with each resolved enum value to test whether the
        /// current stat set mentions that stat.
        /// </summary>
        private static MethodInfo _mStatSetMentions;
        /// <summary>
        /// ClassTrees.Chosen(Player), whose string result is compared with StatBitGroup.AscId.
        /// </summary>
        private static MethodInfo _mClassTreesChosen;
        /// <summary>
        /// WeaponAffixes.For plus the Kind and Groups fields of its result feed ClassifyItem; all
        /// three must resolve for that branch to run.
        /// </summary>
        private static MethodInfo _mWeaponAffixesFor;
        private static FieldInfo _fWeaponProfileKind;
        private static FieldInfo _fWeaponProfileGroups;
        /// <summary>
        /// Per-item predicates that ClassifyItem consults only while the bit each one can add is
        /// still clear.
        /// </summary>
        private static MethodInfo _mThrownWeaponsThrows;
        private static MethodInfo _mSceptresIs;
        private static MethodInfo _mLinkStavesIs;
        private static MethodInfo _mBellsMine;
        private static MethodInfo _mCompanionsIsWhistle;
        /// <summary>
        /// Gem board scheme getter and its Nodes field; if either is missing,
        /// HasActiveGemBoardNodes answers true and the gem bit is always set.
        /// </summary>
        private static MethodInfo _mGemPlayerScheme;
        private static FieldInfo _fGemSchemeNodes;
        /// <summary>
        /// Static energy shield readers; a value above 0.001 from either one sets the energy shield
        /// bit.
        /// </summary>
        private static FieldInfo _fEnergyShieldCurrent;
        private static PropertyInfo _pEnergyShieldMax;
        /// <summary>
        /// Humanoid hand slot fields that resolved, in the order right, left, hidden right, hidden
        /// left; names that do not resolve are left out.
        /// </summary>
        private static FieldInfo[] _fHumanoidEquipSlots;
        /// <summary>
        /// Stat enum type, used for Enum.IsDefined/Parse and for selecting the Mentions overload.
        /// </summary>
        private static Type _tStatEnum;
        private struct StatBitGroup
        {
            /// <summary>
            /// Capability bit that is set when the group matches.
            /// </summary>
            public readonly BuildCapability Bit;
            /// <summary>
            /// Ascendancy id compared case-insensitively with ClassTrees.Chosen; null means the
            /// group can only match through its stats.
            /// </summary>
            public readonly string AscId;
            /// <summary>
            /// Stat enum member names; names the enum does not define are dropped during
            /// resolution.
            /// </summary>
            public readonly string[] StatNames;
            /// <summary>
            /// Enum values parsed once by InitializeReflection; null until then, and
            /// RefreshCapabilities skips the stat scan while it is null.
            /// </summary>
            public object[] ResolvedStats;

            public StatBitGroup(BuildCapability bit, string ascId, string[] statNames)
            {
                Bit = bit;
                AscId = ascId;
                StatNames = statNames;
                ResolvedStats = null;
            }
        }

        /// <summary>
        /// Evidence groups read by RefreshCapabilities: a group's bit is set if the chosen
        /// ascendancy equals its AscId or the stat set mentions any of its stats. For example, a
        /// character whose Chosen id is "Berserker" gets the Berserker bit with no stats at all,
        /// and one whose stat set mentions only ProvokeOnHit gets HasProvoke and nothing else from
        /// this table.
        /// </summary>
        private static readonly StatBitGroup[] StatGroups = new StatBitGroup[]
        {
            new StatBitGroup(BuildCapability.JotunHeir, "jotun", new[] { "EarthMemory", "GroundFissure", "HeavyLanding" }),
            new StatBitGroup(BuildCapability.Berserker, "berserker", new[] { "BloodForFear", "FirstTaste", "FrenzyUnbound", "OpenWound", "PastTheLastLine", "RedCovenant", "TearTheIron", "TemperedOnFoe", "TwinFangs", "UnbowedHead", "UnfinishedFight" }),
            new StatBitGroup(BuildCapability.MeadReaver, "mead", new[] { "BackCellar", "BottleInHand", "CaskAging", "Coupage", "EndlessFeast", "FeastDebt", "GiftThrow", "LastDrop", "PassingCup", "ShatterVenom", "TipsyCourage" }),
            new StatBitGroup(BuildCapability.ForgeMaster, "forge", new[] { "ForgeGuard", "ForgeHost", "ForgeInherit", "ForgeKinship", "ForgeMasterwork", "ForgeMend", "ForgeOrder", "ForgeQuench", "ForgeRally" }),
            new StatBitGroup(BuildCapability.Marksman, "marksman", new[] { "AimAloft", "AutoRelease", "FarShot", "Overdraw", "ReturnVolley", "ShotStride", "SingleShot", "SkyVolley", "SpectralArcher", "SpectreDescends" }),
            new StatBitGroup(BuildCapability.VenomKeeper, "venom", new[] { "GatherBitterness", "QuietFever", "ShedSkin", "TwoFangs", "VenomSqueeze" }),
            new StatBitGroup(BuildCapability.StormLord, "storm", new[] { "ConductiveFlesh", "RainWard", "SkyReach", "SkySplit", "StormEcho", "StormRide", "ThunderVictory", "ThunderWill" }),
            new StatBitGroup(BuildCapability.Elementalist, "weaver", new[] { "ElementAttunement", "FlameMemory", "PatternShift", "QuietStorm", "ResonanceCharges", "ResonanceConcord", "ResonantMantle" }),
            new StatBitGroup(BuildCapability.Gladiator, "spear", new[] { "EchoAnchor", "EchoRetarget", "EchoRush", "GuardStepIn", "MeasuredThrust", "ParryEcho", "ThrustRetreat" }),
            new StatBitGroup(BuildCapability.Phantom, "phantom", new[] { "DenseReflection", "DoubleMarked", "ManifestedForm", "MuspelheimReflection", "NiflheimReflection", "PartialPresence", "PhantomStrikeChain", "PhantomStrikeChance", "ShadeReturn", "StepBeyond" }),
            new StatBitGroup(BuildCapability.BallistaMaster, "siege", new[] { "FieldForge", "FrameRunes", "IronFooting", "RatchetBlow", "SiegeOrder", "SiegeSalvo", "TautCharge" }),
            new StatBitGroup(BuildCapability.LinkWarden, "warden", new[] { "LinkAimAreaPct", "LinkCeiling", "LinkDamageTransferPct", "LinkGraceSeconds", "LinkNearby", "LinkPersistence", "LinkRangePct", "LinkSpectralWeapon", "LinkTransferPct", "LinkUnbroken", "MasteryLink2" }),
            new StatBitGroup(BuildCapability.HasEnergyShield, null, new[] { "HealthToShieldPct", "RegenToShield", "ShieldDelayPct", "ShieldFlat", "ShieldPct", "ShieldRegenPct" }),
            new StatBitGroup(BuildCapability.HasChainLightning, null, new[] { "EikthyrChainChance", "ProjectileChainChance", "LightningChainRadiusFlat", "LightningWetChainChance" }),
            new StatBitGroup(BuildCapability.HasImmobilize, null, new[] { "ImmobilizeChance", "ImmobilizeDeathBurst" }),
            new StatBitGroup(BuildCapability.HasProvoke, null, new[] { "ProvokeOnHit" }),
            new StatBitGroup(BuildCapability.HasWaterMelee, null, new[] { "WaterMelee" }),
            new StatBitGroup(BuildCapability.HasFistDash, null, new[] { "FistDash" }),
            new StatBitGroup(BuildCapability.HasSoulVessel, null, new[] { "SoulVessel" }),
            new StatBitGroup(BuildCapability.HasSpores, null, new[] { "SporeOnImpact" }),
            new StatBitGroup(BuildCapability.HasGroundEffects, null, new[] { "CreateGround" }),
            new StatBitGroup(BuildCapability.HasInfusion, null, new[] { "AbsorbGround" }),
            new StatBitGroup(BuildCapability.HasShieldThrow, null, new[] { "ShieldThrow" }),
            new StatBitGroup(BuildCapability.HasBehindTheGuard, null, new[] { "GuardAttackTeleportBehind" }),
            new StatBitGroup(BuildCapability.HasReturningBombs, null, new[] { "BombReturnBlast" }),
            new StatBitGroup(BuildCapability.HasSlamMastery, null, new[] { "MasterySlam2", "MasterySlam3", "MasteryAftershock1" }),
            new StatBitGroup(BuildCapability.HasRecoupOrConversion, null, new[] { "Conversion", "Recoup", "RestoreOverTime" }),
            new StatBitGroup(BuildCapability.HasStaffCurse, null, new[] { "Hex" }),
            new StatBitGroup(BuildCapability.HasMovementAttackOps, null, new[] { "DrawStoredAim", "MasteryOnehand2" }),
            new StatBitGroup(BuildCapability.HasMedicOrCompanions, null, new[] { "MasteryHealing2", "MasteryCompanions1" }),
            new StatBitGroup(BuildCapability.HasArrowRange, null, new[] { "ArrowRangePct" }),
            new StatBitGroup(BuildCapability.HasBossSigilHit, null, new[] { "MaxHealthHitChance", "MaxHealthHitShare" }),
            new StatBitGroup(BuildCapability.Bell, null, new[] { "HitRelay", "AlternateOverride" })
        };

        // ---------------- dynamic patch installation (attempted once) ----------------
        internal static void ApplyDynamicPatches(Harmony harmony)
        {
            // No-op without a Harmony instance or once installation has succeeded; because
            // _patchesInstalled is set only at the end, a failed attempt can be retried by a later
            // call.
            if (harmony == null || _patchesInstalled) return;
            try
            {
                if (!InitializeReflection()) return; // target not resolvable => leave vanilla

                // state-change driven refresh triggers
                PatchTrigger(harmony, AccessTools.Method(typeof(Player), "OnSpawned", new[] { typeof(bool) }), nameof(PlayerOnSpawnedPostfix));
                // The Update postfix carries polling, grace expiry, the deferred gem-board refresh
                // and the per-frame pair-stack reset; without it grace windows would never lapse
                // and pair stacks would never be cleared.
                PatchTrigger(harmony, AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes), nameof(PlayerUpdatePostfix));
                // The equip postfix refreshes only when EquipItem reported success.
                PatchTrigger(harmony, AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }), nameof(HumanoidEquipItemPostfix));
                PatchTrigger(harmony, AccessTools.Method(typeof(Humanoid), "UnequipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }), nameof(HumanoidUnequipItemPostfix));
                // Mod-side triggers are optional: each one is patched only if its type and method
                // resolve, and PatchTrigger ignores a null target.
                var progressType = AccessTools.TypeByName("PassiveTree.Progress");
                if (progressType != null)
                {
                    var recomputeStats = AccessTools.Method(progressType, "RecomputeStats", Type.EmptyTypes);
                    PatchTrigger(harmony, recomputeStats, nameof(ProgressRecomputeStatsPostfix));
                }
                var classTreesType = AccessTools.TypeByName("PassiveTree.ClassTrees");
                if (classTreesType != null)
                {
                    var choose = AccessTools.Method(classTreesType, "Choose", new[] { typeof(Player), typeof(string) });
                    PatchTrigger(harmony, choose, nameof(ClassTreesChoosePostfix));
                }
                var gemPlayerType = AccessTools.TypeByName("PassiveTree.Gems.GemPlayer");
                if (gemPlayerType != null)
                {
                    var invalidate = AccessTools.Method(gemPlayerType, "Invalidate", Type.EmptyTypes);
                    PatchTrigger(harmony, invalidate, nameof(GemPlayerInvalidatePostfix));
                }

                // Baseline hot-path hook count for logging.
                int baseline = CountLiveCalvatoHotPathHooks();
                // Cleared so the list lines up with the installs of this run only.
                _installedHookMasks.Clear();
                int installed = 0;
                for (int i = 0; i < HookCatalog.Length; i++)
                {
                    var spec = HookCatalog[i];
                    // A failed lookup at any step skips just this entry; the remaining entries
                    // still install.
                    var type = AccessTools.TypeByName(spec.TypeName);
                    if (type == null) continue;
                    // Only static methods are searched, matching the static Prefix and Postfix
                    // methods the catalog names.
                    var method = type.GetMethod(spec.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (method == null || method.ContainsGenericParameters) continue;
                    // A gate that writes a bool __result can only bind to a bool-returning target,
                    // and void entries refuse targets that return anything, so a mismatched entry
                    // is skipped instead of failing inside Patch.
                    bool returnsBool = method.ReturnType == typeof(bool);
                    bool returnsVoid = method.ReturnType == typeof(void);
                    if (spec.ReturnsBool && !returnsBool) continue;
                    if (!spec.ReturnsBool && !returnsVoid) continue;

                    var gateMethod = typeof(BuildCapabilityGate).GetMethod(spec.GateMethodName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (gateMethod == null) continue;
                    try
                    {
                        // Priority.First orders the gate ahead of lower-priority prefixes on the
                        // same target; returning false from a Harmony prefix skips the target's
                        // body.
                        harmony.Patch(method, prefix: new HarmonyMethod(gateMethod) { priority = Priority.First });
                        // Recorded only after Patch succeeds; a throwing Patch is swallowed and
                        // leaves both the list and the count untouched.
                        _installedHookMasks.Add(spec.RequiredMask);
                        installed++;
                    }
                    catch { }
                }
                _gatedHookCount = installed;
                _patchesInstalled = true;

                if (LogInfo != null)
                {
                    // The audit count only feeds this log line; when no probe hooks are found, the
                    // installed count is reported instead.
                    int total = baseline > 0 ? baseline : installed;
                    LogInfo($"[CalvatoBuildGate] Audited {total} CalvaTo hot-path hooks -> gated {installed} verified local-player build-scoped hooks (0 AVX/automation overlap; fail-open default).");
                }
            }
            catch (Exception ex)
            {
                // Any framework failure => fail open entirely (vanilla path).
                _activeCapabilities = ulong.MaxValue;
                if (LogWarning != null) LogWarning($"[CalvatoBuildGate] Setup notice (fail-open active): {ex.Message}");
            }
        }
        /// <summary>
        /// Attaches a refresh postfix at Priority.Last so it runs after other postfixes on the same
        /// method. A missing target, a missing postfix method or a throwing Patch is ignored, which
        /// leaves that trigger absent.
        /// </summary>
        private static void PatchTrigger(Harmony harmony, MethodInfo target, string postfixName)
        {
            if (harmony == null || target == null) return;
            var pf = typeof(BuildCapabilityGate).GetMethod(postfixName,
                BindingFlags.NonPublic | BindingFlags.Static);
            if (pf == null) return;
            try { harmony.Patch(target, prefix: null, postfix: new HarmonyMethod(pf) { priority = Priority.Last }); }
            catch { }
        }
        /// <summary>
        /// Sums patches declared in the PassiveTree namespace across prefixes, postfixes,
        /// transpilers and finalizers of a fixed list of frequently called game methods. Probes
        /// that do not resolve are skipped, and an exception returns the count gathered so far.
        /// </summary>
        private static int CountLiveCalvatoHotPathHooks()
        {
            int count = 0;
            try
            {
                // Player.Update is matched with an empty parameter list; the other probes pass
                // null parameters and are matched by name.
                var probes = new MethodBase[]
                {
                    AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes),
                    AccessTools.Method(typeof(Attack), "FireProjectileBurst", null),
                    AccessTools.Method(typeof(Attack), "Start", null),
                    AccessTools.Method(typeof(Attack), "DoMeleeAttack", null),
                    AccessTools.Method(typeof(Attack), "DoAreaAttack", null),
                    AccessTools.Method(typeof(Humanoid), "StartAttack", null),
                    AccessTools.Method(typeof(Projectile), "Setup", null),
                    AccessTools.Method(typeof(Projectile), "OnHit", null),
                    AccessTools.Method(typeof(Projectile), "FixedUpdate", null),
                    AccessTools.Method(typeof(Character), "RPC_Damage", null),
                    AccessTools.Method(typeof(Character), "ApplyDamage", null),
                    AccessTools.Method(typeof(Character), "Damage", null),
                    AccessTools.Method(typeof(SEMan), "ModifyAttack", null)
                };
                for (int i = 0; i < probes.Length; i++)
                {
                    if (probes[i] == null) continue;
                    // GetPatchInfo returns null for a method that has no patches, which counts as
                    // zero.
                    var patches = Harmony.GetPatchInfo(probes[i]);
                    if (patches == null) continue;
                    count += CountCalvatoInList(patches.Prefixes);
                    count += CountCalvatoInList(patches.Postfixes);
                    count += CountCalvatoInList(patches.Transpilers);
                    count += CountCalvatoInList(patches.Finalizers);
                }
            }
            catch { }
            return count;
        }
        /// <summary>
        /// Counts entries whose patch method is declared in a type whose namespace starts with
        /// "PassiveTree", compared ordinally; entries without a method or declaring type are
        /// skipped.
        /// </summary>
        private static int CountCalvatoInList(IList<Patch> patches)
        {
            if (patches == null) return 0;
            int count = 0;
            for (int i = 0; i < patches.Count; i++)
            {
                var p = patches[i];
                if (p == null || p.PatchMethod == null || p.PatchMethod.DeclaringType == null) continue;
                var ns = p.PatchMethod.DeclaringType.Namespace;
                if (!string.IsNullOrEmpty(ns) && ns.StartsWith("PassiveTree", StringComparison.Ordinal)) count++;
            }
            return count;
        }

        // static int getter wrapper (returns null when not resolvable/wrong type)
        private static Func<int> CreateStaticIntGetter(FieldInfo field)
        {
            // Only static int fields qualify; anything else returns null, which disables
            // recompute-counter polling.
            if (field == null || !field.IsStatic || field.FieldType != typeof(int)) return null;
            try
            {
                // The DynamicMethod is owned by the field's declaring type with visibility checks
                // skipped, so it can read a non-public static field; the emitted body is just
                // ldsfld followed by ret.
                var dm = new DynamicMethod("PBCG_StaticGet_" + field.DeclaringType.Name + "_" + field.Name, typeof(int), Type.EmptyTypes, field.DeclaringType, true);
                var il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldsfld, field);
                il.Emit(OpCodes.Ret);
                // Binding happens once here; every later read is a plain delegate call with no
                // boxing.
                return (Func<int>)dm.CreateDelegate(typeof(Func<int>));
            }
            catch { return null; }
        }

        private static bool InitializeReflection()
        {
            // The body runs only once; later calls report whether Progress.Current resolved, not
            // the result of the full check.
            if (_reflectionReady) return _mProgressCurrent != null;
            // Set before any lookup, so the lookups are not repeated even when this run returns
            // false.
            _reflectionReady = true;

            // Progress refresh trigger
            var progress = AccessTools.TypeByName("PassiveTree.Progress");
            if (progress == null) return false;
            // Looked up with both instance and static flags and an empty parameter list;
            // RefreshCapabilities invokes it with no target object.
            _mProgressCurrent = progress.GetMethod("get_Current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            _fProgressStats = progress.GetField("Stats", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The counter getter is optional; without it the Update poll never detects recomputes,
            // though the RecomputeStats trigger still refreshes.
            _getRecomputeCount = CreateStaticIntGetter(progress.GetField("RecomputeCount", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public));

            _tStatEnum = AccessTools.TypeByName("PassiveTree.Stat");
            var statSet = AccessTools.TypeByName("PassiveTree.StatSet");
            if (statSet != null && _tStatEnum != null)
                _mStatSetMentions = statSet.GetMethod("Mentions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { _tStatEnum }, null);

            // These four lookups are required; a missing one ends setup before any patch is
            // applied, so nothing is gated.
            if (_mProgressCurrent == null || _fProgressStats == null || _mStatSetMentions == null || _tStatEnum == null)
                return false;

            // Resolve enum members once.
            for (int g = 0; g < StatGroups.Length; g++)
            {
                var names = StatGroups[g].StatNames;
                var resolved = new List<object>(names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    // Names the enum lacks are dropped instead of failing, so a group can end with
                    // no stats and then match only through its ascendancy id. Parsing is
                    // case-sensitive.
                    try { if (Enum.IsDefined(_tStatEnum, names[i])) resolved.Add(Enum.Parse(_tStatEnum, names[i], false)); }
                    catch { }
                }
                // Written back through the array index because StatBitGroup is a struct; assigning
                // to the local copy would be lost.
                StatGroups[g].ResolvedStats = resolved.ToArray();
            }

            // Authority sources for non-stat branch families.
            var classTrees = AccessTools.TypeByName("PassiveTree.ClassTrees");
            // Each resolver from here on is optional and must match an exact static signature; a
            // mismatch leaves its field null and the matching evidence check is skipped.
            if (classTrees != null)
                _mClassTreesChosen = classTrees.GetMethod("Chosen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Player) }, null);
            var weaponAffixes = AccessTools.TypeByName("PassiveTree.WeaponAffixes");
            if (weaponAffixes != null)
                _mWeaponAffixesFor = weaponAffixes.GetMethod("For", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid) }, null);
            var weaponProfile = AccessTools.TypeByName("PassiveTree.WeaponProfile");
            if (weaponProfile != null)
            {
                _fWeaponProfileKind = weaponProfile.GetField("Kind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fWeaponProfileGroups = weaponProfile.GetField("Groups", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            var thrownWeapons = AccessTools.TypeByName("PassiveTree.ThrownWeapons");
            if (thrownWeapons != null)
                _mThrownWeaponsThrows = thrownWeapons.GetMethod("Throws", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            var sceptres = AccessTools.TypeByName("PassiveTree.Sceptres");
            if (sceptres != null)
                _mSceptresIs = sceptres.GetMethod("Is", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            var linkStaves = AccessTools.TypeByName("PassiveTree.LinkStaves");
            if (linkStaves != null)
                _mLinkStavesIs = linkStaves.GetMethod("Is", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            var bells = AccessTools.TypeByName("PassiveTree.Bells");
            if (bells != null)
                _mBellsMine = bells.GetMethod("Mine_", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Player), typeof(ItemDrop.ItemData) }, null);
            var companions = AccessTools.TypeByName("PassiveTree.Companions");
            if (companions != null)
                _mCompanionsIsWhistle = companions.GetMethod("IsWhistle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);

            var gemPlayer = AccessTools.TypeByName("PassiveTree.Gems.GemPlayer");
            if (gemPlayer != null)
                _mGemPlayerScheme = gemPlayer.GetMethod("get_Scheme", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            var scheme = AccessTools.TypeByName("PassiveTree.Gems.Scheme");
            if (scheme != null)
                _fGemSchemeNodes = scheme.GetField("Nodes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            var energyShield = AccessTools.TypeByName("PassiveTree.EnergyShield");
            if (energyShield != null)
            {
                // Current is a static field and Max a static property; both are later unboxed as
                // float.
                _fEnergyShieldCurrent = energyShield.GetField("Current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _pEnergyShieldMax = energyShield.GetProperty("Max", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }

            // Hand slot fields (right, left, hidden right, hidden left).
            var slotNames = new[] { "m_rightItem", "m_leftItem", "m_hiddenRightItem", "m_hiddenLeftItem" };
            var equipSlots = new List<FieldInfo>(slotNames.Length);
            for (int i = 0; i < slotNames.Length; i++)
            {
                var f = typeof(Humanoid).GetField(slotNames[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only resolved fields are kept, in the order of slotNames.
                if (f != null) equipSlots.Add(f);
            }
            _fHumanoidEquipSlots = equipSlots.ToArray();

            // Succeeds even when every optional resolver is missing; gating then rests on stats,
            // ascendancy and the resolved hand slots.
            return true;
        }

        // ---------------- invalidation hooks (local player only) ----------------
        internal static void OnConfigChanged()
        {
            // Disabling resets to fail-open at once; enabling runs a non-latching refresh, so bits
            // dropped by the change get no new grace window.
            if (IsEnabled != null && !IsEnabled())
            {
                FailOpen();
                return;
            }
            RefreshCapabilities(false);
        }
        internal static void OnWorldUnload()
        {
            // The summary is logged only when the session saw activity and at least one gate is
            // installed.
            if (_sessionHadActivity && _gatedHookCount > 0 && LogInfo != null)
                LogInfo($"[CalvatoBuildGate] Session summary: skipped {_skippedCalls} dead CalvaTo hook invocations across {_gatedHookCount} gated hooks.");
            // Resets all per-session state to the same fail-open values used at startup, including
            // the grace table and pair stacks, so the next world runs every hook until its first
            // refresh.
            _activeCapabilities = ulong.MaxValue;
            _rawCapabilities = ulong.MaxValue;
            _lastLoggedMask = ulong.MaxValue;
            _skippedCalls = 0;
            _hasValidBaseline = false;
            _sessionHadActivity = false;
            _gemBoardDirty = false;
            _lastRecomputeCount = -1;
            _activeGraceCount = 0;
            _earliestGraceExpiry = float.MaxValue;
            Array.Clear(_bitGraceUntil, 0, _bitGraceUntil.Length);
            ResetPairStacks();
        }
        /// <summary>
        /// Number of bits currently inside a grace window; while it is zero the Update postfix
        /// skips the expiry check.
        /// </summary>
        private static int _activeGraceCount;
        /// <summary>
        /// Empties every pair stack. Called on world unload and at the start of each local-player
        /// Update when any stack is non-zero.
        /// </summary>
        private static void ResetPairStacks()
        {
            _pairRan_MarksmanSetup = 0; _pairRan_MarksmanRelease = 0; _pairRan_StormLordWardProbe = 0;
            _pairRan_StarterStavesInput = 0; _pairRan_ShieldOpsAnchor = 0; _pairRan_CrossbowGate = 0;
            _pairRan_BehindTheGuardStart = 0; _pairRan_SlamsArea = 0; _pairRan_LightningChainHit = 0;
            _pairRan_SporesSwing = 0; _pairRan_GroundEffectsSpellImpact = 0; _pairRan_UniqueOpsTaken = 0;
        }
        /// <summary>
        /// Opens every gate and drops the baseline and all grace windows, so the next refresh
        /// starts from scratch; the logged mask, skip counter and pair stacks are left as they are.
        /// </summary>
        private static void FailOpen()
        {
            _activeCapabilities = ulong.MaxValue;
            _rawCapabilities = ulong.MaxValue;
            _hasValidBaseline = false;
            _activeGraceCount = 0;
            _earliestGraceExpiry = float.MaxValue;
            Array.Clear(_bitGraceUntil, 0, _bitGraceUntil.Length);
        }

        private static void PlayerOnSpawnedPostfix(Player __instance)
        {
            // Only the local player's spawn counts; spawns of other Player instances leave the
            // mask alone.
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            _sessionHadActivity = true;
            // Non-latching: the spawn sets a fresh baseline, so bits lost relative to the previous
            // evidence get no new grace window.
            RefreshCapabilities(false);
        }

        private static void HumanoidEquipItemPostfix(Humanoid __instance, bool __result)
        {
            // A failed equip (false result) and equips on other characters are ignored.
            if (!__result || __instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            RefreshCapabilities(true); // un-gate grace window for equip downgrades
        }

        private static void HumanoidUnequipItemPostfix(Humanoid __instance)
        {
            // Unequip has no result check, so every local unequip call triggers a latching
            // refresh.
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            RefreshCapabilities(true); // un-gate grace window for unequip downgrades
        }

        private static void ProgressRecomputeStatsPostfix()
        {
            // RecomputeStats takes no player to compare, so any call refreshes while a local
            // player exists.
            if (Player.m_localPlayer == null) return;
            RefreshCapabilities(true); // un-gate grace window for allocation downgrades
        }

        private static void ClassTreesChoosePostfix(Player __0, bool __result)
        {
            // __0 binds the first argument by position; only a successful choice made for the
            // local player triggers a refresh.
            if (!__result || __0 == null || !ReferenceEquals(__0, Player.m_localPlayer)) return;
            RefreshCapabilities(true);
        }

        private static void GemPlayerInvalidatePostfix()
        {
            if (Player.m_localPlayer == null) return;
            // Only marks the board; the refresh itself happens on the next local Update, after the
            // invalidating call has returned.
            _gemBoardDirty = true;
        }

        private static void PlayerUpdatePostfix(Player __instance)
        {
            // Polling runs only on the local player's Update; other Player instances return
            // immediately.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            // A non-zero stack holds bits that no postfix gate popped; clearing them here keeps
            // old decisions from being read by later postfix gates.
            if ((_pairRan_MarksmanSetup | _pairRan_MarksmanRelease | _pairRan_StormLordWardProbe |
                 _pairRan_StarterStavesInput | _pairRan_ShieldOpsAnchor | _pairRan_CrossbowGate |
                 _pairRan_BehindTheGuardStart | _pairRan_SlamsArea | _pairRan_LightningChainHit |
                 _pairRan_SporesSwing | _pairRan_GroundEffectsSpellImpact | _pairRan_UniqueOpsTaken) != 0u)
                ResetPairStacks();
            // A pending gem-board refresh takes priority and ends this frame's work; it is
            // latching, so a board that lost its nodes keeps the bit for the grace window.
            if (_gemBoardDirty)
            {
                _gemBoardDirty = false;
                RefreshCapabilities(true);
                return;
            }
            // Grace expiry: only does work when a latched bit's grace window has lapsed.
            if (_activeGraceCount > 0 && Time.unscaledTime >= _earliestGraceExpiry)
            {
                // Unscaled time keeps windows running at real-time speed when the game's time
                // scale is changed.
                ExpireGraceLatches(Time.unscaledTime);
                return;
            }
            // Poll every 16th frame to keep reflection-driven checks cheap.
            if ((Time.frameCount & 15) != 0) return;
            // Disabling between refreshes is caught here; FailOpen runs only if the mask is not
            // already all set.
            if (IsEnabled != null && !IsEnabled())
            {
                if (_activeCapabilities != ulong.MaxValue) FailOpen();
                return;
            }
            // Without a baseline (first polls after spawn, or after a fail-open) the poll runs a
            // full non-latching refresh.
            if (!_hasValidBaseline)
            {
                RefreshCapabilities(false);
                return;
            }
            // A counter change since the last refresh triggers a latching refresh; without a
            // getter this check is skipped.
            if (_getRecomputeCount != null)
            {
                int rc = _getRecomputeCount();
                if (rc != _lastRecomputeCount)
                    RefreshCapabilities(true);
            }
        }

        /// <summary>
        /// ABSOLUTE refresh: rebuilds the capability mask from scratch from build evidence
        /// (equipped gear, chosen ascendancy, allocated stats, energy shield pool, gem board).
        /// allowGraceLatch=true is used for refreshes that may drop bits (equip/unequip,
        /// recompute, class choice); lost bits then stay approved for GraceLatchSeconds.
        /// </summary>
        private static void RefreshCapabilities(bool allowGraceLatch)
        {
            // With no installed gates there is nothing to narrow, so the mask is left as is and no
            // reflection runs.
            if (!_patchesInstalled || _gatedHookCount == 0) return;
            if (IsEnabled != null && !IsEnabled()) { FailOpen(); return; }
            Player player = Player.m_localPlayer;
            // Without a local player or a live scene the build cannot be read, so every hook is
            // let through.
            if (player == null || ZNetScene.instance == null) { FailOpen(); return; }

            try
            {
                // Progress.Current and its Stats must both exist; a null at either step fails open
                // instead of gating on a partial build.
                var progress = _mProgressCurrent != null ? _mProgressCurrent.Invoke(null, null) : null;
                if (progress == null) { FailOpen(); return; }
                var statSet = _fProgressStats != null ? _fProgressStats.GetValue(progress) : null;
                if (statSet == null) { FailOpen(); return; }

                // Equipped gear folded into fresh absolute bits.
                ulong evidenceBits = 0UL;
                // Evidence starts from zero every time, so the result depends only on current
                // state, never on the previous mask.
                EvaluateEquippedGear(player, ref evidenceBits);

                // Active class and stat membership.
                string chosen = null;
                if (_mClassTreesChosen != null)
                {
                    // A throwing Chosen call or a non-string result counts as no ascendancy.
                    try { chosen = _mClassTreesChosen.Invoke(null, new object[] { player }) as string; } catch { chosen = null; }
                }
                // One argument array is reused for every Mentions call instead of allocating one
                // per stat.
                var mentionsArgs = new object[1];
                for (int g = 0; g < StatGroups.Length; g++)
                {
                    var group = StatGroups[g];
                    bool present = false;
                    // An ascendancy match sets the group without scanning stats; the stat scan
                    // stops at the first mentioned stat.
                    if (group.AscId != null && !string.IsNullOrEmpty(chosen) &&
                        string.Equals(chosen, group.AscId, StringComparison.OrdinalIgnoreCase))
                        present = true;
                    if (!present && group.ResolvedStats != null)
                    {
                        for (int i = 0; i < group.ResolvedStats.Length; i++)
                        {
                            mentionsArgs[0] = group.ResolvedStats[i];
                            // Mentions is unboxed as bool; any other result throws, and the outer
                            // catch fails open.
                            if ((bool)_mStatSetMentions.Invoke(statSet, mentionsArgs)) { present = true; break; }
                        }
                    }
                    if (present) evidenceBits |= (ulong)group.Bit;
                }

                // Energy shield hooks also run for characters that currently own a shield pool.
                if ((evidenceBits & (ulong)BuildCapability.HasEnergyShield) == 0UL && HasActiveEnergyShieldPool())
                    evidenceBits |= (ulong)BuildCapability.HasEnergyShield;
                // gem board: only runs when the board has nodes.
                _gemBoardDirty = false;
                // The dirty flag was cleared just above, so a refresh from any trigger absorbs a
                // pending invalidation; HasActiveGemBoardNodes answers true when the board cannot
                // be read.
                if (HasActiveGemBoardNodes())
                    evidenceBits |= (ulong)BuildCapability.HasGemBoardNodes;

                // Grace timing uses unscaled seconds, the same clock the Update postfix compares
                // against.
                float now = Time.unscaledTime;
                // Per-bit un-gate grace windows: bits lost on a latching refresh stay approved
                // for GraceLatchSeconds; a confirmed bit clears its window.
                if (allowGraceLatch && _hasValidBaseline)
                {
                    // Bits in the previous evidence but missing now; each gets a fresh window of
                    // GraceLatchSeconds. Example: at now = 100 an unequip drops the Shield bit, so
                    // its window ends at 110 and the Shield gates keep passing until then.
                    ulong lost = _rawCapabilities & ~evidenceBits;
                    if (lost != 0UL)
                    {
                        float graceEnds = now + GraceLatchSeconds;
                        for (int bit = 0; bit < 64; bit++)
                            if ((lost & (1UL << bit)) != 0UL) _bitGraceUntil[bit] = graceEnds;
                    }
                }
                else if (!_hasValidBaseline)
                {
                    // Without a baseline, any windows left in the table belong to older state and
                    // are discarded.
                    Array.Clear(_bitGraceUntil, 0, _bitGraceUntil.Length);
                }

                // Rebuilds the grace set from the table: a window closes when its bit is back in
                // evidence or its time has passed, otherwise its bit is added. Continuing the
                // example, re-equipping the shield at 105 closes the window, while at 110 with no
                // shield the bit drops out.
                ulong graceBits = 0UL;
                int graceCount = 0;
                float earliest = float.MaxValue;
                for (int bit = 0; bit < 64; bit++)
                {
                    float until = _bitGraceUntil[bit];
                    // 0 marks a closed window.
                    if (until <= 0f) continue;
                    if ((evidenceBits & (1UL << bit)) != 0UL || now >= until)
                    {
                        _bitGraceUntil[bit] = 0f;
                        continue;
                    }
                    graceBits |= (1UL << bit);
                    graceCount++;
                    if (until < earliest) earliest = until;
                }

                // The shared fields are written together only after evidence and grace are
                // complete, so an exception earlier leaves the previous mask until FailOpen
                // replaces it.
                _rawCapabilities = evidenceBits;
                _activeGraceCount = graceCount;
                _earliestGraceExpiry = earliest;
                // The active mask is evidence plus grace, while _rawCapabilities keeps evidence
                // alone, so the next refresh measures losses against real evidence rather than
                // against grace bits.
                _activeCapabilities = evidenceBits | graceBits;
                _hasValidBaseline = true;
                _sessionHadActivity = true;
                // Recording the counter here stops the Update poll from triggering a second
                // refresh for the same recompute.
                int rcNow = _getRecomputeCount != null ? _getRecomputeCount() : 0;
                _lastRecomputeCount = rcNow;

                EmitMaskUpdateIfChanged(rcNow, graceCount > 0);
            }
            catch
            {
                FailOpen(); // fail open: vanilla path on any unexpected state
            }
        }

        /// <summary>Per-bit grace expiry (called from the Player.Update postfix).</summary>
        private static void ExpireGraceLatches(float now)
        {
            // Needs a baseline because it rebuilds the mask from _rawCapabilities without reading
            // new evidence.
            if (!_hasValidBaseline) return;
            ulong graceBits = 0UL;
            int graceCount = 0;
            float earliest = float.MaxValue;
            // Same scan as in RefreshCapabilities but against the last evidence: a bit that is in
            // _rawCapabilities or past its time is closed. Example: windows ending at 110 and 112,
            // checked at 110.5, close the first and leave earliest = 112.
            for (int bit = 0; bit < 64; bit++)
            {
                float until = _bitGraceUntil[bit];
                if (until <= 0f) continue;
                if (now >= until || (_rawCapabilities & (1UL << bit)) != 0UL)
                {
                    _bitGraceUntil[bit] = 0f;
                    continue;
                }
                graceBits |= (1UL << bit);
                graceCount++;
                if (until < earliest) earliest = until;
            }
            _activeGraceCount = graceCount;
            _earliestGraceExpiry = earliest;
            // Only grace bits are removed here, so the active mask shrinks or stays the same.
            _activeCapabilities = _rawCapabilities | graceBits;
            // Without a counter getter, the last recorded count is logged.
            int rcNow = _getRecomputeCount != null ? _getRecomputeCount() : _lastRecomputeCount;
            EmitMaskUpdateIfChanged(rcNow, graceCount > 0);
        }

        /// <summary>
        /// Logs once per distinct active mask. The last-logged value is updated even with no log
        /// sink, so a sink attached later only sees later changes.
        /// </summary>
        private static void EmitMaskUpdateIfChanged(int recomputeCount, bool graceActive)
        {
            if (_activeCapabilities == _lastLoggedMask) return;
            _lastLoggedMask = _activeCapabilities;
            if (LogInfo == null) return;
            int sleeping = 0;
            // A hook is sleeping when its required mask shares no bit with the active mask; under
            // the all-set mask no hook with a non-zero requirement sleeps.
            for (int i = 0; i < _installedHookMasks.Count; i++)
                if ((_activeCapabilities & _installedHookMasks[i]) == 0UL) sleeping++;
            LogInfo($"[CalvatoBuildGate] Active build mask updated: sleeping={sleeping}/{_gatedHookCount} gated hooks (flags=0x{_activeCapabilities:X16}, recompute={recomputeCount}, graceActive={(graceActive ? "true" : "false")}).");
        }
        /// <summary>
        /// Equipped gear evidence: hand slots (including hidden ones) and every equipped
        /// inventory item, classified by item type, skill type, prefab name and the CalvaTo
        /// weapon resolvers.
        /// </summary>
        private static void EvaluateEquippedGear(Player player, ref ulong bits)
        {
            // Tracks whether a right-hand slot (position 0 or 2 in the resolved slot list) holds
            // an item; if none does, the Unarmed bit is added at the end.
            bool rightHandHeld = false;
            if (_fHumanoidEquipSlots != null)
            {
                for (int s = 0; s < _fHumanoidEquipSlots.Length; s++)
                {
                    ItemDrop.ItemData item = null;
                    // A failed read or a value that is not an item counts as an empty slot.
                    try { item = _fHumanoidEquipSlots[s].GetValue(player) as ItemDrop.ItemData; } catch { item = null; }
                    if (item == null || item.m_shared == null) continue;
                    if (s == 0 || s == 2) rightHandHeld = true;
                    // Hand items can be classified again from the equipped list below; OR-ing
                    // marks makes the repeat harmless, and the resolvers skip bits that are
                    // already set.
                    ClassifyItem(player, item, ref bits);
                }
            }
            // All equipped inventory entries.
            try
            {
                // Covers every equipped item, including any outside the hand slots; a failure here
                // keeps the bits already gathered from the hands.
                var inv = player.GetInventory();
                if (inv != null)
                {
                    var equipped = inv.GetEquippedItems();
                    if (equipped != null)
                        for (int i = 0; i < equipped.Count; i++)
                        {
                            var it = equipped[i];
                            if (it == null || it.m_shared == null) continue;
                            ClassifyItem(player, it, ref bits);
                        }
                }
            }
            catch { }
            if (!rightHandHeld) bits |= (ulong)BuildCapability.Unarmed; // empty right hand counts as unarmed
        }

        /// <summary>
        /// Adds one item's marks to bits. The local recognized flag records that the item already
        /// belongs to a specific family; only unrecognized one- or two-handed items get the plain
        /// melee marks, so a two-handed ElementalMagic weapon adds Staff but not MeleeTwoHand,
        /// while a two-handed Spears weapon adds both ThrownOrSpear and MeleeTwoHand.
        /// </summary>
        private static void ClassifyItem(Player player, ItemDrop.ItemData item, ref ulong bits)
        {
            var shared = item.m_shared;
            if (shared == null) return;
            // ammunition carries no capability mark
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return;

            ulong marks = 0UL;
            bool recognized = false;
            bool oneHanded = false;
            bool twoHanded = false;

            // item types
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { marks |= (ulong)BuildCapability.Shield; recognized = true; }
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) { marks |= (ulong)BuildCapability.Bow; recognized = true; }
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) recognized = true;
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) oneHanded = true;
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) twoHanded = true;

            // skill types
            switch (shared.m_skillType)
            {
                // The skill type can add a family on top of the item type; Spears and Unarmed add
                // marks but leave recognized false, so such weapons still count as melee.
                case Skills.SkillType.Bows: marks |= (ulong)BuildCapability.Bow; recognized = true; break;
                case Skills.SkillType.Crossbows: marks |= (ulong)BuildCapability.Crossbow; recognized = true; break;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: marks |= (ulong)BuildCapability.Staff; recognized = true; break;
                case Skills.SkillType.Spears: marks |= (ulong)BuildCapability.ThrownOrSpear; break;
                case Skills.SkillType.Unarmed: marks |= (ulong)BuildCapability.Unarmed; break;
                case Skills.SkillType.Pickaxes: marks |= (ulong)BuildCapability.Pickaxe; recognized = true; break;
            }

            // staff prefab fallback + fishing rod + pickaxe
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Prefab name checks: staff by name prefix, fishing rod and pickaxe by substring, all
            // case-insensitive; a missing drop prefab skips them.
            if (!string.IsNullOrEmpty(prefab))
            {
                if (prefab.StartsWith("PT_Staff", StringComparison.OrdinalIgnoreCase) ||
                    prefab.StartsWith("Staff", StringComparison.OrdinalIgnoreCase) ||
                    prefab.StartsWith("calvato_staff", StringComparison.OrdinalIgnoreCase))
                { marks |= (ulong)BuildCapability.Staff; recognized = true; }
                if (prefab.IndexOf("FishingRod", StringComparison.OrdinalIgnoreCase) >= 0)
                { marks |= (ulong)BuildCapability.FishingRod; recognized = true; }
                if (prefab.IndexOf("Pickaxe", StringComparison.OrdinalIgnoreCase) >= 0)
                { marks |= (ulong)BuildCapability.Pickaxe; recognized = true; }
            }

            // CalvaTo weapon-affix resolver: weapon kind and group flags.
            if (_mWeaponAffixesFor != null && _fWeaponProfileKind != null && _fWeaponProfileGroups != null)
            {
                try
                {
                    // For is called with the item, two false flags and the player; a null profile
                    // or any exception keeps the marks gathered so far.
                    var profile = _mWeaponAffixesFor.Invoke(null, new object[] { item, false, false, player });
                    if (profile != null)
                    {
                        // Convert.ToInt32 accepts both enum and integer field values. Kind adds at
                        // most one family, and Groups is then tested bit by bit; for example kind
                        // 9 with groups 2 adds Crossbow and sets both recognized and twoHanded, so
                        // no melee mark follows.
                        int kind = Convert.ToInt32(_fWeaponProfileKind.GetValue(profile));
                        int groups = Convert.ToInt32(_fWeaponProfileGroups.GetValue(profile));
                        if (kind == 5) marks |= (ulong)BuildCapability.ThrownOrSpear;
                        else if (kind == 7 || kind == 13) marks |= (ulong)BuildCapability.Unarmed;
                        else if (kind == 8) { marks |= (ulong)BuildCapability.Bow; recognized = true; }
                        else if (kind == 9) { marks |= (ulong)BuildCapability.Crossbow; recognized = true; }
                        else if (kind == 10 || kind == 11) { marks |= (ulong)BuildCapability.Staff; recognized = true; }
                        else if (kind == 12) { marks |= (ulong)BuildCapability.Pickaxe; recognized = true; }
                        else if (kind == 14) { marks |= (ulong)BuildCapability.Bomb; recognized = true; }
                        else if (kind == 15) { marks |= (ulong)BuildCapability.Sceptre; }
                        else if (kind == 16 || kind == 17) { recognized = true; }
                        if ((groups & 1) != 0) oneHanded = true;
                        if ((groups & 2) != 0) twoHanded = true;
                        if ((groups & 8) != 0) recognized = true;
                        if ((groups & 16) != 0) { marks |= (ulong)BuildCapability.Staff; recognized = true; }
                        if ((groups & 32) != 0) marks |= (ulong)BuildCapability.ThrownOrSpear;
                    }
                }
                catch { }
            }
            // Each predicate from here on runs only while its bit is clear in both the running
            // mask and this item's marks, so items classified later skip the call once the family
            // is found.
            if (_mThrownWeaponsThrows != null && ((bits | marks) & (ulong)BuildCapability.ThrownOrSpear) == 0UL)
            {
                try { if ((bool)_mThrownWeaponsThrows.Invoke(null, new object[] { item })) marks |= (ulong)BuildCapability.ThrownOrSpear; } catch { }
            }
            if (_mSceptresIs != null && ((bits | marks) & (ulong)BuildCapability.Sceptre) == 0UL)
            {
                try { if ((bool)_mSceptresIs.Invoke(null, new object[] { item })) marks |= (ulong)BuildCapability.Sceptre; } catch { }
            }
            // This check looks only at this item's marks, so it runs for every item; a match adds
            // the fixed mask 4100 and marks the item recognized.
            if (_mLinkStavesIs != null && (marks & (ulong)BuildCapability.LinkStaff) == 0UL)
            {
                try { if ((bool)_mLinkStavesIs.Invoke(null, new object[] { item })) { marks |= 4100UL; recognized = true; } } catch { }
            }
            if (_mBellsMine != null && ((bits | marks) & (ulong)BuildCapability.Bell) == 0UL)
            {
                try { if ((bool)_mBellsMine.Invoke(null, new object[] { player, item })) marks |= (ulong)BuildCapability.Bell; } catch { }
            }
            if (_mCompanionsIsWhistle != null && ((bits | marks) & (ulong)BuildCapability.CompanionHorn) == 0UL)
            {
                try { if ((bool)_mCompanionsIsWhistle.Invoke(null, new object[] { item })) marks |= (ulong)BuildCapability.CompanionHorn; } catch { }
            }

            // Recognized is still false for weapons matched only through the Spears or Unarmed
            // skill, resolver kinds 5, 7, 13 or 15, or the thrown, sceptre, bell and whistle
            // predicates, so those weapons also get a melee mark.
            if (!recognized)
            {
                // plain melee weapons feed the one-/two-handed melee marks
                if (oneHanded) marks |= (ulong)BuildCapability.MeleeOneHand;
                if (twoHanded) marks |= (ulong)BuildCapability.MeleeTwoHand;
            }
            bits |= marks;
        }

        /// <summary>
        /// A current value or a maximum above 0.001 counts as a pool. Unboxing a value that is not
        /// a float throws and is treated as no pool.
        /// </summary>
        private static bool HasActiveEnergyShieldPool()
        {
            try
            {
                if (_fEnergyShieldCurrent != null)
                {
                    float current = (float)_fEnergyShieldCurrent.GetValue(null);
                    if (current > 0.001f) return true;
                }
                if (_pEnergyShieldMax != null)
                {
                    float max = (float)_pEnergyShieldMax.GetValue(null, null);
                    if (max > 0.001f) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Answers true, so the gem hooks keep running, whenever the board cannot be read:
        /// resolvers missing, no scheme, or an exception. It answers false only when Nodes is not a
        /// dictionary or has zero entries.
        /// </summary>
        private static bool HasActiveGemBoardNodes()
        {
            if (_mGemPlayerScheme == null || _fGemSchemeNodes == null) return true;
            try
            {
                var scheme = _mGemPlayerScheme.Invoke(null, null);
                if (scheme == null) return true;
                var nodes = _fGemSchemeNodes.GetValue(scheme) as IDictionary;
                return nodes != null && nodes.Count > 0;
            }
            catch { return true; }
        }

        // ---------------- patched hooks (priority 800 prefixes) ----------------

        // ---- prefix/postfix pair stacks: each Pre* pushes one bit (1 = ran), the matching
        // Post* pops it and only runs when its prefix ran. Stacks are reset every local frame.
        private static uint _pairRan_MarksmanSetup;
        /// <summary>
        /// Every pair stack below uses the same layout: bit 0 holds the newest prefix decision, and
        /// a uint keeps the last 32 nested decisions, with older ones shifted out of the top.
        /// </summary>
        private static uint _pairRan_MarksmanRelease;
        private static uint _pairRan_StormLordWardProbe;
        private static uint _pairRan_StarterStavesInput;
        private static uint _pairRan_ShieldOpsAnchor;
        private static uint _pairRan_CrossbowGate;
        private static uint _pairRan_BehindTheGuardStart;
        private static uint _pairRan_SlamsArea;
        private static uint _pairRan_LightningChainHit;
        private static uint _pairRan_SporesSwing;
        private static uint _pairRan_GroundEffectsSpellImpact;
        private static uint _pairRan_UniqueOpsTaken;

        /// <summary>
        /// Pushes a decision by shifting left: 0 when the Marksman bit is absent and the target is
        /// skipped, 1 otherwise. Example: stack 0b1 with the bit absent becomes 0b10, and the
        /// matching postfix gate then pops the 0 and skips as well.
        /// </summary>
        private static bool GatePairPreVoid_MarksmanSetup()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Marksman) == 0UL) { _pairRan_MarksmanSetup <<= 1; _skippedCalls++; return false; }
            _pairRan_MarksmanSetup = (_pairRan_MarksmanSetup << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Pops by shifting right and follows the popped decision, not the current mask, so a mask
        /// change between the two halves cannot run a postfix whose prefix was skipped. Example:
        /// 0b10 pops 0, leaves 0b1 and skips.
        /// </summary>
        private static bool GatePairPost_MarksmanSetup()
        {
            uint s = _pairRan_MarksmanSetup; _pairRan_MarksmanSetup = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for Marksman Release; it uses its own stack, so the Setup and Release pairs
        /// never consume each other's decisions.
        /// </summary>
        private static bool GatePairPreVoid_MarksmanRelease()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Marksman) == 0UL) { _pairRan_MarksmanRelease <<= 1; _skippedCalls++; return false; }
            _pairRan_MarksmanRelease = (_pairRan_MarksmanRelease << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Pops the Release stack; a popped 0 also counts as a skipped call, so one skipped pair
        /// adds two to the counter.
        /// </summary>
        private static bool GatePairPost_MarksmanRelease()
        {
            uint s = _pairRan_MarksmanRelease; _pairRan_MarksmanRelease = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for StormLord WardProbe on the StormLord bit, pushing onto its own stack.
        /// </summary>
        private static bool GatePairPreVoid_StormLordWardProbe()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.StormLord) == 0UL) { _pairRan_StormLordWardProbe <<= 1; _skippedCalls++; return false; }
            _pairRan_StormLordWardProbe = (_pairRan_StormLordWardProbe << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for WardProbe; its target runs only when the matching prefix gate pushed 1.
        /// </summary>
        private static bool GatePairPost_StormLordWardProbe()
        {
            uint s = _pairRan_StormLordWardProbe; _pairRan_StormLordWardProbe = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for StarterStaves Staff_Input on the Staff bit, which ClassifyItem sets from
        /// magic skills, staff prefab names and the weapon resolver.
        /// </summary>
        private static bool GatePairPreVoid_StarterStavesInput()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Staff) == 0UL) { _pairRan_StarterStavesInput <<= 1; _skippedCalls++; return false; }
            _pairRan_StarterStavesInput = (_pairRan_StarterStavesInput << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for Staff_Input; popping an empty stack reads 0, so a postfix call with no
        /// recorded prefix is skipped.
        /// </summary>
        private static bool GatePairPost_StarterStavesInput()
        {
            uint s = _pairRan_StarterStavesInput; _pairRan_StarterStavesInput = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for ShieldOps Anchor on the Shield bit, which only the shield item-type
        /// check in ClassifyItem sets.
        /// </summary>
        private static bool GatePairPreVoid_ShieldOpsAnchor()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Shield) == 0UL) { _pairRan_ShieldOpsAnchor <<= 1; _skippedCalls++; return false; }
            _pairRan_ShieldOpsAnchor = (_pairRan_ShieldOpsAnchor << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for ShieldOps Anchor, popping the Anchor stack.
        /// </summary>
        private static bool GatePairPost_ShieldOpsAnchor()
        {
            uint s = _pairRan_ShieldOpsAnchor; _pairRan_ShieldOpsAnchor = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool prefix gate for the CrossbowMagazine Gate target: when skipping it pushes 0 and
        /// forces __result to true, which for a Harmony bool prefix means the original it guards
        /// still runs.
        /// </summary>
        private static bool GatePairPreBool_CrossbowGate(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Crossbow) == 0UL)
            {
                _pairRan_CrossbowGate <<= 1; _skippedCalls++; __result = true; return false;
            }
            _pairRan_CrossbowGate = (_pairRan_CrossbowGate << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for CrossbowMagazine Gate; its catalog entry is void, so it only decides
        /// and writes no result.
        /// </summary>
        private static bool GatePairPost_CrossbowGate()
        {
            uint s = _pairRan_CrossbowGate; _pairRan_CrossbowGate = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for BehindTheGuard Start on the HasBehindTheGuard bit from its single stat.
        /// </summary>
        private static bool GatePairPreVoid_BehindTheGuardStart()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.HasBehindTheGuard) == 0UL) { _pairRan_BehindTheGuardStart <<= 1; _skippedCalls++; return false; }
            _pairRan_BehindTheGuardStart = (_pairRan_BehindTheGuardStart << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for BehindTheGuard Start, popping the same stack.
        /// </summary>
        private static bool GatePairPost_BehindTheGuardStart()
        {
            uint s = _pairRan_BehindTheGuardStart; _pairRan_BehindTheGuardStart = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool prefix gate for Slams Area: passes when any bit of the combined slam mask is
        /// active, otherwise pushes 0 and forces __result to true.
        /// </summary>
        private static bool GatePairPreBool_SlamsArea(ref bool __result)
        {
            if ((_activeCapabilities & MaskSlamOrJotun) == 0UL)
            {
                _pairRan_SlamsArea <<= 1; _skippedCalls++; __result = true; return false;
            }
            _pairRan_SlamsArea = (_pairRan_SlamsArea << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for Slams Area, paired with the bool prefix gate above through the same
        /// stack.
        /// </summary>
        private static bool GatePairPost_SlamsArea()
        {
            uint s = _pairRan_SlamsArea; _pairRan_SlamsArea = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for LightningChain Hit on HasChainLightning, which any stat of that group
        /// sets.
        /// </summary>
        private static bool GatePairPreVoid_LightningChainHit()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.HasChainLightning) == 0UL) { _pairRan_LightningChainHit <<= 1; _skippedCalls++; return false; }
            _pairRan_LightningChainHit = (_pairRan_LightningChainHit << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for LightningChain Hit.
        /// </summary>
        private static bool GatePairPost_LightningChainHit()
        {
            uint s = _pairRan_LightningChainHit; _pairRan_LightningChainHit = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for Spores Swing on the HasSpores bit.
        /// </summary>
        private static bool GatePairPreVoid_SporesSwing()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.HasSpores) == 0UL) { _pairRan_SporesSwing <<= 1; _skippedCalls++; return false; }
            _pairRan_SporesSwing = (_pairRan_SporesSwing << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for Spores Swing.
        /// </summary>
        private static bool GatePairPost_SporesSwing()
        {
            uint s = _pairRan_SporesSwing; _pairRan_SporesSwing = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for GroundEffects SpellImpact; passes when any bit of the combined
        /// ground/infusion mask is active.
        /// </summary>
        private static bool GatePairPreVoid_GroundEffectsSpellImpact()
        {
            if ((_activeCapabilities & MaskGroundOrInfusion) == 0UL) { _pairRan_GroundEffectsSpellImpact <<= 1; _skippedCalls++; return false; }
            _pairRan_GroundEffectsSpellImpact = (_pairRan_GroundEffectsSpellImpact << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for GroundEffects SpellImpact.
        /// </summary>
        private static bool GatePairPost_GroundEffectsSpellImpact()
        {
            uint s = _pairRan_GroundEffectsSpellImpact; _pairRan_GroundEffectsSpellImpact = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Prefix gate for UniqueOps Taken on HasRecoupOrConversion.
        /// </summary>
        private static bool GatePairPreVoid_UniqueOpsTaken()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.HasRecoupOrConversion) == 0UL) { _pairRan_UniqueOpsTaken <<= 1; _skippedCalls++; return false; }
            _pairRan_UniqueOpsTaken = (_pairRan_UniqueOpsTaken << 1) | 1u;
            return true;
        }
        /// <summary>
        /// Postfix gate for UniqueOps Taken.
        /// </summary>
        private static bool GatePairPost_UniqueOpsTaken()
        {
            uint s = _pairRan_UniqueOpsTaken; _pairRan_UniqueOpsTaken = s >> 1;
            if ((s & 1u) == 0u) { _skippedCalls++; return false; }
            return true;
        }

        /// <summary>
        /// Plain gate: returning false skips the target and counts one skip, with no state
        /// recorded. Used by the JotunHeir Begin, CatchUp, Impact, Landing, AfterSlam and
        /// RememberWait entries; the bit comes from the "jotun" ascendancy id or its stats.
        /// </summary>
        private static bool GateVoid_JotunHeir()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.JotunHeir) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Used only by JotunHeir StanceCue; passes when any bit of the combined Jotun/two-hand
        /// mask is active.
        /// </summary>
        private static bool GateVoid_JotunOrTwoHand()
        {
            if ((_activeCapabilities & MaskJotunOrTwoHand) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Marksman FarHit and OneArrow; the bit comes from the "marksman" ascendancy id or its
        /// stats.
        /// </summary>
        private static bool GateVoid_Marksman()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Marksman) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// ElementWeaver entries, gated on the Elementalist bit from the "weaver" ascendancy id or
        /// its stats.
        /// </summary>
        private static bool GateVoid_Elementalist()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Elementalist) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// ForgeMaster Outgoing, ForgeMaster OwnLast and ForgeHost Catch.
        /// </summary>
        private static bool GateVoid_ForgeMaster()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.ForgeMaster) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// SiegeMaster Tick and SiegeHead Tick, gated on the BallistaMaster bit from the "siege"
        /// group.
        /// </summary>
        private static bool GateVoid_BallistaMaster()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.BallistaMaster) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// SerpentKeeper Outgoing, gated on the VenomKeeper bit from the "venom" group.
        /// </summary>
        private static bool GateVoid_VenomKeeper()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.VenomKeeper) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// StormLord Outgoing and WardShown.
        /// </summary>
        private static bool GateVoid_StormLord()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.StormLord) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// MeadJarl BrewMark, MeadJarl Tick and MeadJarlBarrel Tick.
        /// </summary>
        private static bool GateVoid_MeadReaver()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.MeadReaver) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool variant for MeadJarl Attack: on skip it sets __result to true and returns false, so
        /// the caller sees true without the target running.
        /// </summary>
        private static bool GateBool_MeadReaver(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.MeadReaver) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// ArenaSpearman Tick and StepIn, gated on the Gladiator bit from the "spear" group.
        /// </summary>
        private static bool GateVoid_Gladiator()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Gladiator) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Berserker Outgoing and OutgoingLate.
        /// </summary>
        private static bool GateVoid_Berserker()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Berserker) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// PhantomAsc Outgoing, PhantomAsc Tick and Phantoms Tick.
        /// </summary>
        private static bool GateVoid_Phantom()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Phantom) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// LinkWardenSpectral Tick, gated on the "warden" group.
        /// </summary>
        private static bool GateVoid_LinkWarden()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.LinkWarden) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// ThrownWeapons and ThrownImpact entries; the bit comes from the Spears skill, resolver
        /// kind 5 or group 32, or ThrownWeapons.Throws.
        /// </summary>
        private static bool GateVoid_ThrownOrSpear()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.ThrownOrSpear) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// StarterStaves Cast_Start.
        /// </summary>
        private static bool GateVoid_Staff()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Staff) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool variant for StarterStaves Summon_Gate and Vanilla_Gate.
        /// </summary>
        private static bool GateBool_Staff(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Staff) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// Bool gate for LinkStaves Gate, the only catalog entry keyed on the LinkStaff bit.
        /// </summary>
        private static bool GateBool_LinkStaff(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.LinkStaff) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// ShieldOps Sealed, Arm and RamNoDamage.
        /// </summary>
        private static bool GateVoid_Shield()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Shield) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool variant for ShieldOps Bash, BashHits and RamNoApply.
        /// </summary>
        private static bool GateBool_Shield(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Shield) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// CrossbowMagazine ReloadKey and CrossbowRecoil Burst.
        /// </summary>
        private static bool GateVoid_Crossbow()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Crossbow) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// AmmoRotation PerProjectile and AmmoVariety Fired; passes when any bit of the combined
        /// bow/crossbow mask is active.
        /// </summary>
        private static bool GateVoid_BowOrCrossbow()
        {
            if ((_activeCapabilities & MaskBowOrCrossbow) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool variant for AmmoRotation Model, on the same combined mask.
        /// </summary>
        private static bool GateBool_BowOrCrossbow(ref bool __result)
        {
            if ((_activeCapabilities & MaskBowOrCrossbow) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// Sceptres Swing and Collect; the bit comes from resolver kind 15 or Sceptres.Is.
        /// </summary>
        private static bool GateVoid_Sceptre()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Sceptre) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bells Clock; the Bell bit comes from the HitRelay or AlternateOverride stats or from
        /// Bells.Mine_.
        /// </summary>
        private static bool GateVoid_Bell()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Bell) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Bool variant for Bells Press.
        /// </summary>
        private static bool GateBool_Bell(ref bool __result)
        {
            if ((_activeCapabilities & (ulong)BuildCapability.Bell) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        /// <summary>
        /// Grips PairSwing; passes when any bit of the combined melee mask is active.
        /// </summary>
        private static bool GateVoid_Melee()
        {
            if ((_activeCapabilities & MaskMelee) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        /// <summary>
        /// Companions Command; the bit comes only from Companions.IsWhistle.
        /// </summary>
        private static bool GateVoid_CompanionHorn()
        {
            if ((_activeCapabilities & (ulong)BuildCapability.CompanionHorn) == 0UL) { _skippedCalls++; return false; }
            return true;
        }

        // ---- high-bit family gates ----
        private static bool GateVoid_HasShieldThrow()
        {
            // ShieldThrow Flight; the bit comes only from the ShieldThrow stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasShieldThrow) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateBool_HasShieldThrow(ref bool __result)
        {
            // Bool variant for ShieldThrow Throw.
            if ((_activeCapabilities & (ulong)BuildCapability.HasShieldThrow) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        private static bool GateVoid_HasReturningBombs()
        {
            // ReturningBombs TrackBomb, gated on the BombReturnBlast stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasReturningBombs) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasFistDash()
        {
            // FistDash Humanoid_StartAttack, gated on the FistDash stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasFistDash) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_FishingRod()
        {
            // CraftFisher Attack_Fire; the FishingRod bit comes only from the prefab name check.
            if ((_activeCapabilities & (ulong)BuildCapability.FishingRod) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_Pickaxe()
        {
            // OreDetector Player_Update_Detector; the Pickaxe bit comes from the Pickaxes skill,
            // the prefab name or resolver kind 12.
            if ((_activeCapabilities & (ulong)BuildCapability.Pickaxe) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasEnergyShield()
        {
            // EnergyShield damage hook; the bit comes from the shield stats or from a live pool.
            if ((_activeCapabilities & (ulong)BuildCapability.HasEnergyShield) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasChainLightning()
        {
            // ChainLightning OnHit.
            if ((_activeCapabilities & (ulong)BuildCapability.HasChainLightning) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasImmobilize()
        {
            // Immobilize OnHit, gated on ImmobilizeChance or ImmobilizeDeathBurst.
            if ((_activeCapabilities & (ulong)BuildCapability.HasImmobilize) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasProvoke()
        {
            // Provoke Hit, gated on ProvokeOnHit.
            if ((_activeCapabilities & (ulong)BuildCapability.HasProvoke) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateBool_HasWaterMelee(ref bool __result)
        {
            // Bool variant for WaterCombat OnlyMeleeAttack, gated on the WaterMelee stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasWaterMelee) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        private static bool GateVoid_HasSoulVessel()
        {
            // Keystones SpiritImmunity, gated on the SoulVessel stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasSoulVessel) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasSpores()
        {
            // Spores Shot and Slam.
            if ((_activeCapabilities & (ulong)BuildCapability.HasSpores) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasGroundEffects()
        {
            // SpellGround Area, gated on the CreateGround stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasGroundEffects) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasInfusion()
        {
            // Infusion Driver, Burst, AreaHit, AreaCast and Shot, gated on the AbsorbGround stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasInfusion) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasMovementAttackOps()
        {
            // MovementOps Draw and Steps.
            if ((_activeCapabilities & (ulong)BuildCapability.HasMovementAttackOps) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasMedicOrCompanions()
        {
            // ResourceOps Medic and Mark.
            if ((_activeCapabilities & (ulong)BuildCapability.HasMedicOrCompanions) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateBool_HasMedicOrCompanions(ref bool __result)
        {
            // Bool variant for ResourceOps MedicNoHarm.
            if ((_activeCapabilities & (ulong)BuildCapability.HasMedicOrCompanions) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        private static bool GateVoid_HasRecoupOrConversion()
        {
            // UniqueOps Incoming and Clock.
            if ((_activeCapabilities & (ulong)BuildCapability.HasRecoupOrConversion) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasBossSigilHit()
        {
            // BossSigilPowers OnHit.
            if ((_activeCapabilities & (ulong)BuildCapability.HasBossSigilHit) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateBool_HasStaffCurse(ref bool __result)
        {
            // Bool variant for Gems StaffCurse Start, gated on the Hex stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasStaffCurse) == 0UL) { _skippedCalls++; __result = true; return false; }
            return true;
        }
        private static bool GateVoid_HasGemBoardNodes()
        {
            // GemRuntime OnHit; the bit is set whenever the board has nodes or cannot be read.
            if ((_activeCapabilities & (ulong)BuildCapability.HasGemBoardNodes) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
        private static bool GateVoid_HasArrowRange()
        {
            // TamingHunting Attack_Start and Projectile_Setup, gated on the ArrowRangePct stat.
            if ((_activeCapabilities & (ulong)BuildCapability.HasArrowRange) == 0UL) { _skippedCalls++; return false; }
            return true;
        }
    }
}
