/*
 * Turns a single boss object into a pair of on-screen characters. It builds two child objects,
 * each with a sprite loaded from Resources, its own trigger hitbox and an emit point, and it hides
 * the root's own sprite. Static entry points attach and build the rig. The slide-out and slide-in
 * cutscenes run as coroutines started on the spell-card controller and animate only the twins'
 * local positions. While any cutscene runs, a depth counter raises BlocksBossPatternFire, and each
 * coroutine releases it in a finally block so that early exits still lower it.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// エクストラ5（桜&雪）: <see cref="StgBoss"/> の下に左右2人の見た目＋各自ヒットボックス。
/// </summary>
[DisallowMultipleComponent]
public sealed class ExStage5TwinBossRig : MonoBehaviour
{
    [Header("Resources (no ext)")]
    [SerializeField] private string sakuraSpritePath = "Portraits/Bosses/sakura";
    [SerializeField] private string yukinoSpritePath = "Portraits/Bosses/yukino";

    [Header("Layout (local)")]
    [SerializeField] private Vector2 sakuraLocalPos = new Vector2(-0.9f, 0f);
    [SerializeField] private Vector2 yukinoLocalPos = new Vector2(0.9f, 0f);

    /// <summary>
    /// Applied to each twin's local scale, floored at 0.01 in CreateOne.
    /// </summary>
    [SerializeField] private float spriteScale = 1f;

    [Header("Hitbox")]
    [SerializeField] private float hitboxRadius = 0.6f;

    [Header("Cutscenes (local Y / world)")]
    [Tooltip("1人が画面上へ退場するときのローカルY移動量（ボス親のスケールの影響を受ける）")]
    [SerializeField] private float withdrawLocalY = 5.5f;
    [SerializeField] private float withdrawSeconds = 1.05f;
    [Tooltip("相手が上から登場するときのローカルYオフセット（ホームより上から）")]
    [SerializeField] private float enterFromAboveLocalY = 4.75f;
    [SerializeField] private float enterFromAboveSeconds = 1.05f;

    private GameObject sakuraRoot;
    private GameObject yukinoRoot;
    private Transform sakuraEmitPoint;
    private Transform yukinoEmitPoint;
    /// <summary>
    /// Counts running cutscenes; overlapping ones each push, so fire stays blocked until the last
    /// one pops.
    /// </summary>
    private int patternMovementBlockDepth;

    public Transform SakuraRoot => sakuraRoot != null ? sakuraRoot.transform : null;
    public Transform YukinoRoot => yukinoRoot != null ? yukinoRoot.transform : null;
    public Transform SakuraEmitPoint => sakuraEmitPoint;
    public Transform YukinoEmitPoint => yukinoEmitPoint;

    /// <summary>退場・登場演出中は <see cref="BossPatternRunner"/> の発射を止め、ドライバー側の移動上書きも抑止する。</summary>
    public bool BlocksBossPatternFire => patternMovementBlockDepth > 0;

    private void PushPatternMovementBlock()
    {
        patternMovementBlockDepth++;
    }

    private void PopPatternMovementBlock()
    {
        // Floored at zero so that an unmatched pop cannot leave a negative depth, which a later
        // push would then fail to lift above zero.
        patternMovementBlockDepth = Mathf.Max(0, patternMovementBlockDepth - 1);
    }

    /// <summary>
    /// Adds the rig when it is absent and always builds the twins, so callers get a ready rig, or
    /// null for a null root.
    /// </summary>
    public static ExStage5TwinBossRig EnsureOn(GameObject bossRoot)
    {
        if (bossRoot == null) return null;
        var rig = bossRoot.GetComponent<ExStage5TwinBossRig>();
        if (rig == null) rig = bossRoot.AddComponent<ExStage5TwinBossRig>();
        rig.EnsureBuilt();
        return rig;
    }

    /// <summary>
    /// ステージボス登場演出中: 直前の退場（桜だけ上へ引く等）や停止で座標・表示が残らないよう毎回リセット。
    /// Stage5 / Extra5 の RunBossIntroAndResumeCo 直前に呼ぶ。
    /// </summary>
    public static void PrepareForStageBossEntrance(GameObject bossRoot)
    {
        ExStage5TwinBossRig rig = EnsureOn(bossRoot);
        if (rig == null) return;
        rig.ResetTwinLayoutToBaseline();
        rig.SetVisible(true, true);
    }

    public void SetVisible(bool sakura, bool yukino)
    {
        EnsureBuilt();
        // SetActive toggles whole twins, so sprite, collider and emit point are hidden together.
        if (sakuraRoot != null) sakuraRoot.SetActive(sakura);
        if (yukinoRoot != null) yukinoRoot.SetActive(yukino);
    }

    /// <summary>
    /// 演出途中の中断や直前のコルーチン後始末で local 座標だけズレると、次の <see cref="SetVisible"/> が true のときそのまま表示され「中央に2人重なる」見え方になる。セッション開始時に左右ホームへ戻す。
    /// </summary>
    public void ResetTwinLayoutToBaseline()
    {
        EnsureBuilt();
        ApplyBaselineLocalPositions();
    }

    /// <summary>
    /// カード切替の新ターン開始前に 1人だけ上から退場する演出（もう1人は表示したまま）。
    /// <paramref name="ctrl"/> は MonoBehaviour の StartCoroutine 用。
    /// </summary>
    public void PlayYukinoWithdrawUp(BossSpellCardController ctrl)
    {
        if (ctrl == null) return;
        // The coroutine is owned by ctrl rather than by this component.
        ctrl.StartCoroutine(CoYukinoWithdrawUp(ctrl));
    }

    /// <summary>スライド1: 桜が上へ退場 → スライド2: 雪がホームへ登場（ボス想定合計≒退場+登場秒）。</summary>
    public void PlaySakuraWithdrawThenYukinoEnter(BossSpellCardController ctrl)
    {
        if (ctrl == null) return;
        ctrl.StartCoroutine(CoSakuraWithdrawThenYukinoEnter(ctrl));
    }

    /// <summary>カード割り込み終了後: 雪はホーム位置に表示 → 桜が上から合流（合計≒登場秒）。</summary>
    public void PlaySakuraJoinFromTopForFinale(BossSpellCardController ctrl)
    {
        if (ctrl == null) return;
        ctrl.StartCoroutine(CoSakuraJoinFromTopForFinale(ctrl));
    }

    public void EnsureBuilt()
    {
        // Fast path: everything exists, so it only disables the root sprite again.
        if (sakuraRoot != null && yukinoRoot != null && sakuraEmitPoint != null && yukinoEmitPoint != null)
        {
            HideRootBossDotSprite();
            return;
        }

        // Only missing twins are created; an existing root is kept along with its emit point.
        sakuraRoot = sakuraRoot != null ? sakuraRoot : CreateOne("Sakura", sakuraSpritePath, sakuraLocalPos, out sakuraEmitPoint);
        yukinoRoot = yukinoRoot != null ? yukinoRoot : CreateOne("Yukino", yukinoSpritePath, yukinoLocalPos, out yukinoEmitPoint);
        HideRootBossDotSprite();
    }

    private void HideRootBossDotSprite()
    {
        var rootSr = GetComponent<SpriteRenderer>();
        if (rootSr != null) rootSr.enabled = false;
    }

    private void ApplyBaselineLocalPositions()
    {
        if (sakuraRoot != null)
            sakuraRoot.transform.localPosition = new Vector3(sakuraLocalPos.x, sakuraLocalPos.y, 0f);
        if (yukinoRoot != null)
            yukinoRoot.transform.localPosition = new Vector3(yukinoLocalPos.x, yukinoLocalPos.y, 0f);
    }

    private IEnumerator CoYukinoWithdrawUp(BossSpellCardController ctrl)
    {
        EnsureBuilt();
        // There is nothing to animate when Yukino was never built or is already hidden, and in
        // that case the block is never pushed.
        if (yukinoRoot == null) yield break;
        if (!yukinoRoot.activeSelf) yield break;

        PushPatternMovementBlock();
        try
        {
            Vector3 home = new Vector3(yukinoLocalPos.x, yukinoLocalPos.y, 0f);
            // The target is home raised by withdrawLocalY in local units, at least 0.1, so the
            // parent's scale stretches the distance.
            Vector3 elevated = home + Vector3.up * Mathf.Max(0.1f, withdrawLocalY);
            float dur = Mathf.Max(0.05f, withdrawSeconds);
            float el = 0f;
            while (el < dur)
            {
                el += Time.deltaTime;
                // el/dur is clamped so the last frame lands exactly on the target, and SmoothStep
                // eases the start and end of the slide.
                float a = Mathf.Clamp01(el / dur);
                float b = Mathf.SmoothStep(0f, 1f, a);
                yukinoRoot.transform.localPosition = Vector3.LerpUnclamped(home, elevated, b);
                yield return null;
            }

            // The twin is hidden first and then moved back home, so the next time it is shown it
            // appears at its home spot.
            yukinoRoot.SetActive(false);
            yukinoRoot.transform.localPosition = home;
        }
        finally
        {
            PopPatternMovementBlock();
        }
    }

    private IEnumerator CoSakuraWithdrawThenYukinoEnter(BossSpellCardController ctrl)
    {
        EnsureBuilt();
        // Pushed before both slides, so pattern fire stays blocked across the whole sequence,
        // which by default lasts about 1.05 + 1.05 = 2.1 s.
        PushPatternMovementBlock();
        try
        {
            Vector3 sHome = new Vector3(sakuraLocalPos.x, sakuraLocalPos.y, 0f);
            Vector3 yHome = new Vector3(yukinoLocalPos.x, yukinoLocalPos.y, 0f);
            float rise = Mathf.Max(0.1f, withdrawLocalY);
            float fall = Mathf.Max(0.1f, enterFromAboveLocalY);

            // Sakura slides up only if she is currently shown; otherwise Yukino enters straight
            // away.
            if (sakuraRoot != null && sakuraRoot.activeSelf)
            {
                Vector3 sUp = sHome + Vector3.up * rise;
                float dur = Mathf.Max(0.05f, withdrawSeconds);
                float el = 0f;
                while (el < dur)
                {
                    el += Time.deltaTime;
                    float b = Mathf.Clamp01(el / dur);
                    sakuraRoot.transform.localPosition = Vector3.LerpUnclamped(sHome, sUp, Mathf.SmoothStep(0f, 1f, b));
                    yield return null;
                }

                sakuraRoot.SetActive(false);
                sakuraRoot.transform.localPosition = sHome;
            }

            // yield break inside the try still runs the finally block, so the block is released.
            if (yukinoRoot == null) yield break;
            float durIn = Mathf.Max(0.05f, enterFromAboveSeconds);
            // Placed above before activation so that Yukino never appears at home for a frame.
            yukinoRoot.transform.localPosition = yHome + Vector3.up * fall;
            yukinoRoot.SetActive(true);
            float el2 = 0f;
            Vector3 yStart = yHome + Vector3.up * fall;
            while (el2 < durIn)
            {
                el2 += Time.deltaTime;
                float c = Mathf.Clamp01(el2 / durIn);
                yukinoRoot.transform.localPosition = Vector3.LerpUnclamped(yStart, yHome, Mathf.SmoothStep(0f, 1f, c));
                yield return null;
            }

            yukinoRoot.transform.localPosition = yHome;
        }
        finally
        {
            PopPatternMovementBlock();
        }
    }

    private IEnumerator CoSakuraJoinFromTopForFinale(BossSpellCardController ctrl)
    {
        EnsureBuilt();
        PushPatternMovementBlock();
        try
        {
            Vector3 sHome = new Vector3(sakuraLocalPos.x, sakuraLocalPos.y, 0f);
            Vector3 yHome = new Vector3(yukinoLocalPos.x, yukinoLocalPos.y, 0f);
            float fall = Mathf.Max(0.1f, enterFromAboveLocalY);
            float dur = Mathf.Max(0.05f, enterFromAboveSeconds);

            // Yukino is snapped home and shown without animation; only Sakura slides.
            if (yukinoRoot != null)
            {
                yukinoRoot.transform.localPosition = yHome;
                yukinoRoot.SetActive(true);
            }

            if (sakuraRoot == null) yield break;
            // Activated and then moved to sStart, both before any yield, so no frame shows Sakura
            // at home.
            sakuraRoot.SetActive(true);
            Vector3 sStart = sHome + Vector3.up * fall;
            sakuraRoot.transform.localPosition = sStart;
            float el = 0f;
            while (el < dur)
            {
                el += Time.deltaTime;
                float a = Mathf.Clamp01(el / dur);
                sakuraRoot.transform.localPosition = Vector3.LerpUnclamped(sStart, sHome, Mathf.SmoothStep(0f, 1f, a));
                yield return null;
            }

            sakuraRoot.transform.localPosition = sHome;
        }
        finally
        {
            PopPatternMovementBlock();
        }
    }

    /// <summary>
    /// Builds one twin under this object and returns it, with emitPoint set to its child at the
    /// twin's local origin.
    /// </summary>
    private GameObject CreateOne(string name, string spritePath, Vector2 localPos, out Transform emitPoint)
    {
        emitPoint = null;

        var go = new GameObject(name);
        // worldPositionStays false keeps the local values set next relative to the boss root.
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(localPos.x, localPos.y, 0f);
        var s = Mathf.Max(0.01f, spriteScale);
        go.transform.localScale = new Vector3(s, s, 1f);

        var sr = go.AddComponent<SpriteRenderer>();
        // A blank path loads nothing; otherwise the path is trimmed and loaded without an
        // extension. A failed load leaves the renderer with no sprite.
        var spr = !string.IsNullOrWhiteSpace(spritePath) ? Resources.Load<Sprite>(spritePath.Trim()) : null;
        sr.sprite = spr;

        var rootSr = GetComponent<SpriteRenderer>();
        if (rootSr != null)
        {
            sr.sortingLayerID = rootSr.sortingLayerID;
            // Same sorting layer as the root and one order above it, so the twin draws over
            // anything at the root's order.
            sr.sortingOrder = rootSr.sortingOrder + 1;
            if (rootSr.sharedMaterial != null)
                sr.sharedMaterial = rootSr.sharedMaterial;
        }

        // A trigger collider reports overlaps without pushing bodies.
        var col = go.AddComponent<CircleCollider2D>();
        col.isTrigger = true;
        col.radius = Mathf.Max(0.01f, hitboxRadius);

        go.AddComponent<BossHitbox>();

        // The emit point sits at the twin's centre and moves with it during slides.
        var ep = new GameObject("EmitPoint");
        ep.transform.SetParent(go.transform, false);
        ep.transform.localPosition = Vector3.zero;
        emitPoint = ep.transform;

        return go;
    }
}
