/// <summary>
/// 会話中フラグ。TouhouDialogueRunner が会話の開始/終了で切り替える。
/// 会話中は自機の弾発射/ボムとポーズを止める。
/// </summary>
public static class DialogueMode
{
    /// <summary>
    /// Set only by Enter and Exit; one Exit clears it after any number of Enters.
    /// </summary>
    public static bool IsActive { get; private set; }

    public static void Enter()
    {
        IsActive = true;
    }

    public static void Exit()
    {
        IsActive = false;
    }
}
