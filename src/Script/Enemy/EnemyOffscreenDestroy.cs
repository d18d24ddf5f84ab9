using UnityEngine;

/// <summary>
/// "화면에 들어온 적만" 화면 밖으로 나가면 제거한다.
/// 슈팅 진행 중 등장하는 적이 접근 즉시 삭제되는 문제를 완화한다.
/// </summary>
public class EnemyOffscreenDestroy : MonoBehaviour
{
    [SerializeField] private float outMargin = 0.2f;

    private bool hasEnteredView;
    private Camera cam;

    void Awake()
    {
        cam = Camera.main;
    }

    void OnEnable()
    {
        hasEnteredView = false;
    }

    void Update()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }

        if (cam == null)
        {
            return;
        }

        Vector3 vp = cam.WorldToViewportPoint(transform.position);

        // 카메라 뒤에 있으면 이미 화면에 들어왔던 적만 제거
        if (vp.z < 0f)
        {
            if (hasEnteredView)
            {
                GameObjectPool.DespawnOrDestroy(gameObject);
            }
            return;
        }

        bool inView = vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
        if (inView)
        {
            hasEnteredView = true;
            return;
        }

        // 아직 한번도 화면에 들어온 적이 없으면(예: 상단에서 내려오기 전),
        // 화면 밖이라고 해서 즉시 제거하지 않는다.
        if (!hasEnteredView)
        {
            return;
        }

        if (vp.x < -outMargin || vp.x > 1f + outMargin || vp.y < -outMargin || vp.y > 1f + outMargin)
        {
            GameObjectPool.DespawnOrDestroy(gameObject);
        }
    }
}
