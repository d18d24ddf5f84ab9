/*
 * Once activated, pulls the object toward a world point each LateUpdate and keeps it inside the
 * main camera's view. The pull either accelerates up to a speed cap or moves at a fixed speed.
 * Callers switch it on with one of the two Activate methods and off with Deactivate. Movement is
 * in the XY plane only, and z is left as it was.
 */
using UnityEngine;
using System;

[DisallowMultipleComponent]
public sealed class PlayerAttractor : MonoBehaviour
{
    [SerializeField] private float accel = 12f;
    [SerializeField] private float maxSpeed = 8f;
    [SerializeField] private float viewportInset = 0.02f;

    private bool active;
    private Vector3 target;
    private Vector2 velocity;
    private bool constantMode;
    private float constantSpeed;
    private Camera cam;

    /// <summary>
    /// Keeps any existing velocity, so changing the target mid-pull bends the path instead of
    /// starting again from rest. maxSpeed is floored at 0.01.
    /// </summary>
    public void Activate(Vector3 targetWorld, float accelPerSec2, float maxSpeedUnitsPerSec)
    {
        active = true;
        target = targetWorld;
        accel = Mathf.Max(0f, accelPerSec2);
        maxSpeed = Mathf.Max(0.01f, maxSpeedUnitsPerSec);
        constantMode = false;
        if (cam == null)
            cam = Camera.main;
    }

    /// <summary>★・スターダスト用：一定速度（加速度なし）。</summary>
    public void ActivateConstantSpeed(Vector3 targetWorld, float pullSpeedUnitsPerSec)
    {
        active = true;
        target = targetWorld;
        constantMode = true;
        constantSpeed = Mathf.Max(0f, pullSpeedUnitsPerSec);
        velocity = Vector2.zero;
        if (cam == null)
            cam = Camera.main;
    }

    public void Deactivate()
    {
        active = false;
        velocity = Vector2.zero;
        constantMode = false;
        constantSpeed = 0f;
    }

    private void OnEnable()
    {
        cam = Camera.main;
        velocity = Vector2.zero;
    }

    private void LateUpdate()
    {
        if (!active)
            return;

        float dt = Time.deltaTime;
        if (dt <= 0f)
            return;

        Vector3 p = transform.position;
        Vector3 to = target - p;
        // Within 0.01 units of the target the velocity is left unchanged, so the object keeps
        // moving at its last velocity.
        if (to.sqrMagnitude > 0.0001f)
        {
            Vector2 dir = new Vector2(to.x, to.y);
            dir.Normalize();
            if (constantMode)
            {
                velocity = dir * constantSpeed;
            }
            else
            {
                // Example: accel 12 and dt 0.016 add 0.192 units/s per frame, so from rest the
                // object reaches the 8 units/s cap after about 42 frames.
                velocity += dir * (accel * dt);
                float sp = velocity.magnitude;
                if (sp > maxSpeed)
                    velocity = (velocity / sp) * maxSpeed;
            }
        }

        Vector3 next = p + new Vector3(velocity.x, velocity.y, 0f) * dt;
        transform.position = ClampToViewport(next);
    }

    private Vector3 ClampToViewport(Vector3 worldPos)
    {
        if (cam == null)
            cam = Camera.main;
        if (cam == null)
            return worldPos;

        // With an inset of 0.02 the viewport coordinates are clamped to 0.02..0.98, which keeps a
        // 2% margin at each edge.
        float inset = Mathf.Clamp01(viewportInset);
        float z = worldPos.z - cam.transform.position.z;
        Vector3 v = cam.WorldToViewportPoint(worldPos);
        v.x = Mathf.Clamp(v.x, 0f + inset, 1f - inset);
        v.y = Mathf.Clamp(v.y, 0f + inset, 1f - inset);
        Vector3 w = cam.ViewportToWorldPoint(new Vector3(v.x, v.y, z));
        // Restores the exact original z, so only x and y are affected by the clamp.
        w.z = worldPos.z;
        return w;
    }
}
