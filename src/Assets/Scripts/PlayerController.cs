/*
 * Drives the player ship each frame: it reads input to move the ship inside the camera view, fires
 * main and option shots on a cooldown, runs a timed bomb that sprays rotating four-way crosses of
 * bullets, and animates the ship sprite, the focus hitbox and two option position markers. Awake
 * resolves renderers and the camera, loads sprite frames and builds the markers. Update gates its
 * work first on StageBlackoutInputLock, then on DialogueMode/PlayerActionLock, before it moves,
 * shoots and bombs. Marker spin angles build up in Update and are applied in LateUpdate, which
 * places the markers at the same offsets HandleShot uses for option bullets.
 */
using UnityEngine;

/// <summary>
/// An execution order of 100 makes Update and LateUpdate run after scripts left at the default
/// order of 0. RequireComponent guarantees a PlayerHealth, so the GetComponent fallback in Awake
/// can find one.
/// </summary>
[DefaultExecutionOrder(100)]
[RequireComponent(typeof(PlayerHealth))]
public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// When left unassigned in the Inspector, Awake fills this from the same GameObject.
    /// </summary>
    [SerializeField] private SkillBase skill;
    [SerializeField] private PlayerHealth playerHealth;

    /// <summary>
    /// Renderer for the animated ship frames. It falls back to the ImgJiki child's renderer, then
    /// to the hitbox renderer.
    /// </summary>
    [SerializeField] private SpriteRenderer jikiSpriteRenderer;
    /// <summary>
    /// Shown only while focus is held, with blinking alpha and rotation. It is looked up first on
    /// the ImgCore child, then on the root.
    /// </summary>
    [SerializeField] private SpriteRenderer hitboxSpriteRenderer;

    [Header("Move")]
    public float normalSpeed;
    public float focusSpeed;

    [Header("Shot")]
    public GameObject bulletPrefab;

    [Tooltip("オプション弾用のPrefab（メイン弾とは別）。未設定なら bulletPrefab を代用します。")]
    public GameObject optionBulletPrefab;
    [Tooltip("ボム弾用のPrefab（未設定なら bulletPrefab を代用します）。")]
    public GameObject bombBulletPrefab;

    /// <summary>
    /// shotInterval, declared just below, is the number of seconds HandleShot waits between
    /// volleys; shotTimer is reset to it after each volley.
    /// </summary>
    [Tooltip("高速（非Focus）時の「3点発射」の左右オフセット（中心点±X）。")]

    public float shotInterval;

    /// <summary>
    /// Each volley spawns two main bullets at the shot origin ± this X. For example, 0.2 gives
    /// x−0.2 and x+0.2.
    /// </summary>
    [Tooltip("メインショットの左右オフセット（ワールド座標、units）")]
    public float mainShotDualOffsetX;

    /// <summary>
    /// Copied into Bullet.power for every main bullet spawned by HandleShot.
    /// </summary>
    [Tooltip("メイン弾の火力（通常敵/ボス共通）")]
    public int mainBulletPower;

    [Tooltip("オプション弾の火力（通常敵/ボス共通）")]
    public int optionBulletPower;

[Header("Option Shot")]
    [Tooltip("オプション（後方左右）の左右オフセット（高速時）。メインの約2倍を推奨")]
    public float optionOffsetXFast;

    [Tooltip("オプション（後方左右）の左右オフセット（低速時）。メインより少し広い程度")]
    public float optionOffsetXFocus;

    /// <summary>
    /// Subtracted from Y, so positive values put the options below the shot origin.
    /// </summary>
    [Tooltip("オプションの後方オフセット（ワールド座標、units）")]
    public float optionBackOffsetY;

    /// <summary>
    /// Only absolute values are used, so the sign is ignored. With 10 and 20, fast mode fires at 0,
    /// ±10 and ±20 degrees, and focus mode fires at 0, ±5 and ±10.
    /// </summary>
    [Tooltip("高速時：扇状の角度（度）。0度/±fanAngle1/±fanAngle2 の計5発")]
    public float optionFanAngle1;
    [Tooltip("高速時：扇状の角度（度）。0度/±fanAngle1/±fanAngle2 の計5発")]
    public float optionFanAngle2;

    /// <summary>
    /// Inset from each camera edge in world units, applied by ClampToCameraView.
    /// </summary>
    [Header("Clamp (Camera View)")]
    public float marginX;
    public float marginY;

    // 弾の基準位置（プレイヤー中心からのオフセット）
    [Header("Shot Origin (No Transform points)")]
    [Tooltip("弾の基準発射位置（プレイヤー中心からのオフセット）。旧ShotPoint Transformの代替。")]
    [SerializeField] private Vector2 shotOriginOffset = new Vector2(0f, 0.25f);

    /// <summary>
    /// Counts down whenever HandleShot runs, whether or not the button is held; a volley fires only
    /// once it is at or below zero.
    /// </summary>
    private float shotTimer;
    private Camera mainCamera;
    /// <summary>
    /// Camera-to-player depth measured once in Awake. The clamp bounds are computed at this depth
    /// on every move.
    /// </summary>
    private float zDistance;

    /// <summary>
    /// Each warned flag makes its fallback warning log at most once per component instance.
    /// </summary>
    private bool warnedOptionPrefabFallback;
    /// <summary>
    /// True from a successful TryActivateBomb until CoBombShot ends; while true, further
    /// activations return false.
    /// </summary>
    private bool bombActive;
    private Coroutine bombRoutine;

    [Header("Bomb (Legacy Input)")]
    [SerializeField] private float bombDurationSeconds = 2f;
    [SerializeField] private float bombRingIntervalSeconds = 0.01f;
    /// <summary>
    /// Degrees the cross turns per ring. Defaults of 2 s, 0.01 s and 5° give about 200 crosses (800
    /// bullets) and about 1000° of total turning.
    /// </summary>
    [SerializeField] private float bombAngleStepDeg = 5f;
    [SerializeField] private int bombBulletPower = 5;

    private bool warnedBombPrefabFallback;

    /// <summary>
    /// Set through SetMoveLocked. It stops HandleMove entirely, so facing changes stop too.
    /// </summary>
    private bool moveLocked;

    [Header("Jiki Sprite")]
    [SerializeField] private string jikiResourcesFolder = "Portraits/Alice/Jiki";
    [SerializeField] private float jikiFrameIntervalSeconds = 0.2f;

    /// <summary>
    /// Frames for each facing, loaded once in Awake. An array is empty when its frame 0 is missing.
    /// </summary>
    private Sprite[] jikiNeutralFrames;
    private Sprite[] jikiLeftFrames;
    private Sprite[] jikiRightFrames;
    private JikiFacing jikiFacing = JikiFacing.Neutral;
    private float jikiFrameTimer;
    private int jikiFrameIndex;

    [Header("Focus Hitbox Visual")]
    [SerializeField] private float hitboxBlinkCyclesPerSecond = 1f;
    [SerializeField] private float hitboxRotationSpeedDegPerSecond = 90f;
    [SerializeField, Range(0f, 1f)] private float hitboxMinAlpha = 0.78431374f;
    [SerializeField, Range(0f, 1f)] private float hitboxMaxAlpha = 1f;
    /// <summary>
    /// Accumulated rotation of the hitbox sprite. It is reset to 0 whenever the hitbox is hidden,
    /// so each showing starts unrotated.
    /// </summary>
    private float hitboxVisualAngle;

    [Header("Option Position Marker Visual")]
    [Tooltip("Resources フォルダからのパス（拡張子なし）。例: Portraits/Alice/Jiki/option_pos")]
    [SerializeField] private string optionPosSpriteResourcesPath = "Portraits/Alice/Jiki/option_pos";
    [Tooltip("マーカー画像の自転速度（度/秒）。左は反時計回り、右は時計回り。")]
    [SerializeField] private float optionPosMarkerSpinDegPerSecond = 240f;
    /// <summary>
    /// Desired world-space marker size; UpdateOptionPositionMarkers divides it by the player's
    /// scale.
    /// </summary>
    [SerializeField] private float optionPosMarkerScale = 1f;

    /// <summary>
    /// Each root is positioned in world space every LateUpdate with identity rotation, while its
    /// SpinVisual child pivot carries the spin. This keeps the position unaffected by rotation.
    /// </summary>
    private Transform optionLeftRoot;
    private Transform optionRightRoot;
    private Transform optionLeftSpinPivot;
    private Transform optionRightSpinPivot;
    private SpriteRenderer optionLeftSr;
    private SpriteRenderer optionRightSr;
    /// <summary>
    /// Grow without wrapping, left upward and right downward, at optionPosMarkerSpinDegPerSecond.
    /// </summary>
    private float optionMarkerSpinAngleLeftDeg;
    private float optionMarkerSpinAngleRightDeg;

    private enum JikiFacing
    {
        Neutral,
        Left,
        Right,
    }

    /// <summary>
    /// Resolves references before anything else uses them. The order matters: renderers first
    /// (marker sorting copies from them), then the camera, then frame loading, initial sprite,
    /// hidden hitbox and marker creation.
    /// </summary>
    private void Awake()
    {
        if (skill == null)
            skill = GetComponent<SkillBase>();
        if (playerHealth == null)
            playerHealth = GetComponent<PlayerHealth>();
        // 子 ImgCore を最優先（GetComponent<SpriteRenderer>() は GameObject 検索であり、ルートに付いていないと常に null になる）
        if (hitboxSpriteRenderer == null)
        {
            // transform.Find matches a direct child by name.
            var core = transform.Find("ImgCore");
            if (core != null)
                hitboxSpriteRenderer = core.GetComponent<SpriteRenderer>();
            if (hitboxSpriteRenderer == null)
                hitboxSpriteRenderer = GetComponent<SpriteRenderer>();
        }

        if (jikiSpriteRenderer == null)
        {
            var jiki = transform.Find("ImgJiki");
            if (jiki != null)
                jikiSpriteRenderer = jiki.GetComponent<SpriteRenderer>();
            // With no ImgJiki child, the ship frames draw on the hitbox renderer, so showing or
            // hiding the hitbox also affects the ship sprite.
            if (jikiSpriteRenderer == null)
                jikiSpriteRenderer = hitboxSpriteRenderer;
        }

        mainCamera = Camera.main;

        if (mainCamera != null)
        {
            // The viewport-to-world conversion in ClampToCameraView needs this depth to find the
            // visible edges at the player's plane.
            zDistance = Mathf.Abs(mainCamera.transform.position.z - transform.position.z);
        }
        else
        {
            Debug.LogWarning("[PlayerController] Main Camera が見つかりません。Clamp が効きません。");
        }

        LoadJikiSprites();
        ApplyCurrentJikiSprite(forceResetFrame: true);
        UpdateFocusHitboxVisual(forceHide: true);
        EnsureOptionPositionMarkers();
    }

    private void Update()
    {
        // During a blackout only the ship animation runs. The hitbox is forced hidden, marker spin
        // pauses, and no movement, shots or bombs happen.
        if (StageBlackoutInputLock.IsLocked)
        {
            TickJikiAnimation();
            UpdateFocusHitboxVisual(forceHide: true);
            return;
        }

        // Spin ticks before the dialogue check, so markers keep turning during dialogue and action
        // locks.
        TickOptionMarkerSpinAngles();

        if (DialogueMode.IsActive || PlayerActionLock.IsLocked)
        {
            // Dialogue中はセリフ操作と移動のみなので、弾発射/ボムを止める
            HandleMove();
            TickJikiAnimation();
            UpdateFocusHitboxVisual(forceHide: false);
            return;
        }

        // Moving before shooting makes bullets spawn from this frame's new position.
        HandleMove();
        HandleShot();
        HandleBomb();
        TickJikiAnimation();
        UpdateFocusHitboxVisual(forceHide: false);
    }

    /// <summary>
    /// Running after all Update calls lets the markers follow the player's final position for the
    /// frame. The blackout lock hides them instead of moving them.
    /// </summary>
    private void LateUpdate()
    {
        if (StageBlackoutInputLock.IsLocked)
        {
            UpdateOptionPositionMarkers(visible: false);
            return;
        }

        UpdateOptionPositionMarkers(visible: true);
    }

    /// <summary>
    /// Bomb input always spends a bomb from GameSession; other callers can use
    /// TryActivateBomb(false) for a free bomb.
    /// </summary>
    private void HandleBomb()
    {
        if (!InputConfig.IsBombDown())
            return;

        TryActivateBomb(consumeBomb: true);
    }

    /// <summary>
    /// Returns true only when a bomb actually starts. The checks run cheapest-first, and the prefab
    /// check comes before ConsumeBomb, so a missing prefab never spends a bomb.
    /// </summary>
    public bool TryActivateBomb(bool consumeBomb)
    {
        if (bombActive)
            return false;

        var prefab = GetBombBulletPrefabOrFallback();
        if (prefab == null)
            return false;

        if (consumeBomb && !GameSession.ConsumeBomb())
            return false;

        bombActive = true;

        // 無敵（PlayerHealth からも判定される）
        var inv = GetComponent<PlayerInvincibility>();
        // Invincibility is added on demand the first time a bomb fires and reused afterwards.
        if (inv == null)
            inv = gameObject.AddComponent<PlayerInvincibility>();
        inv.StartInvincible(Mathf.Max(0f, bombDurationSeconds));

        // Stops any leftover routine before starting a new one, so only one CoBombShot ever runs.
        if (bombRoutine != null)
            StopCoroutine(bombRoutine);
        bombRoutine = StartCoroutine(CoBombShot());
        return true;
    }

    /// <summary>
    /// Fires crosses on a fixed time interval for the bomb's duration, then clears bombActive. Both
    /// exit paths reset bombActive and bombRoutine so the next bomb can start.
    /// </summary>
    private System.Collections.IEnumerator CoBombShot()
    {
        float duration = Mathf.Max(0f, bombDurationSeconds);
        float interval = Mathf.Max(0.01f, bombRingIntervalSeconds);
        float stepDeg = bombAngleStepDeg;

        var prefab = GetBombBulletPrefabOrFallback();
        if (prefab == null)
        {
            bombActive = false;
            bombRoutine = null;
            yield break;
        }

        // 弾速は prefab 側を優先
        float spd = 12f;
        // Bullet speed comes from the prefab's Bullet component when present, floored at 0.01;
        // otherwise 12 is used.
        var prefabBullet = prefab.GetComponent<Bullet>();
        if (prefabBullet != null) spd = Mathf.Max(0.01f, prefabBullet.speed);

        float elapsed = 0f;
        float acc = 0f;
        float ang = 0f;

        // Elapsed time drives the duration, and a separate accumulator turns frame time into a
        // whole number of rings.
        while (elapsed < duration)
        {
            float dt = Time.deltaTime;
            elapsed += dt;
            acc += dt;

            // 一定間隔で十字弾（4方向）。1フレームあたり最大20回
            for (int count = 0; acc >= interval && count < 20; count++)
            {
                // Example with interval 0.01 and dt 0.0167: the first frame fires 1 cross and
                // leaves 0.0067; the next frame reaches 0.0234, fires 2 crosses and leaves 0.0034.
                // The 20-per-frame cap carries any excess into later frames.
                acc -= interval;
                SfxRuntime.Play("SE/player_bomb", 1f, 1f, 0.1f);
                FireBombCross(prefab, spd, ang);

                // Each ring rotates by stepDeg. The modulo keeps the angle inside (−360, 360)
                // without changing its direction.
                ang += stepDeg;
                if (ang >= 360f || ang <= -360f)
                    ang %= 360f;
            }

            yield return null;
        }

        bombActive = false;
        bombRoutine = null;
    }

    /// <summary>
    /// Builds four perpendicular directions from one angle. At 0°, a is up, b is down, c is left
    /// (up rotated 90° counterclockwise) and d is right.
    /// </summary>
    private void FireBombCross(GameObject prefab, float speed, float angleDeg)
    {
        if (prefab == null) return;

        Vector2 a = (Quaternion.Euler(0f, 0f, angleDeg) * Vector3.up).normalized;
        Vector2 b = -a; // 4方向にするため対向も発射
        Vector2 c = Quaternion.Euler(0f, 0f, 90f) * a; // 90度回転
        Vector2 d = -c;

        SpawnBombBullet(prefab, speed, a);
        SpawnBombBullet(prefab, speed, b);
        SpawnBombBullet(prefab, speed, c);
        SpawnBombBullet(prefab, speed, d);
    }

    /// <summary>
    /// Spawns one pooled bomb bullet at the player's center. A null from the pool skips that bullet
    /// silently.
    /// </summary>
    private void SpawnBombBullet(GameObject prefab, float speed, Vector2 dir)
    {
        var b = GameObjectPool.Spawn(prefab, transform.position, Quaternion.identity);
        if (b == null) return;
        var bullet = b.GetComponent<Bullet>();
        if (bullet != null)
        {
            bullet.power = bombBulletPower;
            bullet.ConfigureStraight(speed, dir);
        }

        // Rotation is applied even when the object has no Bullet component.
        ApplyBombBulletRotation(b.transform, dir);

        // 出会い頭に弾消去
        if (b.GetComponent<BombBulletEraser>() == null)
            b.AddComponent<BombBulletEraser>();
    }

    /// <summary>Bullet の方向パラメータは上方向(0,1)を基準に回転するため、見た目も同じ方向へ合わせる</summary>
    private static void ApplyBombBulletRotation(Transform t, Vector2 dir)
    {
        // Null and near-zero directions leave the rotation unchanged, since Atan2 of a zero vector
        // gives no usable heading.
        if (t == null)
            return;
        if (dir.sqrMagnitude < 0.0001f)
            return;

        // Atan2 measures from +X, and the sprite's forward is +Y, hence the −90. Direction (1,0)
        // gives −90° (facing right), and (0,1) gives 0°.
        float zDeg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        t.rotation = Quaternion.Euler(0f, 0f, zDeg);
    }

    /// <summary>
    /// Prefers the bomb prefab and falls back to bulletPrefab, which may also be null;
    /// TryActivateBomb then refuses to start.
    /// </summary>
    private GameObject GetBombBulletPrefabOrFallback()
    {
        if (bombBulletPrefab != null)
            return bombBulletPrefab;

        if (!warnedBombPrefabFallback)
        {
            warnedBombPrefabFallback = true;
            Debug.LogWarning("[PlayerController] bombBulletPrefab が未設定のため、bulletPrefab をボム弾に流用します。");
        }
        return bulletPrefab;
    }
    private void HandleMove()
    {
        if (moveLocked) return;

        // The vector is used exactly as InputConfig returns it; its length directly scales the
        // distance moved.
        Vector2 dir = InputConfig.GetMoveVector();
        UpdateJikiFacing(dir.x);

        float speed = InputConfig.IsFocusHeld() ? focusSpeed : normalSpeed;

        Vector3 pos = transform.position;
        // Example: dir (1,0), speed 5, dt 0.02 moves 0.1 units right before clamping.
        pos += (Vector3)(dir * speed * Time.deltaTime);

        // 判定/当たり判定にまで影響するため、カメラ枠でクランプ
        pos = ClampToCameraView(pos);

        transform.position = pos;
    }

    private void LoadJikiSprites()
    {
        jikiNeutralFrames = LoadJikiFrames("n");
        jikiLeftFrames = LoadJikiFrames("l");
        jikiRightFrames = LoadJikiFrames("r");
    }

    /// <summary>
    /// Loads folder/jiki_{key}_0, _1 and so on up to 16 frames, stopping at the first gap. If 0, 1
    /// and 2 exist but 3 does not, it returns 3 frames. If 0 is missing, it returns empty even when
    /// later frames exist.
    /// </summary>
    private Sprite[] LoadJikiFrames(string directionKey)
    {
        if (string.IsNullOrWhiteSpace(directionKey))
            return System.Array.Empty<Sprite>();

        string folder = string.IsNullOrWhiteSpace(jikiResourcesFolder)
            ? "Portraits/Alice/Jiki"
            : jikiResourcesFolder.Trim();

        // jiki_n_0, jiki_n_1 ... を存在する限り連番列挙
        const int maxFrames = 16;
        var list = new System.Collections.Generic.List<Sprite>(3);
        for (int i = 0; i < maxFrames; i++)
        {
            string path = $"{folder}/jiki_{directionKey}_{i}";
            Sprite s = Resources.Load<Sprite>(path);
            if (s == null)
            {
                // 連番の途中で切れたら終了
                if (i == 0)
                    return System.Array.Empty<Sprite>();
                break;
            }
            list.Add(s);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Builds the two marker hierarchies once. A root that has lost its pivot is destroyed and
    /// rebuilt. The early return checks only the left root.
    /// </summary>
    private void EnsureOptionPositionMarkers()
    {
        if (optionLeftRoot != null && optionLeftSpinPivot == null)
        {
            Destroy(optionLeftRoot.gameObject);
            optionLeftRoot = null;
            optionLeftSr = null;
        }
        if (optionRightRoot != null && optionRightSpinPivot == null)
        {
            Destroy(optionRightRoot.gameObject);
            optionRightRoot = null;
            optionRightSr = null;
        }

        if (optionLeftRoot != null)
            return;

        string path = string.IsNullOrWhiteSpace(optionPosSpriteResourcesPath)
            ? "Portraits/Alice/Jiki/option_pos"
            : optionPosSpriteResourcesPath.Trim();
        var sprite = Resources.Load<Sprite>(path);
        // Without the sprite no markers are created; the tick and update methods then return early
        // on their null checks.
        if (sprite == null)
        {
            Debug.LogWarning("[PlayerController] Option pos sprite not found: Resources/" + path);
            return;
        }

        optionLeftRoot = new GameObject("OptionPosLeft").transform;
        // Passing false keeps the local position at zero, so the marker starts at the player's
        // origin until LateUpdate places it.
        optionLeftRoot.SetParent(transform, false);
        optionLeftSpinPivot = new GameObject("SpinVisual").transform;
        optionLeftSpinPivot.SetParent(optionLeftRoot, false);
        optionLeftSpinPivot.localPosition = Vector3.zero;
        optionLeftSpinPivot.localRotation = Quaternion.identity;
        optionLeftSpinPivot.localScale = Vector3.one;
        optionLeftSr = optionLeftSpinPivot.gameObject.AddComponent<SpriteRenderer>();
        optionLeftSr.sprite = sprite;
        // Sorting is copied from the ship renderer resolved in Awake, so this must run after that
        // resolution.
        ApplyOptionMarkerSorting(optionLeftSr);

        optionRightRoot = new GameObject("OptionPosRight").transform;
        optionRightRoot.SetParent(transform, false);
        optionRightSpinPivot = new GameObject("SpinVisual").transform;
        optionRightSpinPivot.SetParent(optionRightRoot, false);
        optionRightSpinPivot.localPosition = Vector3.zero;
        optionRightSpinPivot.localRotation = Quaternion.identity;
        optionRightSpinPivot.localScale = Vector3.one;
        optionRightSr = optionRightSpinPivot.gameObject.AddComponent<SpriteRenderer>();
        optionRightSr.sprite = sprite;
        ApplyOptionMarkerSorting(optionRightSr);
    }

    /// <summary>自転角は Update のみ積算</summary>
    private void TickOptionMarkerSpinAngles()
    {
        if (optionLeftSpinPivot == null || optionRightSpinPivot == null)
            return;
        float w = optionPosMarkerSpinDegPerSecond;
        // A near-zero spin speed skips the accumulation entirely.
        if (Mathf.Abs(w) < 0.000001f)
            return;
        float dt = Time.deltaTime;
        // A positive Z angle turns counterclockwise, so the left marker spins counterclockwise and
        // the right one clockwise.
        optionMarkerSpinAngleLeftDeg += w * dt;
        optionMarkerSpinAngleRightDeg -= w * dt;
    }

    private void ApplyOptionMarkerSorting(SpriteRenderer sr)
    {
        if (sr == null) return;
        // Markers draw one order above the ship sprite (or the hitbox renderer when no ship
        // renderer exists), on the same sorting layer.
        var baseSr = jikiSpriteRenderer != null ? jikiSpriteRenderer : hitboxSpriteRenderer;
        if (baseSr != null)
        {
            sr.sortingLayerID = baseSr.sortingLayerID;
            sr.sortingOrder = baseSr.sortingOrder + 1;
        }
    }

    /// <summary>
    /// Uses the same origin and offsets as HandleShot's option bullets, so the markers track the
    /// live focus state.
    /// </summary>
    private void UpdateOptionPositionMarkers(bool visible)
    {
        if (optionLeftRoot == null || optionRightRoot == null || optionLeftSr == null || optionRightSr == null)
            return;
        if (optionLeftSpinPivot == null || optionRightSpinPivot == null)
            return;

        if (!visible)
        {
            optionLeftSr.enabled = false;
            optionRightSr.enabled = false;
            return;
        }

        float openX = InputConfig.IsFocusHeld() ? optionOffsetXFocus : optionOffsetXFast;
        float backY = optionBackOffsetY;
        Vector3 shipWorld = transform.position + new Vector3(shotOriginOffset.x, shotOriginOffset.y, 0f);
        Vector3 wL = shipWorld + new Vector3(-openX, -backY, 0f);
        Vector3 wR = shipWorld + new Vector3(openX, -backY, 0f);
        // World positions with identity rotation keep the markers upright whatever the player's
        // own rotation is.
        optionLeftRoot.SetPositionAndRotation(wL, Quaternion.identity);
        optionRightRoot.SetPositionAndRotation(wR, Quaternion.identity);
        optionLeftSpinPivot.localRotation = Quaternion.Euler(0f, 0f, optionMarkerSpinAngleLeftDeg);
        optionRightSpinPivot.localRotation = Quaternion.Euler(0f, 0f, optionMarkerSpinAngleRightDeg);
        // Compensates for the parent's scale: lossyScale.x of 2 and a marker scale of 1 give a
        // local scale of 0.5, which is 1 in world space. Only the X scale is used for all three
        // axes.
        float markerScale = Mathf.Max(0.0001f, optionPosMarkerScale);
        float parentScaleX = Mathf.Abs(transform.lossyScale.x);
        if (parentScaleX < 0.00001f)
            parentScaleX = 1f;
        float localScale = markerScale / parentScaleX;
        optionLeftRoot.localScale = Vector3.one * localScale;
        optionRightRoot.localScale = Vector3.one * localScale;
        optionLeftSr.enabled = true;
        optionRightSr.enabled = true;
    }

    private void UpdateJikiFacing(float moveX)
    {
        JikiFacing next = JikiFacing.Neutral;
        // A ±0.01 dead zone keeps tiny stick drift from flipping the facing.
        if (moveX > 0.01f) next = JikiFacing.Right;
        else if (moveX < -0.01f) next = JikiFacing.Left;

        // Returning on an unchanged facing avoids restarting the animation at frame 0 every frame.
        if (jikiFacing == next)
            return;

        jikiFacing = next;
        ApplyCurrentJikiSprite(forceResetFrame: true);
    }

    private void TickJikiAnimation()
    {
        if (jikiSpriteRenderer == null)
            return;

        Sprite[] frames = GetCurrentJikiFrames();
        if (frames == null || frames.Length == 0)
            return;

        // A single frame needs no timer; the sprite is assigned only when it differs.
        if (frames.Length == 1)
        {
            if (jikiSpriteRenderer.sprite != frames[0])
                jikiSpriteRenderer.sprite = frames[0];
            return;
        }

        jikiFrameTimer += Time.deltaTime;
        float interval = Mathf.Max(0.01f, jikiFrameIntervalSeconds);
        // The while loop catches up after long frames: with an interval of 0.2 and a timer of
        // 0.45, it advances 2 frames and keeps 0.05.
        while (jikiFrameTimer >= interval)
        {
            jikiFrameTimer -= interval;
            jikiFrameIndex = (jikiFrameIndex + 1) % frames.Length;
            jikiSpriteRenderer.sprite = frames[jikiFrameIndex];
        }
    }

    /// <summary>
    /// Without a reset, the index is clamped because the frame arrays for different facings may
    /// differ in length.
    /// </summary>
    private void ApplyCurrentJikiSprite(bool forceResetFrame)
    {
        if (jikiSpriteRenderer == null)
            return;

        Sprite[] frames = GetCurrentJikiFrames();
        if (frames == null || frames.Length == 0)
            return;

        if (forceResetFrame)
        {
            jikiFrameIndex = 0;
            jikiFrameTimer = 0f;
        }
        else
        {
            jikiFrameIndex = Mathf.Clamp(jikiFrameIndex, 0, frames.Length - 1);
        }

        jikiSpriteRenderer.sprite = frames[jikiFrameIndex];
    }

    /// <summary>
    /// A facing with no frames borrows the neutral set, which may itself be empty; callers check
    /// for that.
    /// </summary>
    private Sprite[] GetCurrentJikiFrames()
    {
        Sprite[] selected = jikiFacing switch
        {
            JikiFacing.Left => jikiLeftFrames,
            JikiFacing.Right => jikiRightFrames,
            _ => jikiNeutralFrames,
        };

        if (selected != null && selected.Length > 0)
            return selected;

        // 欠落時は neutral で補う
        return jikiNeutralFrames;
    }

    /// <summary>
    /// 低速移動（Focus）中は当たり判定視認。
    /// ImgCore の濃淡点滅と自転を行う。
    /// </summary>
    private void UpdateFocusHitboxVisual(bool forceHide = false)
    {
        if (hitboxSpriteRenderer == null)
            return;

        // forceHide wins over focus input, which is how the blackout branch and Awake keep the
        // hitbox hidden.
        bool show = !forceHide && InputConfig.IsFocusHeld();
        hitboxSpriteRenderer.enabled = show;

        if (!show)
        {
            hitboxVisualAngle = 0f;
            hitboxSpriteRenderer.transform.localRotation = Quaternion.identity;
            return;
        }

        // 濃淡点滅
        float t = (Mathf.Sin(Time.time * Mathf.Max(0.01f, hitboxBlinkCyclesPerSecond) * Mathf.PI * 2f) + 1f) * 0.5f;
        // The sine wave is mapped to 0..1. At 1 Hz, Time.time 0.25 gives t=1 (max alpha) and 0.75
        // gives t=0 (min alpha).
        float a = Mathf.Lerp(hitboxMinAlpha, hitboxMaxAlpha, t);
        // Color is a struct, so it is copied, edited and written back.
        Color c = hitboxSpriteRenderer.color;
        c.a = a;
        hitboxSpriteRenderer.color = c;

        // 自転
        hitboxVisualAngle += hitboxRotationSpeedDegPerSecond * Time.deltaTime;
        // The modulo keeps the angle bounded during long focus holds.
        if (hitboxVisualAngle >= 360f || hitboxVisualAngle <= -360f)
            hitboxVisualAngle %= 360f;
        hitboxSpriteRenderer.transform.localRotation = Quaternion.Euler(0f, 0f, hitboxVisualAngle);
    }

    /// <summary>
    /// Lets other code freeze movement while shooting and bombing continue.
    /// </summary>
    public void SetMoveLocked(bool locked)
    {
        moveLocked = locked;
    }
    /// <summary>
    /// Viewport corners (0,0) and (1,1) at zDistance give the visible world rectangle. For example,
    /// bl.x=−5, tr.x=5 and marginX=0.5 limit x to [−4.5, 4.5]. Without a camera, the position
    /// passes through unchanged.
    /// </summary>
    private Vector3 ClampToCameraView(Vector3 pos)
    {
        if (mainCamera == null)
            return pos;

        Vector3 bl = mainCamera.ViewportToWorldPoint(new Vector3(0f, 0f, zDistance));
        Vector3 tr = mainCamera.ViewportToWorldPoint(new Vector3(1f, 1f, zDistance));

        pos.x = Mathf.Clamp(pos.x, bl.x + marginX, tr.x - marginX);
        pos.y = Mathf.Clamp(pos.y, bl.y + marginY, tr.y - marginY);

        return pos;
    }

    private void HandleShot()
    {
        // Counting down before the input check means that, after a pause longer than the interval,
        // a new press fires immediately.
        shotTimer -= Time.deltaTime;

        if (!InputConfig.IsShotHeld())
            return;

        if (shotTimer > 0f)
            return;

        // The shot sound plays once per volley, not once per bullet.
        SfxRuntime.PlayPlayerShot();

        bool focus = InputConfig.IsFocusHeld();

        // 量産弾の再生成不良を避けるため、位置は Spawn 時の position 引数だけに渡す（Transform.position 代入は使わない）
        Vector3 shootPos = transform.position + new Vector3(shotOriginOffset.x, shotOriginOffset.y, 0f);
        float speed = 12f;

        // The main prefab's speed, or 12 if it has no Bullet component, is used for option bullets
        // as well.
        if (bulletPrefab != null)
        {
            var probe = bulletPrefab.GetComponent<Bullet>();
            if (probe != null) speed = probe.speed;
        }

        {
            int n = 1;
            for (int i = 0; i < n; i++)
            {
                float centerX = 0f;
                Vector3 center = shootPos + new Vector3(centerX, 0f, 0f);

                // メイン連射（上方向のみ：オプションは別で扇状発射）
                SpawnStraight(bulletPrefab, center + new Vector3(-mainShotDualOffsetX, 0f, 0f), speed, Vector2.up, mainBulletPower);
                SpawnStraight(bulletPrefab, center + new Vector3(mainShotDualOffsetX, 0f, 0f), speed, Vector2.up, mainBulletPower);

                // オプション：高速=扇状5発 / 低速=角度半分の5発（左右それぞれ）
                float openX = focus ? optionOffsetXFocus : optionOffsetXFast;
                // Both option origins sit mirrored left and right of the center and backY below
                // it, matching the marker positions.
                float backY = optionBackOffsetY;
                Vector3 optionPosL = center + new Vector3(-openX, -backY, 0f);
                Vector3 optionPosR = center + new Vector3(openX, -backY, 0f);

                // Focus mode narrows the fan to half the angles; fast mode uses the full angles.
                if (focus)
                {
                    SpawnOptionFanHalfAngle(optionPosL, speed);
                    SpawnOptionFanHalfAngle(optionPosR, speed);
                }
                else
                {
                    SpawnOptionFan(optionPosL, speed);
                    SpawnOptionFan(optionPosR, speed);
                }
            }
        }

        // Assigning the interval rather than adding it drops any overshoot below zero, so the real
        // rate rounds up to whole frames.
        shotTimer = shotInterval;
    }

    /// <summary>
    /// A null prefab or a null pool result skips the bullet. The position is passed only through
    /// Spawn.
    /// </summary>
    private void SpawnStraight(GameObject prefab, Vector3 position, float speed, Vector2 dir, int power)
    {
        if (prefab == null) return;

        var b = GameObjectPool.Spawn(prefab, position, Quaternion.identity);
        if (b == null) return;
        var bullet = b.GetComponent<Bullet>();
        if (bullet != null)
        {
            bullet.power = power;
            bullet.ConfigureStraight(speed, dir);
        }
    }

    /// <summary>
    /// オプション：高速時に扇状5発（左右対称）
    /// </summary>
    private void SpawnOptionFan(Vector3 origin, float speed)
    {
        // Five bullets from one origin: straight up plus mirrored pairs at the two fan angles.
        float fanAngle1 = Mathf.Abs(optionFanAngle1);
        float fanAngle2 = Mathf.Abs(optionFanAngle2);

        // May return null when bulletPrefab is also unset; SpawnStraight then spawns nothing.
        var opt = GetOptionBulletPrefabOrFallback();
        // 合計 5発：0°, +fanAngle1, -fanAngle1, +fanAngle2, -fanAngle2（左右対称）
        SpawnStraight(opt, origin, speed, Vector2.up, optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(fanAngle1), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(-fanAngle1), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(fanAngle2), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(-fanAngle2), optionBulletPower);
    }

    private void SpawnOptionFanHalfAngle(Vector3 origin, float speed)
    {
        // 角度を半分にする（±fanAngle1/2, ±fanAngle2/2）
        float fanAngle1 = Mathf.Abs(optionFanAngle1) * 0.5f;
        // Halving happens after taking the absolute value, so 20 and −20 both give ±10.
        float fanAngle2 = Mathf.Abs(optionFanAngle2) * 0.5f;

        var opt = GetOptionBulletPrefabOrFallback();
        SpawnStraight(opt, origin, speed, Vector2.up, optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(fanAngle1), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(-fanAngle1), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(fanAngle2), optionBulletPower);
        SpawnStraight(opt, origin, speed, RotateUpDeg(-fanAngle2), optionBulletPower);
    }

    /// <summary>
    /// Prefers the dedicated option prefab, otherwise reuses bulletPrefab, and logs the fallback
    /// once.
    /// </summary>
    private GameObject GetOptionBulletPrefabOrFallback()
    {
        if (optionBulletPrefab != null)
            return optionBulletPrefab;

        if (!warnedOptionPrefabFallback)
        {
            warnedOptionPrefabFallback = true;
            Debug.LogWarning("[PlayerController] optionBulletPrefab が未設定のため、bulletPrefab をオプション弾に流用します。OptionBullet.prefab を作成/設定してください。");
        }
        return bulletPrefab;
    }

    /// <summary>
    /// Positive angles turn counterclockwise from up: 90 gives (−1,0), and 30 gives about (−0.5,
    /// 0.866).
    /// </summary>
    private static Vector2 RotateUpDeg(float deg)
    {
        // 上方向(0,1)を指定角度(度)だけ回転
        return (Vector2)(Quaternion.Euler(0f, 0f, deg) * Vector3.up);
    }
}
