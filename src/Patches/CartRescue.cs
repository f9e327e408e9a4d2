/*
 * Prefix for the impact detector's DestroyObject. With cart protection on, a cart about to be
 * destroyed in a ready level outside the shop is moved to the truck and reported, and returning
 * false skips the destruction. In every other case, including a live object with no truck spawn
 * point, it returns true and the cart is destroyed as usual.
 */
using AntiItemTeleport.Core;
using HarmonyLib;

namespace AntiItemTeleport.Patches;

internal static class CartRescue
{
    internal static bool Prefix(PhysGrabObjectImpactDetector __instance)
    {
        if (!__instance.isCart || !Plugin.CartProtection.Value
            || !RunGate.CanMoveObjects || SemiFunc.RunIsShop())
            return true;

        var physObj = __instance.GetComponent<PhysGrabObject>();
        if (physObj == null || physObj.dead || !Truck.MoveTo(physObj))
            return true;

        ModEvents.Share("rescue-cart", $"[Rescued] {GuardLog.NameOf(physObj)} -> truck");
        return false;
    }
}
