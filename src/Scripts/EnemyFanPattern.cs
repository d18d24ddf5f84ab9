/*
 * Fires a fan of shots centred on straight down or, when aiming is on and a player exists, on the
 * direction to the player. ApplyShotArgs can overwrite the serialized fields from four text
 * arguments: count, total angle, speed and aim flag. Configure sets the same fields from code and
 * returns the instance for chaining. Each Fire call works out the centre direction once and emits
 * every shot at the same speed.
 */
using System.Globalization;
using UnityEngine;

[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Fan")]
public class EnemyFanPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 4;

    public void ApplyShotArgs(string[] args)
    {
        // A mismatched argument count is ignored, and an entry that fails to parse leaves its
        // field untouched.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseInt(args[0], out int c)) count = c;
        if (TryParseFloat(args[1], out float ta)) totalAngleDeg = ta;
        if (TryParseFloat(args[2], out float sp)) speed = sp;
        if (TryParseBool(args[3], out bool ap)) aimAtPlayer = ap;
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
        if (!float.TryParse(s.Trim(), st, CultureInfo.InvariantCulture, out v)) return false;
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        return true;
    }

    /// <summary>
    /// Accepts what bool.TryParse takes (true or false, any letter case) plus "1" and "0"; anything
    /// else fails and leaves aimAtPlayer unchanged.
    /// </summary>
    static bool TryParseBool(string s, out bool v)
    {
        v = false;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim();
        if (bool.TryParse(t, out v)) return true;
        if (t == "1") { v = true; return true; }
        if (t == "0") { v = false; return true; }
        return false;
    }

    [SerializeField] private int count;
    [SerializeField] private float totalAngleDeg = 0f;
    [SerializeField] private float speed;
    [SerializeField] private bool aimAtPlayer = false;

    public EnemyFanPattern Configure(int count = 3, float totalAngleDeg = 60f, float speed = 2f, bool aimAtPlayer = false)
    {
        this.count = count;
        this.totalAngleDeg = totalAngleDeg;
        this.speed = speed;
        this.aimAtPlayer = aimAtPlayer;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;
        if (count <= 0) return;

        Vector2 dir = Vector2.down;
        if (aimAtPlayer && player != null)
            dir = (player.position - shooter.position).normalized;

        // A single shot goes straight along the centre direction; the spread below divides by
        // count - 1, which would be zero here.
        if (count == 1)
        {
            emitter.Emit(shooter.position, dir, speed);
            return;
        }

        // dir を軸にした扇状（総角度）
        float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        float start = baseAngle - totalAngleDeg * 0.5f;
        // The step puts the first and last shots on the fan edges: 3 shots over 60 degrees aimed
        // down (base -90) give -120, -90 and -60.
        float step = totalAngleDeg / (count - 1);

        for (int i = 0; i < count; i++)
        {
            float angle = start + step * i;
            float rad = angle * Mathf.Deg2Rad;

            Vector2 d = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            emitter.Emit(shooter.position, d, speed);
        }
    }
}
