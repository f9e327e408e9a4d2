/*
 * Keeps a gumball's per-player lists at least as long as the current player list before the
 * patched method runs. Resolve binds accessors to three private fields and must succeed before
 * Prefix is used. Prefix pads the two bool lists with false and builds one line object per missing
 * player, so index i in each list lines up with player i.
 */
using System.Collections.Generic;
using AntiItemTeleport.Core;
using HarmonyLib;
using UnityEngine;

namespace AntiItemTeleport.Patches;

/// <summary>
/// Fix for the vanilla Gumball error:
///   NullReferenceException: GumballValuable → HandleLineVisuals → EyeLines.IsLookedAt
/// hypnosisLines misses an index when SemiFunc.PlayerGetList() holds more
/// players than when the gum spawned.
/// This grows the parallel lists in that case.
/// </summary>
internal static class GumballRosterFix
{
    /// <summary>
    /// Accessors for the gumball's private fields; they stay null until Resolve succeeds.
    /// </summary>
    private static AccessTools.FieldRef<GumballValuable, List<GameObject>> _lines;
    private static AccessTools.FieldRef<GumballValuable, List<bool>> _inSight;
    private static AccessTools.FieldRef<GumballValuable, List<bool>> _seen;

    /// <summary>
    /// Returns false and logs the error if any of the three field names fails to bind.
    /// </summary>
    internal static bool Resolve()
    {
        try
        {
            _lines = AccessTools.FieldRefAccess<GumballValuable, List<GameObject>>("hypnosisLines");
            _inSight = AccessTools.FieldRefAccess<GumballValuable, List<bool>>("playerInSight");
            _seen = AccessTools.FieldRefAccess<GumballValuable, List<bool>>("previouslySeenList");
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Patch failed: GumballValuable fields (" + e.Message + ")");
            return false;
        }
    }

    // Harmony prefix. Returning false skips the original for this frame only,
    // so a missing line is never mutated or force-hidden.
    internal static bool Prefix(GumballValuable __instance)
    {
        try
        {
            var players = SemiFunc.PlayerGetList();
            var lines = _lines(__instance);
            // Nothing to add when the lines already cover every player (3 lines for 3 players), or
            // when the player list has shrunk.
            if (players is null || lines is null || players.Count <= lines.Count)
                return true;

            Grow(_inSight(__instance), players.Count);
            Grow(_seen(__instance), players.Count);
            // players[lines.Count] is the player for the next missing slot: with 2 lines and 4
            // players, players 2 and then 3 get lines.
            while (lines.Count < players.Count)
            {
                var line = CreateLine(__instance, players[lines.Count]);
                // Lines added before a failure are kept, so the next frame resumes from that
                // index.
                if (line == null)
                    return false;
                lines.Add(line);
            }
            return true;
        }
        catch (System.Exception e)
        {
            GuardLog.Warn("gumball", "Gumball fix failed: " + e.Message);
            // Any exception also skips the original for this frame.
            return false;
        }
    }

    private static void Grow(List<bool> list, int count)
    {
        while (list is not null && list.Count < count) list.Add(false);
    }

    private static GameObject CreateLine(GumballValuable gumball, PlayerAvatar player)
    {
        var camera = player != null && player.localCamera != null
            ? player.localCamera.GetOverrideTransform()
            : null;
        if (gumball.hypnosisLine == null || camera == null)
            return null;

        var line = Object.Instantiate(gumball.hypnosisLine, gumball.transform.position, Quaternion.identity);
        var visual = line.GetComponent<EyeLines>();
        if (visual == null)
        {
            Object.Destroy(line);
            return null;
        }
        // The line sits on the player's camera at zero offset while InitializeLine runs. It then
        // moves under the gumball's lines parent and starts inactive.
        line.transform.SetParent(camera);
        line.transform.localPosition = Vector3.zero;
        line.transform.localRotation = Quaternion.identity;
        visual.InitializeLine(player);
        line.transform.SetParent(gumball.HypnosisLinesParenTransform);
        line.SetActive(false);
        return line;
    }
}
