/*
 * Spawns a stage's enemies over time from its parsed CSV rows. TryRun loads the rows through
 * StageCsvEnemyWave.TryLoadStage and starts Run as a coroutine on the host, so the schedule stops
 * if the host is destroyed or its GameObject deactivated. Run compares the elapsed Time.time
 * against each row's SpawnAt and calls SpawnOne for every row that is due. SpawnOne instantiates
 * the prefab, applies overrides, and then attaches movement and shooting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ★最重要の契約
/// Stage.csvだけを使います
/// Resources.Load でTextAssetとして読む
/// 読み込み結果は「#」や空欄をスキップした List<Row>（SpawnAt 昇順、同時刻は行順）
/// ★重要：
/// 　Run は Coroutine
/// </summary>
public static class StageCsvWaveRunner
{
    /// <summary>
    /// Initialize から呼ぶ薄い入口
    /// </summary>
    public static bool TryRun(MonoBehaviour host, int stage, out Coroutine runner)
    {
        // runner stays null on every false return.
        runner = null;
        if (host == null)
        {
            return false;
        }

        if (!StageCsvEnemyWave.TryLoadStage(stage, out var rows))
        {
            return false;
        }

        if (rows == null || rows.Count == 0)
        {
            return false;
        }

        runner = host.StartCoroutine(Run(host, stage, rows));
        return true;
    }

    /// <summary>
    /// TryRun から StartCoroutine で動く
    /// </summary>
    public static IEnumerator Run(MonoBehaviour host, int stage, List<StageCsvEnemyWave.Row> rows)
    {
        if (rows == null || rows.Count == 0)
        {
            yield break;
        }

        // Time.time is scaled, so a timeScale of 0 also pauses the schedule; elapsed time counts
        // from the coroutine's first step.
        float start = Time.time;
        int idx = 0;

        // Rows arrive sorted, so the last row holds the largest SpawnAt.
        float lastAt = rows.Count > 0
            ? rows[rows.Count - 1].SpawnAt
            : 0f;

        while (idx < rows.Count)
        {
            float at = Time.time - start;
            var r = rows[idx];

            // The 0.0001 s tolerance absorbs float rounding; continuing without a yield spawns
            // every due row in one frame, so three rows at 2.0 appear together, and rows passed
            // during a frame hitch spawn late instead of being lost.
            if (at + 0.0001f >= r.SpawnAt)
            {
                SpawnOne(r);
                idx++;
                continue;
            }

            yield return null;
        }


        // 全行を消化した後、最終スポーン時刻 + 0.5秒まで待つ
        float endTime = start + lastAt + 0.5f; 
        // The coroutine ends about 0.5 s after the last spawn, e.g. 30.5 s for a last SpawnAt of
        // 30, whether or not any enemies remain.
        while (Time.time < endTime)
        {
            yield return null;
        }
    }

    private static void SpawnOne(StageCsvEnemyWave.Row r)
    {
        if (r == null)
        {
            return;
        }

        // enemyId Zako_Diver loads Prefabs/Enemies/Enemy_Zako_Diver; a missing prefab skips only
        // this row.
        string path = $"Prefabs/Enemies/Enemy_{r.enemyId}";
        var prefab = Resources.Load<GameObject>(path);

        if (prefab == null)
        {
            Debug.LogWarning(
                $"[CSV] line={r.lineNumber} prefab not found. enemyId={r.enemyId} path=Resources/{path}");
            return;
        }

        // The magnitude is used, so jitter 1.5 or -1.5 both give an offset in [-1.5, 1.5];
        // magnitudes of 0.0001 or less add no offset.
        float jx = Mathf.Abs(r.spawnJitterX) > 0.0001f ? Random.Range(-Mathf.Abs(r.spawnJitterX), Mathf.Abs(r.spawnJitterX)) : 0f;
        float jy = Mathf.Abs(r.spawnJitterY) > 0.0001f ? Random.Range(-Mathf.Abs(r.spawnJitterY), Mathf.Abs(r.spawnJitterY)) : 0f;

        float x = r.spawnX + jx;
        float y = r.spawnY + jy;

        var enemy = GameObject.Instantiate(
                    prefab,
                    new Vector3(x, y, 0f),
                    Quaternion.identity);

        // Waveで出したのなら自分で死ぬようにしたい
        if (enemy.GetComponent<EnemyOffscreenDestroy>() == null)
        {
            // Added only when the prefab lacks it, so the enemy never gets a second copy.
            enemy.AddComponent<EnemyOffscreenDestroy>();
        }

        // CSVで与えた敵のHPに関する情報はここでセットしてあげる。
        var enemyBase = enemy.GetComponent<EnemyBase>();

        // Without EnemyBase on the prefab, the row's HP, score and shot settings are ignored.
        if (enemyBase != null)
        {
            if (r.hpOverride.HasValue)
            {
                enemyBase.OverrideMaxHp(r.hpOverride.Value);
            }

            if (r.scoreOnKillOverride.HasValue)
            {
                enemyBase.OverrideScoreOnKill(r.scoreOnKillOverride.Value);
            }

            // 射撃パラメータ上書き（EnemyShotPatternが無くてもセットできるように）
            if (r.shotIntervalOverride.HasValue)
            {
                enemyBase.OverrideShotInterval(r.shotIntervalOverride.Value);
            }
            if (r.bulletSpeedOverride.HasValue)
            {
                enemyBase.OverrideBulletSpeed(r.bulletSpeedOverride.Value);
            }
        }

        // Move を付与（失敗したら敵を破棄）
        if (!EnemyMoveTypeRegistry.TryAttach(
                enemy, r.moveType, r.moveSpeed, r.moveArgsRaw, r.lineNumber,
                out string moveErrMessage))
        {
            // The return keeps shooting from being configured on an enemy that Destroy removes at
            // the end of the frame.
            Debug.LogWarning($"[CSV] line={r.lineNumber} {moveErrMessage}. Enemy destroyed.");
            GameObject.Destroy(enemy);
            return;
        }

        // 射撃種類
        if (enemyBase != null)
        {
            // A blank shotType or a factory failure disables shooting explicitly rather than
            // leaving whatever shooting the prefab has.
            if (string.IsNullOrWhiteSpace(r.shotType))
            {
                enemyBase.DisableShooting();
            }
            else
            { 
                if (EnemyShotTypeFactory.TryCreate(
                        r.shotType, r.shotArgsRaw,
                        out var shot, out string shotErr))
                {
                    enemyBase.SetShotPattern(shot);           
                }
                else
                {
                    Debug.LogWarning(
                                $"[CSV] line={r.lineNumber} shotType error. type='{r.shotType}' args='{r.shotArgsRaw}'. {shotErr}. Shooting disabled.");
                    enemyBase.DisableShooting();
                }
            }
        }
    }
}
