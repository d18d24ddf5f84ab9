/*
 * Fires several fans in sequence, pausing burstInterval seconds between them. Fire only checks its
 * inputs and hands the work to a coroutine running on the emitter, so the volley spans several
 * frames after Fire returns. ApplyShotArgs can overwrite the fields from six text arguments:
 * bursts, interval, shots per fan, fan angle, speed and aim flag. Configure sets the same fields
 * from code.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;

[CreateAssetMenu(menuName = "Enemies/Shot Patterns/Multi Burst (Coroutine)")]
public class EnemyMultiBurstPattern : EnemyShotPattern, IShotCsvConfigurable
{
    public int ExpectedArgCount => 6;

    public void ApplyShotArgs(string[] args)
    {
        // Exactly six arguments are required; each one that fails to parse keeps the current field
        // value.
        if (args == null || args.Length != ExpectedArgCount) return;
        if (TryParseInt(args[0], out int b)) bursts = b;
        if (TryParseFloat(args[1], out float bi)) burstInterval = bi;
        if (TryParseInt(args[2], out int c)) count = c;
        if (TryParseFloat(args[3], out float fa)) fanAngleDeg = fa;
        if (TryParseFloat(args[4], out float sp)) speed = sp;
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

    [SerializeField] private int bursts = 3;            // 何回撃つか
    [SerializeField] private float burstInterval = 0.15f; // 撃つ間隔（秒）

    [Header("Each Burst")]
    [SerializeField] private int count = 5;             // 1回あたりの弾数
    [SerializeField] private float fanAngleDeg = 35f;   // 総角度
    [SerializeField] private float speed = 6f;
    [SerializeField] private bool aimAtPlayer = true;

    public EnemyMultiBurstPattern Configure(
        int bursts,
        float burstInterval,
        int count,
        float fanAngleDeg,
        float speed,
        bool aimAtPlayer)
    {
        this.bursts = bursts;
        this.burstInterval = burstInterval;
        this.count = count;
        this.fanAngleDeg = fanAngleDeg;
        this.speed = speed;
        this.aimAtPlayer = aimAtPlayer;
        return this;
    }

    public override void Fire(EnemyBase emitter, Transform shooter, Transform player)
    {
        if (emitter == null || shooter == null) return;

        // “このEnemyのCoroutineで”回すと、EnemyBaseの停止可否(OnDisable/OnDestroy)で安全に止まる
        emitter.StartCoroutine(CoFire(emitter, shooter, player));
    }

    private IEnumerator CoFire(EnemyBase emitter, Transform shooter, Transform player)
    {
        // At least one burst fires, even when bursts is zero or negative.
        int n = Mathf.Max(1, bursts);

        // With 3 bursts and a 0.15 s interval, fans fire at about 0, 0.15 and 0.30 s; no wait
        // follows the last fan, so the coroutine ends right after it.
        for (int burst = 0; burst < n; burst++)
        {
            // もし途中で破棄された場合は安全に中断
            if (emitter == null || shooter == null) yield break;

            // 発射方向を決める（狙う/狙わない）
            Vector2 dir = Vector2.down;
            // The direction is worked out again on every burst, so an aimed volley follows a
            // moving player; with no player it falls back to straight down.
            if (aimAtPlayer && player != null)
                dir = (player.position - shooter.position).normalized;

            // 1回分（扇状）を撃つ
            float baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            // A count of zero, one or less than zero fires one shot along dir, and this branch
            // also keeps the step below from dividing by zero.
            if (count <= 1)
            {
                emitter.Emit(shooter.position, dir, speed);
            }
            else
            {
                float start = baseAngle - fanAngleDeg * 0.5f;
                // The fan edges land on half of fanAngleDeg either side of the centre: 5 shots
                // over 35 degrees sit 8.75 degrees apart.
                float step = fanAngleDeg / (count - 1);

                for (int i = 0; i < count; i++)
                {
                    float angle = start + step * i;
                    float rad = angle * Mathf.Deg2Rad;

                    Vector2 d = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                    emitter.Emit(shooter.position, d, speed);
                }
            }

            // 最後以外は待つ
            if (burst != n - 1)
                yield return new WaitForSeconds(burstInterval);
        }
    }
}
