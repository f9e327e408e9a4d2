/*
 * Warn returns the text it wrote, or null when the key is still inside its window; the bool
 * overload reduces that to whether anything was logged. The window uses Unity's unscaled time, so
 * pausing or a changed time scale does not stretch it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AntiItemTeleport.Core;

// At most one line per key and second; the next line counts what it swallowed.
internal static class GuardLog
{
    private static readonly Dictionary<string, float> NextEmit = new();
    private static readonly Dictionary<string, int> Suppressed = new();

    internal static bool Warn(string key, string message) => Warn(key, () => message) != null;

    internal static string Warn(string key, System.Func<string> build)
    {
        float now = Time.unscaledTime;
        // The suppressed count is read before the gate so it can be printed on the next line that
        // gets through, e.g. "(+3)", and then reset.
        Suppressed.TryGetValue(key, out int missed);
        if (NextEmit.TryGetValue(key, out float next) && now < next)
        {
            Suppressed[key] = missed + 1;
            return null;
        }

        NextEmit[key] = now + 1f;
        Suppressed[key] = 0;
        // The message is built only after the gate passes, so suppressed calls do no formatting.
        string message = build();
        Plugin.Log.LogWarning(missed > 0 ? $"{message} (+{missed})" : message);
        return message;
    }

    /// <summary>
    /// Removes Unity's "(Clone)" suffix so instantiated copies are reported by their base name.
    /// </summary>
    internal static string NameOf(Object obj) => obj.name.Replace("(Clone)", "").Trim();
}
