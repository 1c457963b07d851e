/*
 * Stateless checks: pin only when frozen, authoritative and unheld; capture a pose only on the
 * frozen held-to-released transition.
 */
namespace BonelabCinematicCamera.Core
{
    public static class FreezePinPolicy
    {
        public static bool ShouldPin(bool frozen, bool heldByAnyone, bool hasAuthority)
        {
            return frozen && hasAuthority && !heldByAnyone;
        }

        public static bool ShouldCapturePose(bool frozen, bool wasHeld, bool isHeld)
        {
            return frozen && wasHeld && !isHeld;
        }
    }
}
