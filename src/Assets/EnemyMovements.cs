/*
 * Enemy movement components that move their GameObject each frame by speed times frame time. The
 * speed is set in the inspector or through SetSpeed. Straight and stop-attack movers read CSV
 * argument arrays through ApplyArgs, which keeps the current values when the array has the wrong
 * length or a number fails to parse. The stop-attack mover steps through phases: fly to a target,
 * wait, let the EnemyBase shoot for a set time, then leave toward where it spawned.
 */
using UnityEngine;

// -------- Base --------
public abstract class EnemyMoveBase : MonoBehaviour, IEnemyMovement
{
    [SerializeField] protected float speed = 2f;

    /// <summary>
    /// Each Update reads speed again, so a new value takes effect on the next frame.
    /// </summary>
    public virtual void SetSpeed(float s) => speed = s;

    // ※Update が必要な派生クラスは自前で持つ
}

public class EnemyMoveDown : EnemyMoveBase
{
    /// <summary>
    /// Translate defaults to local space, so a rotated enemy moves along its own down axis.
    /// </summary>
    void Update() => transform.Translate(Vector3.down * speed * Time.deltaTime);
}

public class EnemyMoveLeft : EnemyMoveBase
{
    void Update() => transform.Translate(Vector3.left * speed * Time.deltaTime);
}

public class EnemyMoveRight : EnemyMoveBase
{
    void Update() => transform.Translate(Vector3.right * speed * Time.deltaTime);
}

public class EnemyMoveStraight : EnemyMoveBase, ICsvConfigurable
{
    // CSV movementConfig: "dirDeg"
    [SerializeField] private float dirDeg = 270f; // default: down

    public int ExpectedArgCount => 1;

    public void ApplyArgs(string[] args)
    {
        // Any array whose length is not exactly one is ignored, and dirDeg keeps its current
        // value.
        if (args == null || args.Length != ExpectedArgCount) return;
        string dirS = args[0];
        if (string.IsNullOrWhiteSpace(dirS)) return;
        // Invariant culture makes "270.5" parse the same on any system locale.
        if (!float.TryParse(dirS, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return;
        if (float.IsNaN(d) || float.IsInfinity(d)) return;
        dirDeg = d;
    }

    private void Update()
    {
        // The angle runs counterclockwise from +X: 0 is right and 90 is up. For 270, (cos, sin) is
        // about (0, -1), so the enemy moves down in world space.
        float rad = dirDeg * Mathf.Deg2Rad;
        Vector3 dir = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);
        transform.position += dir * speed * Time.deltaTime;
    }
}

public class EnemyMoveToPlayer : EnemyMoveBase
{
    Transform player;

    void Awake()
    {
        // The player is looked up only once. If no PlayerHealth exists yet, player stays null and
        // the enemy falls straight down.
        player = FindFirstObjectByType<PlayerHealth>()?.transform;
    }

    void Update()
    {
        if (player == null)
        {
            transform.Translate(Vector3.down * speed * Time.deltaTime);
            return;
        }

        Vector3 dir = player.position - transform.position;
        dir.z = 0;

        // When the enemy is within 0.01 units of the player, it stops instead of normalizing a
        // near-zero vector.
        if (dir.sqrMagnitude < 0.0001f) return;

        transform.position += dir.normalized * speed * Time.deltaTime;
    }
}

public class EnemyMoveToPointStopAttackExit : EnemyMoveBase, ICsvConfigurable
{
    enum Phase { MoveIn, StopDelay, Attack, Exit }

    // CSV movementConfig: "targetX,targetY,attackSeconds"
    [Header("CSV Args")]
    [SerializeField] private Vector2 target = new Vector2(0f, 3.5f);
    [SerializeField] private float attackSeconds = 2f;

    // Fixed parameters
    [Header("Fixed Params")]
    [SerializeField] private float shootStartDelaySeconds = 1.0f;
    [SerializeField] private float arriveEpsilon = 0.05f;

    /// <summary>
    /// The phase starts as MoveIn, the enum's first value.
    /// </summary>
    Phase phase;
    Vector3 spawnPos;
    Vector3 exitDir;
    /// <summary>
    /// Phase timer, reset to zero when a timed phase begins.
    /// </summary>
    float t;

    EnemyBase enemy;

    public int ExpectedArgCount => 3;

    public void ApplyArgs(string[] args)
    {
        if (args == null || args.Length != ExpectedArgCount) return;

        if (TryParseFloat(args[0], out float tx)) target.x = tx;
        if (TryParseFloat(args[1], out float ty)) target.y = ty;
        // Each value is applied separately, so one bad field keeps only its own default. A
        // negative time becomes 0.
        if (TryParseFloat(args[2], out float sec)) attackSeconds = Mathf.Max(0f, sec);
    }

    static bool TryParseFloat(string s, out float v)
    {
        v = 0f;
        if (string.IsNullOrWhiteSpace(s)) return false;
        if (!float.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        return true;
    }

    void Awake()
    {
        // The exit direction later uses this position from Awake, even if the object is moved
        // afterward.
        spawnPos = transform.position;
        enemy = GetComponent<EnemyBase>();

        // 最初は撃たない
        enemy?.SetShootingEnabled(false, true);
    }

    void Update()
    {
        float dt = Time.deltaTime;

        switch (phase)
        {
            case Phase.MoveIn:
                {
                    Vector3 tp = new Vector3(target.x, target.y, transform.position.z);
                    transform.position = Vector3.MoveTowards(transform.position, tp, speed * dt);

                    // Squared distances are compared: an epsilon of 0.05 means within 0.0025
                    // squared.
                    if ((transform.position - tp).sqrMagnitude <= arriveEpsilon * arriveEpsilon)
                    {
                        transform.position = tp;
                        phase = Phase.StopDelay;
                        t = 0f;
                    }
                    break;
                }

            case Phase.StopDelay:
                {
                    t += dt;
                    if (t >= Mathf.Max(0f, shootStartDelaySeconds))
                    {
                        phase = Phase.Attack;
                        t = 0f;
                        enemy?.SetShootingEnabled(true, true);
                    }
                    break;
                }

            case Phase.Attack:
                {
                    t += dt;
                    if (t >= Mathf.Max(0f, attackSeconds))
                    {
                        // 攻撃停止
                        enemy?.SetShootingEnabled(false, false);

                        phase = Phase.Exit;

                        // ★生成位置へ戻る方向に退場（帰り道）
                        Vector3 tp = new Vector3(target.x, target.y, transform.position.z);
                        Vector3 d = spawnPos - tp;
                        d.z = 0f;
                        // The enemy leaves from target toward spawn. For spawn (0,6) and target
                        // (0,3.5), d is (0,2.5), so it exits straight up. If spawn equals target,
                        // it exits down.
                        exitDir = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.down;
                    }
                    break;
                }

            case Phase.Exit:
                {
                    // Exit never ends, so the enemy keeps moving in this direction.
                    transform.position += exitDir * speed * dt;
                    break;
                }
        }
    }
}
