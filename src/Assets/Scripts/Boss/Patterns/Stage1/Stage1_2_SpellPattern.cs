/*
 * Moves the boss around four corners of a box centred on its anchor and fires a 13-bullet cluster
 * at the player on a cooldown. It does not use BulletEmitter.Fire. It reads the emitter's private
 * prefab and pooling settings by reflection, spawns each bullet itself, then gives control of the
 * bullet's movement to a Stage1_2_SpellBounceBullet component. The corner to head for comes from
 * state.phaseElapsed, and the shot timing comes from state.cooldown.
 */
using System.Reflection;
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Stage1/Spell 2")]
public class Stage1_2_SpellPattern : BulletPattern
{
    /// <summary>
    /// Cached on first use and shared by all instances, so the reflection lookup happens once for
    /// each field.
    /// </summary>
    private static FieldInfo bulletPrefabField;
    private static FieldInfo usePoolingField;

    [Header("Timing")]
    public float interval = 3f;

    [Header("Aim Set (1 center + 12 ring)")]
    public float bulletSpeed = 6;

    [Tooltip("周囲12発の円形配置の半径（ワールド単位）")]
    public float ringRadius = 0.45f;

    [Header("Boss Move (NonSpell)")]
    [Tooltip("定位置（Anchor）からのX移動幅")]
    public float moveOffsetX = 2.0f;
    [Tooltip("定位置（Anchor）からのY移動幅")]
    public float moveOffsetY = 0.8f;
    public float moveSpeed = 2f;
    public float reachDistance = 0.05f;

    public override void Tick(BulletEmitter emitter, Transform origin, Transform player, ref PatternState state)
    {
        if (emitter == null || origin == null)
        {
            return;
        }

        // Without a BossAnchor the corners are measured from the boss's current position on each
        // frame.
        Vector3 anchorPos = origin.position;
        var anchor = origin.GetComponent<BossAnchor>();
        if (anchor != null)
        {
            anchorPos = anchor.AnchorPosition;
        }

        // --- 時系列移動 ---
        // 経過時間を 2 秒ごとにサイクルさせ、定位置の四隅を巡回する
        // 0(左上) → 1(右上) → 2(右下) → 3(左下)
        int cycle = Mathf.FloorToInt(state.phaseElapsed * 0.5f % 4f);
        Vector3 moveTarget;
        switch (cycle)
        {
            case 1: // 右上
                moveTarget = anchorPos + new Vector3(moveOffsetX, moveOffsetY, 0);
                break;
            case 2: // 右下
                moveTarget = anchorPos + new Vector3(moveOffsetX, -moveOffsetY, 0);
                break;
            case 3: // 左下
                moveTarget = anchorPos + new Vector3(-moveOffsetX, -moveOffsetY, 0);
                break;
            default: // 左上
                moveTarget = anchorPos + new Vector3(-moveOffsetX, moveOffsetY, 0);
                break;
        }

        // フレーム落ち等でdeltaTimeが大きくなるとワープしたように見えるため上限を設ける
        float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
        // With the defaults, the 4-unit horizontal move at 2 units/s takes exactly the 2 s slot,
        // and the 1.6-unit vertical move takes 0.8 s.
        origin.position = Vector3.MoveTowards(origin.position, moveTarget, Mathf.Max(0.01f, moveSpeed) * dt);

        // The shot timer uses the uncapped deltaTime, so firing keeps to real time even while
        // movement is capped.
        state.cooldown -= Time.deltaTime;
        if (state.cooldown > 0f)
        {
            return;
        }

        // The cooldown is reset before the player check, so a frame with no active player skips
        // the shot and waits a full interval.
        state.cooldown = Mathf.Max(0.01f, interval);

        if (player == null || !player.gameObject.activeInHierarchy)
        {
            return;
        }

        // --- 特定箇所生成 ---
        var baseDir = (player.position - origin.position).normalized;
        var speed = Mathf.Max(0.01f, bulletSpeed);

        // --- 特定方向（自機狙い）発射 ---
        var centerBullet = SpawnAndInitBullet(emitter, origin.position, baseDir, speed);
        AttachStageSpecificBounce(centerBullet, baseDir, speed);

        // Same cluster shape as Stage1_1: 12 points 30° apart around the boss, all aimed in the
        // same direction at the player.
        var r = Mathf.Max(0f, ringRadius);
        for (int i = 0; i < 12; i++)
        {
            var deg = i * 30f;
            var offset = (Quaternion.Euler(0, 0, deg) * Vector2.right) * r;
            var spawnPos = origin.position + new Vector3(offset.x, offset.y, 0f);
            var ringBullet = SpawnAndInitBullet(emitter, spawnPos, baseDir, speed);
            AttachStageSpecificBounce(ringBullet, baseDir, speed);
        }
    }

    /// <summary>
    /// Gets the emitter's bulletPrefab and usePooling by reflection. If the field is missing, the
    /// prefab is missing, or the prefab has no EnemyBullet, it returns null and that bullet is
    /// skipped. Otherwise it spawns from GameObjectPool or Instantiate, whichever usePooling
    /// selects.
    /// </summary>
    private static EnemyBullet SpawnAndInitBullet(BulletEmitter emitter, Vector3 position, Vector2 dir, float speed)
    {
        if (emitter == null)
        {
            return null;
        }

        if (bulletPrefabField == null)
        {
            bulletPrefabField = typeof(BulletEmitter).GetField("bulletPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        if (usePoolingField == null)
        {
            usePoolingField = typeof(BulletEmitter).GetField("usePooling", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        var prefab = bulletPrefabField != null ? bulletPrefabField.GetValue(emitter) as GameObject : null;
        if (prefab == null)
        {
            return null;
        }

        // A missing usePooling field, or a null value, falls back to plain Instantiate.
        var usePooling = usePoolingField != null && (bool)(usePoolingField.GetValue(emitter) ?? false);
        var go = usePooling
            ? GameObjectPool.Spawn(prefab, position, Quaternion.identity)
            : Object.Instantiate(prefab, position, Quaternion.identity);

        var bullet = go != null ? go.GetComponent<EnemyBullet>() : null;
        if (bullet == null)
        {
            return null;
        }

        // Turned back on because a pooled object may come back with this component disabled by
        // AttachStageSpecificBounce.
        bullet.enabled = true;
        bullet.Init(dir, speed);
        return bullet;
    }

    /// <summary>
    /// Keeps the bullet's base setup from Init but turns EnemyBullet off, so the bounce component
    /// added here with the same direction and speed drives the bullet instead.
    /// </summary>
    private static void AttachStageSpecificBounce(EnemyBullet bullet, Vector2 initialDir, float initialSpeed)
    {
        if (bullet == null)
        {
            return;
        }

        // 共通部分を置き換えずに、ステージ固有の挙動だけを追加する。
        bullet.enabled = false;

        var go = bullet.gameObject;
        // An existing component is reused, so a pooled bullet spawned again does not collect
        // duplicate bounce components.
        var bounce = go.GetComponent<Stage1_2_SpellBounceBullet>();
        if (bounce == null)
        {
            bounce = go.AddComponent<Stage1_2_SpellBounceBullet>();
        }

        bounce.enabled = true;
        bounce.Initialize(initialDir, initialSpeed);
    }
}
