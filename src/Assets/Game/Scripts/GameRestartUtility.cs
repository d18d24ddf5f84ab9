/*
 * Restart only calls Application.Quit, which ends the player; nothing is reloaded here.
 */
using UnityEngine;

public static class GameRestartUtility
{
    public static void Restart()
    {
        Application.Quit();
    }
}
