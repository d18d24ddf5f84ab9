/*
 * Listens for the player's death and either revives the player in place or ends the run. A
 * coroutine started on enable polls each frame until a PlayerHealth exists, then subscribes to its
 * OnDead; Unbind detaches that handler on disable and before each new search. On death with a life
 * left, bombs are refilled, HP is restored, the player returns to the last spawn point and gets
 * three seconds of invincibility; otherwise isGameOver is set and play is frozen. The retry and
 * title methods clear that flag and either rebuild the stage from the checkpoint and rebind, or
 * load the title scene.
 */
using System.Collections;
using UnityEngine;

public class GameOverManager : MonoBehaviour
{
    [SerializeField] private StageManager stageManager;
    [SerializeField] private CheckpointManager checkpointManager;
    [SerializeField] private PauseManager pauseManager;

    private PlayerHealth boundHealth;
    private bool isGameOver;
    private EnemySpawner spawner;

    private void Awake()
    {
        // Inspector-assigned references win; scene lookups only fill the ones left empty.
        if (stageManager == null) stageManager = FindFirstObjectByType<StageManager>();
        if (checkpointManager == null) checkpointManager = FindFirstObjectByType<CheckpointManager>();
        if (pauseManager == null) pauseManager = FindFirstObjectByType<PauseManager>();
        spawner = FindFirstObjectByType<EnemySpawner>();
    }

    private void OnEnable() => StartCoroutine(BindPlayerHealthWhenReady());
    private void OnDisable() => Unbind();

    private IEnumerator BindPlayerHealthWhenReady()
    {
        // Drops the handler from any earlier PlayerHealth so only the one found next reports
        // deaths here.
        Unbind();

        while (true)
        {
            var ph = FindFirstObjectByType<PlayerHealth>();
            if (ph != null)
            {
                boundHealth = ph;
                boundHealth.OnDead += OnPlayerDead;
                yield break;
            }

            // No PlayerHealth yet: wait one frame and look again, so with none in the scene this
            // keeps polling every frame.
            yield return null;
        }
    }

    private void Unbind()
    {
        if (boundHealth != null)
            boundHealth.OnDead -= OnPlayerDead;

        boundHealth = null;
    }

    private void OnPlayerDead()
    {
        // Once game over is entered, further deaths are ignored until a retry or a return to title
        // clears the flag.
        if (isGameOver)
            return;

        // ★ 残機があるなら → 即復活するのでタイムスケールは変えない
        if (GameSession.TryConsumeLife())
        {
            // ★ ボム補充まで含めて「復活」を1箇所に集約
            GameSession.RefillBombs();

            boundHealth?.ResetToMaxHP();

            var playerTransform = boundHealth != null ? boundHealth.transform : null;
            if (playerTransform != null)
            {
                var sp = PlayerSpawner.LastSpawnPosition;
                // Only x and y come from the spawn point; the player's current z is kept.
                playerTransform.position = new Vector3(sp.x, sp.y, playerTransform.position.z);
            }

            // ★被弾からの復活時も無敵を開始
            if (boundHealth != null)
            {
                // Added on demand if the player object lacks it, so every revival gets
                // invincibility.
                var inv = boundHealth.GetComponent<PlayerInvincibility>();
                if (inv == null)
                    inv = boundHealth.gameObject.AddComponent<PlayerInvincibility>();

                inv.StartInvincible(3f);
            }

            // Keeps revival from falling through to the game-over branch; time scale is left
            // untouched on this path.
            return;
        }

        // 残機が無い → 本当にゲームオーバー
        isGameOver = true;
        GameState.EnterGameOver();

        if (pauseManager != null)
        {
            pauseManager.ShowGameOverUI();
        }
        else
        {
            // Without a pause manager nothing is shown; zeroing the time scale alone freezes play.
            Time.timeScale = 0f;
        }
    }

    // ==========================================================
    // GameOver UI Buttons
    // ==========================================================

    public void RetryFromCheckpoint()
    {
        // ★ここで「継続した」状態にする
        isGameOver = false;
        GameState.ExitGameOver();
        RunContext.MarkContinued();

        // ★UI非表示＋TimeScale/Pause状態を戻す
        if (pauseManager != null)
        {
            pauseManager.HideUI();
        }
        else
        {
            // Counterpart of the freeze in OnPlayerDead: restores normal time when no pause
            // manager undid it.
            Time.timeScale = 1f;
        }

        // ★ステージをチェックポイント地点から再生成
        stageManager.RestartFromCheckpoint(
            checkpointManager.CurrentStage,
            checkpointManager.Current
        );

        // ★次のステージでPlayerHealthが再生成されるので再バインド
        StartCoroutine(BindPlayerHealthWhenReady());
    }

    public void BackToTitle()
    {
        isGameOver = false;

        // ★ゲームオーバー状態を解除
        GameState.ResetForTitle();

        // Time scale is reset regardless of the pause manager, so the scene load runs at normal
        // speed either way.
        Time.timeScale = 1f;

        if (pauseManager != null)
            pauseManager.HideUI();

        OptionUIRuntime.PrepareForTitleScene();
        SceneTransitionRunner.LoadTitleFromGame();
    }


}
