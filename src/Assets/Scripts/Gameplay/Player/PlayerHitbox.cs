/*
 * Handles the player touching enemy bullets, enemies or bosses. Unless the player is invincible, a
 * contact plays the death sound and starts a deathbomb window. During the window, movement is
 * locked and bomb input is forwarded to the PlayerController, and a GameSession.OnBombUsed cancels
 * the hit. If the window runs out, hit puffs play in real time and PlayerHealth.Damage is called.
 * A touching enemy bullet is returned to the pool unless it carries NoDespawnFromPlayerHitbox.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class PlayerHitbox : MonoBehaviour
{
    // 自機当たり判定
    // 当たり=即死亡（残機--）。喰らいボム対応の猶予ウィンドウ付き。

    [SerializeField] private PlayerHealth health;
    [SerializeField] private int bulletDamage;

    [Header("Hit VFX (Damage 確定時のみ)")]
    [SerializeField] private int hitConfirmPuffCount = 5;
    [SerializeField] private float hitConfirmPuffStepUnscaled = 0.055f;
    [SerializeField] private float hitConfirmPuffRadius = 0.28f;

    [Tooltip("喰らいボム猶予（秒）")]
    [SerializeField] private float deathbombWindowSeconds;

    private bool deathbombPending;
    private bool bombUsedDuringWindow;
    private PlayerController moveLockTarget;

    private void Awake()
    {
        if (health == null)
        {
            health = GetComponentInParent<PlayerHealth>();
        }

        // Forced to a trigger so contacts arrive through OnTriggerEnter2D.
        GetComponent<Collider2D>().isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Looked up on every contact because PlayerInvincibility destroys itself when it ends; a
        // missing component counts as not invincible.
        PlayerInvincibility inv = GetComponentInParent<PlayerInvincibility>();

        bool isEnemyBullet = other.CompareTag("EnemyBullet");
        // Enemies and bosses are recognised by tag or by component, bullets by tag only.
        bool isEnemy = other.CompareTag("Enemy") || other.TryGetComponent<EnemyBase>(out _);
        bool isBoss = other.CompareTag("Boss") || other.TryGetComponent<BossHealth>(out _);

        if (!isEnemyBullet && !isEnemy && !isBoss)
        {
            return;
        }

        // While invincible, touching bullets are still consumed but no window starts, and enemy or
        // boss contact does nothing.
        if (inv != null && inv.IsInvincible)
        {
            // 無敵中は弾だけ消して当たり判定は無視
            if (isEnemyBullet && !IsEnemyBulletSkippedByHitbox(other))
            {
                GameObjectPool.DespawnOrDestroy(other.gameObject);
            }
            return;
        }

        // 猶予中の追加ヒットは無視する。
        if (deathbombPending)
        {
            // The touching bullet is also left alive, since the despawn below is never reached.
            return;
        }

        if (isEnemyBullet && !IsEnemyBulletSkippedByHitbox(other))
        {
            GameObjectPool.DespawnOrDestroy(other.gameObject);
        }

        // 被弾SEは猶予開始時に鳴らす。
        SfxRuntime.PlayPlayerDeath();
        StartCoroutine(CoDeathbombWindow());
    }

    private static bool IsEnemyBulletSkippedByHitbox(Collider2D other)
    {
        if (other == null)
        {
            return false;
        }

        // Checks the collider's object and its parents, so a marker on a bullet's root also covers
        // its child colliders. Such bullets still start the window; they just are not removed.
        return other.GetComponentInParent<NoDespawnFromPlayerHitbox>() != null;
    }

    private IEnumerator CoDeathbombWindow()
    {
        deathbombPending = true;
        bombUsedDuringWindow = false;
        moveLockTarget = GetComponentInParent<PlayerController>();
        moveLockTarget?.SetMoveLocked(true);

        // Unscaled time, so timeScale changes do not stretch the window. Example: 0.2 s ends 0.2
        // real seconds later. A value of 0 or less skips the loop, so damage lands in the same
        // frame the coroutine starts.
        float window = Mathf.Max(0f, deathbombWindowSeconds);
        float end = Time.unscaledTime + window;

        PlayerController deathBombActor = GetComponentInParent<PlayerController>();
        // Subscribed only for the window. The finally block unsubscribes and clears the pending
        // flag and the move lock on both the cancel path and the damage path.
        GameSession.OnBombUsed += OnBombUsed;

        try
        {
            while (Time.unscaledTime < end)
            {
                if (bombUsedDuringWindow)
                {
                    moveLockTarget?.SetMoveLocked(false);
                    deathbombPending = false;
                    yield break;
                }

                // Presses are forwarded every frame of the window, but only an actual OnBombUsed
                // cancels the hit.
                if (InputConfig.IsBombDown())
                {
                    deathBombActor?.TryActivateBomb(true);
                }

                yield return null;
            }

            moveLockTarget?.SetMoveLocked(false);
            PlayHitConfirmPuffs();
            health?.Damage(bulletDamage);
        }
        finally
        {
            GameSession.OnBombUsed -= OnBombUsed;
            deathbombPending = false;
            moveLockTarget?.SetMoveLocked(false);
            moveLockTarget = null;
        }
    }

    private void OnBombUsed()
    {
        bombUsedDuringWindow = true;
        moveLockTarget?.SetMoveLocked(false);
    }

    /// <summary>死亡確定時のみ呼ぶ。実時間で順番にヒットパフを出す。</summary>
    private void PlayHitConfirmPuffs()
    {
        if (hitConfirmPuffCount <= 0)
        {
            return;
        }

        GameObject go = HitPuffFxRuntime.GetPrefab();
        if (go == null)
        {
            return;
        }

        // The centre is captured at the moment of death, so the puffs stay there even if the
        // player moves afterwards.
        StartCoroutine(CoHitConfirmPuffs(transform.position));
    }

    private IEnumerator CoHitConfirmPuffs(Vector3 center)
    {
        // With defaults there are 5 puffs within 0.28 of the centre, 0.055 s apart in real time
        // and with no wait after the last, so they span 0.22 s. The minimums stop zero or negative
        // inspector values from producing no puffs, zero spacing or zero spread.
        int n = Mathf.Max(1, hitConfirmPuffCount);
        float step = Mathf.Max(0.01f, hitConfirmPuffStepUnscaled);
        float r = Mathf.Max(0.01f, hitConfirmPuffRadius);
        for (int i = 0; i < n; i++)
        {
            Vector2 off = Random.insideUnitCircle * r;
            HitPuffFxRuntime.SpawnPlayAt(center + new Vector3(off.x, off.y, 0f));
            if (i < n - 1)
            {
                yield return new WaitForSecondsRealtime(step);
            }
        }
    }
}
