/*
 * Shot pattern that fires one bullet per Fire call from the shooter toward the player at a fixed
 * speed, or straight down when there is no player. The speed comes from the inspector, from
 * Configure, or from one CSV argument.
 */
using System.Globalization;
using UnityEngine;

[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Aim At Player")]
public class EnemyAimAtPlayerPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 1;

    public void ApplyShotArgs(string[] args)
    {
        // A wrong argument count is ignored, and a value that fails to parse leaves speed
        // unchanged.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseFloat(args[0], out float sp)) speed = sp;
    }

    static bool TryParseFloat(string s, out float v)
    {
        v = 0f;
        if (string.IsNullOrWhiteSpace(s)) return false;
        const NumberStyles st = NumberStyles.Float;
        if (!float.TryParse(s.Trim(), st, CultureInfo.InvariantCulture, out v)) return false;
        // The parse uses the invariant culture, so "1.5" works in any locale; NaN and infinities
        // are rejected.
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        return true;
    }

    [SerializeField] private float speed = 6f;

    public EnemyAimAtPlayerPattern Configure(float speed = 6f)
    {
        this.speed = speed;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;

        // 方向を算出（プレイヤーがいなければ下）
        Vector2 dir = Vector2.down;
        if (player != null)
            dir = (player.position - shooter.position).normalized;

        emitter.Emit(shooter.position, dir, speed);
    }
}
