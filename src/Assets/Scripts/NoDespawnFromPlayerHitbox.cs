using UnityEngine;

/// <summary>
/// プレイヤーの当たり判定による回収の対象外であることを示す目印コンポーネント。
/// </summary>
[DisallowMultipleComponent]
public sealed class NoDespawnFromPlayerHitbox : MonoBehaviour
{
}
