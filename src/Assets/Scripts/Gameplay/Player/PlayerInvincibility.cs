/*
 * Makes the player invincible for a number of unscaled seconds and blinks its visuals meanwhile.
 * StartInvincible restarts the timer if one is running. When the timer ends, the component clears
 * IsInvincible, restores visibility and destroys itself, so PlayerHitbox then finds no component
 * and treats the player as hittable. OnDestroy also restores visibility, covering removal in the
 * middle of a blink.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// プレイヤーに付く無敵管理スクリプト
/// </summary>
public class PlayerInvincibility : MonoBehaviour
{
    [SerializeField] private float blinkInterval = 0.1f;

    private Coroutine running;
    private SpriteRenderer[] spriteRenderers;
    private Graphic[] graphics;

    public bool IsInvincible { get; private set; }

    private void Awake()
    {
        // Gathered once, including inactive children; renderers added later are not blinked.
        spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        graphics = GetComponentsInChildren<Graphic>(true);
    }

    /// <summary>
    /// 無敵を開始する。引数は無敵時間（秒）
    /// </summary>
    public void StartInvincible(float seconds)
    {
        if (running != null)
        {
            // IsInvincible stays true across the restart, because the new coroutine sets it again
            // before StartCoroutine returns.
            StopCoroutine(running);
        }

        running = StartCoroutine(CoInvincible(seconds));
    }

    private System.Collections.IEnumerator CoInvincible(float seconds)
    {
        IsInvincible = true;

        float endTime = Time.unscaledTime + Mathf.Max(0f, seconds);
        float blinkTimer = 0f;
        bool visible = true;
        SetVisible(true);

        while (Time.unscaledTime < endTime)
        {
            blinkTimer += Time.unscaledDeltaTime;
            // The timer resets to 0 instead of carrying the overshoot, so each toggle lands on the
            // first frame at or past the interval. At 0.1 s, a 2 s invincibility gives about 20
            // toggles.
            if (blinkTimer >= blinkInterval)
            {
                blinkTimer = 0f;
                visible = !visible;
                SetVisible(visible);
            }

            yield return null;
        }

        SetVisible(true);
        IsInvincible = false;
        running = null;
        Destroy(this);
    }

    private void OnDestroy()
    {
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (spriteRenderers != null)
        {
            foreach (SpriteRenderer sr in spriteRenderers)
            {
                if (sr == null) continue;
                sr.enabled = visible;
            }
        }

        if (graphics != null)
        {
            foreach (Graphic g in graphics)
            {
                if (g == null) continue;
                Color c = g.color;
                // UI graphics fade to 0.2 alpha instead of being hidden, and are then set to full
                // alpha, overwriting whatever alpha they had before.
                c.a = visible ? 1f : 0.2f;
                g.color = c;
            }
        }
    }
}
