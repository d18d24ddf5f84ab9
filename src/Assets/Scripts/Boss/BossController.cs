using UnityEngine;

/// <summary>
/// 旧来のボス移動: 中心（center）の左右をゆらゆら往復する。
/// CSV 駆動のボスでは BossSpellCardController が無効化し、フェーズ切替で <see cref="SetCenter"/> を定位置に合わせる。
/// </summary>
public class BossController : MonoBehaviour
{
    [SerializeField] private float swayWidth = 1.5f;
    [SerializeField] private float swaySpeed = 1f;

    private Vector3 center;
    private float elapsed;

    private void Awake()
    {
        center = transform.position;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        // Only x moves: the boss stays within center ± swayWidth, one cycle every 2π / swaySpeed
        // seconds (about 6.3 s by default).
        transform.position = center + new Vector3(Mathf.Sin(elapsed * swaySpeed) * swayWidth, 0f, 0f);
    }

    public void SetCenter(Vector3 position)
    {
        center = position;
        // Resetting elapsed makes Sin start at 0, so the boss begins exactly on the new center
        // with no jump.
        elapsed = 0f;
    }
}
