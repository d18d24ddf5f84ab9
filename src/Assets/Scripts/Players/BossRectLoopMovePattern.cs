/*
 * Moves the boss clockwise around a rectangle centred on a base point, one corner at a time,
 * keeping its progress in BossMoveState between frames. Each tick takes the base point from the
 * BossAnchor if the boss has one, otherwise from the boss's current position. It picks a first
 * corner if none is set, then steps toward the target corner at a capped speed. On arrival it
 * advances the index and computes the next corner.
 */
using UnityEngine;

/// <summary>
/// StgBoss を定位置まわりの長方形軌道で周回させる（Rect Loop）。
/// </summary>
[CreateAssetMenu(menuName = "Boss/Move Patterns/Rect Loop Around Anchor")]
public sealed class BossRectLoopMovePattern : BossMovePattern
{
    [Header("Rect Loop")]
    [Tooltip("Anchor（定位置）からのXオフセット（左右）")]
    public float moveOffsetX = 2f;

    [Tooltip("Anchor（定位置）からのYオフセット（上下）")]
    public float moveOffsetY = 0.8f;

    public float moveSpeed = 1.5f;
    public float reachDistance = 0.05f; // 到着判定の余裕

    public override void TickMove(Transform bossRoot, Transform player, ref BossMoveState state)
    {
        if (bossRoot == null) return;

        // basePos は Anchor優先（毎フレーム取得）
        Vector3 basePos = bossRoot.position;
        var anchor = bossRoot.GetComponent<BossAnchor>();
        if (anchor != null) basePos = anchor.AnchorPosition;

        // 初期化
        if (!state.hasTarget)
        {
            // An out-of-range index is clamped rather than wrapped, so a fresh state starts at
            // corner 0 (top-left) unless it was preset.
            int idx = Mathf.Clamp(state.index, 0, 3);
            state.index = idx;
            state.target = GetPoint(basePos, idx);
            state.hasTarget = true;
        }

        // 移動
        float spd = Mathf.Max(0.01f, moveSpeed);
        // Capping the frame time at 1/30 s limits one step to spd/30 units (0.05 with the default
        // 1.5), so a long frame cannot jump the boss past its corner.
        float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
        bossRoot.position = Vector3.MoveTowards(bossRoot.position, state.target, spd * dt);

        // 到着したら次へ（0→1→2→3→0）
        float reach = Mathf.Max(0.0001f, reachDistance);
        if ((bossRoot.position - state.target).sqrMagnitude <= reach * reach)
        {
            state.index = (state.index + 1) % 4;
            // The next corner is built from this frame's base point, so a moving anchor is
            // followed one corner at a time.
            state.target = GetPoint(basePos, state.index);
            state.hasTarget = true;
        }
    }

    private Vector3 GetPoint(Vector3 anchorPos, int idx)
    {
        // 上下：定位置を挟む長方形
        switch (idx)
        {
            case 0:
            default:return anchorPos + new Vector3(-moveOffsetX,  moveOffsetY, 0f); // 左上
            case 1: return anchorPos + new Vector3( moveOffsetX,  moveOffsetY, 0f); // 右上
            case 2: return anchorPos + new Vector3( moveOffsetX, -moveOffsetY, 0f); // 右下
            case 3: return anchorPos + new Vector3(-moveOffsetX, -moveOffsetY, 0f); // 左下
        }
    }
}
