/*
 * Defines two enums whose members take implicit values from zero, in declaration order.
 */
namespace TrinketRebalance
{
    // Event sources.
    internal enum Src
    {
        /// <summary>
        /// Unknown, being first, is zero and so the default of any unset Src.
        /// </summary>
        Unknown, AttackUse, AreaHit, MeleeHit, MeleeMiss, ProjectileHit, Block, Parry,
        HitTaken, Stagger, StaggerRpc, PerfectDodge, GuardianPower, Drain,
        Dodge, Swimming, ForsakenTick
    }

    // Action categories, one affinity multiplier each.
    internal enum Act { None, MeleeHit, ProjectileHit, StaffAttack, Block, Parry, PerfectDodge,
        Dodge, Stagger }
}
