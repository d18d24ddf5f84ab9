/*
 * Stores a list of 2D offsets as an asset created from the editor menu.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Stage/Enemy Formation")]
public class EnemyFormation : ScriptableObject
{
    [Tooltip("基準位置からの相対座標（ワールド座標系のオフセット）")]
    public Vector2[] offsets;
}
