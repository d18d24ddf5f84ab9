/*
 * Runs a two-stage boss spell. While state.cooldown is negative, the boss glides from where it
 * stood to the screen center over moveToCenterSeconds, waits, then locks that point as its anchor;
 * state.angle serves as the elapsed timer in this stage. Afterwards the boss is pinned to the
 * locked center each tick. It fires groups of bullet rings with an angular gap (the hole), and
 * after each group's pause the hole turns and periodically reverses direction. Random single
 * bullets, by default kept out of the hole, are fired alongside. Intro positions live in static
 * dictionaries keyed by origin instance ID and shared by every instance of this class, while ring,
 * hole and random timers are fields of the asset itself.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra2_2 Love Maze")]
public sealed class Extra2_2_SpellPattern : BulletPattern
{
    [Header("Boss position (intro)")]
    [Tooltip("弾幕開始前に、画面中心へ移動する秒数")]
    [SerializeField] private float moveToCenterSeconds = 1f;
    [Tooltip("画面中心へ移動完了後、弾幕開始まで待つ秒数")]
    [SerializeField] private float waitAfterMoveSeconds = 0.5f;

    [Header("Ring (360° with gap)")]
    [Tooltip("同一穴位置のリングを撃つ間隔（秒）")]
    [SerializeField] private float ringGroupShotInterval = 0.1f;
    [Tooltip("同じ穴のまま連続で撃つリングの回数")]
    [SerializeField] private int ringShotsPerGroup = 2;
    [Tooltip("グループ終了後、次の穴位置へ進むまでの休み（秒）")]
    [SerializeField] private float ringGroupPauseSeconds = 1.8f;
    [Tooltip("グループ内で 2 発目以降、リング全体をこの角度×(発番号-1)だけ追加回転（1発目=0、2発目=×1、3発目=×2…）")]
    [SerializeField] private float ringVolleyAngleShiftDeg = 2f;
    [SerializeField] private int ringBulletCount = 72;
    [SerializeField] private float ringBulletSpeed = 2f;
    [Tooltip("非発射扇形の角幅（度）")]
    [SerializeField] private float holeWidthDeg = 25f;
    [Tooltip("穴が周回で進む速さの大きさ（度/秒）。グループ＋休みの1サイクルあたり holeCenter に (この値×サイクル秒) だけ進む")]
    [SerializeField] private float holeRotateMagnitudeDegPerSec = 30f;
    [Tooltip("true: 最初は穴が時計回りに回る（Unity角では負の角速度に相当）")]
    [SerializeField] private bool initialHoleClockwise = true;
    [Tooltip("穴が進んだ絶対角（度）の累積がこの値に達するたびに、回転方向を反転")]
    [SerializeField] private float degreesPerDirectionFlip = 720f;

    [Header("Random omni")]
    [SerializeField] private float randomShotInterval = 0.4f;
    [SerializeField] private int randomShotsPerTick = 1;
    [SerializeField] private float randomBulletSpeedMin = 0.4f;
    [SerializeField] private float randomBulletSpeedMax = 0.8f;
    [Tooltip("ランダム弾を穴の中に撃たない（読みやすさ優先）")]
    [SerializeField] private bool avoidHoleForRandom = true;
    [Tooltip("avoidHole 時、穴境界の余白（度）")]
    [SerializeField] private float randomAvoidHoleMarginDeg = 6f;

    /// <summary>
    /// Start and target of an intro move, stored on the first intro tick so the lerp always starts
    /// from the same point while the boss moves.
    /// </summary>
    private static readonly Dictionary<int, StartMoveState> startMoveByOriginId = new Dictionary<int, StartMoveState>();
    /// <summary>
    /// Center each origin is pinned to after the intro.
    /// </summary>
    private static readonly Dictionary<int, Vector3> fixedCenterByOriginId = new Dictionary<int, Vector3>();

    private float ringPhaseTimer;
    private int ringVolleysInCurrentGroup;
    private bool ringInBetweenGroupPause;
    private float randomTimer;
    private float holeCenterDeg;
    /// <summary>
    /// The sign flips each time lapTravelAccumDeg passes the flip step.
    /// </summary>
    private float signedHoleSpeedDegPerSec;
    private float lapTravelAccumDeg;

    private struct StartMoveState
    {
        public Vector3 start;
        public Vector3 target;
    }

    public override void ResetState(ref PatternState state)
    {
        // A negative cooldown sends Tick back into the intro move, and state.angle restarts as its
        // timer.
        state.cooldown = -1f;
        state.angle = 0f;
        startMoveByOriginId.Clear(); // 途中で終わった前回の導入移動の始点を持ち越さない
        ringPhaseTimer = 0f;
        ringVolleysInCurrentGroup = 0;
        ringInBetweenGroupPause = false;
        randomTimer = 0f;
        holeCenterDeg = 0f;
        lapTravelAccumDeg = 0f;
        float mag = Mathf.Max(0f, holeRotateMagnitudeDegPerSec);
        // With the defaults this gives -30°/s, so the hole starts turning clockwise.
        signedHoleSpeedDegPerSec = (initialHoleClockwise ? -1f : 1f) * mag;
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        float dt = Time.deltaTime;
        int originId = origin.GetInstanceID();

        if (state.cooldown < 0f)
        {
            if (!startMoveByOriginId.TryGetValue(originId, out StartMoveState startMove))
            {
                // Without a main camera the target equals the start, so the boss stays where it is
                // during the intro.
                startMove = new StartMoveState { start = origin.position, target = origin.position };
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // Depth from the camera to the boss plane, so the viewport center maps onto
                    // the boss's z.
                    float viewZ = origin.position.z - cam.transform.position.z;
                    Vector3 centerWorld = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, viewZ));
                    startMove.target = new Vector3(centerWorld.x, centerWorld.y, origin.position.z);
                }
                startMoveByOriginId[originId] = startMove;
            }

            float moveSeconds = Mathf.Max(0.01f, moveToCenterSeconds);
            float waitSeconds = Mathf.Max(0f, waitAfterMoveSeconds);
            float total = moveSeconds + waitSeconds;
            state.angle += dt;

            // With the defaults, t runs 0..1 s for the move and 1..1.5 s for the wait.
            float t = state.angle;
            if (t < moveSeconds)
            {
                float lerp = Mathf.Clamp01(t / moveSeconds);
                origin.position = Vector3.LerpUnclamped(startMove.start, startMove.target, lerp);
            }
            else
            {
                origin.position = startMove.target;
            }
            fixedCenterByOriginId[originId] = startMove.target;

            // At the end the center is written to BossAnchor when present, and the intro marker is
            // cleared. Ring and random timers restart at zero, so both fire on the next tick, and
            // the cached start is dropped.
            if (t >= total)
            {
                Vector3 lockedCenter = startMove.target;
                fixedCenterByOriginId[originId] = lockedCenter;
                BossAnchor anchor = origin.GetComponent<BossAnchor>();
                if (anchor != null)
                    anchor.AnchorPosition = lockedCenter;

                state.cooldown = 0f;
                state.angle = 0f;
                ringPhaseTimer = 0f;
                ringVolleysInCurrentGroup = 0;
                ringInBetweenGroupPause = false;
                randomTimer = 0f;
                startMoveByOriginId.Remove(originId);
            }
            return;
        }

        // The position is reasserted every tick, overriding any other movement of the origin.
        if (fixedCenterByOriginId.TryGetValue(originId, out Vector3 fixedCenter))
            origin.position = fixedCenter;

        // The hole width is clamped to 5..350° and halved, and the ring count to 8..256. With the
        // defaults, 72 bullets give 5° spacing, and a 25° hole (±12.5°) removes 5 directions, so
        // 67 bullets are fired per ring.
        float halfHole = Mathf.Clamp(holeWidthDeg, 5f, 350f) * 0.5f;
        int ringN = Mathf.Clamp(ringBulletCount, 8, 256);
        float ringStep = 360f / ringN;
        float ringSpd = Mathf.Max(0.01f, ringBulletSpeed);
        float shotIntervalInGroup = Mathf.Max(0.03f, ringGroupShotInterval);
        float groupPauseSeconds = Mathf.Max(0f, ringGroupPauseSeconds);
        int shotsPerGroup = Mathf.Clamp(ringShotsPerGroup, 1, 32);
        float randomInterval = Mathf.Max(0.02f, randomShotInterval);

        // Time for one group plus its pause; with the defaults, 2 × 0.1 + 1.8 = 2 s.
        float gapRotationCycleSeconds = shotsPerGroup * shotIntervalInGroup + groupPauseSeconds;

        // Shift for the next volley: 0 for the first ring of a group, ringVolleyAngleShiftDeg for
        // the second, and so on.
        float volleyShiftThisShot = ringVolleysInCurrentGroup * ringVolleyAngleShiftDeg;

        // ----- リング：同じ穴を少し回しながら撃つ → 休み → 穴だけ次の角度へ -----
        ringPhaseTimer -= dt;
        // Inside a group each timer expiry fires one ring; after shotsPerGroup rings the group
        // enters the pause.
        if (!ringInBetweenGroupPause)
        {
            if (ringPhaseTimer <= 0f)
            {
                FireGapRing(emitter, origin.position, ringN, ringStep, halfHole, ringSpd, volleyShiftThisShot);
                ringVolleysInCurrentGroup++;
                if (ringVolleysInCurrentGroup >= shotsPerGroup)
                {
                    ringInBetweenGroupPause = true;
                    ringPhaseTimer = groupPauseSeconds;
                    ringVolleysInCurrentGroup = 0;
                }
                else
                    ringPhaseTimer = shotIntervalInGroup;
            }
        }
        else if (ringPhaseTimer <= 0f)
        {
            // When the pause ends, the hole jumps by speed × cycle time, by default -30 × 2 =
            // -60°. After 720° of total travel (12 such jumps) the direction reverses. The flip
            // step is at least 180°, and the loop handles a jump that crosses more than one step.
            float holeAdvanceDeg = signedHoleSpeedDegPerSec * gapRotationCycleSeconds;
            holeCenterDeg += holeAdvanceDeg;
            float traveled = Mathf.Abs(holeAdvanceDeg);
            if (traveled > 0f)
            {
                lapTravelAccumDeg += traveled;
                float flipStep = Mathf.Max(180f, degreesPerDirectionFlip);
                while (lapTravelAccumDeg >= flipStep)
                {
                    lapTravelAccumDeg -= flipStep;
                    signedHoleSpeedDegPerSec = -signedHoleSpeedDegPerSec;
                }
            }

            // The first ring of the new group fires at once with no shift; with shotsPerGroup 1 it
            // goes straight back into the pause.
            ringInBetweenGroupPause = false;
            ringVolleysInCurrentGroup = 0;
            float shiftNow = ringVolleysInCurrentGroup * ringVolleyAngleShiftDeg;
            FireGapRing(emitter, origin.position, ringN, ringStep, halfHole, ringSpd, shiftNow);
            ringVolleysInCurrentGroup++;
            if (ringVolleysInCurrentGroup >= shotsPerGroup)
            {
                ringInBetweenGroupPause = true;
                ringPhaseTimer = groupPauseSeconds;
                ringVolleysInCurrentGroup = 0;
            }
            else
                ringPhaseTimer = shotIntervalInGroup;
        }

        // ----- 座標ランダム弾（穴に撃たない方向を選びやすくする）-----
        randomTimer -= dt;
        // The timer is reset to the interval (at least 0.02 s). Speeds are drawn between min and
        // max even if they are given in reverse order.
        if (randomTimer <= 0f)
        {
            randomTimer = randomInterval;
            int nR = Mathf.Clamp(randomShotsPerTick, 1, 32);
            float minS = Mathf.Min(randomBulletSpeedMin, randomBulletSpeedMax);
            float maxS = Mathf.Max(randomBulletSpeedMin, randomBulletSpeedMax);
            for (int i = 0; i < nR; i++)
            {
                float deg = PickRandomDirectionDeg(halfHole);
                // Angle 0 points down, as in FireGapRing, so random and ring directions share the
                // hole's angle frame.
                Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector3.down).normalized;
                float spd = Random.Range(minS, maxS);
                spd = Mathf.Max(0.01f, spd);
                emitter.Fire(origin.position, dir, spd);
            }
        }
    }

    /// <summary>
    /// Fires one ring from pos, skipping every direction within holeHalf (inclusive) of
    /// holeCenterDeg. The shortest angular difference is used, so the gap spans the 0/360 seam:
    /// 355° counts as 5° from a hole at 0°.
    /// </summary>
    private void FireGapRing(
        BulletEmitter emitter,
        Vector3 pos,
        int ringN,
        float step,
        float holeHalf,
        float ringSpd,
        float baseRotDeg)
    {
        if (emitter == null) return;
        for (int i = 0; i < ringN; i++)
        {
            float rotDeg = baseRotDeg + step * i;
            if (Mathf.Abs(Mathf.DeltaAngle(rotDeg, holeCenterDeg)) <= holeHalf)
                continue;

            Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, rotDeg) * Vector3.down).normalized;
            emitter.Fire(pos, dir, ringSpd);
        }
    }

    /// <summary>
    /// Makes up to 28 uniform tries for an angle more than halfHole + margin from the hole center
    /// (by default 12.5 + 6 = 18.5°), then returns any angle. When avoidance is off, the first try
    /// is used.
    /// </summary>
    private float PickRandomDirectionDeg(float halfHole)
    {
        float margin = Mathf.Max(0f, randomAvoidHoleMarginDeg);
        for (int attempt = 0; attempt < 28; attempt++)
        {
            float deg = Random.Range(0f, 360f);
            if (!avoidHoleForRandom)
                return deg;
            if (Mathf.Abs(Mathf.DeltaAngle(deg, holeCenterDeg)) > halfHole + margin)
                return deg;
        }

        return Random.Range(0f, 360f);
    }
}
