/// <summary>
/// ステージ遷移の暗幕中は自機の入力を止める。
/// StagePoolWarmup が暗幕表示で Enter、暗幕解除で Exit する。タイトルへ戻るときは Reset。
/// </summary>
public static class StageBlackoutInputLock
{
    public static bool IsLocked { get; private set; }

    public static void Enter()
    {
        IsLocked = true;
    }

    public static void Exit()
    {
        IsLocked = false;
    }

    public static void Reset()
    {
        IsLocked = false;
    }
}
