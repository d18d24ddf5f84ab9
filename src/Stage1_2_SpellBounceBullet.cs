/*
 * Two boss-spell pieces share this file. Stage1_2_SpellBounceBullet moves a bullet in a straight
 * line. The first time the bullet leaves the camera viewport, it turns back inward at a random
 * angle and a tenth of its speed, and it is despawned once it is 0.6 viewport units past an edge.
 * Stage1_3_SpellPattern runs a timed survival phase: OnPhaseStart hides the boss and creates a
 * parent object, and each Tick spawns slime rows with random gaps and fires aimed bursts from
 * beyond the top corners, each on its own cooldown that shortens as time runs out. OnPhaseEnd
 * despawns the slimes and shows the boss again.
 */
using UnityEngine;

// Stage1_2 Spell2: 通常弾と同じ挙動 + 一度だけ画面外で跳ね返る。
// 跳ね返り時に方向をランダムに変更（各弾ごとに左右にばらける）。
public sealed class Stage1_2_SpellBounceBullet : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    /// <summary>
    /// Despawn threshold in viewport units beyond each edge: with a 0..1 viewport, 0.6 means the
    /// bullet goes once x or y is below -0.6 or above 1.6.
    /// </summary>
    private const float OutMargin = 0.6f;
    private const float BounceMargin = 0.0f; // 跳ね返り判定は「画面外」へ完全に出た瞬間を使う（見える地点から跳ねる）
    /// <summary>
    /// Example: a bullet moving at speed 4 continues at 0.4 after its bounce.
    /// </summary>
    private const float BounceSpeedMul = 0.10f; // 跳ね返り後の速度を通常の1/10に

    private Vector2 dir;
    private float speed;
    /// <summary>
    /// Set after the single allowed bounce; from then on, leaving the viewport can only lead to
    /// despawn.
    /// </summary>
    private bool bounced;
    /// <summary>
    /// Filled from Camera.main in Initialize and again in each Update while null; without a camera,
    /// both edge tests return false.
    /// </summary>
    private Camera cam;

    public void Initialize(Vector2 initialDir, float initialSpeed)
    {
        // A near-zero direction falls back to straight down so normalizing has a usable vector,
        // and speed is floored at 0.01.
        dir = initialDir.sqrMagnitude < 1e-4f ? Vector2.down : initialDir.normalized;
        speed = Mathf.Max(0.01f, initialSpeed);
        bounced = false;
        if (cam == null) cam = Camera.main;
        // Sets the facing from the new direction before the first Update, so a reused bullet does
        // not keep its old rotation.
        ApplyRotation();
        enabled = true; // プール再利用時のため確実にON
    }

    // プールに戻す時：前回の跳ね返り状態・方向・速度をリセット
    public void OnReturnedToPool()
    {
        // Clears the bounce flag and motion so nothing carries into the next Initialize; an
        // EnemyBullet on the same object is switched back on, and this component stays off until
        // Initialize enables it.
        bounced = false;
        dir = Vector2.down;
        speed = 0f;
        var eb = GetComponent<EnemyBullet>();
        if (eb != null) eb.enabled = true;
        enabled = false;
    }

    private void Update()
    {
        if (cam == null) cam = Camera.main;
        // Moves first and then tests the new position, so the edge checks see where the bullet is
        // this frame.
        transform.position += (Vector3)(dir * speed * Time.deltaTime);

        // With BounceMargin 0, the bounce fires on the first frame the centre leaves the 0..1
        // viewport.
        if (!bounced && IsOutsideViewport(BounceMargin))
        {
            ScatterBounce();
            // Returning skips the despawn test on the bounce frame; at that point the bullet is
            // only just outside, well within the 0.6 despawn margin, and now heads back in.
            return;
        }

        if (IsOutOfScreen(OutMargin))
            DespawnOrDestroy();
    }

    private bool IsOutsideViewport(float margin)
    {
        if (cam == null) return false;
        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // A negative z means the point is behind the camera, which counts as outside.
        if (vp.z < 0f) return true; // camera back
        return vp.x < -margin || vp.x > 1f + margin || vp.y < -margin || vp.y > 1f + margin;
    }

    /// <summary>
    /// Same viewport test as IsOutsideViewport; Update calls it with OutMargin to decide on
    /// despawn.
    /// </summary>
    private bool IsOutOfScreen(float margin)
    {
        if (cam == null) return false;
        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        if (vp.z < 0f) return true;
        return vp.x < -margin || vp.x > 1f + margin || vp.y < -margin || vp.y > 1f + margin;
    }

    private void ScatterBounce()
    {
        // Without a camera the crossed edge is unknown, so the bounce is used up without changing
        // direction or speed.
        if (cam == null) { bounced = true; return; }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);
        // Each flag marks one crossed edge; at a corner, two flags can be set at once.
        bool left = vp.x < 0f;
        bool right = vp.x > 1f;
        bool bottom = vp.y < 0f;
        bool top = vp.y > 1f;

        // Random direction (left/right scatter).
        Vector2 ndir = Random.insideUnitCircle;
        // insideUnitCircle can return a point at or near the centre, which cannot be normalized,
        // so up is used instead.
        if (ndir.sqrMagnitude < 1e-4f) ndir = Vector2.up;
        ndir.Normalize();

        // 確実に画面内へ戻る向きに反転（必要な軸だけ）
        if (left && ndir.x < 0f) ndir.x = -ndir.x;
        if (right && ndir.x > 0f) ndir.x = -ndir.x;
        // Example: leaving through the bottom with ndir (0.6, -0.8) gives (0.6, 0.8); the sideways
        // part is kept, which spreads bullets left and right.
        if (bottom && ndir.y < 0f) ndir.y = -ndir.y;
        if (top && ndir.y > 0f) ndir.y = -ndir.y;

        if (ndir.sqrMagnitude < 1e-4f) ndir = Vector2.up;
        dir = ndir.normalized;

        speed *= BounceSpeedMul;
        bounced = true;
        ApplyRotation();
    }

    private void ApplyRotation()
    {
        // Subtracting 90 degrees turns the sprite's local up axis onto dir. For dir (0,-1), Atan2
        // gives -90, so the z rotation is -180.
        float deg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        transform.rotation = Quaternion.Euler(0f, 0f, deg);
    }

    private void DespawnOrDestroy()
    {
        GameObjectPool.DespawnOrDestroy(gameObject);
    }
}

/// <summary>
/// Stage1_3: Spell3 (生存スペル)
/// - 上から壁（スライム列）が降ってくる
/// - 左右上の角から自機狙いでランダム弾幕
/// - 制限時間まで耐え切ると勝ち
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage1/Spell 3 (Survival)")]
public sealed class Stage1_3_SpellPattern : BulletPattern
{
    [Header("Debug")]
    public bool debugLog = false;

    [Header("Wall (Slime Row)")]
    [Tooltip("Resources path (no ext) for slime prefab. Must have Collider2D & be taggable as Enemy.")]
    public string slimePrefabResourcesPath = "Prefabs/Enemies/Enemy_Basic";

    [Tooltip("横方向の分割数（多いほど隙間が狭くなる）")]
    public int columns = 30;
    [Tooltip("通常の隙間は狭い想定なので、スライムを少し大きめにする")]
    public float slimeScale = 1.25f;
    [Tooltip("スライム壁の下降速度（units/sec）")]
    public float slimeMoveSpeed = 2.0f;

    [Tooltip("広い隙間の幅（連続で空ける列数）")]
    public int wideGapWidth = 3;
    [Tooltip("広い隙間の個数（各列ごとにランダム）")]
    public int wideGapCount = 3;

    [Header("Wall Spawn Interval")]
    public float rowIntervalNormal = 3f;
    public float rowIntervalFrenzy1 = 2f;
    public float rowIntervalFrenzy2 = 1.5f;

    [Header("Corner Bullets")]
    public float cornerBulletSpeed = 2.0f;
    [Tooltip("左右上から飛んでくる弾の同時発射数（1コーナーあたり）")]
    public int cornerBurstCount = 5;
    [Tooltip("自機狙いの中心角からの最大広がり（度）。左右に均等配置しつつ、少しランダムを乗せる。")]
    public float cornerSpreadDeg = 30f;
    [Tooltip("各弾の角度ランダム（度）。ピンポイントを避ける目的。")]
    public float cornerJitterDeg = 5f;
    public float cornerShotIntervalNormal = 3f;
    public float cornerShotIntervalFrenzy2 = 1.5f;
    [Tooltip("角から撃つ弾の発射位置（Viewport外へどれだけはみ出すか）")]
    public float cornerViewportInset = 0.06f;

    // runtime
    private float timeLimit;
    /// <summary>
    /// Seconds since OnPhaseStart, advanced in Tick; the remaining time derived from it selects the
    /// frenzy stages.
    /// </summary>
    private float elapsed;
    /// <summary>
    /// Countdowns to the next slime row and the next corner volley. Both start at 0, so the first
    /// Tick spawns a row and fires at once.
    /// </summary>
    private float rowCd;
    private float cornerCd;

    private Transform bossRoot;
    private Transform fireOrigin;
    private BulletEmitter emitter;
    private Transform player;

    // scene parenting
    private GameObject root;
    private GameObject cachedSlimePrefab;
    private string cachedSlimePrefabPath;
    /// <summary>
    /// Per-column gap flags, reused between rows and reallocated only when the clamped column count
    /// changes.
    /// </summary>
    private bool[] skipBuf;

    /// <summary>
    /// Slimes spawned during the phase, kept so OnPhaseEnd can despawn them; the list is cleared
    /// only in OnPhaseStart and OnPhaseEnd.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> activeSlimes = new System.Collections.Generic.List<GameObject>(256);

    // boss hide
    private SpriteRenderer[] cachedRenderers;
    private Collider2D[] cachedColliders;
    /// <summary>
    /// Lets HideBoss collect and disable the components only once, and re-enable them only after a
    /// hide.
    /// </summary>
    private bool bossHidden;

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        bossRoot = controller != null ? controller.transform : null;
        emitter = controller != null ? controller.GetComponent<BulletEmitter>() : null;
        fireOrigin = controller != null ? controller.transform : null;

        // A missing row gives timeLimit 0, so timeLeft stays 0 and neither frenzy stage turns on,
        // since they need timeLimit of at least 30 or 20.
        timeLimit = row != null ? Mathf.Max(0f, row.timeLimit) : 0f;
        elapsed = 0f;
        rowCd = 0f;
        cornerCd = 0f;

        // Parent root
        if (root != null) Destroy(root);
        // Any root left from an earlier start is destroyed first; new slimes are parented here
        // with their world positions kept.
        root = new GameObject("Stage1_3_SlimeWallRoot");

        activeSlimes.Clear();

        EnsureSlimePrefabLoaded();
        HideBoss(true);
        if (debugLog) Debug.Log($"[Stage1_3] PhaseStart timeLimit={timeLimit:0.00}");
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Returns every tracked slime to the pool before the root is destroyed.
        for (int i = 0; i < activeSlimes.Count; i++)
        {
            var g = activeSlimes[i];
            if (g != null) GameObjectPool.DespawnOrDestroy(g);
        }
        activeSlimes.Clear();
        if (root != null) Destroy(root);
        root = null;

        HideBoss(false);
        if (debugLog) Debug.Log("[Stage1_3] PhaseEnd cleanup done");
    }

    public override void Tick(BulletEmitter tickEmitter, Transform tickOrigin, Transform tickPlayer, ref PatternState state)
    {
        if (emitter == null) emitter = tickEmitter;
        if (fireOrigin == null) fireOrigin = tickOrigin;
        player = tickPlayer;

        // HideBoss returns early while bossRoot is null and leaves bossHidden false, so this check
        // repeats each Tick.
        if (!bossHidden) HideBoss(true);

        elapsed += Time.deltaTime;
        float timeLeft = Mathf.Max(0f, timeLimit - elapsed);

        // Example: timeLimit 60 and elapsed 35 give timeLeft 25, so frenzy1 is on and frenzy2 is
        // off; rows come every rowIntervalFrenzy1 while corner shots keep the normal interval. The
        // timeLimit checks stop a short phase from starting in a frenzy.
        bool frenzy1 = timeLeft <= 30f && timeLimit >= 30f;
        bool frenzy2 = timeLeft <= 20f && timeLimit >= 20f;

        float rowInterval = frenzy2 ? rowIntervalFrenzy2 : (frenzy1 ? rowIntervalFrenzy1 : rowIntervalNormal);
        float cornerInterval = frenzy2 ? cornerShotIntervalFrenzy2 : cornerShotIntervalNormal;

        rowCd -= Time.deltaTime;
        if (rowCd <= 0f)
        {
            SpawnSlimeRow();
            // Intervals are floored at 0.05 seconds, so a zero or negative setting cannot fire
            // every frame.
            rowCd = Mathf.Max(0.05f, rowInterval);
        }

        cornerCd -= Time.deltaTime;
        if (cornerCd <= 0f)
        {
            FireCornerBullets(timeLeft);
            cornerCd = Mathf.Max(0.05f, cornerInterval);
        }
    }

    private void SpawnSlimeRow()
    {
        Camera cam = Camera.main;
        if (cam == null) return;

        // 1) Load Prefab (cached via Resources.Load)
        EnsureSlimePrefabLoaded();
        GameObject prefab = cachedSlimePrefab;
        if (prefab == null) return;

        // Clamped ranges: 6–60 columns, gaps 1–8 columns wide, and 0–6 gaps.
        int cols = Mathf.Clamp(columns, 6, 60);
        int gapW = Mathf.Clamp(wideGapWidth, 1, 8);
        int gapC = Mathf.Clamp(wideGapCount, 0, 6);

        if (skipBuf == null || skipBuf.Length != cols)
            skipBuf = new bool[cols];
        System.Array.Clear(skipBuf, 0, cols);
        
        for (int g = 0; g < gapC; g++)
        {
            // The int Random.Range excludes its upper bound. With 30 columns and width 3, a gap
            // starts at 1..25 and reaches at most column 27, so column 0 and the last two columns
            // stay filled. Gaps may overlap and form wider openings.
            int start = Random.Range(1, Mathf.Max(2, cols - gapW - 1));
            for (int i = 0; i < gapW; i++)
            {
                int k = start + i;
                if (k >= 0 && k < cols) skipBuf[k] = true;
            }
        }

        // Row plane
        float z = Mathf.Abs(cam.transform.position.z - (fireOrigin != null ? fireOrigin.position.z : 0f));
        // Projects the top viewport edge at the depth of the fire origin's plane. stepX divides by
        // cols-1, so the first cell sits on the left edge and the last on the right.
        Vector3 leftW = cam.ViewportToWorldPoint(new Vector3(0f, 1f, z));
        Vector3 rightW = cam.ViewportToWorldPoint(new Vector3(1f, 1f, z));
        // Rows spawn 1.2 world units above the top edge, out of view.
        float spawnY = leftW.y + 1.2f;
        float startX = leftW.x;
        float stepX = (rightW.x - startX) / (cols - 1);

        for (int i = 0; i < cols; i++)
        {
            if (skipBuf[i]) continue;

            float x = startX + stepX * i;

            var go = GameObjectPool.Spawn(prefab, new Vector3(x, spawnY, 0f), Quaternion.identity);
            if (go == null) continue;

            go.name = "SlimeWallCell";
            if (root != null) go.transform.SetParent(root.transform, true);
            go.tag = "Enemy";

            EnemyBase enemy = go.GetComponent<EnemyBase>();
            if (enemy != null)
            {
                enemy.OverrideMaxHp(99999999); // 壁が死なないように戦線維持用HP
                enemy.DisableShooting();       // 壁から弾はない
                enemy.moveSpeed = Mathf.Max(0.01f, slimeMoveSpeed); // インスペクタから速度を設定可能
            }

            // Scales from the prefab's scale rather than the object's current one, so a reused
            // pooled slime is not enlarged again each time.
            Vector3 basePrefabScale = prefab.transform.localScale;
            go.transform.localScale = basePrefabScale * Mathf.Max(0.1f, slimeScale);
            activeSlimes.Add(go);
        }

        if (debugLog) Debug.Log($"[Stage1_3] SpawnRow cols={cols} gaps={gapC}x{gapW}");
    }

    private void EnsureSlimePrefabLoaded()
    {
        string key = slimePrefabResourcesPath != null ? slimePrefabResourcesPath.Trim() : "";
        if (string.IsNullOrEmpty(key)) return;
        // A failed load leaves the cache null, so the next call loads and warns again.
        if (cachedSlimePrefab != null && cachedSlimePrefabPath == key) return;

        cachedSlimePrefabPath = key;
        
        // Note: Using Resources.Load during gameplay can cause a hitch, 
        // but it's cached. Better to assign this in Inspector if possible.
        cachedSlimePrefab = Resources.Load<GameObject>(key);
        if (cachedSlimePrefab == null)
        {
            Debug.LogWarning($"[Stage1_3_SpellPattern] Slime prefab not found. Resources/{key}");
        }
    }

    private void FireCornerBullets(float timeLeft)
    {
        if (emitter == null) return;

        Camera cam = Camera.main;
        if (cam == null) return;

        // No volley is fired while the player is missing or inactive.
        if (player == null || !player.gameObject.activeInHierarchy) return;

        float z = Mathf.Abs(cam.transform.position.z - (fireOrigin != null ? fireOrigin.position.z : 0f));

        // Spawn points sit beyond the top-left and top-right corners, by up to 0.25 of the
        // viewport on each axis.
        float outX = Mathf.Clamp(cornerViewportInset, 0f, 0.25f);
        Vector3 cornerL = cam.ViewportToWorldPoint(new Vector3(-outX, 1f + outX, z));
        Vector3 cornerR = cam.ViewportToWorldPoint(new Vector3(1f + outX, 1f + outX, z));

        float speed = Mathf.Max(0.01f, cornerBulletSpeed);

        Vector2 baseL = ((Vector2)(player.position - cornerL)).normalized;
        Vector2 baseR = ((Vector2)(player.position - cornerR)).normalized;

        if (baseL.sqrMagnitude < 1e-4f) baseL = Vector2.down;
        if (baseR.sqrMagnitude < 1e-4f) baseR = Vector2.down;

        EmitAimedBurst(cornerL, baseL, speed);
        EmitAimedBurst(cornerR, baseR, speed);
    }

    private void EmitAimedBurst(Vector3 originPos, Vector2 baseDir, float speed)
    {
        if (emitter == null) return;

        int burst = Mathf.Clamp(cornerBurstCount, 1, 20);
        float spread = Mathf.Clamp(cornerSpreadDeg, 0f, 60f);
        float jitter = Mathf.Clamp(cornerJitterDeg, 0f, 30f);

        float baseAngle = Mathf.Atan2(baseDir.y, baseDir.x) * Mathf.Rad2Deg;

        // Fire exactly `burst` bullets. This is intentionally small (e.g. 5).
        for (int j = 0; j < burst; j++)
        {
            // Example: burst 5 and spread 30 give t = 0, 0.25, 0.5, 0.75, 1 and offsets of -30,
            // -15, 0, 15, 30 degrees, each shifted by up to ±jitter. A single bullet uses t 0.5
            // and flies straight at the aim point.
            float t = burst <= 1 ? 0.5f : (float)j / (burst - 1);
            float ang = Mathf.Lerp(-spread, spread, t) + Random.Range(-jitter, jitter);
            float a = baseAngle + ang;

            Vector2 d = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
            if (d.sqrMagnitude < 1e-4f) d = Vector2.down;

            emitter.Fire(originPos, d.normalized, speed);
        }
    }
    private void HideBoss(bool hide)
    {
        if (bossRoot == null) return;

        if (hide)
        {
            if (bossHidden) return;
            bossHidden = true;

            // Includes inactive children; the arrays are kept so exactly these components are
            // re-enabled later.
            cachedRenderers = bossRoot.GetComponentsInChildren<SpriteRenderer>(true);
            cachedColliders = bossRoot.GetComponentsInChildren<Collider2D>(true);

            for (int i = 0; i < cachedRenderers.Length; i++)
                if (cachedRenderers[i] != null) cachedRenderers[i].enabled = false;

            for (int i = 0; i < cachedColliders.Length; i++)
                if (cachedColliders[i] != null) cachedColliders[i].enabled = false;

            return;
        }

        if (!bossHidden) return;
        bossHidden = false;

        if (cachedRenderers != null)
            for (int i = 0; i < cachedRenderers.Length; i++)
                if (cachedRenderers[i] != null) cachedRenderers[i].enabled = true;

        if (cachedColliders != null)
            for (int i = 0; i < cachedColliders.Length; i++)
                if (cachedColliders[i] != null) cachedColliders[i].enabled = true;

        cachedRenderers = null;
        cachedColliders = null;
    }
}
