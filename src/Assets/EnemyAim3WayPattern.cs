/*
 * Fires a three-bullet fan through an EnemyBase emitter: a centre shot along the aim direction and
 * one shot on each side, rotated by spreadDeg. Speed, spread and aiming can be set from a
 * three-field CSV row through ApplyShotArgs or in code through Configure. Fire uses whatever
 * values were set last.
 */
using UnityEngine;

// ---- 例：自機狙い3WAYパターン ----
[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Aim 3-Way")]
public class EnemyAim3WayPattern : EnemyShotPattern, IShotCsvConfigurable
{
    [SerializeField] private float speed = 6f;

    // CSV: "speed,spreadDeg,aimAtPlayer(0/1)"
    [SerializeField] private float spreadDeg = 12f;
    [SerializeField] private bool aimAtPlayer = true;

    public int ExpectedArgCount => 3;

    public void ApplyShotArgs(string[] args)
    {
        // Any other count leaves all three settings unchanged. With the right count, each field
        // changes only if its own argument parses, so "8,,1" updates speed and aiming but keeps
        // the old spread.
        if (args == null || args.Length != ExpectedArgCount) return;

        if (TryParseFloat(args[0], out float s)) speed = s;
        if (TryParseFloat(args[1], out float sp)) spreadDeg = sp;
        if (TryParseBool(args[2], out bool ap)) aimAtPlayer = ap;
    }

    static bool TryParseFloat(string s, out float v)
    {
        v = 0f;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Invariant culture makes "1.5" parse the same way on every system locale, and NaN and
        // infinities are refused.
        if (!float.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        return true;
    }

    static bool TryParseBool(string s, out bool v)
    {
        v = false;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim();

        // Accepts "true" and "false" in any letter case before trying the 0/1 form.
        if (bool.TryParse(t, out v)) return true;

        // 数値表現にも対応（0/1）
        if (t == "1") { v = true; return true; }
        if (t == "0") { v = false; return true; }

        return false;
    }

    /// <summary>
    /// Returns the same asset so the call can be chained.
    /// </summary>
    public EnemyAim3WayPattern Configure(float speed, float spreadDeg, bool aimAtPlayer)
    {
        this.speed = speed;
        this.spreadDeg = spreadDeg;
        this.aimAtPlayer = aimAtPlayer;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;

        // Straight down is used when aiming is off or no player transform is given.
        Vector2 dir = Vector2.down;
        if (aimAtPlayer && player != null)
            dir = (Vector2)(player.position - shooter.position).normalized;

        // 左右 + 正面
        EmitRot(emitter, shooter.position, dir, -spreadDeg);
        emitter.Emit(shooter.position, dir, speed);
        EmitRot(emitter, shooter.position, dir, +spreadDeg);
    }

    private void EmitRot(EnemyBase emitter, Vector3 pos, Vector2 dir, float deg)
    {
        // Example: dir (0,-1) gives a base angle of -90°, so a 12° spread sends the side shots at
        // -102° and -78°.
        float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        float a = (baseAngle + deg) * Mathf.Deg2Rad;

        var rotated = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        emitter.Emit(pos, rotated, speed);
    }
}
