/*
 * Answers two questions: whether this client is the host (or playing alone) in a non-menu run, and
 * whether the level is also generated and in its main state. Both answers are recomputed at most
 * once per Time.frameCount. Any exception while reading the game's singletons makes both false, so
 * every guard that depends on them stands down.
 */
using Photon.Pun;
using UnityEngine;

namespace AntiItemTeleport.Core;

// Cached once per frame.
internal static class RunGate
{
    /// <summary>
    /// -1 never equals a frame count, so the first read always refreshes.
    /// </summary>
    private static int _frame = -1;
    private static bool _hostInGame, _levelReady;

    internal static bool HostInGame
    {
        get { Refresh(); return _hostInGame; }
    }

    internal static bool CanMoveObjects
    {
        get { Refresh(); return _hostInGame && _levelReady; }
    }

    private static void Refresh()
    {
        if (_frame == Time.frameCount)
            return;
        _frame = Time.frameCount;
        try
        {
            _hostInGame = RunManager.instance != null
                       && !SemiFunc.MenuLevel()
                       && SemiFunc.IsMasterClientOrSingleplayer();
            _levelReady = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                       && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
        }
        catch
        {
            _hostInGame = _levelReady = false;
        }
    }
}
