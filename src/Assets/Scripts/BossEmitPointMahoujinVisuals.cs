/*
 * Each frame the caller runs BeginFrame, adds one point per emit position, then EndFrame. Markers
 * are pooled children reused in order, so a frame with fewer points hides the rest and the pool
 * only grows.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ボス弾幕の発射点に出す小さな魔法陣（BulletEmitter と同じオブジェクトに付く）。
/// 毎フレーム <see cref="BeginFrame"/> → パターンが <see cref="TryAddPoint"/> で発射点を登録 → <see cref="EndFrame"/> で
/// 使われなかったマーカーを隠す。マーカーは自身の子としてワールド座標に置き、使い回す。
/// </summary>
[DisallowMultipleComponent]
public sealed class BossEmitPointMahoujinVisuals : MonoBehaviour
{
    [SerializeField] private string spriteResourcesPath = "Portraits/Bosses/boss_mahoujin";
    [SerializeField] private float markerScale = 0.35f;
    [SerializeField] private int sortingOrder = 5;

    private readonly List<GameObject> markers = new List<GameObject>();
    /// <summary>
    /// How many markers this frame has placed; reset by BeginFrame.
    /// </summary>
    private int usedCount;
    private Sprite sprite;

    /// <summary>emitter に本コンポーネントが付いていれば、このフレームの発射点として pos に魔法陣を出す。</summary>
    public static void TryAddPoint(BulletEmitter emitter, Vector3 pos)
    {
        if (emitter == null)
        {
            return;
        }

        BossEmitPointMahoujinVisuals visuals = emitter.GetComponent<BossEmitPointMahoujinVisuals>();
        if (visuals == null)
        {
            return;
        }

        visuals.AddPoint(pos);
    }

    public void BeginFrame()
    {
        usedCount = 0;
    }

    public void EndFrame()
    {
        // For example, with 5 markers and 3 points this frame, markers 3 and 4 are hidden.
        for (int i = usedCount; i < markers.Count; i++)
        {
            if (markers[i] != null && markers[i].activeSelf)
            {
                markers[i].SetActive(false);
            }
        }
    }

    private void AddPoint(Vector3 pos)
    {
        // The pool grows only when this frame needs more markers than ever before.
        if (usedCount >= markers.Count)
        {
            markers.Add(CreateMarker());
        }

        GameObject marker = markers[usedCount];
        usedCount++;
        marker.transform.position = pos;
        if (!marker.activeSelf)
        {
            marker.SetActive(true);
        }
    }

    private GameObject CreateMarker()
    {
        if (sprite == null)
        {
            // The sprite is loaded once, on the first marker made; if loading fails, markers have
            // no sprite.
            sprite = Resources.Load<Sprite>(spriteResourcesPath);
        }

        var go = new GameObject("EmitPointMahoujin");
        go.transform.SetParent(transform, false);
        go.transform.localScale = new Vector3(markerScale, markerScale, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = sortingOrder;
        return go;
    }
}
