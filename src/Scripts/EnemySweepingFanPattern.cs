/*
 * Fires a fan whose centre swings from side to side over time, so repeated Fire calls spray in a
 * sweeping arc. The swing is a sine of Time.time, so no state is kept between calls. The shooter's
 * instance ID shifts the phase so that different shooters seldom swing in step. ApplyShotArgs can
 * overwrite the fields from six text arguments, and Configure sets them from code.
 */
using System.Globalization;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Enemies/Shot Patterns/Sweeping Fan")]
public class EnemySweepingFanPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 6;

    public void ApplyShotArgs(string[] args)
    {
        // The call is ignored unless exactly six arguments arrive; each entry that fails to parse
        // keeps its field.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseInt(args[0], out int c)) count = c;
        if (TryParseFloat(args[1], out float fa)) fanAngleDeg = fa;
        if (TryParseFloat(args[2], out float sp)) speed = sp;
        if (TryParseFloat(args[3], out float sa)) sweepAmplitudeDeg = sa;
        if (TryParseFloat(args[4], out float ss)) sweepSpeed = ss;
        if (TryParseBool(args[5], out bool ap)) aimAtPlayer = ap;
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

    [SerializeField] private int count = 7;

    // 扇状に散らす総角度
    [SerializeField] private float fanAngleDeg = 60f;

    [SerializeField] private float speed = 6f;

    // 左右に揺らす振れ幅
    [SerializeField] private float sweepAmplitudeDeg = 25f;

    // どれくらい速く揺れ戻るか（数字が大きいほど速い）
    [SerializeField] private float sweepSpeed = 1.2f;

    [SerializeField] private bool aimAtPlayer;

    public EnemySweepingFanPattern Configure(
        int count,
        float fanAngleDeg,
        float speed,
        float sweepAmplitudeDeg,
        float sweepSpeed,
        bool aimAtPlayer)
    {
        this.count = count;
        this.fanAngleDeg = fanAngleDeg;
        this.speed = speed;
        this.sweepAmplitudeDeg = sweepAmplitudeDeg;
        this.sweepSpeed = sweepSpeed;
        this.aimAtPlayer = aimAtPlayer;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;
        if (count <= 0) return;

        // 基準方向（狙う/狙わない）
        Vector2 dir = Vector2.down;
        if (aimAtPlayer && player != null)
            dir = (player.position - shooter.position).normalized;

        // Time.time を使うと「今の状態を見て時間で揺らす」だけなのでPattern単体で完結する
        float sweep = Mathf.Sin((Time.time + shooter.GetInstanceID() * 0.01f) * sweepSpeed * (Mathf.PI * 2f)) * sweepAmplitudeDeg;

        // The sweep offset above stays within plus or minus sweepAmplitudeDeg and repeats every
        // 1/sweepSpeed seconds: at the defaults that is about 0.83 s per cycle, up to 25 degrees
        // either side, with the instance ID adding ID * 0.01 s to the time.
        float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        // Adding the offset to the centre angle turns the whole fan while keeping its spread.
        float sweptBase = baseAngle + sweep;

        // A lone shot follows the swung centre, and handling it here keeps the step below from
        // dividing by zero.
        if (count == 1)
        {
            Vector2 d0 = new Vector2(Mathf.Cos(sweptBase * Mathf.Deg2Rad), Mathf.Sin(sweptBase * Mathf.Deg2Rad));
            emitter.Emit(shooter.position, d0, speed);
            return;
        }

        float start = sweptBase - fanAngleDeg * 0.5f;
        // The shots cover the fan from edge to edge: 7 shots over 60 degrees sit 10 degrees apart.
        float step = fanAngleDeg / (count - 1);

        for (int i = 0; i < count; i++)
        {
            float angle = start + step * i;
            float rad = angle * Mathf.Deg2Rad;

            Vector2 d = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            emitter.Emit(shooter.position, d, speed);
        }
    }
}
