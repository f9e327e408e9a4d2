/*
 * Stops a PhysGrabObject's linear and angular motion and teleports it to the truck safety spawn
 * point, raised by height. It returns false and leaves the object alone when no spawn point
 * exists.
 */
using UnityEngine;

namespace AntiItemTeleport.Core;

internal static class Truck
{
    internal static bool MoveTo(PhysGrabObject obj, float height = 0f)
    {
        var truck = TruckSafetySpawnPoint.instance;
        if (truck == null)
            return false;

        if (obj.rb != null)
        {
            obj.rb.velocity = Vector3.zero;
            obj.rb.angularVelocity = Vector3.zero;
        }
        obj.Teleport(truck.transform.position + Vector3.up * height, truck.transform.rotation);
        return true;
    }
}
