/*
 * Drives whole scenes and components through the test Engine with Step calls, simulated keys and
 * button clicks. It covers save deletion, the gallery, the title snow particles, CSV enemies with
 * wrong argument counts, pooled enemy reuse, inspector-defined boss phases and the melee blade.
 * Each test starts from PlayerTests.Fresh, directly or through Boot, so engine, save and run state
 * start over. Click and Press each step after acting, so handlers and key edges are processed
 * before the asserts. Private fields that have no public setter are set by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>J7 save delete, J9 gallery, J10 title snow, J17 bad CSV args, J22 inspector boss phases, J25 melee blade.</summary>
public class MoreJobTests
{
    static void Boot(string scene)
    {
        PlayerTests.Fresh();
        Engine.Boot(scene);
        Engine.Step();
    }

    /// <summary>
    /// Inactive buttons are excluded, so a hidden panel's button with the same name is never
    /// clicked; Last picks one when several active buttons match.
    /// </summary>
    static void Click(string name)
    {
        Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Last(b => b.gameObject.name == name).onClick.Invoke();
        Engine.Step();
    }

    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Step();
        Input.SetKey(key, false);
        Engine.Step();
    }

    /// <summary>
    /// GameObject.Find returns only active objects, so this is false once the dialog is closed or
    /// hidden.
    /// </summary>
    static bool DialogOpen => GameObject.Find("SaveDeleteConfirmDialog") != null;
    static string Scene => SceneManager.GetActiveScene().name;

    [Fact]
    public void SaveDelete_NoOrEscKeepsTheSave_YesClearsItAndQuits()
    {
        Boot("TitleScene");
        // A non-default volume is saved first, so the JSON save key exists and the reset to the
        // 0.6 default can be seen.
        SaveDataStore.SetBgmVolume(0.2f);
        try
        {
            Click("Btn_Option");
            Click("Btn_SaveDelete");
            Assert.True(DialogOpen);
            // Escape closes the dialog like No: the save stays and the game does not quit.
            Press(KeyCode.Escape);
            Assert.False(DialogOpen);
            Click("Btn_SaveDelete");
            Click("Btn_No");
            Assert.False(DialogOpen);
            Assert.True(PlayerPrefs.HasKey("GAME_SAVE_JSON"));
            Assert.False(Engine.Quit);

            Click("Btn_SaveDelete");
            Click("Btn_Yes");
            Assert.False(PlayerPrefs.HasKey("GAME_SAVE_JSON"));
            Assert.Equal(0.6f, SaveDataStore.GetBgmVolume());
            Assert.True(Engine.Quit);
        }
        finally
        {
            // Clears the static deletionPending flag so that a deletion left pending does not
            // carry into later tests.
            typeof(SaveDataStore).GetField("deletionPending", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }

    [Fact]
    public void Gallery_ShowsLockedAndUnlockedSlots_PagesThroughAnImage_BackKeyClosesThenLeaves()
    {
        PlayerTests.Fresh();
        SaveDataStore.UnlockCg(2);
        Engine.Boot("GalleryScene");
        Engine.Step();
        Image Thumb(int n) => GameObject.Find("Thumb_" + n).GetComponent<Image>();
        var full = GameObject.Find("Fullscreen");
        // Returns null while the fullscreen CanvasGroup is transparent, otherwise the sprite name,
        // so one helper checks both visibility and which page is showing.
        string Shown() => full.GetComponent<CanvasGroup>().alpha > 0f ? full.GetComponent<Image>().sprite.name : null;

        Assert.Equal(new[] { "1_l", "2_l", "3_1", "7_1", "8_1", "9_1", "10_l" },
            new[] { 1, 2, 3, 7, 8, 9, 10 }.Select(n => Thumb(n).sprite.name));
        Assert.False(Thumb(1).GetComponent<Button>().interactable);

        Click("Thumb_7");
        Assert.Equal("7_1", Shown());
        Assert.Null(GameObject.Find("Btn_Back")); // hidden while an image is open
        // Clicking the fullscreen image turns to the next page, 7_1 to 7_2, and a click on the
        // last page closes it.
        Click("Fullscreen");
        Assert.Equal("7_2", Shown());
        Click("Fullscreen");
        Assert.Null(Shown());
        Assert.NotNull(GameObject.Find("Btn_Back"));

        Click("Thumb_8");
        // The first Escape only closes the open image; the second leaves for TitleScene.
        Press(KeyCode.Escape);
        Assert.Null(Shown());
        Assert.Equal("GalleryScene", Scene);
        Press(KeyCode.Escape);
        Assert.Equal("TitleScene", Scene);
    }

    [Fact]
    public void TitleSnow_IsALoopingWorldSpaceBoxAcrossTheTopOfTheCameraView()
    {
        Boot("TitleScene");
        var ps = Object.FindFirstObjectByType<TitleBackgroundSparkles>().GetComponent<ParticleSystem>();
        float viewWidth = 2f * 5f * 16f / 9f;

        Assert.True(ps.main.loop);
        Assert.Equal(ParticleSystemSimulationSpace.World, ps.main.simulationSpace);
        Assert.Equal(ParticleSystemShapeType.Box, ps.shape.shapeType);
        // The box's x scale is expected to be the computed view width scaled by 0.96 and then by
        // 0.92.
        Assert.Equal(viewWidth * 0.96f * 0.92f, ps.shape.scale.x, 3);
        Assert.Equal(new Vector2(0f, 5.2f), (Vector2)ps.transform.position); // just above the top edge
    }

    [Fact]
    public void CsvEnemy_BadMoveArgCountIsDestroyed_BadShotArgCountDoesNotShoot()
    {
        PlayerTests.Fresh();
        GameSetup.Camera2D().SetActive(true);
        // Row 1 gives Straight two moveArgs and row 2 gives Aim two shotArgs. TryParse accepts
        // both rows; the mismatched counts surface only when the runner plays them, as the logged
        // messages below show.
        Assert.True(StageCsvEnemyWave.TryParse(
            "time,enemyId,spawnX,spawnY,moveType,moveSpeed,moveArgs,hpOverride,scoreOnKillOverride,shotType,shotArgs,shotInterval\n" +
            "0.1,Basic,-2,3,Straight,1,\"[300,1]\",3,100,Aim,[4],0.5\n" +
            "0.1,Basic,2,3,Down,0.1,,3,100,Aim,\"[4,5]\",0.5\n", out var rows));

        var log = new StringWriter();
        var stdout = Console.Out;
        // Console output is captured so the runner's warnings can be checked, and it is restored
        // in finally even if the run throws.
        Console.SetOut(log);
        try
        {
            var host = new GameObject("Host").AddComponent<SceneLoader>();
            host.StartCoroutine(StageCsvWaveRunner.Run(host, 1, rows));
            Engine.Step(120);
        }
        finally { Console.SetOut(stdout); }

        // Only the x = 2 enemy remains: the one with bad moveArgs was destroyed, and the survivor
        // with bad shotArgs fired nothing.
        var enemy = Assert.Single(Object.FindObjectsByType<EnemyBase>(FindObjectsSortMode.None));
        Assert.Equal(2f, enemy.transform.position.x);
        Assert.Empty(GameObject.FindGameObjectsWithTag("EnemyBullet"));
        Assert.Contains("moveArgs count mismatch", log.ToString());
        Assert.Contains("Shooting disabled", log.ToString());
    }

    [Fact]
    public void PooledEnemy_ComesBackWithItsFullHp()
    {
        PlayerTests.Fresh();
        // OverrideMaxHp(3) and then 3 damage kill the enemy and return it to the pool. The next
        // Spawn hands back that same instance, which must survive 1 damage without adding score,
        // so its hp was refilled.
        var enemy = GameObjectPool.Spawn(Prefabs.EnemyBasic, Vector3.zero, Quaternion.identity).GetComponent<EnemyBase>();
        enemy.OverrideMaxHp(3);
        enemy.Damage(3);
        Assert.False(enemy.gameObject.activeSelf); // back in the pool
        Assert.Same(enemy, GameObjectPool.Spawn(Prefabs.EnemyBasic, Vector3.zero, Quaternion.identity).GetComponent<EnemyBase>());
        int score = GameSession.Score;
        enemy.Damage(1);
        Assert.True(enemy.gameObject.activeSelf);
        Assert.Equal(score, GameSession.Score);
    }

    [Fact]
    public void InspectorBoss_PlaysEachPhaseForItsDuration_ThenStops()
    {
        PlayerTests.Fresh();
        var boss = new GameObject("Boss");
        boss.SetActive(false);
        // The boss stays inactive while fields are set by reflection, so its components start with
        // bullet prefab and phases already in place.
        Engine.SetField(boss.AddComponent<BulletEmitter>(), "bulletPrefab", Prefabs.EnemyBullet);
        BossPatternController.Phase Fan(int count)
        {
            var fan = ScriptableObject.CreateInstance<FanPattern>();
            fan.count = count;
            fan.interval = 100f; // one volley per phase
            return new BossPatternController.Phase { pattern = fan, duration = 0.5f };
        }
        var phases = new[] { Fan(3), Fan(5) };
        Engine.SetField(boss.AddComponent<BossPatternController>(), "phases", phases);
        boss.SetActive(true);

        int Bullets() => GameObject.FindGameObjectsWithTag("EnemyBullet").Length;
        // Each phase fires one volley and lasts 0.5 s: the first step batch shows the 3-bullet
        // fan, the next the 5-bullet one, and after the last phase the count stops growing.
        Engine.Step(10);
        Assert.Equal(3, Bullets());
        Engine.Step(30);
        Assert.Equal(3 + 5, Bullets());
        Engine.Step(60);
        Assert.Equal(3 + 5, Bullets());
    }

    [Fact]
    public void MeleeBlade_DamagesAnEnemyEveryTick_WithSlashFxAndHitStop()
    {
        PlayerTests.Fresh();
        var enemy = Object.Instantiate(Prefabs.EnemyBasic, Vector3.zero, Quaternion.identity).GetComponent<EnemyBase>();
        enemy.OverrideMaxHp(100);
        var hits = new List<float>();
        // Each damage event records Time.time so the gaps between hits can be checked.
        enemy.DamageTaken += (_, _) => hits.Add(Time.time);

        var blade = new GameObject("Blade");
        // Built inactive so the trigger collider, kinematic body and slashFxPrefab are all in
        // place before MeleeBladeDamage starts.
        blade.SetActive(false);
        var col = blade.AddComponent<CircleCollider2D>();
        col.isTrigger = true;
        col.radius = 3f;
        blade.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        Engine.SetField(blade.AddComponent<MeleeBladeDamage>(), "slashFxPrefab", Engine.NewPrefab("SlashFx"));
        blade.SetActive(true);

        Engine.Step();
        Engine.Step();
        Assert.Single(hits);
        // The first hit freezes time for hit stop and spawns one slash effect; three frames later
        // time runs again.
        Assert.Equal(0f, Time.timeScale);
        Assert.Single(Engine.Objects, o => o.name.StartsWith("SlashFx"));
        Engine.Step(3);
        Assert.Equal(1f, Time.timeScale);

        Engine.Step(60);
        // Hits repeat about every 0.1 s. Each gap may run up to one frame late, hence the 1/60
        // allowance plus a small float tolerance.
        Assert.InRange(hits.Count, 8, 11);
        foreach (var (a, b) in hits.Zip(hits.Skip(1)))
            Assert.InRange(b - a, 0.1f - 1e-4f, 0.1f + 1f / 60f + 1e-4f);
    }
}
