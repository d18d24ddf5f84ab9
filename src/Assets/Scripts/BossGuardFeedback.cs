/// <summary>
/// ボスへのダメージが無効になる条件とガード音。
/// Ex モードと Stage4 最終スペル中はプレイヤーのボムがボスに効かない（RunContext.PlayerBombCanDamageBoss）。
/// </summary>
public static class BossGuardFeedback
{
    private const string GuardSePath = "SE/guard";
    private const float GuardSeMinInterval = 0.1f;

    public static bool IsDamageBlocked(BossHealth boss, bool isBomb)
    {
        // Only bomb hits can be blocked, and only when RunContext says bombs can't damage the
        // boss.
        return boss != null && isBomb && !RunContext.PlayerBombCanDamageBoss;
    }

    /// <summary>無効化されたヒットでガード音を鳴らす（連続ヒットは間引く）。</summary>
    public static void TryPlayGuard(BossHealth boss, bool isBomb)
    {
        if (!IsDamageBlocked(boss, isBomb))
        {
            return;
        }

        // The 0.1 second throttle is keyed by path, so it is shared by all bosses.
        SfxRuntime.Play(GuardSePath, 1f, 1f, GuardSeMinInterval);
    }
}
