/*
 * Makes the boss portrait bob up and down by moving only the child BossPortraitBobPivot. The
 * parent's transform, colliders and bodies stay untouched. Start adopts an existing child with
 * that name as-is; otherwise it creates one and moves this object's SpriteRenderer onto it.
 * LateUpdate then writes a sine offset to the child each frame.
 */
using UnityEngine;

/// <summary>
/// ボス立ち絵用。子の <c>BossPortraitBobPivot</c> だけを上下させる（親のスケール・コライダー・
/// Rigidbody を触らないため、自機弾の位置ズレにならない）。<br/>
/// 初回実行時に親の <see cref="SpriteRenderer"/> を子へ移動し、見た目と重なり順は従来どおり。<br/>
/// 注意: 親（ボス本体）に <b>BoxCollider2D 等が付くときは、その見かけ位置は従来どおり親側の transform に依存</b>する。
/// </summary>
[DisallowMultipleComponent]
public sealed class BossPortraitVerticalBob : MonoBehaviour
{
    [Tooltip("画面上での上下振幅（ワールド単位相当。親スケールで割り算して local に変換）")]
    [SerializeField] private float bobAmplitudeWorld = 0.045f;

    [Tooltip("1秒あたりの往復回数（小さいほどゆっくり）")]
    [SerializeField] private float bobCyclesPerSecond = 0.28f;

    [SerializeField] private float phaseOffsetRadians;

    private Transform visualPivot;
    private bool setupDone;
    private const string PivotName = "BossPortraitBobPivot";

    private void Start()
    {
        SetupVisualPivotIfNeeded();
    }

    private void LateUpdate()
    {
        if (!setupDone || visualPivot == null) return;

        // The frequency is clamped to at least 0.01 cycles/s. The default 0.28 gives one full bob
        // about every 3.6 s.
        float freq = Mathf.Max(0.01f, bobCyclesPerSecond);
        float t = Time.time * freq * (Mathf.PI * 2f) + phaseOffsetRadians;
        // The world amplitude is divided by the parent's vertical scale. For example, 0.045 under
        // a y scale of 3 becomes 0.015 local units. A near-zero scale is treated as 1 to avoid
        // dividing by almost nothing.
        float lossyY = Mathf.Abs(transform.lossyScale.y);
        if (lossyY < 1e-5f) lossyY = 1f;
        float y = (bobAmplitudeWorld / lossyY) * Mathf.Sin(t);
        // X and Z are reset to 0 every frame, so offsets set on the pivot elsewhere are
        // overwritten.
        visualPivot.localPosition = new Vector3(0f, y, 0f);
    }

    private void SetupVisualPivotIfNeeded()
    {
        if (setupDone) return;

        // インスペクタで静的に用意済みならそれを使う（色・sortingを再代入しない＝設定の正とする）
        Transform existing = transform.Find(PivotName);
        if (existing != null)
        {
            visualPivot = existing;
            setupDone = true;
            return;
        }

        // フォールバック: コード生成（Inspector に PivotName が無い場合のみ）
        SpriteRenderer source = GetComponent<SpriteRenderer>();
        if (source == null)
        {
            // Without a renderer to move, no pivot is made and LateUpdate does nothing.
            setupDone = true;
            return;
        }

        var pivotGo = new GameObject(PivotName);
        visualPivot = pivotGo.transform;
        visualPivot.SetParent(transform, false);
        visualPivot.localPosition = Vector3.zero;
        visualPivot.localRotation = Quaternion.identity;
        visualPivot.localScale = Vector3.one;

        var sr = pivotGo.AddComponent<SpriteRenderer>();
        CopySpriteRenderer(source, sr);
        // The original renderer is removed so the sprite is not drawn twice; the copy keeps the
        // same look and sorting.
        Destroy(source);
        setupDone = true;
    }

    private static void CopySpriteRenderer(SpriteRenderer from, SpriteRenderer to)
    {
        if (from == null || to == null) return;
        to.sprite = from.sprite;
        to.color = from.color;
        to.flipX = from.flipX;
        to.flipY = from.flipY;
        to.drawMode = from.drawMode;
        to.size = from.size;
        to.tileMode = from.tileMode;
        to.adaptiveModeThreshold = from.adaptiveModeThreshold;
        to.maskInteraction = from.maskInteraction;
        to.spriteSortPoint = from.spriteSortPoint;
        to.sortingLayerID = from.sortingLayerID;
        to.sortingOrder = from.sortingOrder;
        to.sharedMaterial = from.sharedMaterial;
        to.enabled = from.enabled;
    }
}
