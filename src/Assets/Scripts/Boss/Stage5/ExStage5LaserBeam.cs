/*
 * Draws a straight laser between two points and removes it after a set time. Initialize sets the
 * LineRenderer ends and width, places this object at the segment's midpoint rotated along it, and
 * sizes a trigger BoxCollider2D on a kinematic Rigidbody2D to the beam's length and width. Update
 * counts the lifetime down, fades alpha over the last fadeOutSeconds and destroys the object at
 * zero, so a beam that is never initialized is destroyed on its first frame.
 */
using UnityEngine;

/// <summary>太線直線レーザー（コライダー＋時間経過で消滅）。</summary>
[DisallowMultipleComponent]
public sealed class ExStage5LaserBeam : MonoBehaviour
{
    [SerializeField] private float widthWorld = 4f;
    [SerializeField] private float fadeOutSeconds = 0.12f;

    private LineRenderer lr;
    private BoxCollider2D box;
    private float lifeRem;
    private bool visualsReady;

    /// <summary>
    /// Duration is floored at 0.05 s, and a thick value of zero or less keeps the current width.
    /// Example: (0,0) to (6,8) gives length 10, centre (3,4), an angle of about 53.13° and a 10 by
    /// 4 box.
    /// </summary>
    public void Initialize(Vector3 start, Vector3 end, float durationSeconds, float thick = -1f)
    {
        lifeRem = Mathf.Max(0.05f, durationSeconds);
        if (thick > 0f)
        {
            widthWorld = thick;
        }

        EnsureVisuals();

        lr.SetPosition(0, start);
        lr.SetPosition(1, end);
        lr.startWidth = widthWorld;
        lr.endWidth = widthWorld;

        float len = Vector2.Distance(start, end);
        Vector2 d = end - start;
        // A zero-length beam uses the +x direction, angle 0 and the 0.1 minimum box length.
        if (d.sqrMagnitude < 1e-6f)
        {
            d = Vector2.right;
        }

        d.Normalize();
        transform.position = (start + end) * 0.5f;
        float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, 0f, ang);

        if (box == null)
        {
            box = GetComponent<BoxCollider2D>();
        }

        if (box == null)
        {
            box = gameObject.AddComponent<BoxCollider2D>();
        }

        box.isTrigger = true;
        box.size = new Vector2(Mathf.Max(0.1f, len), Mathf.Max(0.05f, widthWorld));
        box.offset = Vector2.zero;

        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            rb = gameObject.AddComponent<Rigidbody2D>();
        }

        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.simulated = true;

        // Components are added only when missing, so calling Initialize again does not stack them.
        EnemyBullet eb = GetComponent<EnemyBullet>();
        if (eb != null)
        {
            eb.enabled = false;
        }

        if (GetComponent<BombImmune>() == null)
        {
            gameObject.AddComponent<BombImmune>();
        }

        if (GetComponent<NoDespawnFromPlayerHitbox>() == null)
        {
            gameObject.AddComponent<NoDespawnFromPlayerHitbox>();
        }
    }

    /// <summary>
    /// Runs once per instance and creates a separate Material, which OnDestroy destroys.
    /// </summary>
    private void EnsureVisuals()
    {
        if (visualsReady)
        {
            return;
        }

        lr = GetComponent<LineRenderer>();
        if (lr == null)
        {
            lr = gameObject.AddComponent<LineRenderer>();
        }

        lr.positionCount = 2;
        lr.useWorldSpace = true;
        lr.sortingLayerName = "EnemyBullets";
        lr.sortingOrder = 30;
        lr.material = new Material(Shader.Find("Sprites/Default"));
        lr.colorGradient = BuildDefaultLaserGradient();
        lr.numCapVertices = 4;
        visualsReady = true;
    }

    private void OnDestroy()
    {
        // レーザーごとに作ったマテリアルも破棄する
        if (lr != null) Destroy(lr.sharedMaterial);
    }

    private void Update()
    {
        lifeRem -= Time.deltaTime;
        if (lifeRem > fadeOutSeconds)
        {
            return;
        }

        // Keeps the start colour's RGB and writes alpha k to both ends. Example: fadeOutSeconds
        // 0.12 and lifeRem 0.06 give alpha 0.5.
        float k = fadeOutSeconds > 0.0001f ? Mathf.Clamp01(lifeRem / fadeOutSeconds) : 0f;
        if (lr != null)
        {
            Color c = lr.startColor;
            c.a = k;
            lr.startColor = c;
            lr.endColor = c;
        }

        if (lifeRem <= 0f)
        {
            Destroy(gameObject);
        }
    }

    private static Gradient BuildDefaultLaserGradient()
    {
        Gradient g = new Gradient();
        g.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 0.82f, 0.92f, 1f), 0f),
                new GradientColorKey(new Color(1f, 0.45f, 0.72f, 1f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0.98f, 0f),
                new GradientAlphaKey(0.88f, 1f)
            });
        return g;
    }
}
