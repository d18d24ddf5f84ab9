/*
 * Drives a slow, snow-like decorative particle effect. Awake finds or adds a ParticleSystem, sets
 * up its modules in code and starts it. Placement is done separately because Camera.main may not
 * exist yet. Start runs a coroutine that retries placement over several frames, and LateUpdate
 * keeps retrying each frame until _placed is set. A placement puts a thin box emitter across the
 * view at spawnViewportY and at a fixed depth, sized to the visible width.
 */
#nullable disable
using UnityEngine;

/// <summary>
/// 縦方向に往復しない、ゆるい雪のような装飾パーティクル。
/// 配置はワールド回転を使わず（向き問題を避ける）:
/// <see cref="Camera.main"/> のビューポートを <see cref="Camera.ViewportToWorldPoint"/> で逆算する。
/// <see cref="ParticleSystemShapeType.Box"/> + <see cref="ParticleSystem.MainModule.simulationSpace"/>=World。
/// </summary>
[DisallowMultipleComponent]
public sealed class TitleBackgroundSparkles : MonoBehaviour
{
    [Header("Placement")]
    [Tooltip("ViewportToWorldPoint の Z（カメラ前方の距離）")]
    [SerializeField] private float viewportDistance = 14f;
    [Tooltip("発生帯のビューポート Y（1=画面上端）")]
    [SerializeField] private float spawnViewportY = 1.02f;
    [Tooltip("発生帯の厚み（ワールド）")]
    [SerializeField] private float emitterThickness = 0.4f;

    [Header("Snow-like motion")]
    [SerializeField] private float ratePerSecond = 14f;
    [SerializeField] private float fallSpeed = 0.38f;
    [Tooltip("横方向のゆるい漂い（ワールド / 秒）")]
    [SerializeField] private float horizontalDrift = 0.12f;
    [SerializeField] private float lifetimeMin = 10f;
    [SerializeField] private float lifetimeMax = 18f;
    [SerializeField] private float sizeMin = 0.018f;
    [SerializeField] private float sizeMax = 0.045f;

    private ParticleSystem _ps;
    /// <summary>
    /// Set by the first successful placement. After that LateUpdate stops repositioning, so later
    /// camera moves do not move the emitter.
    /// </summary>
    private bool _placed;

    private void Awake()
    {
        _ps = GetComponent<ParticleSystem>();
        if (_ps == null)
            _ps = gameObject.AddComponent<ParticleSystem>();

        Configure(_ps);
    }

    private void Start()
    {
        // Awake では Main Camera がまだ取れず、LateUpdate のみだと他処理に飲まれることがある
        StartCoroutine(CoPlaceWhenCameraReady());
    }

    /// <summary>
    /// Tries once per frame for up to 8 frames and stops early on success, then makes one last
    /// attempt. If Camera.main is still missing, LateUpdate keeps trying.
    /// </summary>
    private System.Collections.IEnumerator CoPlaceWhenCameraReady()
    {
        for (int i = 0; i < 8; i++)
        {
            if (TryPlaceEmitter())
                yield break;
            yield return null;
        }

        TryPlaceEmitter();
    }

    private void LateUpdate()
    {
        if (_placed)
            return;
        TryPlaceEmitter();
    }

    /// <summary>
    /// Fails only when Camera.main is null. Otherwise it samples viewport x 0.02, 0.98 and 0.5 at
    /// the band height and depth d, moves the emitter to the center sample, and sizes the box from
    /// the side samples.
    /// </summary>
    private bool TryPlaceEmitter()
    {
        var cam = Camera.main;
        if (cam == null)
            return false;

        float d = viewportDistance;
        Vector3 a = cam.ViewportToWorldPoint(new Vector3(0.02f, spawnViewportY, d));
        Vector3 b = cam.ViewportToWorldPoint(new Vector3(0.98f, spawnViewportY, d));
        Vector3 center = cam.ViewportToWorldPoint(new Vector3(0.5f, spawnViewportY, d));

        transform.position = center;

        float width = Vector3.Distance(a, b);
        var shape = _ps.shape;
        // Width is 92% of the side-to-side span, but never under 8 units: a 20-unit span gives
        // 18.4, while a 6-unit span gives 5.52, which is raised to 8.
        shape.scale = new Vector3(Mathf.Max(8f, width * 0.92f), emitterThickness, 0.2f);

        _placed = true;
        return true;
    }

    /// <summary>
    /// Start speed is zero, so all motion comes from velocity over lifetime plus a small gravity
    /// modifier. World simulation space keeps already-emitted particles in place when the emitter
    /// is moved.
    /// </summary>
    private void Configure(ParticleSystem ps)
    {
        var main = ps.main;
        main.playOnAwake = false;
        // Play() と両方でシミュレーションが二重に走り「2倍」速く見えることがある
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        main.loop = true;
        main.duration = 60f;
        // Two-constant MinMaxCurves pick a random value per particle between the bounds, here for
        // lifetime and size.
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeMin, lifetimeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0f);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.42f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.02f);
        main.maxParticles = 400;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;

        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(ratePerSecond);

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(24f, emitterThickness, 0.2f);
        shape.randomDirectionAmount = 0f;

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(-horizontalDrift, horizontalDrift);
        // Vertical speed is random between 0.85 and 1.05 times fallSpeed and always downward: with
        // the default 0.38 that is about 0.32 to 0.40 units per second. Sideways drift is random
        // within plus or minus horizontalDrift.
        vel.y = new ParticleSystem.MinMaxCurve(-fallSpeed * 0.85f, -fallSpeed * 1.05f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha rises from 0 to 0.38 over the first 8% of life, holds until 92%, then falls to 0,
        // so particles fade in and out instead of popping. This multiplies the 0.42 start alpha.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.38f, 0.08f),
                new GradientAlphaKey(0.38f, 0.92f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var sz = ps.sizeOverLifetime;
        sz.enabled = false;

        var noiseMod = ps.noise;
        noiseMod.enabled = false;

        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sortingOrder = -100;

            // Shader.Find returns null for a shader that is not available, so the chain falls back
            // through three names. If none is found, the renderer keeps its current material.
            var shader =
                Shader.Find("Particles/Standard Unlit") ??
                Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader != null)
            {
                // A new material is created each time Configure runs; render queue 3000 puts it in
                // the transparent queue.
                var mat = new Material(shader);
                mat.renderQueue = 3000;
                if (mat.HasProperty("_Color"))
                    mat.SetColor("_Color", new Color(1f, 1f, 1f, 0.85f));
                renderer.sharedMaterial = mat;
            }
        }

        ps.Play();
    }
}
