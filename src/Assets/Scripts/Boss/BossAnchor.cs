using UnityEngine;

/// <summary>
/// ボスの定位置（スポーン時の位置を覚える）。弾幕・移動パターンはこの周りで揺れ、フェーズ切替時はここへ戻る。
/// </summary>
[DisallowMultipleComponent]
public class BossAnchor : MonoBehaviour
{
    public Vector3 AnchorPosition { get; set; }

    private void Awake()
    {
        // Captured once in Awake from the spawn position. Later moves don't update it.
        AnchorPosition = transform.position;
    }
}
