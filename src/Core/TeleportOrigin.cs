namespace AntiItemTeleport.Core;

// Marks calls that come from a local PhysGrabObject.Teleport.
internal static class TeleportOrigin
{
    private static int _depth;

    internal static bool InLocalCall => _depth > 0;

    internal static void Enter()
    {
        // Past 64 nested calls the count is taken as stale and reset.
        if (++_depth > 64)
            _depth = 0;
    }

    internal static void Leave()
    {
        if (_depth > 0)
            _depth--;
    }
}
