/*
 * Defines a 64-bit flag set describing gear, ascendancies and content-gated effects, where each
 * member is a single bit so values can be OR-combined and tested with bitwise AND. The three
 * groups use separate bit ranges (0–14, 16–27, 32–54), so a value from one group never overlaps
 * another.
 */
using System;

namespace MeldaDex
{
    /// <summary>
    /// The ulong base type is needed because members reach bit 54; a 32-bit base could not hold
    /// bits 32 and above.
    /// </summary>
    [Flags]
    internal enum BuildCapability : ulong
    {
        /// <summary>
        /// None is the empty set; HasFlag(None) returns true for every value, so test for no flags
        /// with equality instead.
        /// </summary>
        None = 0,

        // Gear
        Bow = 1UL << 0,
        Crossbow = 1UL << 1,
        Staff = 1UL << 2,
        Shield = 1UL << 3,
        ThrownOrSpear = 1UL << 4,
        Bomb = 1UL << 5,
        MeleeOneHand = 1UL << 6,
        MeleeTwoHand = 1UL << 7,
        Sceptre = 1UL << 8,
        Unarmed = 1UL << 9,
        FishingRod = 1UL << 10,
        Bell = 1UL << 11,
        LinkStaff = 1UL << 12,
        CompanionHorn = 1UL << 13,
        Pickaxe = 1UL << 14,

        // Ascendancies
        JotunHeir = 1UL << 16,
        Berserker = 1UL << 17,
        MeadReaver = 1UL << 18,
        ForgeMaster = 1UL << 19,
        Marksman = 1UL << 20,
        VenomKeeper = 1UL << 21,
        StormLord = 1UL << 22,
        Elementalist = 1UL << 23,
        Gladiator = 1UL << 24,
        Phantom = 1UL << 25,
        BallistaMaster = 1UL << 26,
        LinkWarden = 1UL << 27,

        // Content-bit-gated effects/collections
        HasEnergyShield = 1UL << 32,
        HasChainLightning = 1UL << 33,
        HasImmobilize = 1UL << 34,
        HasProvoke = 1UL << 35,
        HasWaterMelee = 1UL << 36,
        HasFistDash = 1UL << 37,
        HasSoulVessel = 1UL << 38,
        HasSpores = 1UL << 40,
        HasGroundEffects = 1UL << 41,
        HasInfusion = 1UL << 42,
        HasShieldThrow = 1UL << 43,
        HasBehindTheGuard = 1UL << 44,
        HasReturningBombs = 1UL << 45,
        HasSlamMastery = 1UL << 46,
        HasRecoupOrConversion = 1UL << 48,
        HasStaffCurse = 1UL << 49,
        HasMovementAttackOps = 1UL << 50,
        HasMedicOrCompanions = 1UL << 51,
        HasArrowRange = 1UL << 52,
        HasBossSigilHit = 1UL << 53,
        HasGemBoardNodes = 1UL << 54
    }
}
