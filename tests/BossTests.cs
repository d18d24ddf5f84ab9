using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Boss fights: CSV phases through BossSpellCardController, every pattern id, player shots and the bomb guard.</summary>
public class BossTests
{
    /// <summary>The boss ids the code spawns (EnemySpawner, StageManager, the host's boss prefabs).</summary>
    static readonly string[] BossIds =
    {
        "Stage1Boss", "Stage2Boss", "Stage3Boss", "Stage4MidBoss", "Stage4Boss",
        "Ex1Boss", "Ex2Boss", "Ex3Boss", "Ex4Boss", "ExStage5Boss",
    };

    /// <summary>
    /// The camera sits at z -10 with orthographic size 5, so the view spans 10 units vertically
    /// around the origin. Because each call resets the engine, a boss from an earlier call is gone.
    /// </summary>
    static BossHealth SpawnStage1Boss(bool startSpellCardController = true)
    {
        Engine.Reset();
        GameSetup.Register();
        var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.GetComponent<Camera>().orthographic = true;
        cam.GetComponent<Camera>().orthographicSize = 5f;
        cam.transform.position = new Vector3(0f, 0f, -10f);
        var spawner = new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
        Engine.SetField(spawner, "bossStage1Prefab", Prefabs.Boss1);
        BossHealth boss = spawner.SpawnBoss(1, startSpellCardController);
        Engine.Step(40); // past the phase-start invincibility
        return boss;
    }

    /// <summary>
    /// A nonzero count is the pattern test's sign that a pattern fired.
    /// </summary>
    static int EnemyBulletCount() => GameObject.FindGameObjectsWithTag("EnemyBullet").Length;

    [Fact]
    public void Stage1Boss_PhasesEndOnHpZeroAndTimeOut_SpellBonusScored_LastPhaseDefeatsBoss()
    {
        BossHealth boss = SpawnStage1Boss();
        var ctrl = boss.GetComponent<BossSpellCardController>();
        BossPhaseCsv.TryLoad("Stage1Boss", out var rows);

        int spellBonus = 0;
        for (int i = 0; i < rows.Count - 1; i++)
        {
            Assert.True(ctrl.IsCurrentPattern(rows[i].patternId));
            int before = GameSession.Score;
            // Damage equal to the row's full hp ends the phase on HP zero. The score gained across
            // this call is credited to the spell bonus only for Spell rows.
            boss.Damage(rows[i].hp);
            if (rows[i].phaseType == BossPhaseCsv.PhaseType.Spell) spellBonus += GameSession.Score - before;
            // 220 frames are 180 (three seconds at 60 frames each) plus 40, so the next iteration
            // finds the next row's pattern current.
            Engine.Step(60 * 3 + 40); // back to the anchor, next phase, its start invincibility
        }
        // The gain must be strictly greater than the CSV's summed score column, so an equal total
        // fails.
        Assert.True(spellBonus > rows.Where(r => r.phaseType == BossPhaseCsv.PhaseType.Spell).Sum(r => r.score));

        // the last row is a survival spell: no damage, it ends on time out and the boss is defeated
        var last = rows[rows.Count - 1];
        Assert.True(ctrl.IsCurrentPattern(last.patternId) && last.invincible);
        // Damage during the invincible survival phase must leave the HP ratio at 1.
        boss.Damage(last.hp);
        Assert.Equal(1f, boss.GetHpRatio());
        // The whole time limit runs at 60 frames a second, plus 190 more frames. For example, a 30
        // s limit gives 1800 + 180 + 10 = 1990 steps.
        Engine.Step((int)(last.timeLimit * 60) + 60 * 3 + 10);
        Assert.True(boss == null); // BossCore.NotifyDefeated removed it
    }

    [Fact]
    public void EveryPatternIdInTheCsvs_IsCreatedByTheFactory_AndFires()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "Resources", "BossPhases");
        // Both sides are sorted before comparison, so the folder must hold exactly one CSV per
        // boss id, with none extra and none missing.
        Assert.Equal(BossIds.OrderBy(s => s), Directory.GetFiles(dir, "*.csv").Select(Path.GetFileNameWithoutExtension).OrderBy(s => s));

        var ids = new HashSet<string>();
        foreach (string bossId in BossIds)
        {
            Assert.True(BossPhaseCsv.TryLoad(bossId, out var rows), bossId);
            foreach (var r in rows)
            {
                ids.Add(r.patternId);
                // Rows with an empty movePatternId are skipped. Every other move id must be
                // creatable by the factory.
                if (r.movePatternId != "") Assert.True(BossMovePatternFactory.TryCreate(r.movePatternId, out _), r.movePatternId);
            }
        }
        // Each concrete BulletPattern class must be named, by class name, in some CSV row. Ids
        // with no class of that name pass here but must still be created by the factory below.
        var patternClasses = typeof(BulletPattern).Assembly.GetTypes()
            .Where(t => typeof(BulletPattern).IsAssignableFrom(t) && !t.IsAbstract).Select(t => t.Name);
        Assert.Empty(patternClasses.Except(ids));

        var silent = new List<string>();
        foreach (string id in ids)
        {
            // Spawning anew for each id resets the engine, so bullets from the previous pattern
            // are gone and the count starts from zero.
            BossHealth boss = SpawnStage1Boss(false); // the test drives the pattern itself
            var ctrl = boss.GetComponent<BossSpellCardController>();
            var player = new GameObject("Player").transform;
            player.position = new Vector3(0f, -3.5f, 0f);
            Assert.True(BossBulletPatternFactory.TryCreate(id, out BulletPattern pattern), id);
            (pattern as IBossPhaseLifecycle)?.OnPhaseStart(ctrl, new BossPhaseCsv.PhaseRow { patternId = id, hp = 1000, timeLimit = 40f });
            var state = new PatternState();
            pattern.ResetState(ref state);
            var emitter = boss.GetComponent<BulletEmitter>();
            // The loop stops at the first frame with any enemy bullet, or after 600 frames. A
            // pattern still at zero is recorded rather than failing at once, so one run lists
            // every silent id.
            for (int f = 0; f < 600 && EnemyBulletCount() == 0; f++)
            {
                Engine.Step();
                state.phaseElapsed += Time.deltaTime;
                pattern.Tick(emitter, boss.transform, player, ref state);
            }
            if (EnemyBulletCount() == 0) silent.Add(id);
        }
        Assert.True(silent.Count == 0, "silent: " + string.Join(", ", silent)); // each fires within 10 s
    }

    [Fact]
    public void PlayerShot_DamagesTheBossThroughItsHitbox_BombsAreGuardedInExMode()
    {
        BossHealth boss = SpawnStage1Boss();
        Assert.NotNull(boss.GetComponent<BossHitbox>()); // the prefab's body collider carries it

        float ratio = boss.GetHpRatio();
        // The bullet starts half a unit below the boss centre and gets 3 frames to reach the
        // hitbox. Any drop in the HP ratio passes.
        UnityEngine.Object.Instantiate(Prefabs.PlayerBullet, boss.transform.position + Vector3.down * 0.5f, Quaternion.identity);
        Engine.Step(3);
        Assert.True(boss.GetHpRatio() < ratio);

        // Ex mode lives in static state that later tests would inherit. The finally block restores
        // a story run even when an assertion throws.
        RunContext.PrepareExRun(0);
        try
        {
            Assert.True(BossGuardFeedback.IsDamageBlocked(boss, true));
            Assert.False(BossGuardFeedback.IsDamageBlocked(boss, false));
            ratio = boss.GetHpRatio();
            // With BombBulletEraser attached, a bomb bullet at the same spot must leave the ratio
            // unchanged in Ex mode.
            UnityEngine.Object.Instantiate(Prefabs.BombBullet, boss.transform.position + Vector3.down * 0.5f, Quaternion.identity)
                .AddComponent<BombBulletEraser>();
            Engine.Step(3);
            Assert.Equal(ratio, boss.GetHpRatio());
        }
        finally
        {
            RunContext.PrepareStoryRun(0);
        }
    }

    /// <summary>A bare boss object: an emitter of the plain enemy bullet, no anchor.</summary>
    static BulletEmitter BareBoss(Vector3 position)
    {
        Engine.Reset();
        GameSetup.Register();
        GameSetup.Camera2D().SetActive(true);
        var boss = new GameObject("Boss");
        boss.transform.position = position;
        var emitter = boss.AddComponent<BulletEmitter>();
        Engine.SetField(emitter, "bulletPrefab", Prefabs.EnemyBullet);
        return emitter;
    }

    /// <summary>
    /// No player transform is passed, so the pattern must run without a target. eachFrame runs
    /// after each tick and sees its result.
    /// </summary>
    static void Run(BulletPattern pattern, BulletEmitter emitter, ref PatternState state, int frames, Action eachFrame = null)
    {
        for (int f = 0; f < frames; f++)
        {
            Engine.Step();
            state.phaseElapsed += Time.deltaTime;
            pattern.Tick(emitter, emitter.transform, null, ref state);
            eachFrame?.Invoke();
        }
    }

    [Fact]
    public void CrossWeave_OnABossWithoutAnAnchor_SwaysAroundWhereItStarted()
    {
        var home = new Vector3(0f, 3f, 0f);
        BulletEmitter emitter = BareBoss(home);
        var pattern = ScriptableObject.CreateInstance<EX2_CrossWeaveSurvival>();
        var state = new PatternState();
        pattern.ResetState(ref state);
        // The distance is checked after each of the 600 frames, not only at the end, so any single
        // frame more than 0.5 units from home fails.
        Run(pattern, emitter, ref state, 600, () => Assert.InRange(Vector3.Distance(emitter.transform.position, home), 0f, 0.5f));
    }

    [Fact]
    public void LogSpell_ResetAfterItsLogsAreOut_KeepsJustThreeLogs()
    {
        BulletEmitter emitter = BareBoss(new Vector3(0f, 2f, 0f));
        var pattern = ScriptableObject.CreateInstance<Stage3_2_SpellPattern>();
        var state = new PatternState();
        pattern.ResetState(ref state);
        int Logs() => GameObject.FindGameObjectsWithTag("Enemy").Length; // the logs are retagged Enemy
        Run(pattern, emitter, ref state, 5);
        Assert.Equal(3, Logs());
        // After a reset and 5 more frames the count must still be 3, so the reset must not leave a
        // second set of logs beside the first.
        pattern.ResetState(ref state);
        Run(pattern, emitter, ref state, 5);
        Assert.Equal(3, Logs());
    }

    [Fact]
    public void ObserverField_DimsTheWholeView_WhereverItsCircleIs()
    {
        Engine.Reset();
        var cam = GameSetup.Camera2D();
        cam.SetActive(true);
        var field = new GameObject("Field").AddComponent<Stage4ObserverField>();
        field.Initialize(null, cam.GetComponent<Camera>(), 0f);
        // The circle is off-centre at (2, -1) with radius 1.5, yet the overlay must stay put.
        field.SetCircle(new Vector3(2f, -1f, 0f), 1.5f, 0f);
        // The cast to Vector2 drops z, so only the overlay's x and y are compared.
        Assert.Equal(Vector2.zero, (Vector2)GameObject.Find("DimOverlay").transform.position); // the view's center
    }
}
