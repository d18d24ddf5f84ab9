/*
 * Builds a circular zone: a full-screen overlay whose shader material dims everything outside the
 * circle, plus an optional ring sprite drawn in code along its edge. Initialize creates the child
 * renderers once and must run before SetCircle can place anything. SetCircle moves the root,
 * scales the ring, stretches the overlay over the camera view and pushes center, radius, alpha and
 * softness to the material. Bullets use IsInsideWithHysteresis for the boundary test, and
 * SpawnObserverBullet fires through the BulletEmitter and then hands the bullet to
 * Stage4ObserverBullet, found by reflection. Sprites, the base material and the reflection results
 * are static and shared by all instances.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Stage4_3: 「観測する体」の円境界＋外側マスク＋リング演出。
/// - 外側はSpriteRendererでフルスクリーンに覆う（シェーダーで円の外側を暗くする）
/// - 円の境界に白いリングを貼る
///
/// 注意：ObserverFieldから発射する弾は "ObserverBullet" コンポーネントにしたいので、
/// EnemyBulletを生成した後にEnemyBulletを無効化してAddComponentで置き換える。
/// </summary>
[DisallowMultipleComponent]
public sealed class Stage4ObserverField : MonoBehaviour
{
    private const string MaskShaderName = "MagicalBreak/ObserverOutsideMask_Res";
    /// <summary>
    /// This Resources path is tried first; the shader name above is used with Shader.Find only if
    /// that load fails.
    /// </summary>
    private const string MaskShaderResourcesPath = "Shaders/ObserverOutsideMask_Res";

    /// <summary>
    /// Looked up by reflection; if the type cannot be found, spawned bullets stay plain
    /// EnemyBullets.
    /// </summary>
    private const string ObserverBulletTypeName = "Stage4ObserverBullet";

    /// <summary>
    /// Read by each Stage4ObserverBullet when it enters the circle; positive values turn
    /// counterclockwise.
    /// </summary>
    public float EnterTurnDeg { get; set; } = 45f;
    public float ExitTurnDeg { get; set; } = -45f;

    public float OutsideMaskAlpha { get; set; } = 0.5882353f;
    public int MaskSortingOrder { get; set; } = 4000;
    /// <summary>
    /// World units taken off the radius for the drawn mask only; the bullet boundary test still
    /// uses the full Radius.
    /// </summary>
    public float MaskRadiusInset { get; set; } = 0.1f;

    public float RingAlpha { get; set; } = 0.65f;
    public int RingSortingOrder { get; set; } = 3990;
    /// <summary>
    /// Becomes the shader's _Softness at twice this value, clamped to 0.01..2, so 0.10 gives 0.2.
    /// </summary>
    public float RingThicknessWorld { get; set; } = 0.10f;

    public Vector3 CenterWorld { get; private set; }
    public float Radius { get; private set; }
    /// <summary>
    /// Added to the radius for bullets already inside and subtracted for those outside, so a bullet
    /// on the edge does not flip state every frame; 0 makes it a plain circle.
    /// </summary>
    public float BoundaryHysteresis { get; set; } = 0f;

    /// <summary>
    /// Read only in Initialize and SetCircle, so a change shows up at the next SetCircle.
    /// </summary>
    public bool ShowRing { get; set; } = false;

    private BulletEmitter emitter;
    private Camera cam;

    private GameObject root;
    private SpriteRenderer dimOverlaySr;
    private SpriteRenderer ringSr;
    private Material dimMaterial;

    private static Sprite cachedSolidSprite;
    private static Sprite cachedRingSprite;
    private static Material cachedDimMaterial;

    private static Type cachedObserverBulletType;
    private static MethodInfo cachedObserverBulletInit;

    public void Initialize(BulletEmitter bulletEmitter, Camera camera, float zPlane)
    {
        emitter = bulletEmitter;
        cam = camera != null ? camera : Camera.main;

        // A repeat call only updates the emitter and camera; the child renderers are never built
        // twice.
        if (root != null) return;

        root = gameObject;
        root.name = "Stage4_3_ObserverField";

        EnsureSprites();
        EnsureDimMaterial();

        // Overlay: dim outside (inverted mask)
        {
            var overlay = new GameObject("DimOverlay");
            overlay.transform.SetParent(root.transform, false);

            dimOverlaySr = overlay.AddComponent<SpriteRenderer>();
            dimOverlaySr.sprite = cachedSolidSprite;
            dimOverlaySr.color = Color.white;
            dimOverlaySr.sortingOrder = MaskSortingOrder;

            // Each field gets its own copy so that SetCircle's values do not change other fields
            // that share cachedDimMaterial.
            dimMaterial = cachedDimMaterial != null ? UnityEngine.Object.Instantiate(cachedDimMaterial) : null;
            if (dimMaterial != null)
            {
                dimOverlaySr.sharedMaterial = dimMaterial;
            }
            else
            {
                // Shader定義（Resources/Shaders/ObserverOutsideMask_Res）が無いと
                // マゼンタのまま表示されて「画面が白い」邪魔になるので、見た目安全に無効化する。
                dimOverlaySr.enabled = false;

                Debug.LogWarning(
                    "[Stage4ObserverField] Mask shader not found. Disable overlay to avoid white screen. " +
                    $"expected={MaskShaderName} (Resources/{MaskShaderResourcesPath})"
                );
            }
        }

        // Ring
        {
            var ringGo = new GameObject("CircleRing");
            ringGo.transform.SetParent(root.transform, false);

            ringSr = ringGo.AddComponent<SpriteRenderer>();
            ringSr.sprite = cachedRingSprite;
            ringSr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(RingAlpha));
            ringSr.sortingOrder = RingSortingOrder;
            ringSr.enabled = ShowRing;
        }

        // Stays at the origin until SetCircle moves the root to the circle's center.
        root.transform.position = new Vector3(0f, 0f, zPlane);
    }

    public void SetCircle(Vector3 centerWorld, float radiusWorld, float zPlane)
    {
        CenterWorld = centerWorld;
        Radius = Mathf.Max(0.01f, radiusWorld);

        // Before Initialize only CenterWorld and Radius are stored, which is still enough for
        // IsInsideWithHysteresis.
        if (root == null) return;

        root.transform.position = new Vector3(centerWorld.x, centerWorld.y, zPlane);

        EnsureSprites();

        // ring
        float srcRadius = (cachedRingSprite != null) ? cachedRingSprite.bounds.extents.x : 0.5f;
        // The ring sprite's extents.x is its half-width in world units at scale 1: 256 px at 100
        // pixels per unit gives 1.28, so a radius of 3 needs a scale of about 2.34.
        float s = srcRadius > 0.0001f ? (Radius / srcRadius) : Radius;
        if (ringSr != null)
            ringSr.transform.localScale = new Vector3(s, s, 1f);

        if (ringSr != null)
        {
            ringSr.enabled = ShowRing && RingAlpha > 0.0001f;
            ringSr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(RingAlpha));
        }

        if (ringSr != null)
        {
            int ringOrder = RingSortingOrder;
            // マスク(背景暗幕)より手前にリングを表示して「境界線が見えない」状態を防ぐ
            if (ringOrder <= MaskSortingOrder)
                ringOrder = MaskSortingOrder + 1;

            // With the defaults of 3990 and 4000, the ring ends up at 4001.
            ringSr.sortingOrder = ringOrder;
        }

        // dim overlay: full screen
        if (dimOverlaySr != null)
        {
            dimOverlaySr.sortingOrder = MaskSortingOrder;
            // Refitted on every SetCircle, because nothing else follows later camera changes.
            FitOverlayToCamera(dimOverlaySr, cam, zPlane);

            if (dimMaterial != null)
            {
                dimMaterial.SetVector("_Center", new Vector4(CenterWorld.x, CenterWorld.y, 0f, 0f));

                float insetWorld = Mathf.Max(0f, MaskRadiusInset);
                // For example, a Radius of 3 and an inset of 0.1 give a mask radius of 2.9,
                // floored at 0.01.
                dimMaterial.SetFloat("_Radius", Mathf.Max(0.01f, Radius - insetWorld));
                dimMaterial.SetFloat("_OutsideAlpha", Mathf.Clamp01(OutsideMaskAlpha));
                dimMaterial.SetFloat("_Softness", Mathf.Clamp(RingThicknessWorld * 2f, 0.01f, 2f));
            }
        }
    }

    public bool IsInsideWithHysteresis(Vector3 worldPos, bool wasInside)
    {
        float h = Mathf.Max(0f, BoundaryHysteresis);
        float r = Mathf.Max(0.01f, Radius);

        // With r = 2 and h = 0.1, a bullet that is inside stays inside until it is farther than
        // 2.1, and an outside bullet counts as inside only at 1.9 or closer.
        float threshold = wasInside ? (r + h) : Mathf.Max(0.01f, r - h);

        float dx = worldPos.x - CenterWorld.x;
        float dy = worldPos.y - CenterWorld.y;
        float d2 = dx * dx + dy * dy;

        // Squared distances are compared, so no square root is needed.
        return d2 <= (threshold * threshold);
    }

    public EnemyBullet SpawnObserverBullet(Vector3 position, Vector2 dir, float speed, bool inside)
    {
        if (emitter == null) return null;

        var eb = emitter.FireBullet(position, dir, speed);
        // A null from FireBullet means nothing was spawned, and the caller gets null.
        if (eb == null) return null;

        // Replace controller so rotation/turns are driven by this field.
        ConvertEnemyBulletToObserver(eb, dir, speed, inside);

        return eb;
    }

    public void ConvertEnemyBulletToObserver(EnemyBullet eb, Vector2 dir, float speed, bool inside)
    {
        if (eb == null) return;

        EnsureObserverBulletReflectionCache();

        if (cachedObserverBulletType == null || cachedObserverBulletInit == null)
        {
            // Fallback: the EnemyBullet is re-enabled and started with the same direction and
            // speed, so the bullet still flies straight.
            eb.enabled = true;
            eb.Init(dir, speed);
            return;
        }

        eb.enabled = false;

        var go = eb.gameObject;
        // A pooled object may already carry the component, so it is reused rather than added
        // again.
        var observerBullet = go.GetComponent(cachedObserverBulletType) as MonoBehaviour;
        if (observerBullet == null)
        {
            observerBullet = go.AddComponent(cachedObserverBulletType) as MonoBehaviour;
        }

        if (observerBullet != null)
        {
            // The argument order must match Stage4ObserverBullet.Initialize: field, emitter,
            // direction, speed, inside flag.
            cachedObserverBulletInit.Invoke(observerBullet, new object[] { this, emitter, dir, speed, inside });
        }
    }

    // ----------------
    // Local helpers
    // ----------------
    private static void FitOverlayToCamera(SpriteRenderer sr, Camera camera, float zPlane)
    {
        if (sr == null) return;
        if (camera == null) camera = Camera.main;
        if (camera == null) return;

        // ViewportToWorldPoint takes z as the distance from the camera, so the view corners are
        // measured on the zPlane plane.
        float dz = zPlane - camera.transform.position.z;
        Vector3 bl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, dz));
        Vector3 tr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, dz));

        float w = Mathf.Abs(tr.x - bl.x);
        float h = Mathf.Abs(tr.y - bl.y);

        // A 5% oversize keeps the overlay's edges from showing at the screen border.
        float scaleUp = 1.05f;
        // The solid sprite is 1 pixel at 1 pixel per unit, so its scale equals its size in world
        // units.
        sr.transform.localScale = new Vector3(w * scaleUp, h * scaleUp, 1f);
        sr.transform.position = new Vector3((bl.x + tr.x) * 0.5f, (bl.y + tr.y) * 0.5f, zPlane);
    }

    private static void EnsureSprites()
    {
        if (cachedSolidSprite == null)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            // Uploads the pixel and drops the CPU-side copy, since the texture is never written
            // again.
            tex.Apply(false, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;

            cachedSolidSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
            cachedSolidSprite.hideFlags = HideFlags.HideAndDontSave;
        }

        if (cachedRingSprite == null)
        {
            cachedRingSprite = CreateCircleSprite(256, ring: true, thickness01: 0.06f);
        }
    }

    private static void EnsureDimMaterial()
    {
        if (cachedDimMaterial != null) return;

        var shader = Resources.Load<Shader>(MaskShaderResourcesPath);
        if (shader == null)
            shader = Shader.Find(MaskShaderName);

        // If no shader is found, cachedDimMaterial stays null and Initialize hides the overlay;
        // the lookup is tried again on the next call.
        if (shader == null) return;

        var mat = new Material(shader);
        mat.hideFlags = HideFlags.HideAndDontSave;
        cachedDimMaterial = mat;
    }

    private static void EnsureObserverBulletReflectionCache()
    {
        // The lookup is skipped only once both the type and the method have been found; if either
        // is missing, it runs again on every conversion.
        if (cachedObserverBulletType != null && cachedObserverBulletInit != null) return;

        // The assembly holding this class is searched first, then Type.GetType is tried.
        cachedObserverBulletType = typeof(Stage4ObserverField).Assembly.GetType(ObserverBulletTypeName)
                                  ?? Type.GetType(ObserverBulletTypeName);
        if (cachedObserverBulletType == null) return;

        cachedObserverBulletInit = cachedObserverBulletType.GetMethod(
            "Initialize",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static
        );
    }

    private static Sprite CreateCircleSprite(int size, bool ring, float thickness01)
    {
        // The size is clamped to 32..1024 pixels.
        int s = Mathf.Clamp(size, 32, 1024);
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave;

        float cx = (s - 1) * 0.5f;
        float cy = (s - 1) * 0.5f;
        // For s = 256, cx = 127.5 and r = 124.95, which leaves a small margin so the soft edge is
        // not cut off at the texture border.
        float r = Mathf.Min(cx, cy) * 0.98f;

        // With a thickness of 0.06 and r = 124.95, the band is about 7.5 px thick, with a
        // half-thickness of about 3.75 px.
        float ringThicknessPx = Mathf.Max(1f, r * Mathf.Clamp01(thickness01));
        float halfThicknessPx = ringThicknessPx * 0.5f;

        float soft = 1.5f;

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);

                float alpha;
                if (!ring)
                {
                    alpha = 1f - Mathf.Clamp01((d - r) / soft);
                }
                else
                {
                    float band = Mathf.Abs(d - r);
                    // Alpha fades linearly over 1.5 px past the band edge: at d = r + 4.5 the band
                    // value is 4.5, giving (4.5 - 3.75) / 1.5 = 0.5, so alpha is 0.5.
                    alpha = 1f - Mathf.Clamp01((band - halfThicknessPx) / soft);
                }

                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        tex.Apply(false, true);

        // At 100 pixels per unit, a 256 px texture gives a sprite 2.56 world units wide.
        var sp = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        sp.hideFlags = HideFlags.HideAndDontSave;
        return sp;
    }
}
