/*
 * Decides whether a unit may be targeted: it must be active in the hierarchy, alive, unprotected,
 * outside the player faction, targetable, not invisible and hostile to the player faction.
 */
using System;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.DeadeyeInstinct.Targeting
{
    internal static class TargetFilter
    {
        public static bool IsEligible(Unit unit)
        {
            if (unit == null || !unit.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (unit.UnitState == UnitState.Dead || unit.IsProtectedNpc || unit.IsPlayerFaction)
            {
                return false;
            }

            if (!unit.Targetable)
            {
                return false;
            }

            // Cloaked enemies are not a target anyone can act on.
            try
            {
                // An exception thrown while reading invisibility or hostility makes the unit
                // ineligible instead of propagating.
                if (unit.isInvisible)
                {
                    return false;
                }

                return unit.IsHostileTo(FactionIds.Player);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
