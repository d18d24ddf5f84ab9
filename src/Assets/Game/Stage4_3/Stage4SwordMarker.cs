using UnityEngine;

/// <summary>
/// Marker for the sword zone's Trigger Collider2D.
/// Stage4SwordEraser excludes objects with this marker.
/// </summary>
[DisallowMultipleComponent]
public sealed class Stage4SwordMarker : MonoBehaviour, IPoolPersistentMonoBehaviour
{
    public void OnReturnedToPool()
    {
        // No runtime-only state. This exists so pool rehydration can safely resolve
        // the marker component on recycled sword-zone instances.
    }
}
