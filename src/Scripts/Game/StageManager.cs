using System.Collections;
using UnityEngine;

/// <summary>
/// RunContext が用意した run を進行する（Story: Stage1→4 / EX: Boss1→5）。
/// ステージ毎に 暗幕裏のプール事前生成 → 道中（Stages/Stage{N}.csv） → ボス前会話 → ボス撃破 → 次ステージ。
/// チェックポイントと GameSession のステージ番号はここで更新する。
/// </summary>
public class StageManager : MonoBehaviour
{
    /// <summary>
    /// Story runs stages 1 to 4; EX runs bosses 1 to 5.
    /// </summary>
    private const int LastStoryStage = 4;
    private const int LastExBoss = 5;

    [Header("Refs (auto-find)")]
    [SerializeField] private EnemySpawner spawner;
    [SerializeField] private CheckpointManager checkpointManager;
    [SerializeField] private TouhouDialogueRunner dialogueRunner;
    [SerializeField] private StagePoolWarmupReferences poolRefs;

    private void Awake()
    {
        if (spawner == null) spawner = FindFirstObjectByType<EnemySpawner>();
        if (checkpointManager == null) checkpointManager = FindFirstObjectByType<CheckpointManager>();
        if (dialogueRunner == null) dialogueRunner = FindFirstObjectByType<TouhouDialogueRunner>();
        // A runner is added when the scene has none, so CoFight always has one for dialogue.
        if (dialogueRunner == null) dialogueRunner = gameObject.AddComponent<TouhouDialogueRunner>();
        if (poolRefs == null) poolRefs = FindFirstObjectByType<StagePoolWarmupReferences>();
    }

    private void Start()
    {
        GameSession.StartNewRun();

        if (RunContext.CurrentMode == RunContext.Mode.Ex)
        {
            checkpointManager.ResetForNewExRun();
            StartCoroutine(CoRunEx(1));
        }
        else
        {
            checkpointManager.ResetForNewStoryRun();
            // A new story run begins at Stage 1 from the intro checkpoint.
            StartCoroutine(CoRunStory(1, CheckpointManager.Checkpoint.StageIntro));
        }
    }

    /// <summary>
    /// ゲームオーバーからの Continue / DebugStart: 指定ステージのチェックポイント（導入・道中・ボス）からやり直す。
    /// EX はチェックポイントの Boss 番号からやり直す。
    /// </summary>
    public void RestartFromCheckpoint(int stage, CheckpointManager.Checkpoint cp)
    {
        // 進行中の流れ（暗幕中のウォームアップを含む）を止めて片付ける
        StopAllCoroutines();
        // Coroutines stop first so no warmup keeps driving the fade. The overlay and input lock
        // are then cleared so the retry does not start behind black with input locked.
        StagePoolWarmup.DestroyFadeOverlayIfAny();
        StageBlackoutInputLock.Reset();
        spawner?.ClearAllEnemiesAndBullets();
        GameSession.ResetForCheckpointRetry();

        // EX ignores stage and cp and resumes from the stored boss index.
        if (RunContext.CurrentMode == RunContext.Mode.Ex)
            StartCoroutine(CoRunEx(checkpointManager.CurrentExBossIndex));
        else
            StartCoroutine(CoRunStory(Mathf.Clamp(stage, 1, LastStoryStage), cp));
    }

    // =========================
    // Story
    // =========================
    private IEnumerator CoRunStory(int startStage, CheckpointManager.Checkpoint from)
    {
        for (int stage = startStage; stage <= LastStoryStage; stage++)
        {
            yield return CoStage(stage, from);
            // Only the first stage resumes from the given checkpoint; every later stage starts at
            // its intro.
            from = CheckpointManager.Checkpoint.StageIntro;
        }

        // A clear is recorded only on Normal; clearing on Easy marks nothing.
        if (RunContext.CurrentDifficulty == RunContext.Difficulty.Normal)
            PlayerProgress.MarkCharacterClearedNormal(RunContext.SelectedCharacterId);

        SceneTransitionRunner.LoadTitleFromGame();
    }

    private IEnumerator CoStage(int stage, CheckpointManager.Checkpoint from)
    {
        // 暗幕の裏でステージ開始（場の掃除・チェックポイント）→ 事前生成
        yield return StagePoolWarmup.WarmupForStage(stage, poolRefs, true, () =>
        {
            spawner?.ClearAllEnemiesAndBullets();
            GameSession.SetStage(stage);
            checkpointManager.Set(stage, from);
        });

        // Resuming from Boss skips the waves entirely.
        if (from != CheckpointManager.Checkpoint.Boss)
        {
            checkpointManager.Set(stage, CheckpointManager.Checkpoint.Waves);
            // When no wave run starts for this stage, play goes straight to the boss.
            if (StageCsvWaveRunner.TryRun(this, stage, out Coroutine waves))
                yield return waves;
        }

        checkpointManager.Set(stage, CheckpointManager.Checkpoint.Boss);

        if (stage == LastStoryStage)
        {
            // Stage 4 has a midboss with no dialogue, followed by the final boss with dialogue.
            yield return CoFight(spawner.SpawnMidBossStage4(), null);
            yield return CoFight(spawner.SpawnFinalBossStage4(), stage);
        }
        else
        {
            yield return CoFight(spawner.SpawnBoss(stage), stage);
        }
    }

    // =========================
    // EX
    // =========================
    private IEnumerator CoRunEx(int startBoss)
    {
        yield return StagePoolWarmup.WarmupExPools(poolRefs);
        // The title fade may still be covering the screen; it ends only after the EX pools are
        // ready.
        yield return StagePoolWarmup.FinishTitleEntryOverlayIfPending();

        for (int n = Mathf.Clamp(startBoss, 1, LastExBoss); n <= LastExBoss; n++)
        {
            RunContext.SetExBossIndex(n);
            checkpointManager.SetExBossIndex(n);
            // EX stores stage 0 in the checkpoint, and the boss number is kept in the separate EX
            // index.
            checkpointManager.Set(0, CheckpointManager.Checkpoint.Boss);
            yield return CoFight(SpawnExBoss(n), null);
        }

        SceneTransitionRunner.LoadTitleFromGame();
    }

    /// <summary>EX1〜3 は Stage1〜3 のボス、EX4 は Stage4 のボスを Ex{n}Boss のフェーズで出す。EX5 は専用ボス。</summary>
    private BossHealth SpawnExBoss(int n)
    {
        // For example, n = 2 gives the Stage2 boss with Ex2Boss phases, n = 4 gives the Stage4
        // final boss with Ex4Boss, and n = 5 gives the EX-only boss.
        if (n == LastExBoss)
            return spawner.SpawnExBossStage5();

        BossHealth boss = n < LastStoryStage ? spawner.SpawnBoss(n) : spawner.SpawnFinalBossStage4();
        var controller = boss != null ? boss.GetComponent<BossSpellCardController>() : null;
        controller?.Initialize($"Ex{n}Boss");
        return boss;
    }

    // =========================
    // Boss
    // =========================
    /// <summary>dialogueStage があれば会話（Dialogue/Stage{N}、ボスは会話中 BossDialoguePause で停止）。ボスが消えたら撃破。</summary>
    private IEnumerator CoFight(BossHealth boss, int? dialogueStage)
    {
        // A boss that failed to spawn counts as beaten, and the run moves on.
        if (boss == null)
            yield break;

        if (dialogueStage.HasValue)
            yield return dialogueRunner.RunFromResources($"Dialogue/Stage{dialogueStage.Value}", $"stage{dialogueStage.Value}", boss.gameObject);

        // A boss that is destroyed or deactivated counts as defeated; Unity's == null also catches
        // destroyed objects.
        while (boss != null && boss.gameObject.activeInHierarchy)
            yield return null;
    }
}
