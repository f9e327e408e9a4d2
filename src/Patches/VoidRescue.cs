/*
 * Prefix on PhysGrabObject.Update that moves a spawned, live valuable back to the truck once it
 * falls below the void height and shares a rescue line. The cheap height check comes first because
 * this runs for every object every frame.
 */
using AntiItemTeleport.Core;
using UnityEngine;

namespace AntiItemTeleport.Patches;

internal static class VoidRescue
{
    private const float VanillaVoidY = -50f;

    internal static void Prefix(PhysGrabObject __instance)
    {
        if (__instance.transform.position.y >= VanillaVoidY)
            return;
        if (!RunGate.CanMoveObjects || __instance.dead || !__instance.spawned)
            return;
        if (__instance.GetComponent<ValuableObject>() == null)
            return;

        if (Truck.MoveTo(__instance))
            ModEvents.Share("rescue", $"[Rescued] {GuardLog.NameOf(__instance)} -> truck");
    }
}
