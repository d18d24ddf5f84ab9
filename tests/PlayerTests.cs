/*
 * Spawns the player prefab under a 2D camera and drives it with simulated keys, checking movement
 * speed and clamping, shots, bombs, the deathbomb window, graze and pause. Fresh resets the engine
 * and points PlayerPrefs at a new temporary folder. It then clears the save cache and static game
 * state, starts a new run and registers the prefabs. The other test classes also call Fresh and
 * ForgetSave, so a change here affects them too. Press holds a key for one frame and releases it
 * without stepping, so the release is seen on the next Step.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The player from the host's prefab, driven by keys: move, shot, bomb, hit and deathbomb, graze, pause.</summary>
public class PlayerTests
{
    /// <summary>Fresh engine and empty save; the host's prefabs registered; a new run.</summary>
    internal static void Fresh()
    {
        Engine.Reset();
        // A unique folder per call keeps each test's PlayerPrefs from reading files written by
        // earlier tests.
        Environment.SetEnvironmentVariable("GAME_PREFS_DIR", Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N")));
        PlayerPrefs.Reload();
        ForgetSave();
        OptionManager.ForgetRuntimeCache();
        GameState.ResetForTitle();
        DialogueMode.Exit();
        StageBlackoutInputLock.Reset();
        GameSession.StartNewRun();
        GameSetup.Register();
    }

    /// <summary>As a restart does: SaveDataStore reads the save again.</summary>
    internal static void ForgetSave()
    {
        const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
        // With cached null and loaded false, the next SaveDataStore access loads from PlayerPrefs
        // again.
        typeof(SaveDataStore).GetField("cached", f).SetValue(null, null);
        typeof(SaveDataStore).GetField("loaded", f).SetValue(null, false);
    }

    static GameObject SpawnPlayer()
    {
        GameSetup.Camera2D().SetActive(true);
        return Object.Instantiate(Prefabs.Player, Vector3.zero, Quaternion.identity);
    }

    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Step();
        Input.SetKey(key, false);
    }

    /// <summary>An enemy bullet from the pool, standing still.</summary>
    static GameObject EnemyBulletAt(float x, float y)
    {
        var b = GameObjectPool.Spawn(Prefabs.EnemyBullet, new Vector3(x, y, 0f), Quaternion.identity);
        // Speed 0 keeps the bullet where it was placed, so the test alone decides whether it
        // overlaps the player.
        b.GetComponent<EnemyBullet>().Init(Vector2.down, 0f);
        return b;
    }

    [Fact]
    public void MovesSlowerWhenFocusedAndStaysInsideTheCameraView()
    {
        Fresh();
        var p = SpawnPlayer().transform;

        Input.SetKey(KeyCode.RightArrow, true);
        Engine.Step(30);
        float fast = p.position.x;
        Input.SetKey(KeyCode.LeftShift, true);
        Engine.Step(30);
        float focused = p.position.x - fast;
        Assert.Equal(2.5f, fast, 3);     // normalSpeed 5 × 0.5 s
        Assert.Equal(1.1f, focused, 3);  // focusSpeed 2.2 × 0.5 s

        // After 600 more frames the player has run far past the edge; x must sit exactly at the
        // viewport's right edge minus marginX.
        Engine.Step(600);
        float right = Camera.main.ViewportToWorldPoint(new Vector3(1f, 1f, 10f)).x - p.GetComponent<PlayerController>().marginX;
        Assert.Equal(right, p.position.x, 3);
    }

    [Fact]
    public void ShotSpawnsMainAndOptionBullets()
    {
        Fresh();
        SpawnPlayer();
        Assert.Empty(Object.FindObjectsByType<Bullet>(FindObjectsSortMode.None));

        Input.SetKey(KeyCode.Z, true);
        Engine.Step();

        // 2 main + 2 × 5 option bullets, all going up
        var bullets = Object.FindObjectsByType<Bullet>(FindObjectsSortMode.None);
        Assert.Equal(12, bullets.Length);
        // Only 2 of the 12 are named PlayerBullet; the other 10 are option bullets.
        Assert.Equal(2, bullets.Count(b => b.gameObject.name.StartsWith("PlayerBullet")));
    }

    [Fact]
    public void BombUsesABombAndErasesEnemyBulletsButNotBombImmuneOnes()
    {
        Fresh();
        SpawnPlayer();
        var plain = EnemyBulletAt(1.5f, 0f);
        var immune = EnemyBulletAt(-1.5f, 0f);
        immune.AddComponent<BombImmune>();

        Press(KeyCode.X);
        Engine.Step(60);

        Assert.Equal(1, GameSession.Bombs);
        Assert.False(plain.activeSelf);
        Assert.True(immune.activeSelf);
    }

    [Fact]
    public void AHitKillsThePlayerUnlessBombIsPressedWithinTheDeathbombWindow()
    {
        Fresh();
        var player = SpawnPlayer();
        int deaths = 0;
        player.GetComponent<PlayerHealth>().OnDead += () => deaths++;

        EnemyBulletAt(0f, 0f);
        Engine.Step(20); // window 0.15 s
        Assert.Equal(1, deaths);

        EnemyBulletAt(0f, 0f);
        // Bomb is pressed 2 frames after the second hit, inside the window, so deaths stays 1 and
        // a bomb is spent instead.
        Engine.Step(2);
        Press(KeyCode.X);
        Engine.Step(20);
        Assert.Equal(1, deaths);
        Assert.Equal(1, GameSession.Bombs);
    }

    [Fact]
    public void GrazeCountsAPooledBulletAgainWhenItIsReused()
    {
        Fresh();
        SpawnPlayer();
        var b = EnemyBulletAt(0.3f, 0f);
        Engine.Step(5);
        Assert.Equal(1, GameSession.GrazeCount);

        // back to the pool and out again in the same frame, at the same place
        GameObjectPool.Despawn(b);
        // The pool hands back the same instance, and it must count as a new graze.
        Assert.Same(b, EnemyBulletAt(0.3f, 0f));
        Engine.Step(5);
        Assert.Equal(2, GameSession.GrazeCount);
    }

    [Fact]
    public void PauseKeyTogglesTimeScaleButNotDuringDialogue()
    {
        Fresh();
        new GameObject("PauseManager").AddComponent<PauseManager>();

        Press(KeyCode.Space);
        Assert.Equal(0f, Time.timeScale);
        Engine.Step();
        Press(KeyCode.Space);
        Assert.Equal(1f, Time.timeScale);

        // While DialogueMode is on, Space does not pause; Exit runs at the end so the static mode
        // does not reach later tests.
        DialogueMode.Enter();
        Engine.Step();
        Press(KeyCode.Space);
        Assert.Equal(1f, Time.timeScale);
        DialogueMode.Exit();
    }
}
