/*
 * Fires one ring of evenly spaced shots from the shooter's position through the emitter. The
 * settings live in serialized fields. Configure can overwrite them from code, and ApplyShotArgs
 * can overwrite them from three text fields: count, speed and start angle. Fire reads the fields
 * on every call, so any change applies to the next ring.
 */
using System.Globalization;
using UnityEngine;

[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Circle Burst")]
public class EnemyCircleBurstPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 3;

    public void ApplyShotArgs(string[] args)
    {
        // If the argument count is wrong, the whole call is ignored; a field whose text fails to
        // parse keeps its current value.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseInt(args[0], out int c)) count = c;
        if (TryParseFloat(args[1], out float sp)) speed = sp;
        if (TryParseFloat(args[2], out float a)) startAngleDeg = a;
    }

    static bool TryParseInt(string s, out int v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    static bool TryParseFloat(string s, out float v)
    {
        v = 0f;
        if (string.IsNullOrWhiteSpace(s)) return false;
        const NumberStyles st = NumberStyles.Float;
        // The invariant culture makes "5.5" parse the same under any locale, and the next line
        // refuses NaN and infinities.
        if (!float.TryParse(s.Trim(), st, CultureInfo.InvariantCulture, out v)) return false;
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        return true;
    }

    [SerializeField] private int count = 12;
    [SerializeField] private float speed = 5.5f;
    [SerializeField] private float startAngleDeg = 0f; // 0度から開始

    public EnemyCircleBurstPattern Configure(int count, float speed, float startAngleDeg)
    {
        this.count = count;
        this.speed = speed;
        this.startAngleDeg = startAngleDeg;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;
        if (count <= 0) return;

        // The full circle is split over count shots: 12 shots give a 30 degree step, so the angles
        // run 0, 30, ..., 330 with no duplicate at 360.
        float step = 360f / count;

        for (int i = 0; i < count; i++)
        {
            float angleDeg = startAngleDeg + step * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
            emitter.Emit(shooter.position, dir, speed);
        }
    }
}
