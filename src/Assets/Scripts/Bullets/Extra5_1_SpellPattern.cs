/*
 * Drives two bosses from one pattern using per-origin timers. Yukino's emit point fires an aimed
 * three-way spread at a fixed interval, and Sakura's emit point fires a ring of one bullet per
 * degree, minus gap degrees. Each ring bullet is driven by BossSpiralOutBullet, and the spin
 * direction alternates between volleys. Emit points come from the ExStage5TwinBossRig on the
 * origin, falling back to the origin transform. The phase lifecycle hooks reset and show the rig
 * when a phase starts, and clear timers and play Yukino's withdrawal when it ends.
 */
using System.Collections.Generic;
using UnityEngine;

// サクラ：小弾（stage4_shot_smalle）を始点から拡大しながら円周に撃つ（各30°区間のうち5°分を空ける）。
// ユキノ：0.5 秒ごとに 3-way で自機狙い。
[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra5_1 Duo NonSpell-ish")]
public sealed class Extra5_1_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    private const int FullCircleDegrees = 360;
    private const int SakuraSectorDegrees = 30;
    private const int SakuraGapWidthDegrees = 5;

    [Header("Sakura — ring volley")]
    [SerializeField] private string sakuraRingBulletPrefabResourcesPath = "Prefabs/BossBullets/stage4_shot_smalle";
    [Tooltip("各30°区間のうち、何度目から5°分を空けるか（0=区間先頭0～4°を撃たない）")]
    [SerializeField] private int sakuraGapStartWithinSector;
    [Tooltip("拡大＋周回の連射間隔（秒）")]
    [SerializeField] private float sakuraVolleyInterval = 3f;
    [SerializeField] private float sakuraInitialRadius = 0.1f;
    /// <summary>
    /// Floored at 0.01. The initial radius and the tangential speed are floored at 0.
    /// </summary>
    [SerializeField] private float sakuraRadialSpeed = 2.35f;
    [SerializeField] private float sakuraTangentialSpeed = 1.45f;
    [Tooltip("true=最初の斉射が時計回り寄りの周回")]
    [SerializeField] private bool sakuraFirstVolleyClockwise = true;

    [Header("Yukino — aim 3-way")]
    [SerializeField] private float yukinoInterval = 0.5f;
    [SerializeField] private float yukinoSpeed = 4.6f;
    /// <summary>
    /// Total angle between the two outer shots. Each outer shot is rotated by half of it.
    /// </summary>
    [SerializeField] private float yukinoSpreadDeg = 14f;

    /// <summary>
    /// Static cache shared by every instance. It is reloaded only when the trimmed path differs
    /// from the last one loaded or the cached prefab is null.
    /// </summary>
    private static GameObject cachedRingPrefab;
    private static string cachedRingPrefabPath;

    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();

    private sealed class Runtime
    {
        public ExStage5TwinBossRig rig;
        public float sakuraVolleyCd;
        public float yukinoAimCd;
        /// <summary>
        /// Counts the volleys fired, and its parity picks the spin direction.
        /// </summary>
        public int sakuraVolleyIndex;
    }

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        GameObject go = controller != null ? controller.gameObject : null;
        // A null controller passes a null object to EnsureOn.
        ExStage5TwinBossRig rig = ExStage5TwinBossRig.EnsureOn(go);
        if (rig != null)
        {
            rig.ResetTwinLayoutToBaseline();
            rig.SetVisible(true, true);
        }
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Clearing the runtimes makes a later phase using this asset start its timers from zero.
        runtimeByOriginId.Clear();
        ExStage5TwinBossRig rig = controller != null ? ExStage5TwinBossRig.EnsureOn(controller.gameObject) : null;
        if (rig != null)
        {
            rig.PlayYukinoWithdrawUp(controller);
        }
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        int id = origin.GetInstanceID();
        if (!runtimeByOriginId.TryGetValue(id, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject),
                sakuraVolleyCd = 0f,
                yukinoAimCd = 0f,
                sakuraVolleyIndex = 0
            };
            runtimeByOriginId[id] = r;
        }

        // Retries the rig lookup each tick until it is found.
        if (r.rig == null)
        {
            r.rig = ExStage5TwinBossRig.EnsureOn(origin.gameObject);
        }

        Transform sakuraEmit = r.rig != null && r.rig.SakuraEmitPoint != null ? r.rig.SakuraEmitPoint : origin;
        Transform yukinoEmit = r.rig != null && r.rig.YukinoEmitPoint != null ? r.rig.YukinoEmitPoint : origin;

        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        // Called every tick, but cheap once the prefab for the current path is cached.
        EnsureRingPrefabLoaded();

        // Both cooldowns start at zero, so Yukino and Sakura both fire on the first tick.
        r.yukinoAimCd -= dt;
        if (r.yukinoAimCd <= 0f)
        {
            r.yukinoAimCd = Mathf.Max(0.02f, yukinoInterval);
            FireAim3Way(emitter, yukinoEmit.position, player, yukinoSpreadDeg, yukinoSpeed);
        }

        r.sakuraVolleyCd -= dt;
        if (r.sakuraVolleyCd <= 0f)
        {
            r.sakuraVolleyCd = Mathf.Max(0.1f, sakuraVolleyInterval);
            // XOR with parity alternates the direction. With the default true, volley 0 is
            // clockwise and volley 1 is true ^ true = false.
            bool clockwise = sakuraFirstVolleyClockwise ^ ((r.sakuraVolleyIndex % 2) != 0);
            r.sakuraVolleyIndex++;
            FireSakuraRingVolley(sakuraEmit.position, clockwise);
        }
    }

    private void EnsureRingPrefabLoaded()
    {
        string p = sakuraRingBulletPrefabResourcesPath != null
            ? sakuraRingBulletPrefabResourcesPath.Trim()
            : "";
        if (string.IsNullOrEmpty(p))
        {
            return;
        }

        if (cachedRingPrefab != null && cachedRingPrefabPath == p)
        {
            return;
        }

        cachedRingPrefab = Resources.Load<GameObject>(p);
        cachedRingPrefabPath = p;
    }

    private void FireSakuraRingVolley(Vector3 center, bool clockwise)
    {
        // Without a prefab, the whole volley is skipped without any message.
        if (cachedRingPrefab == null)
        {
            return;
        }

        float r0 = Mathf.Max(0f, sakuraInitialRadius);
        float rs = Mathf.Max(0.01f, sakuraRadialSpeed);
        float ts = Mathf.Max(0f, sakuraTangentialSpeed);

        // One bullet per whole degree from 0 to 359. With the default gap start of 0, degrees 0–4,
        // 30–34 and so on are skipped, leaving 12 × 25 = 300 bullets.
        for (int deg = 0; deg < FullCircleDegrees; deg++)
        {
            if (IsSakuraGapDegree(deg))
            {
                continue;
            }

            GameObject go = GameObjectPool.Spawn(cachedRingPrefab, center, Quaternion.identity);
            if (go == null)
            {
                continue;
            }

            // EnemyBullet and the other movement drivers are turned off, because a pooled object
            // may still carry them. This leaves BossSpiralOutBullet as the only driver.
            EnemyBullet eb = go.GetComponent<EnemyBullet>();
            if (eb != null)
            {
                eb.enabled = false;
            }

            DisableConflictingBossBulletDrivers(go);

            BossSpiralOutBullet spiral = go.GetComponent<BossSpiralOutBullet>();
            if (spiral == null)
            {
                spiral = go.AddComponent<BossSpiralOutBullet>();
            }

            spiral.enabled = true;
            spiral.Initialize(center, r0, deg, rs, ts, clockwise);
        }
    }

    // 0–30°の区間内で、gap 開始から SakuraGapWidthDegrees（5°）分だけ未発射
    private bool IsSakuraGapDegree(int degree)
    {
        // For example, degree 47 lies at 17 within its 30° sector. The gap length is clamped so
        // the gap never runs past the sector's end: a start of 28 skips only degrees 28 and 29.
        int sector = Mathf.Max(1, SakuraSectorDegrees);
        int within = Mod(degree, sector);
        int start = Mathf.Clamp(sakuraGapStartWithinSector, 0, sector - 1);
        int gapLen = Mathf.Clamp(SakuraGapWidthDegrees, 0, sector - start);
        if (gapLen <= 0)
        {
            return false;
        }

        return within >= start && within < start + gapLen;
    }

    /// <summary>
    /// Non-negative modulo, so for example Mod(-3, 30) = 27.
    /// </summary>
    private static int Mod(int x, int m)
    {
        int r = x % m;
        return r < 0 ? r + m : r;
    }

    private static void DisableConflictingBossBulletDrivers(GameObject go)
    {
        BossOrbitRingBullet orbit = go.GetComponent<BossOrbitRingBullet>();
        if (orbit != null)
        {
            orbit.enabled = false;
        }

        BossGravityBullet gravity = go.GetComponent<BossGravityBullet>();
        if (gravity != null)
        {
            gravity.enabled = false;
        }

        BossDeceleratingBullet decel = go.GetComponent<BossDeceleratingBullet>();
        if (decel != null)
        {
            decel.enabled = false;
        }

        BossSnakeBullet snake = go.GetComponent<BossSnakeBullet>();
        if (snake != null)
        {
            snake.enabled = false;
        }
    }

    /// <summary>
    /// Aims at the player when the player is active and not on top of the shooter, and otherwise
    /// aims straight down. With a 14° spread, shots go out at -7°, 0° and +7°. The cast to Vector2
    /// ignores z.
    /// </summary>
    private static void FireAim3Way(BulletEmitter emitter, Vector3 pos, Transform player, float spreadDeg, float speed)
    {
        if (emitter == null)
        {
            return;
        }

        Vector2 baseDir = Vector2.down;
        if (player != null && player.gameObject.activeInHierarchy)
        {
            Vector2 to = (Vector2)(player.position - pos);
            if (to.sqrMagnitude > 0.0001f)
            {
                baseDir = to.normalized;
            }
        }

        float s = Mathf.Max(0.01f, speed);
        float half = spreadDeg * 0.5f;
        emitter.Fire(pos, Rotate(baseDir, -half), s);
        emitter.Fire(pos, baseDir, s);
        emitter.Fire(pos, Rotate(baseDir, half), s);
    }

    private static Vector2 Rotate(Vector2 v, float deg)
    {
        // Rotates about the z axis, then normalizes the result.
        return (Vector2)(Quaternion.Euler(0f, 0f, deg) * (Vector3)v).normalized;
    }
}
