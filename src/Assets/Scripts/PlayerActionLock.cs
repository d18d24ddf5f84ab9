/// <summary>
/// 自機の弾発射/ボムを止めるロック（移動は可能）。PlayerController が参照する。
/// </summary>
public static class PlayerActionLock
{
    /// <summary>
    /// Static and never cleared here; whoever sets it must clear it.
    /// </summary>
    public static bool IsLocked { get; set; }
}
