/*
 * Keeps three pooled logs per origin, 120° apart, on an orbit whose radius swings sinusoidally and
 * starts at its minimum, while each log spins. Per-origin state is keyed by instance ID in a
 * Runtime entry. Each Tick places the logs first. At set intervals it then despawns nearby Bullet
 * objects that are neither EnemyBullet nor BombBulletEraser, using a Physics2D circle overlap, and
 * fires shots in random directions from every log. ResetState returns the active logs and forgets
 * all per-origin state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage3/Spell 2")]
public sealed class Stage3_2_SpellPattern : BulletPattern
{
    [Header("Log Prefab")]
    [Tooltip("Resources.Load のパス（拡張子なし）。例: Prefabs/BossBullets/Stage3ShotLog")]
    [SerializeField] private string logPrefabResourcesPath = "Prefabs/BossBullets/Stage3ShotLog";

    [Header("Orbit")]
    [SerializeField] private float orbitDegPerSecond = 10f;
    [SerializeField] private float baseRadius = 4.5f;
    [SerializeField] private float radiusAmplitude = 4f;
    [Tooltip("半径の振幅（sin）の角速度。例: π なら約2秒で1往復")]
    [SerializeField] private float radiusOmega = 0.62831855f;
    [SerializeField] private float selfSpinDegPerSecond = 1800f;
    [Tooltip("丸太のコライダー半径に掛ける係数（弾消し判定を少し広げたい場合）")]
    [SerializeField] private float eraseRadiusScale = 1.0f;

    [Header("Erase")]
    [Tooltip("弾消し判定の実行間隔（秒）。0だと毎フレーム。")]
    [SerializeField] private float eraseCheckInterval = 0.01f;
    [Tooltip("弾消し判定に使うLayerMask（未設定=Everything）。")]
    [SerializeField] private LayerMask eraseLayerMask = ~0;

    [Header("Random Shots (from each log)")]
    [SerializeField] private float shotInterval = 1f;
    [SerializeField] private int shotCount = 5;
    [SerializeField] private float shotSpeed = 2f;

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        EnsurePrefabLoaded();
    }

    private sealed class Runtime
    {
        public bool spawned;
        public float orbitAngleDeg;
        public float t;               // time since phase start (for sin radius)
        public float shotTimer;
        public float eraseTimer;
        /// <summary>
        /// Fixed at three slots, and every loop below assumes index range 0..2.
        /// </summary>
        public GameObject[] logs = new GameObject[3];
        /// <summary>
        /// Reused overlap buffer. Colliders beyond its 128 entries are not reported in that check.
        /// </summary>
        public Collider2D[] overlapBuf = new Collider2D[128];
    }

    /// <summary>
    /// Keying by origin lets several origins share this asset, each with its own logs and timers.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();
    private GameObject cachedLogPrefab;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        // 前回の丸太を残さない（再開のたびに3本ずつ増えないように）
        foreach (var r in runtimeByOriginId.Values)
            foreach (var log in r.logs)
                if (log != null && log.activeInHierarchy) GameObjectPool.DespawnOrDestroy(log);
        runtimeByOriginId.Clear();
        // Clearing the cache forces Resources.Load again on the next Tick.
        cachedLogPrefab = null;
    }

    public override void Tick(
        BulletEmitter emitter,
        Transform origin,
        Transform player,
        ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        int id = origin.GetInstanceID();
        if (!runtimeByOriginId.TryGetValue(id, out var r) || r == null)
        {
            r = new Runtime();
            runtimeByOriginId[id] = r;
        }

        float dt = Time.deltaTime;
        // On a paused frame, nothing spawns, moves, erases or fires.
        if (dt <= 0f) return;

        EnsurePrefabLoaded();
        if (cachedLogPrefab == null) return;

        // 初回だけ3つ生成
        EnsureLogsSpawned(origin, r);

        // 公転半径（サイン）
        float radius = Mathf.Max(0f, baseRadius + radiusAmplitude * Mathf.Sin(r.t * radiusOmega));

        // 公転角度
        r.orbitAngleDeg = NormalizeDeg(r.orbitAngleDeg + orbitDegPerSecond * dt);

        // 配置＋自転
        for (int i = 0; i < 3; i++)
        {
            var go = r.logs[i];
            if (go == null || !go.activeInHierarchy) continue;

            // Each log is offset by i × 120° from the shared orbit angle.
            float a = (r.orbitAngleDeg + i * 120f) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius;
            go.transform.position = origin.position + offset;

            // The spin angle is derived from elapsed time rather than accumulated, so all three
            // logs share one rotation.
            float spin = selfSpinDegPerSecond * r.t;
            go.transform.rotation = Quaternion.Euler(0f, 0f, spin);
        }

        // 経過
        r.t += dt;

        // 丸太の周囲の弾を消す
        r.eraseTimer -= dt;
        // Each log erases on its own circle.
        if (eraseCheckInterval <= 0f || r.eraseTimer <= 0f)
        {
            r.eraseTimer = Mathf.Max(0f, eraseCheckInterval);
            for (int i = 0; i < 3; i++)
            {
                var log = r.logs[i];
                if (log == null || !log.activeInHierarchy) continue;
                EraseBulletsAroundLog(log, r);
            }
        }

        // 各丸太から定期的にランダム弾
        r.shotTimer -= dt;
        if (r.shotTimer <= 0f)
        {
            r.shotTimer = Mathf.Max(0.01f, shotInterval);
            for (int i = 0; i < 3; i++)
            {
                var log = r.logs[i];
                if (log == null || !log.activeInHierarchy) continue;
                FireRandomShots(emitter, log.transform.position);
            }
        }
    }

    private void EnsurePrefabLoaded()
    {
        if (cachedLogPrefab != null) return;
        if (string.IsNullOrWhiteSpace(logPrefabResourcesPath)) return;

        cachedLogPrefab = Resources.Load<GameObject>(logPrefabResourcesPath.Trim());
        if (cachedLogPrefab == null)
            Debug.LogWarning($"[{nameof(Stage3_2_SpellPattern)}] Log prefab not found. Resources/{logPrefabResourcesPath}");
    }

    private void EnsureLogsSpawned(Transform origin, Runtime r)
    {
        // The flag is set before spawning, so a log that failed to spawn is never retried.
        if (r.spawned) return;
        r.spawned = true;

        // 半径が最小から広がるよう、開始時にsin=-1になるようオフセットを付ける
        // sin(omega*t) == -1 となる t を選ぶ
        if (Mathf.Abs(radiusOmega) > 1e-4f)
            r.t = (-Mathf.PI / 2f) / radiusOmega;
        else
            r.t = 0f;

        for (int i = 0; i < 3; i++)
        {
            var go = GameObjectPool.Spawn(cachedLogPrefab, origin.position, Quaternion.identity);
            if (go == null) continue;

            // 丸太は独自の弾幕エミッタ（ここではランダム弾を自前で撃つ）なので
            // デフォルトのEnemyBullet（直進弾）挙動は無効化する
            var enemyBullet = go.GetComponent<EnemyBullet>();
            if (enemyBullet != null)
                enemyBullet.enabled = false;

            // ボムで消えないようにし、EnemyBullet タグなら Enemy タグへ変える
            if (go.GetComponent<BombImmune>() == null)
                go.AddComponent<BombImmune>();
            if (go.CompareTag("EnemyBullet"))
                go.tag = "Enemy";

            r.logs[i] = go;
        }
    }

    private void EraseBulletsAroundLog(GameObject logGo, Runtime r)
    {
        if (logGo == null) return;
        float eraseR = GetEraseRadiusWorld(logGo);
        if (eraseR <= 0f) return;

        int n = Physics2D.OverlapCircleNonAlloc(logGo.transform.position, eraseR, r.overlapBuf, eraseLayerMask);
        for (int i = 0; i < n; i++)
        {
            var col = r.overlapBuf[i];
            if (col == null) continue;
            var go = col.gameObject;
            if (go == null) continue;

            // 丸太自身や、丸太の子に付いたそのオブジェクト類は消さない
            if (go == logGo) continue;
            if (go.transform == logGo.transform) continue;
            if (go.transform.IsChildOf(logGo.transform)) continue;

            // EnemyBullet（自機狙い・ばらまき等）は消さない
            if (go.GetComponent<EnemyBullet>() != null) continue;

            // 消す対象は Bullet 系のみ
            if (go.GetComponent<Bullet>() == null) continue;

            // ボム弾は消さない
            if (go.GetComponent<BombBulletEraser>() != null) continue;

            // プールへ返却
            GameObjectPool.Despawn(go);
        }

        // バッファ参照を切る（GCは起きないが、参照保持を減らす）
        for (int i = 0; i < n; i++) r.overlapBuf[i] = null;
    }

    private float GetEraseRadiusWorld(GameObject logGo)
    {
        // 丸太PrefabはCircleCollider2Dを想定
        var cc = logGo.GetComponent<CircleCollider2D>();
        if (cc == null) return 0f;

        // The larger absolute axis scale is used. For example, collider radius 0.5 at scale 2 with
        // factor 1 gives an erase radius of 1.
        float scale = Mathf.Max(Mathf.Abs(logGo.transform.lossyScale.x), Mathf.Abs(logGo.transform.lossyScale.y));
        return Mathf.Max(0f, cc.radius) * scale * Mathf.Max(0.01f, eraseRadiusScale);
    }

    private void FireRandomShots(BulletEmitter emitter, Vector3 pos)
    {
        if (emitter == null) return;

        // Clamped to 0..64 shots per log per volley.
        int n = Mathf.Clamp(shotCount, 0, 64);
        if (n <= 0) return;

        float v = Mathf.Max(0f, shotSpeed);
        for (int i = 0; i < n; i++)
        {
            // The angle is uniform over a full circle, and each shot draws its own.
            float a = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            emitter.Fire(pos, dir, v);
        }
    }

    private static float NormalizeDeg(float deg)
    {
        // Maps any angle into 0..360. For example, 725 becomes 5 and −30 becomes 330.
        if (deg >= 360f || deg <= -360f)
            deg = deg % 360f;
        if (deg < 0f) deg += 360f;
        return deg;
    }
}
