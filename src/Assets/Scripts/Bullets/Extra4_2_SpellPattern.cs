/*
 * Runs three timed attacks for each boss origin: curtains that alternate between the left and
 * right screen edges, random rain falling from above the top edge, and a lightning column of sword
 * bullets aimed at where the player stood, shown first by a warning marker. Tick keeps one Runtime
 * per origin and calls TickLightning, TickCurtain and TickRain each frame, and all three share
 * that Runtime's camera. Each spawn point is chosen in viewport coordinates and mapped to world
 * space on the origin's z plane. Lightning runs as a small state machine: a repeat cooldown, then
 * a warning (winding) phase, then the column is fired, then the marker is held until the column
 * has passed below the screen.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/EX/Extra4_2 Sea Storm")]
public sealed class Extra4_2_SpellPattern : BulletPattern
{
    [Header("Side curtain")]
    [SerializeField] private float curtainInterval = 0.85f;
    /// <summary>
    /// Clamped to 1..48 when a volley fires.
    /// </summary>
    [SerializeField] private int curtainBulletCount = 11;
    [SerializeField] private float curtainSpeed = 3.2f;
    [Tooltip("端発射のビューポート X オフセット（左なら負、右なら 1 を超える）")]
    [SerializeField] private float curtainEdgeOutsetVp = 0.04f;
    /// <summary>
    /// Both Y bounds are clamped to 0..1 and swapped if given in reverse order.
    /// </summary>
    [SerializeField] private float curtainYMinVp = 0.12f;
    [SerializeField] private float curtainYMaxVp = 0.88f;

    [Header("Rain")]
    [SerializeField] private float rainInterval = 0.14f;
    /// <summary>
    /// Clamped to 1..32 per tick.
    /// </summary>
    [SerializeField] private int rainBulletsPerTick = 4;
    [SerializeField] private float rainSpeed = 5.5f;
    /// <summary>
    /// Rain spawns at viewport y = 1 + this value, just above the top edge.
    /// </summary>
    [SerializeField] private float rainTopOutsetVp = 0.06f;
    /// <summary>
    /// Rain X is drawn uniformly from [inset, 1 - inset] in viewport space.
    /// </summary>
    [SerializeField] private float rainXInsetVp = 0.06f;

    [Header("Lightning column")]
    [SerializeField] private float lightningInterval = 2.6f;
    /// <summary>
    /// Initial repeat cooldown for a newly created Runtime, so the first warning starts this many
    /// seconds into the pattern.
    /// </summary>
    [SerializeField] private float lightningFirstDelay = 1.2f;
    /// <summary>
    /// Length of the warning phase, floored at 0.05.
    /// </summary>
    [SerializeField] private float lightningWarnSeconds = 0.45f;
    /// <summary>
    /// Clamped to 1..24 bolts per column.
    /// </summary>
    [SerializeField] private int lightningBoltCount = 7;
    /// <summary>
    /// Floored at 0.005 viewport units between stacked bolts.
    /// </summary>
    [SerializeField] private float lightningVerticalSpacingVp = 0.03f;
    /// <summary>
    /// Floored at 1.01 so even the lowest bolt spawns above the top edge.
    /// </summary>
    [SerializeField] private float lightningTopStartVp = 1.06f;
    [Tooltip("雷（剣プレハブ）の速度の基準値。実際の初速はこの値×1.5")]
    [SerializeField] private float lightningSpeed = 7.5f;
    [Tooltip("Resources/Prefabs/...（拡張子なし）。雷の直列弾")]
    [SerializeField] private string lightningSwordPrefabPath = "Prefabs/BossBullets/stage4_shot_sword";
    [Tooltip("剣スプライトの向き補正（Stage4_4 最終スペルと同様）")]
    [SerializeField] private float swordRotationExtraDeg;
    [Tooltip("スナップ X をビューポート内にクランプする余白")]
    [SerializeField] private float lightningXClampInsetVp = 0.08f;
    [Tooltip("マーカー維持時間の計算：このビューポート Y より下に弾列が抜けたら消えてよい扱い（負なら画面下）")]
    [SerializeField] private float lightningMarkerPassViewportY = -0.12f;
    [Tooltip("マーカー表示をこの秒だけ余裕を見て延長（見切れ・描画のブレ対策）")]
    [SerializeField] private float lightningMarkerHoldFudgeSeconds = 0.18f;

    /// <summary>雷（剣プレハブ）の初速倍率</summary>
    private const float LightningSpeedMul = 1.5f;

    /// <summary>
    /// Keyed by origin.GetInstanceID(), so several origins sharing this asset keep separate timers.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>();
    /// <summary>
    /// Filled lazily on the first sword spawn. If the load fails it stays null and the load is
    /// tried again on the next spawn.
    /// </summary>
    private GameObject cachedLightningSwordPrefab;
    /// <summary>
    /// The three reflection caches are static, so they are shared by every instance of this
    /// pattern.
    /// </summary>
    private static System.Type cachedSwordMarkerType;
    private static System.Type cachedSwordEraserType;
    private static FieldInfo cachedSwordEraserShouldEraseField;

    private sealed class Runtime
    {
        public Camera cam;
        /// <summary>
        /// Cooldowns start at zero, so the first curtain and the first rain fire on the first tick.
        /// </summary>
        public float curtainCd;
        public float rainCd;
        /// <summary>
        /// Flipped on every curtain volley to choose the edge.
        /// </summary>
        public bool curtainFromLeft = true;
        /// <summary>
        /// True during the warning phase, between snapping the player position and firing the
        /// column.
        /// </summary>
        public bool lightningWinding;
        public float lightningWindRem;
        public float lightningRepeatCd;
        /// <summary>
        /// Player position captured when the warning starts, with z forced onto the pattern plane.
        /// The marker is drawn here, and the column's X is derived from it.
        /// </summary>
        public Vector3 lightningSnapWorld;
        /// <summary>発射後も、雷列がビューポート下方に抜けるまでマーカーを描くための残り秒数</summary>
        public float lightningMarkerHoldRem;
    }

    /// <summary>
    /// Dropping every Runtime makes the next Tick rebuild timers from scratch, including the
    /// first-lightning delay.
    /// </summary>
    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        // When time is paused (dt is zero), cooldowns do not advance and nothing fires.
        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        // Every bullet from this pattern is placed on the origin's z plane.
        float zPlane = origin.position.z;

        int id = origin.GetInstanceID();
        if (!runtimeByOriginId.TryGetValue(id, out Runtime r) || r == null)
        {
            r = new Runtime
            {
                cam = Camera.main,
                curtainCd = 0f,
                rainCd = 0f,
                curtainFromLeft = true,
                lightningWinding = false,
                lightningWindRem = 0f,
                lightningRepeatCd = Mathf.Max(0f, lightningFirstDelay)
            };
            runtimeByOriginId[id] = r;
        }

        // The camera is fetched again if it has been destroyed or was missing. Without a camera,
        // this frame does nothing.
        if (r.cam == null)
        {
            r.cam = Camera.main;
        }

        if (r.cam == null)
        {
            return;
        }

        TickLightning(emitter, r, player, zPlane, dt);
        TickCurtain(emitter, r, zPlane, dt);
        TickRain(emitter, r, zPlane, dt);
    }

    private void TickCurtain(BulletEmitter emitter, Runtime r, float zPlane, float dt)
    {
        // Each cooldown subtracts dt, fires when it reaches zero or below, and then resets to the
        // full interval instead of adding to it. Any overshoot is therefore dropped, and at most
        // one volley fires per frame.
        r.curtainCd -= dt;
        if (r.curtainCd > 0f)
        {
            return;
        }

        r.curtainCd = Mathf.Max(0.05f, curtainInterval);

        float outset = Mathf.Max(0f, curtainEdgeOutsetVp);
        float yMin = Mathf.Clamp01(curtainYMinVp);
        float yMax = Mathf.Clamp01(curtainYMaxVp);
        if (yMax < yMin)
        {
            float t = yMax;
            yMax = yMin;
            yMin = t;
        }

        bool fromLeft = r.curtainFromLeft;
        r.curtainFromLeft = !fromLeft;
        // With the default outset, a left volley spawns at vx = -0.04 and moves right, and the
        // next volley spawns at vx = 1.04 and moves left.
        float vx = fromLeft ? (-outset) : (1f + outset);
        Vector2 dir = fromLeft ? Vector2.right : Vector2.left;
        float speed = Mathf.Max(0.01f, curtainSpeed);
        int count = Mathf.Clamp(curtainBulletCount, 1, 48);

        for (int i = 0; i < count; i++)
        {
            // With 11 bullets, u runs 0, 0.1 … 1, so vy steps by 0.076 from 0.12 to 0.88. A single
            // bullet sits at the midpoint.
            float u = count <= 1 ? 0.5f : (float)i / (count - 1);
            float vy = Mathf.Lerp(yMin, yMax, u);
            // The viewport z argument is the distance from the camera to the plane. The resulting
            // z is then overwritten so the bullet lies exactly on the plane.
            Vector3 vp = r.cam.ViewportToWorldPoint(new Vector3(vx, vy, zPlane - r.cam.transform.position.z));
            vp.z = zPlane;
            emitter.Fire(vp, dir, speed);
        }
    }

    private void TickRain(BulletEmitter emitter, Runtime r, float zPlane, float dt)
    {
        r.rainCd -= dt;
        if (r.rainCd > 0f)
        {
            return;
        }

        r.rainCd = Mathf.Max(0.02f, rainInterval);

        float inset = Mathf.Clamp01(rainXInsetVp);
        float vy = 1f + Mathf.Max(0f, rainTopOutsetVp);
        float speed = Mathf.Max(0.01f, rainSpeed);
        int n = Mathf.Clamp(rainBulletsPerTick, 1, 32);

        for (int i = 0; i < n; i++)
        {
            // Random X per bullet, so drops within one tick can land close together.
            float vx = Random.Range(inset, 1f - inset);
            Vector3 vp = r.cam.ViewportToWorldPoint(new Vector3(vx, vy, zPlane - r.cam.transform.position.z));
            vp.z = zPlane;
            emitter.Fire(vp, Vector2.down, speed);
        }
    }

    private void TickLightning(BulletEmitter emitter, Runtime r, Transform player, float zPlane, float dt)
    {
        // Camera-to-plane distance, needed by every viewport/world conversion below.
        float zDist = zPlane - r.cam.transform.position.z;
        float inset = Mathf.Clamp01(lightningXClampInsetVp);

        // Hold phase: counts down and requests the marker at the snapped point each frame. It runs
        // independently of winding, but starting a new warning sets it to zero.
        if (r.lightningMarkerHoldRem > 0f)
        {
            r.lightningMarkerHoldRem -= dt;
            if (r.lightningMarkerHoldRem < 0f)
            {
                r.lightningMarkerHoldRem = 0f;
            }

            BossEmitPointMahoujinVisuals.TryAddPoint(emitter, r.lightningSnapWorld);
        }

        // Warning phase: the marker is requested every frame, and the column fires on the frame
        // the countdown runs out.
        if (r.lightningWinding)
        {
            r.lightningWindRem -= dt;
            BossEmitPointMahoujinVisuals.TryAddPoint(emitter, r.lightningSnapWorld);
            if (r.lightningWindRem > 0f)
            {
                return;
            }

            // The column X comes from the snapped world point, converted back to viewport space
            // and clamped to [0.08, 0.92] by default. The marker itself stays at the unclamped
            // snap point.
            float vx = r.cam.WorldToViewportPoint(r.lightningSnapWorld).x;
            vx = Mathf.Clamp(vx, inset, 1f - inset);

            int n = Mathf.Clamp(lightningBoltCount, 1, 24);
            float step = Mathf.Max(0.005f, lightningVerticalSpacingVp);
            float vy0 = Mathf.Max(1.01f, lightningTopStartVp);
            // With the default 7.5 and multiplier 1.5, bolts move at 11.25 units per second.
            float lightningShotSpeed = Mathf.Max(0.01f, lightningSpeed * LightningSpeedMul);

            for (int i = 0; i < n; i++)
            {
                // Bolts stack upward. With the defaults, bolt 0 is at vy 1.06 and bolt 6 is at
                // 1.24. All move down at the same speed, so they fall as one train.
                float vy = vy0 + i * step;
                Vector3 vp = r.cam.ViewportToWorldPoint(new Vector3(vx, vy, zDist));
                vp.z = zPlane;
                SpawnLightningSword(vp, Vector2.down, lightningShotSpeed);
            }

            // The hold is sized so the marker stays visible until the highest bolt has fallen past
            // the pass line.
            r.lightningMarkerHoldRem = ComputeLightningMarkerHoldSeconds(
                r.cam, vx, zDist, n, vy0, step, lightningShotSpeed);
            r.lightningWinding = false;
            r.lightningRepeatCd = Mathf.Max(0.15f, lightningInterval);
            return;
        }

        r.lightningRepeatCd -= dt;
        if (r.lightningRepeatCd > 0f)
        {
            return;
        }

        // With no active player there is nothing to aim at, so a new check is made every 0.25
        // seconds without starting a warning.
        if (player == null || !player.gameObject.activeInHierarchy)
        {
            r.lightningRepeatCd = 0.25f;
            return;
        }

        r.lightningWinding = true;
        r.lightningWindRem = Mathf.Max(0.05f, lightningWarnSeconds);
        r.lightningSnapWorld = player.position;
        r.lightningSnapWorld.z = zPlane;
        // Clears any hold left from the previous column, so the warning's own marker takes over.
        r.lightningMarkerHoldRem = 0f;
    }

    /// <summary>
    /// Returns the world-space vertical distance from the top bolt down to the pass line, divided
    /// by the bullet speed, plus the fudge, floored at 0.05. For example, a 22.5-unit drop at 11.25
    /// units per second gives 2 + 0.18 = 2.18 seconds.
    /// </summary>
    private float ComputeLightningMarkerHoldSeconds(
        Camera cam,
        float vx,
        float zDist,
        int bolts,
        float yStartVp,
        float vStepVp,
        float bulletSpeed)
    {
        if (cam == null)
        {
            return Mathf.Max(0.05f, lightningMarkerHoldFudgeSeconds);
        }

        // The caller already limits the count to 24. This clamp only bounds the head position.
        bolts = Mathf.Clamp(bolts, 1, 48);
        float step = Mathf.Max(0f, vStepVp);
        float vyHead = yStartVp + (bolts - 1) * step;
        Vector3 headWp = cam.ViewportToWorldPoint(new Vector3(vx, vyHead, zDist));
        Vector3 passWp = cam.ViewportToWorldPoint(new Vector3(vx, lightningMarkerPassViewportY, zDist));
        float sp = Mathf.Max(0.01f, bulletSpeed);
        float dy = headWp.y - passWp.y;
        float fudge = Mathf.Max(0f, lightningMarkerHoldFudgeSeconds);
        return Mathf.Max(0.05f, dy / sp + fudge);
    }

    /// <summary>
    /// Spawns one pooled sword bullet. It forces a kinematic Rigidbody2D with zero gravity, enables
    /// the marker and eraser helpers found by reflection, and starts EnemyBullet movement. If the
    /// prefab is missing or the pool returns nothing, the bolt is skipped.
    /// </summary>
    private void SpawnLightningSword(Vector3 pos, Vector2 dir, float speed)
    {
        EnsureLightningSwordPrefabLoaded();
        if (cachedLightningSwordPrefab == null)
        {
            return;
        }

        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = Vector2.down;
        }

        dir.Normalize();

        // Pooled objects can be reused, so each component's enabled state is set explicitly below
        // instead of relying on the prefab defaults.
        GameObject go = GameObjectPool.Spawn(cachedLightningSwordPrefab, pos, Quaternion.identity);
        if (go == null)
        {
            return;
        }

        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            rb = go.AddComponent<Rigidbody2D>();
        }

        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;

        EnsureSwordHelperTypes();

        if (cachedSwordMarkerType != null)
        {
            MonoBehaviour markerComp = go.GetComponent(cachedSwordMarkerType) as MonoBehaviour;
            if (markerComp == null)
            {
                markerComp = go.AddComponent(cachedSwordMarkerType) as MonoBehaviour;
            }

            if (markerComp != null)
            {
                markerComp.enabled = true;
            }
        }

        if (cachedSwordEraserType != null)
        {
            MonoBehaviour eraserComp = go.GetComponent(cachedSwordEraserType) as MonoBehaviour;
            if (eraserComp == null)
            {
                eraserComp = go.AddComponent(cachedSwordEraserType) as MonoBehaviour;
            }

            if (eraserComp != null)
            {
                eraserComp.enabled = true;
                // If the public shouldErase field was not found, the assignment is skipped.
                cachedSwordEraserShouldEraseField?.SetValue(eraserComp, true);
            }
        }

        // Without an EnemyBullet component, this method gives the sword no direction or speed.
        EnemyBullet bullet = go.GetComponent<EnemyBullet>();
        if (bullet != null)
        {
            bullet.enabled = true;
            bullet.Init(dir, Mathf.Max(0.01f, speed));
            if (Mathf.Abs(swordRotationExtraDeg) > 0.0001f)
            {
                // The extra angle is multiplied onto whatever rotation the object has after Init.
                go.transform.rotation = go.transform.rotation * Quaternion.Euler(0f, 0f, swordRotationExtraDeg);
            }
        }
    }

    private void EnsureLightningSwordPrefabLoaded()
    {
        if (cachedLightningSwordPrefab != null)
        {
            return;
        }

        // The path is trimmed, and a null or blank path leaves the prefab unloaded.
        string path = lightningSwordPrefabPath != null ? lightningSwordPrefabPath.Trim() : "";
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        cachedLightningSwordPrefab = Resources.Load<GameObject>(path);
        if (cachedLightningSwordPrefab == null)
        {
            Debug.LogWarning("[Extra4_2_SpellPattern] Sword prefab not found: Resources/" + path);
        }
    }

    /// <summary>
    /// The helper types are looked up by name in the assembly that defines BulletEmitter. The early
    /// return needs both types, so if either is absent the lookup repeats on every call.
    /// </summary>
    private static void EnsureSwordHelperTypes()
    {
        if (cachedSwordMarkerType != null && cachedSwordEraserType != null)
        {
            return;
        }

        Assembly assembly = typeof(BulletEmitter).Assembly;
        cachedSwordMarkerType = assembly.GetType("Stage4SwordMarker");
        cachedSwordEraserType = assembly.GetType("Stage4SwordEraser");
        if (cachedSwordEraserType != null)
        {
            cachedSwordEraserShouldEraseField = cachedSwordEraserType.GetField(
                "shouldErase",
                BindingFlags.Public | BindingFlags.Instance);
        }
    }
}
