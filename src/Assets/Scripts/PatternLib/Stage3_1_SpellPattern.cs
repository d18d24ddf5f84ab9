/*
 * Fills the visible screen with up to 400 pooled bullets at random points, keeping them out of a
 * radius around the player, and disables their EnemyBullet movement so this pattern can move them
 * itself. Each batch then goes through a timed state machine: it waits, gathers toward the boss
 * until every bullet stops on a ring of stopRadius, and waits again. At that point it spawns the
 * next batch, waits once more, and throws itself at the player as one rigid group, despawning
 * bullets as they leave the screen. Tick starts a batch only when the list is empty, so later
 * batches come from a finishing batch. The batch list, camera and prefab cache live on the asset
 * and are cleared by ResetState.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/Spell 1")]
public sealed class Stage3_1_SpellPattern : BulletPattern
{
    [Header("Bullet Prefab")]
    [Tooltip("Resources.Load のパス（拡張子なし）。例: Prefabs/BossBullets/Stage3ShotRock")]
    [SerializeField] private string bulletPrefabPath = "Prefabs/BossBullets/Stage3ShotRock";

    [Header("Spawn")]
    [SerializeField] private int spawnCount = 300;
    [Tooltip("画面内ランダム生成のViewport inset（0=端まで）。少し内側にすると即画面外消滅しにくい。")]
    [SerializeField] private float spawnViewportInset = 0.01f;
    [Tooltip("自機のこの半径内には生成しない")]
    [SerializeField] private float playerExcludeRadius = 0.5f;
    [Tooltip("生成試行回数（範囲が厳しすぎる時の安全弁）")]
    [SerializeField] private int spawnTryPerBullet = 60;

    [Header("Timing")]
    [SerializeField] private float waitAfterSpawnSeconds = 4f;
    [SerializeField] private float waitAfterAllStoppedSeconds = 2f;
    [Tooltip("次のPhase0（次バッチ生成）を開始してから、塊を投げるまで待つ秒数")]
    [SerializeField] private float waitAfterNextPhase0Seconds = 1f;

    [Header("Move")]
    [SerializeField] private float gatherSpeed = 1f;
    [Tooltip("ボス中心からこの半径内に入ったら停止")]
    [SerializeField] private float stopRadius = 1.5f;
    [SerializeField] private float throwSpeed = 3f;

    [Header("Offscreen Despawn")]
    [SerializeField] private float outMargin = 0.6f;

    /// <summary>
    /// A batch advances strictly in declaration order. Tick removes a batch once it is Finished.
    /// </summary>
    private enum BatchPhase { WaitBeforeGather, GatherToBoss, WaitAfterAllStopped, ThrowToPlayer, Finished }

    private sealed class BulletRef
    {
        public GameObject go;
        /// <summary>
        /// Set once a bullet reaches the stop ring and never cleared, so a stopped bullet stays put
        /// while the others keep gathering.
        /// </summary>
        public bool stopped;
    }

    private sealed class Batch
    {
        public BatchPhase phase;
        /// <summary>
        /// Counts down by deltaTime in the waiting phases.
        /// </summary>
        public float timer;
        public Vector2 throwVelocity;
        /// <summary>
        /// Makes the WaitAfterAllStopped timeout fire twice. The first expiry spawns the next batch
        /// and restarts the timer, and the second expiry throws this batch.
        /// </summary>
        public bool spawnedNextBeforeThrow;
        public readonly List<BulletRef> bullets = new List<BulletRef>();
    }

    /// <summary>
    /// Overlapping batches. Newer batches are appended at the end.
    /// </summary>
    private readonly List<Batch> batches = new List<Batch>();
    private Camera cam;
    private GameObject cachedPrefab;
    /// <summary>
    /// Trimmed path the cached prefab was loaded from, so a changed path triggers a reload.
    /// </summary>
    private string cachedPrefabPathKey;

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        EnsurePrefabLoaded();
    }

    /// <summary>
    /// Dropping the batches and caches makes the next Tick start a fresh first batch and look up
    /// the camera and prefab again.
    /// </summary>
    public override void ResetState(ref PatternState state)
    {
        state.cooldown = 0f;
        state.angle = 0f;
        batches.Clear();
        cam = null;
        cachedPrefab = null;
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (emitter == null || origin == null) return;
        if (cam == null) cam = Camera.main;
        EnsurePrefabLoaded();

        // 生成（最初だけ）
        if (batches.Count == 0)
        {
            var firstBatch = SpawnBatch(emitter, origin, player);
            if (firstBatch != null) batches.Add(firstBatch);
        }

        // Iterating backwards allows removal at i. It also means a batch appended by UpdateBatch
        // during this loop is not updated until the next frame.
        for (int i = batches.Count - 1; i >= 0; i--)
        {
            var b = batches[i];
            if (b == null) { batches.RemoveAt(i); continue; }

            UpdateBatch(b, emitter, origin, player);
            if (b.phase == BatchPhase.Finished)
                batches.RemoveAt(i);
        }
    }

    private Batch SpawnBatch(BulletEmitter emitter, Transform origin, Transform player)
    {
        if (emitter == null || origin == null) return null;
        if (cam == null) cam = Camera.main;
        if (cam == null) return null;
        EnsurePrefabLoaded();
        if (cachedPrefab == null) return null;

        int n = Mathf.Clamp(spawnCount, 0, 400);
        if (n <= 0) return null;

        var inset = Mathf.Clamp01(spawnViewportInset);
        // Depth from the camera to the boss plane, so the viewport corners map into the plane the
        // bullets live in.
        float z = origin.position.z - cam.transform.position.z;

        // ワールドでの矩形（画面内）を Viewport から求める
        var bl = cam.ViewportToWorldPoint(new Vector3(0f + inset, 0f + inset, z));
        var tr = cam.ViewportToWorldPoint(new Vector3(1f - inset, 1f - inset, z));

        // Min and max keep the rectangle valid even if the camera mapping flips an axis.
        float minX = Mathf.Min(bl.x, tr.x);
        float maxX = Mathf.Max(bl.x, tr.x);
        float minY = Mathf.Min(bl.y, tr.y);
        float maxY = Mathf.Max(bl.y, tr.y);

        // A NaN position marks the absence of a player, and the loop below then accepts the first
        // sample.
        Vector2 playerPos = player != null ? (Vector2)player.position : new Vector2(float.NaN, float.NaN);
        float excludeR = Mathf.Max(0f, playerExcludeRadius);
        float excludeR2 = excludeR * excludeR;
        int tries = Mathf.Clamp(spawnTryPerBullet, 1, 500);

        var b = new Batch
        {
            phase = BatchPhase.WaitBeforeGather,
            timer = Mathf.Max(0f, waitAfterSpawnSeconds)
        };

        for (int i = 0; i < n; i++)
        {
            Vector3 pos = origin.position;
            bool ok = false;
            // Rejection sampling: the loop draws uniformly in the rectangle until a point lies
            // outside the exclusion circle.
            for (int t = 0; t < tries; t++)
            {
                float x = Random.Range(minX, maxX);
                float y = Random.Range(minY, maxY);
                pos = new Vector3(x, y, origin.position.z);

                if (float.IsNaN(playerPos.x))
                {
                    ok = true;
                    break;
                }

                float dx = pos.x - playerPos.x;
                float dy = pos.y - playerPos.y;
                // Compared squared. With radius 0.5, a point 0.4 away gives 0.16 < 0.25 and is
                // rejected.
                if (dx * dx + dy * dy >= excludeR2)
                {
                    ok = true;
                    break;
                }
            }

            // どうしても無理なら最後の1点で妥協
            if (!ok)
            {
                float x = Random.Range(minX, maxX);
                float y = Random.Range(minY, maxY);
                pos = new Vector3(x, y, origin.position.z);
            }

            GameObject go = GameObjectPool.Spawn(cachedPrefab, pos, Quaternion.identity);
            // A failed pool spawn is skipped, so a batch can hold fewer than n bullets.
            if (go == null) continue;

            var bullet = go.GetComponent<EnemyBullet>();
            if (bullet == null)
            {
                Debug.LogWarning($"[{nameof(Stage3_1_SpellPattern)}] Spawned bullet prefab has no EnemyBullet component.");
                GameObjectPool.Despawn(go);
                continue;
            }
            // 独自挙動をするためデフォルトEnemyBullet移動（MoveForward）を止める
            bullet.enabled = false;

            b.bullets.Add(new BulletRef { go = go, stopped = false });
        }

        // The batch may be empty. UpdateBatch then marks it Finished on its first update.
        return b;
    }

    private void EnsurePrefabLoaded()
    {
        // A null or blank path leaves the current cache untouched.
        var path = bulletPrefabPath != null ? bulletPrefabPath.Trim() : "";
        if (string.IsNullOrEmpty(path)) return;
        if (cachedPrefab != null && cachedPrefabPathKey == path) return;

        cachedPrefabPathKey = path;
        cachedPrefab = Resources.Load<GameObject>(path);
        if (cachedPrefab == null)
            Debug.LogWarning($"[{nameof(Stage3_1_SpellPattern)}] Bullet prefab not found. path=Resources/{path}");
    }

    private void UpdateBatch(Batch b, BulletEmitter emitter, Transform origin, Transform player)
    {
        if (b == null) return;

        // null掃除
        for (int i = b.bullets.Count - 1; i >= 0; i--)
        {
            var br = b.bullets[i];
            if (br == null || br.go == null) b.bullets.RemoveAt(i);
        }
        if (b.bullets.Count == 0)
        {
            b.phase = BatchPhase.Finished;
            return;
        }

        float dt = Time.deltaTime;
        // Without an origin, the bullets gather toward and are thrown from the world origin.
        Vector3 bossPos = origin != null ? origin.position : Vector3.zero;
        switch (b.phase)
        {
            case BatchPhase.WaitBeforeGather:
                b.timer -= dt;
                if (b.timer <= 0f)
                {
                    b.phase = BatchPhase.GatherToBoss;
                    b.timer = 0f;
                }
                break;

            case BatchPhase.GatherToBoss:
                {
                    // Floors keep the speed positive and the radius non-negative.
                    float speed = Mathf.Max(0.01f, gatherSpeed);
                    float stopR = Mathf.Max(0f, stopRadius);
                    float stopR2 = stopR * stopR;
                    int stoppedCount = 0;

                    for (int i = 0; i < b.bullets.Count; i++)
                    {
                        var br = b.bullets[i];
                        if (br == null || br.go == null) continue;
                        if (br.stopped)
                        {
                            stoppedCount++;
                            continue;
                        }

                        Vector3 p = br.go.transform.position;
                        Vector3 d = bossPos - p;
                        float sqr = d.sqrMagnitude;
                        // Bullets already inside the ring stop where they are instead of being
                        // pushed out.
                        if (sqr <= stopR2)
                        {
                            br.stopped = true;
                            stoppedCount++;
                            continue;
                        }

                        float mag = Mathf.Sqrt(sqr);
                        // Guards against dividing by a near-zero distance.
                        Vector3 dir = mag > 0.0001f ? (d / mag) : Vector3.zero;
                        Vector3 next = p + dir * (speed * dt);

                        // 入りそうなら stopR に丸めて止める
                        if ((bossPos - next).sqrMagnitude <= stopR2)
                        {
                            next = bossPos - dir * stopR;
                            br.stopped = true;
                            stoppedCount++;
                        }

                        br.go.transform.position = next;
                    }

                    // The phase changes only when every remaining bullet has stopped, so one slow
                    // bullet holds the whole batch.
                    if (stoppedCount >= b.bullets.Count)
                    {
                        b.phase = BatchPhase.WaitAfterAllStopped;
                        b.timer = Mathf.Max(0f, waitAfterAllStoppedSeconds);
                    }
                    break;
                }

            case BatchPhase.WaitAfterAllStopped:
                b.timer -= dt;
                if (b.timer <= 0f)
                {
                    // 先に「次の集合塊（Phase 0）」を生成してから、この塊を投げる
                    if (!b.spawnedNextBeforeThrow)
                    {
                        b.spawnedNextBeforeThrow = true;
                        var nextBatch = SpawnBatch(emitter, origin, player);
                        if (nextBatch != null) batches.Add(nextBatch);

                        // With a delay of 0, the throw happens on the next frame.
                        b.timer = Mathf.Max(0f, waitAfterNextPhase0Seconds);
                        break;
                    }

                    // 投げる（発射時点の方向を保存）
                    Vector2 v;
                    // The direction is sampled once at throw time and stored, so the group flies
                    // straight rather than homing.
                    if (player != null && player.gameObject.activeInHierarchy)
                    {
                        var v0 = (Vector2)(player.position - bossPos);
                        // A player standing on the boss would give a zero vector, so the throw
                        // falls back to straight down.
                        v = v0.sqrMagnitude < 0.0001f ? Vector2.down : v0.normalized;
                    }
                    else
                    {
                        // 自機がいない場合は下方向へ投げる
                        v = Vector2.down;
                    }
                    b.throwVelocity = v * Mathf.Max(0.01f, throwSpeed);
                    b.phase = BatchPhase.ThrowToPlayer;
                }
                break;

            case BatchPhase.ThrowToPlayer:
                {
                    // Every bullet gets the same displacement, which keeps the gathered shape
                    // intact while it flies.
                    Vector3 step = new Vector3(b.throwVelocity.x, b.throwVelocity.y, 0f) * dt;
                    for (int i = b.bullets.Count - 1; i >= 0; i--)
                    {
                        var br = b.bullets[i];
                        if (br == null || br.go == null) { b.bullets.RemoveAt(i); continue; }
                        br.go.transform.position += step;

                        // 画面外に出たら消える（Pool管理下なら Despawn）
                        if (IsOutOfScreen(br.go.transform.position))
                        {
                            DespawnOrDestroyAndRestore(br.go);
                            b.bullets.RemoveAt(i);
                        }
                    }

                    // Tick removes the batch once this is set.
                    if (b.bullets.Count == 0)
                        b.phase = BatchPhase.Finished;
                    break;
                }
        }
    }

    private bool IsOutOfScreen(Vector3 worldPos)
    {
        if (cam == null) cam = Camera.main;
        // Without a camera, nothing counts as offscreen and thrown bullets are never removed here.
        if (cam == null) return false;

        float m = Mathf.Max(0f, outMargin);
        var vp = cam.WorldToViewportPoint(worldPos);
        // 背面（カメラ後ろ）も消しておくと安全
        if (vp.z < 0f) return true;
        // The bullet is offscreen if any viewport coordinate is outside -m..1+m.
        return (vp.x < -m) || (vp.x > 1f + m) || (vp.y < -m) || (vp.y > 1f + m);
    }

    private static void DespawnOrDestroyAndRestore(GameObject go)
    {
        if (go == null) return;
        // 次回も挙動が固定にならないよう必ず戻す
        var bullet = go.GetComponent<EnemyBullet>();
        // Re-enabled before release, because SpawnBatch disabled it.
        if (bullet != null) bullet.enabled = true;

        var pooled = go.GetComponent<PooledObject>();
        // A pooled object with a nonzero PrefabKey goes back to the pool. Anything else is
        // destroyed.
        if (pooled != null && pooled.PrefabKey != 0)
        {
            GameObjectPool.Despawn(go);
            return;
        }
        Object.Destroy(go);
    }
}
