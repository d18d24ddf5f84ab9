/*
 * Shot pattern that fires one bullet per Fire call in a direction that turns with Time.time
 * instead of a stored shot counter, so the pattern asset keeps no per-shooter state. Each shooter
 * gets its own starting angle from its instance ID. Speed, rotation rate and rotation direction
 * come from the inspector, from Configure, or from three CSV arguments.
 */
using System.Globalization;
using UnityEngine;

[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Spiral")]
public class EnemySpiralPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 3;

    public void ApplyShotArgs(string[] args)
    {
        // The arguments are speed, rotation rate and the clockwise flag; a wrong count ignores all
        // of them, and a value that fails to parse leaves its field unchanged.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseFloat(args[0], out float sp)) speed = sp;
        if (TryParseFloat(args[1], out float asp)) angularSpeedDegPerShot = asp;
        if (TryParseBool(args[2], out bool cw)) clockwise = cw;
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
        // bool.TryParse accepts true and false in any letter case, and "1" and "0" are handled
        // after it.
        if (bool.TryParse(t, out v)) return true;
        if (t == "1") { v = true; return true; }
        if (t == "0") { v = false; return true; }
        return false;
    }

    [SerializeField] private float speed = 5.5f;

    // 1秒ごとに角度を何度回すか（大きいほどグルグル）
    [SerializeField] private float angularSpeedDegPerShot = 18f;

    // 右回転か左回転か（±）
    [SerializeField] private bool clockwise = true;

    /// <summary>
    /// The second parameter is stored in angularSpeedDegPerShot, the rate that Fire multiplies by
    /// Time.time.
    /// </summary>
    public EnemySpiralPattern Configure(float speed = 5.5f, float angularSpeedDegPerSec = 18f, bool clockwise = true)
    {
        this.speed = speed;
        this.angularSpeedDegPerShot = angularSpeedDegPerSec;
        this.clockwise = clockwise;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;

        // 回転方向（clockwiseで向き反転）
        float dirSign = clockwise ? -1f : 1f;

        // 個体ごとに開始角をずらす
        float offsetDeg = shooter.GetInstanceID() % 360;

        // 今の「発射回数」を見るのではなく、時間ベースで回す（Pattern単体で状態を持たない方針）
        float angleDeg = (Time.time * angularSpeedDegPerShot * dirSign + offsetDeg) % 360f;

        // Example: a rate of 18, clockwise (sign -1), an offset of 10 and Time.time of 5 give
        // (5·18·-1 + 10) % 360 = -80 degrees. C# % keeps the sign of the left side and instance
        // IDs can be negative, so the angle lies between -360 and 360, which Cos and Sin take as
        // is.
        float angleRad = angleDeg * Mathf.Deg2Rad;
        Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));

        emitter.Emit(shooter.position, dir, speed);
    }
}
