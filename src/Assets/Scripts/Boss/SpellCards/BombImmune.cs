/*
 * Marker component: BombBulletEraser skips any EnemyBullet that carries it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class BombImmune : MonoBehaviour
{
}
