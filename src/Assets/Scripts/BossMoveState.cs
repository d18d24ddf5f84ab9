using UnityEngine;

/// <summary>跟踪 Boss 巡航状态的轻量结构体。</summary>
public struct BossMoveState { public int index; public Vector3 target; public bool hasTarget; }
