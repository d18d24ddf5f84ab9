/*
 * Tracks a single static game-over flag, which EnterGameOver sets and ExitGameOver or
 * ResetForTitle clears.
 */
using UnityEngine;

public static class GameState
{
    public static bool IsGameOver { get; private set; }

    public static void EnterGameOver()
    {
        IsGameOver = true;
    }

    public static void ExitGameOver()
    {
        IsGameOver = false;
    }

    public static void ResetForTitle()
    {
        ExitGameOver();
    }
}
