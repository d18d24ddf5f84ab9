/*
 * Runs a boss spell that keeps firing bursts of bullets in random directions and repeatedly opens
 * a black hole at a random screen corner that pulls those bullets in. Tick keeps one Runtime per
 * origin. Each frame it fires a burst when the shot timer runs out, drops dead bullets, tweens the
 * indicator size, then advances a phase cycle: wait, grow the indicator, attract, shrink, cool
 * down, and grow again. Each bullet's movement is handed to a Stage4AttractableBullet, which the
 * phase changes switch on or off. The runtime map and the sprite cache live on the asset itself,
 * so every boss using the asset shares them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stage4 Spell 1（仮）:
/// - Boss(Origin)からshootInterval毎にshootCount発を、全方位(0..360°)のランダムな方向へ発射
/// - ひとつのSpell終了(OnPhaseEnd)までブラックホールが繰り返し発動:
///   警告表示(拡大) → 引力開始 → 数秒後に引力終了 → 警告を縮小してOut → 待機…
/// - 引力は重力ではないので「加速度」で引き寄せ、maxSpeedでクランプ、killRadius内で弾をDespawn
/// - ブラックホールの規定位置は画面の四隅（ランダム）
/// </summary>
[CreateAssetMenu(menuName = "Boss/Patterns/Stage4/Spell 1")]
public sealed class Stage4_1_SpellPattern : BulletPattern, IBossPhaseLifecycle
{
    [Header("Shoot")]
    [SerializeField] private float shootInterval = 0.2f;
    [SerializeField] private int shootCount = 3;
    [SerializeField] private float bulletSpeed = 3.0f;

    /// <summary>
    /// Phases run in declaration order, and Cooldown loops back to IndicatorIn, so WaitBeforeFirst
    /// happens only once per runtime.
    /// </summary>
    private enum GravityPhase
    {
        WaitBeforeFirst,
        IndicatorIn,
        Attracting,
        IndicatorOut,
        Cooldown
    }

    [Header("Gravity Timing")]
    [SerializeField] private float firstGravityDelay = 4.0f;
    [SerializeField] private float gravityDuration = 4.0f;
    [SerializeField] private float gravityCooldown = 4.0f;

    [Header("Gravity Force")]
    [Tooltip("吸引の加速度（units/s^2）")]
    [SerializeField] private float attractAccel = 1.0f;
    [Tooltip("吸引中の最大速度（units/s）")]
    [SerializeField] private float attractMaxSpeed = 3.0f;

    [Tooltip("この半径以内に入った弾は消滅")]
    [SerializeField] private float killRadius = 1.0f;

    [Header("Indicator")]
    [Tooltip("Resources.Load のSpriteパス（拡張子なし）。例: Prefabs/BossBullets/stage4_shot_blackhole")]
    [SerializeField] private string indicatorSpritePath = "Prefabs/BossBullets/stage4_shot_blackhole";
    [Tooltip("四隅が画面端すぎると見切れるので少し内側に寄せる（Viewport 0..1）")]
    [SerializeField] private float cornerInsetViewport = 0.04f;
    [Tooltip("Indicatorのsorting order（大きいほど前）")]
    [SerializeField] private int indicatorSortingOrder = 5000;
    [SerializeField] private float indicatorScale = 1.0f;
    [Tooltip("引力開始前/解除後のサイズ演出時間（秒）")]
    [SerializeField] private float indicatorTweenSeconds = 0.5f;
    [Tooltip("最小サイズ（10% = 0.1）")]
    [SerializeField] private float indicatorMinScaleFactor = 0.1f;

    /// <summary>
    /// phaseTimer counts down the seconds left in the current phase. lastCornerIndex is -1 until
    /// the first corner is picked.
    /// </summary>
    private sealed class Runtime
    {
        public GravityPhase phase;
        public float phaseTimer;
        public float shootTimer;

        public bool attractionActive;
        public Vector3 targetWorld;

        public Camera cam;
        public GameObject indicatorRoot;
        public SpriteRenderer indicatorSr;
        public int lastCornerIndex = -1;

        public readonly List<Stage4AttractableBullet> bullets = new List<Stage4AttractableBullet>(64);
    }

    /// <summary>
    /// Keyed by origin.GetInstanceID() so that several origins sharing this asset each get their
    /// own timers, indicator and bullet list.
    /// </summary>
    private readonly Dictionary<int, Runtime> runtimeByOriginId = new Dictionary<int, Runtime>(4);
    private Sprite cachedIndicatorSprite;
    private string cachedIndicatorSpriteKey;

    public override void ResetState(ref PatternState state)
    {
        base.ResetState(ref state);
        // Forgets every runtime, so the next Tick restarts each origin at WaitBeforeFirst with a
        // fresh first delay.
        runtimeByOriginId.Clear();
    }

    public void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Loads the sprite ahead of time so the first Tick does not have to.
        EnsureIndicatorSpriteLoaded();
    }

    public void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row)
    {
        // Destroys each indicator and stops tracking bullets, but the bullets themselves are left
        // in the scene.
        foreach (var kv in runtimeByOriginId)
        {
            var r = kv.Value;
            if (r == null) continue;
            if (r.indicatorRoot != null) Destroy(r.indicatorRoot);
            r.bullets.Clear();
        }
        runtimeByOriginId.Clear();
    }

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null) return;

        int key = origin.GetInstanceID();
        // A new runtime starts with shootTimer 0, so it fires on its first frame with a positive
        // deltaTime.
        if (!runtimeByOriginId.TryGetValue(key, out var r) || r == null)
        {
            r = new Runtime
            {
                phase = GravityPhase.WaitBeforeFirst,
                phaseTimer = Mathf.Max(0f, firstGravityDelay),
                shootTimer = 0f
            };
            runtimeByOriginId[key] = r;
        }

        if (r.cam == null) r.cam = Camera.main;
        // With no main camera nothing runs, not even shooting, because corner placement needs a
        // camera.
        if (r.cam == null) return;

        // If the sprite cannot be loaded, no indicator is created and the pattern runs without
        // one; the scale and SetActive calls below check for null.
        EnsureIndicator(r, origin.position.z);

        float dt = Time.deltaTime;
        // A zero deltaTime, such as while paused, freezes shooting and the phase cycle.
        if (dt <= 0f) return;

        // shoot loop
        r.shootTimer -= dt;
        if (r.shootTimer <= 0f)
        {
            // With the defaults of 0.2 s and 3 shots, this gives 15 bullets per second. The 0.01
            // floor keeps the timer positive; at most one burst fires per frame.
            r.shootTimer = Mathf.Max(0.01f, shootInterval);
            FireBurst(emitter, origin.position, r);
        }

        // Bullet cleanup
        for (int i = r.bullets.Count - 1; i >= 0; i--)
        {
            var b = r.bullets[i];
            if (b == null || !b.gameObject.activeInHierarchy)
                r.bullets.RemoveAt(i);
        }

        // Size tween (2フェーズ中だけ)
        if (r.indicatorRoot != null && r.indicatorRoot.activeSelf)
        {
            if (r.phase == GravityPhase.IndicatorIn)
            {
                float seconds = Mathf.Max(0.0001f, indicatorTweenSeconds);
                // u rises from 0 to 1 as phaseTimer counts down over the tween time. For example,
                // with 0.5 s and 0.25 s left, u is 0.5, eased to 0.5, giving a factor of Lerp(0.1,
                // 1, 0.5) = 0.55 of indicatorScale.
                float u = 1f - Mathf.Clamp01(r.phaseTimer / seconds);
                ApplyIndicatorScale(r, Ease01(u));
            }
            else if (r.phase == GravityPhase.IndicatorOut)
            {
                float seconds = Mathf.Max(0.0001f, indicatorTweenSeconds);
                float u = 1f - Mathf.Clamp01(r.phaseTimer / seconds);
                // Same timing, but inverted so the indicator shrinks from full size back to the
                // minimum.
                ApplyIndicatorScale(r, 1f - Ease01(u));
            }
        }

        // phase timing
        r.phaseTimer -= dt;
        // When a phase expires, its overshoot is discarded because the next phase timer is set
        // fresh rather than added to.
        if (r.phaseTimer > 0f) return;

        // With the defaults, the first pull starts after 4 + 0.5 s, and then one cycle takes 4 s
        // of pull, 0.5 s shrink, 4 s cooldown and 0.5 s grow, which is 9 s.
        switch (r.phase)
        {
            case GravityPhase.WaitBeforeFirst:
                StartIndicatorIn(r, origin.position.z);
                r.phase = GravityPhase.IndicatorIn;
                r.phaseTimer = Mathf.Max(0.01f, indicatorTweenSeconds);
                break;

            case GravityPhase.IndicatorIn:
                StartGravityNow(r, origin.position.z);
                r.phase = GravityPhase.Attracting;
                r.phaseTimer = Mathf.Max(0.01f, gravityDuration);
                break;

            case GravityPhase.Attracting:
                StopGravityKeepIndicator(r);
                r.phase = GravityPhase.IndicatorOut;
                r.phaseTimer = Mathf.Max(0.01f, indicatorTweenSeconds);
                break;

            case GravityPhase.IndicatorOut:
                if (r.indicatorRoot != null) r.indicatorRoot.SetActive(false);
                r.phase = GravityPhase.Cooldown;
                r.phaseTimer = Mathf.Max(0.01f, gravityCooldown);
                break;

            case GravityPhase.Cooldown:
                StartIndicatorIn(r, origin.position.z);
                r.phase = GravityPhase.IndicatorIn;
                r.phaseTimer = Mathf.Max(0.01f, indicatorTweenSeconds);
                break;
        }
    }

    private void FireBurst(BulletEmitter emitter, Vector3 bossPos, Runtime r)
    {
        // Limits a burst to between 0 and 200 bullets.
        int count = Mathf.Clamp(shootCount, 0, 200);
        if (count <= 0) return;

        float speed = Mathf.Max(0.01f, bulletSpeed);

        // 全方位 0..360° を等確率で選ぶ
        for (int i = 0; i < count; i++)
        {
            float ang = Random.Range(0f, 360f);
            // Rotating up about z measures the angle counterclockwise from up. For example, 90°
            // gives (-1, 0), which points left.
            Vector2 dir = (Quaternion.Euler(0f, 0f, ang) * Vector3.up).normalized;
            var b = emitter.FireBullet(bossPos, dir, speed);
            if (b == null) continue;

            // BulletEmitterの速度上書きを止め、RBで等速＋引力加速
            b.enabled = false;

            var ab = b.GetComponent<Stage4AttractableBullet>();
            // Reuses the component if the bullet already has one.
            if (ab == null) ab = b.gameObject.AddComponent<Stage4AttractableBullet>();
            ab.enabled = true;

            // Starts the bullet at a constant velocity of direction times speed, before any pull.
            ab.Initialize(dir * speed);

            // 引力が発動中の場合に生成した弾は最初から引力を掛ける
            if (r.attractionActive)
                ab.SetAttraction(true, r.targetWorld, attractAccel, attractMaxSpeed, killRadius);

            // Tracked so that later phase changes reach this bullet too.
            r.bullets.Add(ab);
        }
    }

    /// <summary>
    /// Places the indicator at a new corner at minimum size. attractionActive is false when the
    /// method returns, so bullets fired while it grows are not pulled.
    /// </summary>
    private void StartIndicatorIn(Runtime r, float zPlane)
    {
        r.targetWorld = PickCornerWorld(r, zPlane);
        r.attractionActive = true;

        if (r.indicatorRoot != null)
        {
            r.indicatorRoot.transform.position = r.targetWorld;
            r.indicatorRoot.SetActive(true);
            ApplyIndicatorScale(r, 0f);
        }

        // この時点ではまだ引力しない
        r.attractionActive = false;
    }

    /// <summary>
    /// Switches every tracked bullet to pull toward the same target. Bullets fired later pick it up
    /// in FireBurst.
    /// </summary>
    private void StartGravityNow(Runtime r, float zPlane)
    {
        r.attractionActive = true;

        for (int i = 0; i < r.bullets.Count; i++)
        {
            var b = r.bullets[i];
            if (b == null) continue;
            b.SetAttraction(true, r.targetWorld, attractAccel, attractMaxSpeed, killRadius);
        }
    }

    private void StopGravityKeepIndicator(Runtime r)
    {
        r.attractionActive = false;

        // 引力を止めても既に吸い込まれていた弾は戻さない（要件）
        for (int i = 0; i < r.bullets.Count; i++)
        {
            var b = r.bullets[i];
            if (b == null) continue;
            // Passes an acceleration of 0 along with the off flag.
            b.SetAttraction(false, r.targetWorld, 0f, attractMaxSpeed, killRadius);
        }
    }

    private Vector3 PickCornerWorld(Runtime r, float zPlane)
    {
        // If the pick matches the last corner, adding 1 to 3 modulo 4 always gives a different
        // corner. For example, if the last corner was 2, the result is 3, 0 or 1.
        int pick = Random.Range(0, 4);
        if (r.lastCornerIndex >= 0 && pick == r.lastCornerIndex)
            pick = (pick + Random.Range(1, 4)) % 4;
        r.lastCornerIndex = pick;

        float inset = Mathf.Clamp01(cornerInsetViewport);
        // Corner mapping: 0 is top-left, 1 top-right, 2 bottom-left, 3 bottom-right. With an inset
        // of 0.04, corner 1 lands at viewport (0.96, 0.96).
        float vx = (pick == 1 || pick == 3) ? (1f - inset) : (0f + inset);
        float vy = (pick == 0 || pick == 1) ? (1f - inset) : (0f + inset);

        // The depth is measured from the camera to the bullets' z plane, so the viewport point
        // maps onto that plane. z is then written back exactly.
        float zDist = zPlane - r.cam.transform.position.z;
        Vector3 wp = r.cam.ViewportToWorldPoint(new Vector3(vx, vy, zDist));
        wp.z = zPlane;
        return wp;
    }

    private void EnsureIndicator(Runtime r, float zPlane)
    {
        // Created once per runtime and kept until OnPhaseEnd destroys it.
        if (r.indicatorRoot != null) return;

        // Resourcesから画像を読み込む
        EnsureIndicatorSpriteLoaded();
        var sprite = cachedIndicatorSprite;
        if (sprite == null)
        {
            Debug.LogWarning($"[Stage4_1_SpellPattern] Indicator sprite not found. Resources/{indicatorSpritePath}");
            return;
        }

        var go = new GameObject("Stage4_1_Spell1_BlackholeIndicator");
        // Stays hidden until the first IndicatorIn activates it.
        go.SetActive(false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = indicatorSortingOrder;
        go.transform.position = new Vector3(0f, 0f, zPlane);
        float s = Mathf.Max(0.01f, indicatorScale);
        go.transform.localScale = new Vector3(s, s, 1f);

        r.indicatorRoot = go;
        r.indicatorSr = sr;
    }

    private void EnsureIndicatorSpriteLoaded()
    {
        // A null or blank path loads nothing and leaves the cache as it is.
        string key = indicatorSpritePath != null ? indicatorSpritePath.Trim() : "";
        if (string.IsNullOrEmpty(key)) return;
        // Reloads only when the trimmed path changes or the last load found nothing.
        if (cachedIndicatorSprite != null && cachedIndicatorSpriteKey == key) return;

        cachedIndicatorSpriteKey = key;
        cachedIndicatorSprite = Resources.Load<Sprite>(key);
    }

    private void ApplyIndicatorScale(Runtime r, float u01)
    {
        if (r == null || r.indicatorRoot == null) return;

        // 0..1: 10%..100%
        float minF = Mathf.Clamp(indicatorMinScaleFactor, 0.01f, 1f);
        float factor = Mathf.Lerp(minF, 1f, Mathf.Clamp01(u01));

        float s = Mathf.Max(0.01f, indicatorScale) * factor;
        r.indicatorRoot.transform.localScale = new Vector3(s, s, 1f);
    }

    private static float Ease01(float u)
    {
        u = Mathf.Clamp01(u);
        // Computes 3u² − 2u³. For example, u = 0.25 gives 0.15625, so the motion starts and ends
        // slowly.
        return u * u * (3f - 2f * u); // smoothstep
    }
}
