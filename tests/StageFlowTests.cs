/*
 * Drives the game through the engine's frame stepper to check the stage flow end to end. Each test
 * resets the engine and save state, boots a scene, then advances frames with StepUntil until a
 * checkpoint, dialogue or scene change appears, and asserts on the result. Static state such as
 * GameSession, GameState, DialogueMode and the save store's cache is reset in Boot, so Boot must
 * run before anything reads it; tests that need a run set RunContext before booting. The lookup
 * properties query the scene on every call, so they see new objects after a scene load and return
 * null once a boss is destroyed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The game as one whole: a stage's waves, dialogue and boss; clear, game over, continue; scene loads; toasts.</summary>
public class StageFlowTests
{
    /// <summary>Fresh engine, empty save, then the scene booted as the runner does.</summary>
    static void Boot(string scene)
    {
        Engine.Reset();
        // Points prefs at a new unique temp directory, so each test starts with no saved unlocks
        // or score history and tests never share files.
        Environment.SetEnvironmentVariable("GAME_PREFS_DIR", Path.Combine(Path.GetTempPath(), "stageflow-" + Guid.NewGuid().ToString("N")));
        // Reload so PlayerPrefs reads from the new directory instead of keeping values read from
        // the previous one.
        PlayerPrefs.Reload();
        var store = typeof(SaveDataStore);
        // Clears SaveDataStore's private static cache through reflection, so its next read loads
        // from the empty directory; without this an unlock from an earlier test would carry over.
        store.GetField("cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        store.GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        GameState.ResetForTitle();
        DialogueMode.Exit();
        StageBlackoutInputLock.Reset();
        GameSetup.Register();
        Engine.Boot(scene);
    }

    static void BootStory()
    {
        // Set before Boot so the booted GameScene starts as a story run.
        RunContext.PrepareStoryRun(0);
        Boot("GameScene");
        // One frame runs first, so the scene has started before lives are raised.
        Engine.Step();
        GameSession.SetLives(99); // the tests do not dodge
    }

    static bool StepUntil(Func<bool> done, int maxFrames)
    {
        // The condition is checked before every step, so the loop returns without stepping when it
        // already holds; with maxFrames 600 it steps at most 600 frames and the final check gives
        // the result to assert on.
        for (int i = 0; i < maxFrames && !done(); i++) Engine.Step();
        return done();
    }

    static void Click(string name)
    {
        // Only active buttons are searched, and Last throws if none has the name, which fails the
        // test at the click.
        UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Last(b => b.gameObject.name == name).onClick.Invoke();
        // One step lets the click's effects, such as a scene load, take place before the caller
        // asserts.
        Engine.Step();
    }

    static CheckpointManager Checkpoint => UnityEngine.Object.FindFirstObjectByType<CheckpointManager>();
    static BossHealth Boss => UnityEngine.Object.FindFirstObjectByType<BossHealth>();
    static string Scene => SceneManager.GetActiveScene().name;
    /// <summary>
    /// Null-safe, so it reads false while no CheckpointManager exists, for example during a scene
    /// load.
    /// </summary>
    static bool At(int stage, CheckpointManager.Checkpoint cp) => Checkpoint != null && Checkpoint.CurrentStage == stage && Checkpoint.Current == cp;

    static void TalkThrough()
    {
        // Each pass presses Z for one frame and then waits 20 frames; after 20 passes the
        // assertion fails if dialogue is still active.
        for (int i = 0; i < 20 && DialogueMode.IsActive; i++)
        {
            Input.SetKey(KeyCode.Z, true); Engine.Step();
            Input.SetKey(KeyCode.Z, false); Engine.Step(20);
        }
        Assert.False(DialogueMode.IsActive);
    }

    static void LoseLastLife()
    {
        // With lives at zero, one hit triggers game over.
        GameSession.SetLives(0);
        UnityEngine.Object.FindFirstObjectByType<PlayerHealth>().Damage(1);
        Assert.True(GameState.IsGameOver);
    }

    [Fact]
    public void ShippedStages_UseEveryMoveAndShotType_WithValidArgs()
    {
        Engine.Reset();
        GameSetup.Register();
        var moves = new System.Collections.Generic.HashSet<string>();
        var shots = new System.Collections.Generic.HashSet<string>();
        for (int stage = 1; stage <= 4; stage++)
        {
            // Stages 1 to 4 must each load; every row's enemy prefab must exist and its move and
            // shot must build, with the error text as the failure message.
            Assert.True(StageCsvEnemyWave.TryLoadStage(stage, out var rows));
            foreach (var r in rows)
            {
                Assert.NotNull(Resources.Load<GameObject>("Prefabs/Enemies/Enemy_" + r.enemyId));
                // A throwaway object per row, so each row's move component is attached alone.
                var go = new GameObject("probe");
                Assert.True(EnemyMoveTypeRegistry.TryAttach(go, r.moveType, r.moveSpeed, r.moveArgsRaw, r.lineNumber, out string moveErr), moveErr);
                moves.Add(go.GetComponent<EnemyMoveBase>().GetType().Name);
                // Rows with no shot type have only a move to check.
                if (string.IsNullOrEmpty(r.shotType)) continue;
                Assert.True(EnemyShotTypeFactory.TryCreate(r.shotType, r.shotArgsRaw, out var shot, out string shotErr), shotErr);
                shots.Add(shot.GetType().Name);
            }
        }
        // The counts are of distinct type names, so these assert how many different move and shot
        // types the stages use together.
        Assert.Equal(6, moves.Count);
        Assert.Equal(8, shots.Count);
    }

    [Fact]
    public void StoryStage_PlaysWavesThenDialogueThenBoss_ThenTheNextStage()
    {
        BootStory();
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves), 600));
        Assert.Equal(1, GameSession.CurrentStage);
        Assert.True(StepUntil(() => RuntimeRegistry.Enemies.Any(), 120));

        Assert.True(StepUntil(() => DialogueMode.IsActive, 900));
        Assert.True(At(1, CheckpointManager.Checkpoint.Boss));
        Assert.NotNull(Boss);
        // While dialogue runs, the boss's spell cards are switched off and no enemy stays active.
        Assert.False(Boss.GetComponent<BossSpellCardController>().enabled); // paused while they talk
        Assert.DoesNotContain(RuntimeRegistry.Enemies, e => e.gameObject.activeInHierarchy);
        Assert.Equal("Alice_base", GameObject.Find("PlayerPortrait").GetComponent<Image>().sprite.name);

        TalkThrough();
        Assert.True(Boss.GetComponent<BossSpellCardController>().enabled);
        Engine.Step(30);
        // Thirty frames after the talk, the checkpoint is still Boss, so the stage does not end on
        // a timer.
        Assert.True(At(1, CheckpointManager.Checkpoint.Boss)); // the fight goes on until the boss is gone

        // NotifyDefeated ends the fight directly; the next stage must then begin at its Waves
        // checkpoint.
        Boss.GetComponent<BossCore>().NotifyDefeated();
        Assert.True(StepUntil(() => At(2, CheckpointManager.Checkpoint.Waves), 600));
        Assert.Equal(2, GameSession.CurrentStage);
    }

    [Fact]
    public void NormalClear_UnlocksExtra_RecordsTheRun_AndReturnsToTitle()
    {
        RunContext.SetStoryDifficulty(RunContext.Difficulty.Normal);
        BootStory();
        // Jumps straight to the stage 4 boss; lives are raised again after the restart.
        UnityEngine.Object.FindFirstObjectByType<StageManager>().RestartFromCheckpoint(4, CheckpointManager.Checkpoint.Boss);
        GameSession.SetLives(99);
        Assert.False(PlayerProgress.IsExUnlocked());

        // Stage 4 holds two boss fights: the first starts without dialogue, the second opens with
        // it.
        Assert.True(StepUntil(() => At(4, CheckpointManager.Checkpoint.Boss) && Boss != null, 600)); // mid boss, no talk
        Assert.False(DialogueMode.IsActive);
        Boss.GetComponent<BossCore>().NotifyDefeated();
        Assert.True(StepUntil(() => DialogueMode.IsActive, 300)); // final boss
        TalkThrough();
        // Score is added before the last defeat and kept, so the single history entry can be
        // matched to it.
        GameSession.AddScore(4321);
        int score = GameSession.Score;
        Boss.GetComponent<BossCore>().NotifyDefeated();

        Assert.True(StepUntil(() => Scene == "TitleScene", 300));
        Assert.True(PlayerProgress.IsExUnlocked());
        Assert.Equal(score, Assert.Single(ScoreHistoryStore.LoadStoryTop10()).score);
    }

    [Fact]
    public void ExRun_FightsBosses1To5InTurn_ThenRecordsTheRunAndReturnsToTitle()
    {
        RunContext.PrepareExRun(0);
        Boot("GameScene");
        for (int n = 1; n <= 5; n++)
        {
            // CurrentExBossIndex must reach each of 1 to 5 in order; the message names the boss
            // that never appeared.
            Assert.True(StepUntil(() => Boss != null && Checkpoint.CurrentExBossIndex == n, 600), "EX boss " + n);
            Assert.Equal(CheckpointManager.Checkpoint.Boss, Checkpoint.Current);
            Boss.GetComponent<BossCore>().NotifyDefeated();
            // Waiting until the old boss is gone keeps the next check from seeing it.
            Assert.True(StepUntil(() => Boss == null, 300));
        }
        Assert.True(StepUntil(() => Scene == "TitleScene", 300));
        Assert.Single(ScoreHistoryStore.LoadExTop10());
    }

    [Fact]
    public void GameOverBackToTitle_IsRecorded_ButARunThatContinuedIsNot()
    {
        BootStory();
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves), 600));
        GameSession.AddScore(5000);
        int score = GameSession.Score;
        LoseLastLife();
        Click("Btn_Title");
        Assert.Equal("TitleScene", Scene);
        Assert.Equal(score, Assert.Single(ScoreHistoryStore.LoadStoryTop10()).score);

        RunContext.PrepareStoryRun(0);
        // Loaded without Boot, so the first run's recorded score stays in the save.
        SceneManager.LoadScene("GameScene");
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves), 600));
        LoseLastLife();
        // Retry marks the run as continued, so its later game over leaves the history at one
        // entry.
        Click("Btn_Retry");
        Engine.Step(5);
        LoseLastLife();
        Click("Btn_Title");
        Assert.Equal("TitleScene", Scene);
        Assert.Single(ScoreHistoryStore.LoadStoryTop10());
    }

    [Fact]
    public void RetryAfterGameOver_RestoresLivesAndBombs_AndReplaysTheStageFromItsCheckpoint()
    {
        BootStory();
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves), 600));
        // A bomb is spent first, so the bomb count of 2 after retry shows a restore, not an
        // unchanged value.
        GameSession.ConsumeBomb();
        LoseLastLife();
        var lives = GameObject.Find("LivesText").GetComponent<TMP_Text>();
        Assert.Equal("Lives: 0", lives.text); // the HUD follows GameSession.OnChanged

        Click("Btn_Retry");
        Assert.Equal("Lives: 3", lives.text);
        Assert.False(GameState.IsGameOver);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(RunContext.HasContinued);
        // Retry gives 3 lives and 2 bombs and resets score to 0.
        Assert.Equal((3, 2, 0), (GameSession.Lives, GameSession.Bombs, GameSession.Score));
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves) && RuntimeRegistry.Enemies.Any(), 600));
    }

    [Fact]
    public void DebugStart_StartsTheGivenStageAtItsBoss()
    {
        // These settings are static, so the finally block restores them for the other tests.
        GameSetup.DebugStage = 3;
        GameSetup.DebugBoss = true;
        try
        {
            RunContext.PrepareStoryRun(0);
            Boot("GameScene");
            Assert.True(StepUntil(() => At(3, CheckpointManager.Checkpoint.Boss) && DialogueMode.IsActive, 600));
            Assert.Equal(3, GameSession.CurrentStage);
        }
        finally
        {
            GameSetup.DebugStage = 0;
            GameSetup.DebugBoss = false;
        }
    }

    [Fact]
    public void TitleButtons_LoadTheGallery_TheTitle_TheGame_AndQuit()
    {
        Boot("TitleScene");
        Click("Btn_Gallery");
        Assert.Equal("GalleryScene", Scene);
        Click("Btn_Back");
        Assert.Equal("TitleScene", Scene);

        Click("Btn_Start");
        Click("Btn_Normal");
        // A second start during the fade must not begin another load.
        Click("Btn_Start"); // a second start within the fade
        Click("Btn_Normal");
        Assert.True(StepUntil(() => Scene == "GameScene", 60));
        // The input lock holds until the Waves checkpoint is reached, and is released then.
        Assert.True(StageBlackoutInputLock.IsLocked); // dark until the pools are warm
        Assert.True(StepUntil(() => At(1, CheckpointManager.Checkpoint.Waves), 600));
        Assert.False(StageBlackoutInputLock.IsLocked);
        Engine.Step(30);
        // After 30 more frames the fade object must be gone.
        Assert.Null(GameObject.Find("__TitleToGameFade")); // no black overlay is left behind

        SceneManager.LoadScene("TitleScene");
        Engine.Step();
        Click("Btn_Exit");
        Assert.True(Engine.Quit);
    }

    [Fact]
    public void CharacterSelect_ADestroyedButtonReference_IsLookedUpByName()
    {
        Boot("TitleScene");
        var go = new GameObject("Overlay", typeof(CanvasGroup));
        // Built inactive so the stale field can be set before the overlay's components become
        // active.
        go.SetActive(false);
        var overlay = go.AddComponent<TitleCharacterSelectOverlay>();
        var cancel = new GameObject("Btn_Cancel", typeof(Button));
        cancel.transform.SetParent(go.transform, false);
        var stale = new GameObject("Stale").AddComponent<Button>();
        // The destroyed button stays behind as the overlay's cancel reference, so the overlay must
        // find Btn_Cancel by name.
        UnityEngine.Object.DestroyImmediate(stale.gameObject); // a reference left to a deleted button
        Engine.SetField(overlay, "cancelBtn", stale);
        go.SetActive(true);
        TitleCharacterSelectOverlay.OpenForStory();
        // Alpha 1 while open; clicking the real cancel button hides it back to 0.
        Assert.Equal(1f, go.GetComponent<CanvasGroup>().alpha);
        cancel.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(0f, go.GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void Dialogue_WithoutBubbles_OnePressAdvancesOneLine()
    {
        Boot("TitleScene");
        var go = new GameObject("Dialogue");
        go.SetActive(false);
        // The HUD gets a bare canvas, so the runner has no speech bubbles to use.
        Engine.SetField(go.AddComponent<TouhouDialogueHud>(), "canvas", go.AddComponent<Canvas>()); // a canvas without bubbles
        var runner = go.AddComponent<TouhouDialogueRunner>();
        go.SetActive(true);
        // The line count gives how many presses the dialogue needs.
        Assert.True(StageDialogueCsv.TryLoad("Dialogue/Stage1", out var lines));
        runner.StartCoroutine(runner.RunFromResources("Dialogue/Stage1", "stage1", null));
        Engine.Step(10);
        // Dialogue must still be active before each press and end after the last, so one press
        // advances exactly one line.
        for (int i = 0; i < lines.Count; i++)
        {
            Assert.True(DialogueMode.IsActive, "line " + i);
            Input.SetKey(KeyCode.Z, true); Engine.Step();
            Input.SetKey(KeyCode.Z, false); Engine.Step(10);
        }
        Assert.False(DialogueMode.IsActive);
    }

    [Fact]
    public void Toasts_AreShownOneAfterAnother_ForTheirSeconds()
    {
        Boot("TitleScene");
        var text = GameObject.Find("ToastText").GetComponent<TMP_Text>();
        // Two toasts are queued at once; the second shows only after the first, within 72 frames
        // each, and the text is empty once both are done.
        Click("Btn_StartEasy");
        Click("Btn_StartNormal");
        Assert.Equal("難易度：Easy", text.text);
        Engine.Step(72);
        Assert.Equal("難易度：Normal", text.text);
        Engine.Step(72);
        Assert.Equal("", text.text);
    }
}
