/*
 * Moves the boss to the center of the main camera's view, waits, then pins it there and fires two
 * volleys of snake bullets on independent timers. Volley A is dense and turns clockwise; volley B
 * is sparse and turns counterclockwise. Each volley is four diagonal beams rotated by an angle
 * that builds up every frame. PatternState does double duty: a negative cooldown marks the move
 * phase, and state.angle is first the move timer and then B's countdown. Per-origin move targets
 * and rotation angles live in static dictionaries keyed by the origin's instance ID, and they are
 * cleared on reset and at phase start and end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stage2 ボス: スペル弾幕 2（ヘビ弾 × 2種同時・独立リズム）
///
/// ■ 発射元
///   ボスの原点（Transform.position）から発射。
///   弾幕開始前に画面中心へ移動し、以後はその位置に固定する。
///
/// ■ 4方向
///   右上(45°) / 左上(135°) / 左下(225°) / 右下(315°) の4方向へ同時発射。
///   各 Tick での発射タイミングは同一フレームで揃える。
///
/// ■ 弾幕A（密・時計回り）
///   0.05秒間隔で各方向に弾を生成し、蛇行しながら回転（右回転）する。
///
/// ■ 弾幕B（疎・反時計回り、発射間隔を広めに設定）
///   0.5秒間隔で各方向に弾を生成し、蛇行しながらゆっくり反時計回り（左回転）する。
///
/// Inspector: Boss/Patterns/Stage2/Spell 2
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage2/Spell 2")]
public sealed class Stage2_2_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    /// <summary>
    /// Unit diagonals, turned each volley by qRot. With the default 45° offset and no accumulated
    /// rotation, the (1,1) beam comes out pointing straight up, so a fresh volley starts along the
    /// axes.
    /// </summary>
    static readonly Vector2[] BaseDirs =
    {
        // 右上, 左上, 左下, 右下
        // note: Quaternion.Euler 正=反時計 (Z) なので、右回転=時計回り=負
        new Vector2(1f, 1f).normalized,
        new Vector2(-1f, 1f).normalized,
        new Vector2(-1f, -1f).normalized,
        new Vector2(1f, -1f).normalized
    };

    [Header("Common")]
    [SerializeField] float initialAngleOffsetDeg = 45f;

    /// <summary>
    /// Example: with a 60 s limit and phaseElapsed 45, remain is 15. That is at most 20, so A's
    /// rotation speed is multiplied by 3. B is never ramped.
    /// </summary>
    [Header("Difficulty ramp (by remaining time)")]
    [Tooltip("残りこの秒数以下になったら弾幕Aの回転速度を加速する（BossPhases の timeLimit と連動）。")]
    [SerializeField] float rampAtRemainingSeconds = 20f;
    [Tooltip("弾幕Aのみ。加速倍率。例: 1.5 = 回転速度を1.5倍")]
    [SerializeField] float rampAngleMultiplier = 3f;

    [Header("Boss Position")]
    [Tooltip("弾幕開始前に、画面中心へ移動する秒数")]
    [SerializeField] float moveToCenterSeconds = 1f;
    [Tooltip("画面中心へ移動完了後、弾幕開始まで待つ秒数")]
    [SerializeField] float waitAfterMoveSeconds = 0.5f;

    [Header("A (dense, clockwise)")]
    [SerializeField] float intervalA = 0.05f;
    [SerializeField] float bulletSpeedA = 4.5f;
    [Tooltip("全体回転（度/秒）。右回転=時計回り。")]
    [SerializeField] float rotateDegPerSecA = 10f;
    [Tooltip("蛇行の振幅（units）")]
    [SerializeField] float snakeAmplitudeA = 0.28f;
    [Tooltip("蛇行の周波数（Hz）")]
    [SerializeField] float snakeFrequencyHzA = 1.8f;

    [Header("B (sparse, counterclockwise)")]
    [SerializeField] float intervalB = 0.5f;
    [SerializeField] float bulletSpeedB = 4.2f;
    [Tooltip("全体回転（度/秒）。左回転=反時計回り。")]
    [SerializeField] float rotateDegPerSecB = 8f;
    [SerializeField] float snakeAmplitudeB = 0.22f;
    [SerializeField] float snakeFrequencyHzB = 1.4f;

    struct StartMoveState
    {
        public Vector3 start;
        public Vector3 target;
    }

    /// <summary>
    /// These are static, so every instance of this asset shares them. Keying by GetInstanceID keeps
    /// each origin's move target and angles separate.
    /// </summary>
    static readonly Dictionary<int, StartMoveState> startMoveByOriginId = new Dictionary<int, StartMoveState>();
    static readonly Dictionary<int, Vector3> fixedCenterByOriginId = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, float> rotateDegAByOriginId = new Dictionary<int, float>();
    static readonly Dictionary<int, float> rotateDegBByOriginId = new Dictionary<int, float>();

    // Cache snake type and method (avoid per-fire reflection)
    static Type cachedSnakeType = null;
    static System.Reflection.MethodInfo cachedSnakeInit = null;

    /// <summary>
    /// One argument array per asset instance, refilled before every Initialize call instead of
    /// being allocated per bullet.
    /// </summary>
    [NonSerialized] object[] snakeInitArgs = null;

    /// <summary>
    /// Set only in OnPhaseStart. While it is 0, the ramp condition phaseTimeLimit &gt;= ramp fails,
    /// unless rampAtRemainingSeconds is also 0.
    /// </summary>
    float phaseTimeLimit;

    public override void ResetState(ref PatternState state)
    {
        // The -1 cooldown marks the pre-fire move phase for Tick. state.angle starts at 0 because
        // it serves as that phase's elapsed timer.
        state.cooldown = -1f;
        state.angle = 0f;

        rotateDegAByOriginId.Clear();
        rotateDegBByOriginId.Clear();

        startMoveByOriginId.Clear();
        fixedCenterByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // A null row leaves the limit at 0, which keeps the ramp off in the normal case.
        phaseTimeLimit = row != null ? Mathf.Max(0f, row.timeLimit) : 0f;

        rotateDegAByOriginId.Clear();
        rotateDegBByOriginId.Clear();

        startMoveByOriginId.Clear();
        fixedCenterByOriginId.Clear();
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        rotateDegAByOriginId.Clear();
        rotateDegBByOriginId.Clear();

        startMoveByOriginId.Clear();
        fixedCenterByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        float dt = Time.deltaTime;

        // Phase A: move to center first (bullets are NOT fired).
        // ResetState sets cooldown = -1 as a marker for this phase.
        if (state.cooldown < 0f)
        {
            int originIdForMove = origin.GetInstanceID();

            // The start and target are captured only on the first move-phase tick for this origin.
            // Later ticks reuse them, so the lerp has fixed endpoints.
            if (!startMoveByOriginId.TryGetValue(originIdForMove, out StartMoveState moveState))
            {
                moveState = new StartMoveState
                {
                    start = origin.position,
                    target = origin.position
                };

                // Without a main camera the target stays the current position, so the boss waits
                // in place and still starts firing after the same delay.
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // ViewportToWorldPoint needs the depth measured from the camera. The result's
                    // z is then replaced with the origin's own z so the boss keeps its depth.
                    float z = origin.position.z - cam.transform.position.z;
                    Vector3 centerWorld = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, z));
                    moveState.target = new Vector3(centerWorld.x, centerWorld.y, origin.position.z);
                }

                startMoveByOriginId[originIdForMove] = moveState;
            }

            float moveDur = Mathf.Max(0.01f, moveToCenterSeconds);
            float waitDur = Mathf.Max(0f, waitAfterMoveSeconds);
            float totalNoFire = moveDur + waitDur;

            // Reuse state.angle as elapsed timer for the pre-phase.
            state.angle += dt;
            float t = state.angle;

            if (t < moveDur)
            {
                // Example: with moveDur 1 and t 0.5, u is 0.5 and the boss sits halfway between
                // start and target.
                float u = Mathf.Clamp01(t / moveDur);
                origin.position = Vector3.LerpUnclamped(moveState.start, moveState.target, u);
            }
            else
            {
                origin.position = moveState.target;
            }

            // Written on every move tick so the pin position is already known when firing begins.
            fixedCenterByOriginId[originIdForMove] = moveState.target;

            // With the defaults, totalNoFire is 1.5 s. Zeroing both timers makes A and B fire on
            // the very next tick, because each is decremented to 0 or below.
            if (t >= totalNoFire)
            {
                // Initialize timers and rotation angles for the firing phase.
                state.cooldown = 0f;
                state.angle = 0f;

                rotateDegAByOriginId[originIdForMove] = 0f;
                rotateDegBByOriginId[originIdForMove] = 0f;

                startMoveByOriginId.Remove(originIdForMove);
            }

            return;
        }

        // Enforce fixed center after move-phase is complete.
        int originId = origin.GetInstanceID();
        // Re-pinning every tick overrides any other movement applied to the origin during the
        // firing phase.
        if (fixedCenterByOriginId.TryGetValue(originId, out Vector3 fixedCenter))
        {
            origin.position = fixedCenter;
        }

        // Difficulty ramp (by remaining time)
        float remain = Mathf.Max(0f, phaseTimeLimit - state.phaseElapsed);
        float ramp = Mathf.Max(0f, rampAtRemainingSeconds);

        // The multiplier is clamped to at least 0.01, so A's rotation is never stopped or reversed
        // by this setting.
        float angleSpeedMul = (phaseTimeLimit >= ramp && remain <= ramp) ? Mathf.Max(0.01f, rampAngleMultiplier) : 1f;

        // Read current rotation angles.
        rotateDegAByOriginId.TryGetValue(originId, out float curDegA);
        rotateDegBByOriginId.TryGetValue(originId, out float curDegB);

        // A's angle decreases (clockwise) and B's increases (counterclockwise). Neither is
        // wrapped, so both keep growing for as long as the phase runs.
        curDegA += rotateDegPerSecA * angleSpeedMul * dt * -1f; // 右回転 -> 時計回りで弾幕する
        curDegB += rotateDegPerSecB * dt;

        rotateDegAByOriginId[originId] = curDegA;
        rotateDegBByOriginId[originId] = curDegB;

        // Update timers separately (different intervals).
        state.cooldown -= dt;
        // At most one A volley fires per frame, whatever the frame time.
        if (state.cooldown <= 0f)
        {
            state.cooldown = Mathf.Max(0.01f, intervalA);
            FireSnakeBeams(emitter, origin.position, curDegA + initialAngleOffsetDeg,
                bulletSpeedA, snakeAmplitudeA, snakeFrequencyHzA, phaseJitterRad:0.15f);
        }

        // After the move phase, state.angle counts down B's interval independently of A.
        state.angle -= dt;
        if (state.angle <= 0f)
        {
            state.angle = Mathf.Max(0.01f, intervalB);
            FireSnakeBeams(emitter, origin.position, curDegB + initialAngleOffsetDeg,
                bulletSpeedB, snakeAmplitudeB, snakeFrequencyHzB, phaseJitterRad: 0.15f);
        }
    }

    /// <summary>
    /// Fires one bullet along each rotated diagonal. It turns off the bullet's EnemyBullet, finds
    /// or adds the snake component by reflected type, and passes it center, direction, speed,
    /// amplitude, frequency and a random phase through Initialize, in that order.
    /// </summary>
    void FireSnakeBeams(BulletEmitter emitter,
        Vector3 center,
        float rotDeg,
        float bulletSpeed,
        float snakeAmplitude,
        float snakeFrequencyHz,
        float phaseJitterRad)
    {
        Quaternion qRot = Quaternion.Euler(0f, 0f, rotDeg);
        float speed = Mathf.Max(0.01f, bulletSpeed);

        // Keep snake params; randomize per-bullet phase.
        float freq = Mathf.Max(0f, snakeFrequencyHz);
        // Callers pass 0.15 rad, about ±8.6°, so bullets in one volley don't wiggle in lockstep.
        float jitter = Mathf.Abs(phaseJitterRad);

        for (int i = 0; i < BaseDirs.Length; i++)
        {
            Vector2 dir = (qRot * BaseDirs[i]).normalized;

            EnemyBullet bullet = emitter.FireBullet(center, dir, speed);
            if (bullet == null) continue;

            // Snake bullets must not move via linear path initially.
            bullet.enabled = false;

            float phaseRad = UnityEngine.Random.Range(-jitter, jitter);

            // This returns at once after the first successful lookup, so calling it inside the
            // loop costs little.
            EnsureSnakeReflectionCache();

            if (cachedSnakeType != null)
            {
                MonoBehaviour snake = bullet.GetComponent(cachedSnakeType) as MonoBehaviour;
                if (snake == null)
                {
                    snake = bullet.gameObject.AddComponent(cachedSnakeType) as MonoBehaviour;
                }

                if (snake != null)
                {
                    snake.enabled = true;

                    if (snakeInitArgs == null) snakeInitArgs = new object[6];
                    snakeInitArgs[0] = center;
                    snakeInitArgs[1] = dir;
                    snakeInitArgs[2] = speed;
                    snakeInitArgs[3] = snakeAmplitude;
                    snakeInitArgs[4] = freq;
                    snakeInitArgs[5] = phaseRad;

                    cachedSnakeInit?.Invoke(snake, snakeInitArgs);
                }
            }
        }
    }

    /// <summary>
    /// Looks the snake type up by name in the assembly that holds BulletEmitter. While the type is
    /// not found, cachedSnakeType stays null and the lookup is repeated on later calls.
    /// </summary>
    static void EnsureSnakeReflectionCache()
    {
        if (cachedSnakeType != null) return;

        cachedSnakeType = typeof(BulletEmitter).Assembly.GetType("BossSnakeBullet");
        if (cachedSnakeType == null) return;

        const System.Reflection.BindingFlags flags =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

        cachedSnakeInit = cachedSnakeType.GetMethod("Initialize", flags);
    }
}
