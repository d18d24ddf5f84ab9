/*
 * Shows one control binding as a labelled row and lets the player change it. Move binds, and binds
 * whose Input System action is missing or has no plain keyboard or gamepad binding, use a legacy
 * mode where Update scans KeyCode values and stores the first allowed key through OptionManager.
 * Other binds run a keyboard and a gamepad interactive rebind on the same action at once; the
 * first to finish wins through rebindResolved, stops the other, re-enables the action if it had
 * been enabled and saves the overrides. While listening the rebind button is disabled and the UI
 * selection cleared, and every exit path restores the button and calls Refresh.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class KeybindEntryUI : MonoBehaviour
{
    [SerializeField] private OptionManager.Bind bind;
    [SerializeField] private string displayName = "";

    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI valueText;
    [SerializeField] private Button rebindButton;

    // ★Move系（WASD固定）はリバインド対象外なので、UI側は従来の見た目・操作を維持する
    private bool listeningLegacy;

    // ★リバインド中：ボタン押下直後のUI操作にリバインド入力が当たると
    // 「メニュー決定」処理が即発火して誤爆する。
    // → リバインド中だけ「ボタン操作」を一時的に無効化し、さらにリバインド中は選択状態も解除する。
    private bool uiPrepared;
    /// <summary>
    /// Button interactability captured before listening and put back afterwards; meaningful only
    /// while uiPrepared is true.
    /// </summary>
    private bool prevRebindInteractable;

    // ★Rebinding中だけ使う
    private InputActionRebindingExtensions.RebindingOperation kbOp;    // キーボード
    private InputActionRebindingExtensions.RebindingOperation padOp;   // コントローラー
    /// <summary>
    /// Set once per session so that the complete and cancel callbacks of two operations, including
    /// the cancel raised when the winner stops the other, act only once.
    /// </summary>
    private bool rebindResolved;

    // ★Rebinding中に Action を止める/戻すための退避
    private InputAction rebindAction;
    /// <summary>
    /// RestoreActionAfterRebind re-enables the action only when this is true, so an action that was
    /// off stays off.
    /// </summary>
    private bool rebindActionWasEnabled;

    public OptionManager.Bind Bind => bind;

    /// <summary>
    /// True in either mode: legacy key scanning, or while at least one rebind operation object is
    /// held.
    /// </summary>
    public bool IsListening
    {
        get
        {
            if (listeningLegacy) return true;
            if (kbOp != null || padOp != null) return true;
            return false;
        }
    }

    public bool TryCancelListen()
    {
        // Returns true only when a listen was in progress and has now been stopped.
        if (!IsListening) return false;
        CancelRebind();
        return true;
    }

    private void Awake()
    {
        if (rebindButton != null)
            rebindButton.onClick.AddListener(BeginRebind);
    }

    private void OnEnable()
    {
        if (nameText != null && !string.IsNullOrEmpty(displayName))
            nameText.text = displayName;

        Refresh();
        // Cleared on every enable, so reopening the panel never resumes a half-finished legacy
        // listen.
        listeningLegacy = false;
    }

    private void OnDisable()
    {
        // パネルを閉じたらリバインド待機は止める
        CancelRebind();
    }

    private void Update()
    {
        // ★キー変更待機中（従来のキーコードを直接変える処理を維持）
        if (!listeningLegacy) return;

        // Escでキャンセル（キーボード運用用）
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            SfxRuntime.PlayCancel();
            listeningLegacy = false;
            RestoreUiAfterListen();
            Refresh();
            return;
        }

        // Checks every KeyCode each frame; the first pressed key that passes IsAllowedKey is
        // taken, so when several go down in the same frame enum order decides.
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
        {
            if (!Input.GetKeyDown(k)) continue;
            if (!IsAllowedKey(k)) continue;

            OptionManager.SetKey(bind, k, true);
            SfxRuntime.PlayOk();
            listeningLegacy = false;
            RestoreUiAfterListen();
            Refresh();
            break;
        }
    }

    // ★ボタンから呼ばれる：キーボードとコントローラーのどちらでもリバインド開始
    public void BeginRebind()
    {
        // Ends any earlier session first, so pressing again never leaves two sets of operations or
        // a stale disabled action.
        CancelRebind();

        // リバインド中はメニュー決定が誤爆しないように選択解除＋ボタン無効化
        PrepareUiForListen();

        // ★移動キー（WASD固定）は従来通りキーコード直接で変更する方式を維持
        if (IsLegacyKeycodeBind(bind))
        {
            listeningLegacy = true;

            if (valueText != null)
                valueText.text = "キーを押してください… (Esc:キャンセル)";
            return;
        }

        InputAction action = GetInputActionForBind(bind);

        if (action == null)
        {
            // action が見つからない場合は旧来方式（キーコード待ち受け）にフォールバック
            listeningLegacy = true;

            if (valueText != null)
                valueText.text = "キーを押してください… (Esc:キャンセル)";
            return;
        }

        rebindResolved = false;

        if (valueText != null)
            valueText.text = "入力を押してください… (Esc:キャンセル)";

        // Rebindは Action が enabled だと掴めないのでここでは止める
        rebindAction = action;
        rebindActionWasEnabled = action.enabled;
        if (rebindActionWasEnabled) action.Disable();

        // キーボード用／コントローラー用の binding index を action.bindings から探す
        int kbIndex = FindBindingIndex(action, "<Keyboard>");
        // Each index is the first non-composite binding whose path starts with the layout, so an
        // action bound only through composites gets -1 here.
        int padIndex = FindBindingIndex(action, "<Gamepad>");

        // ★indexが見つかった方だけ対象にする（分けて Rebinding）
        if (kbIndex >= 0)
        {
            // Accepts only keyboard controls; Escape cancels instead of becoming the new binding.
            kbOp = action.PerformInteractiveRebinding(kbIndex)
                .WithCancelingThrough("<Keyboard>/escape")
                .WithControlsHavingToMatchPath("<Keyboard>/*")
                .WithControlsExcluding("<Gamepad>")
                .WithControlsExcluding("<Mouse>")
                .WithControlsExcluding("<Pointer>")
                .WithControlsExcluding("<Pen>")
                .WithControlsExcluding("<Touchscreen>")
                .OnComplete(_ => CompleteRebind(fromKeyboard: true))
                .OnCancel(_ => CancelRebindOperation());

            kbOp.Start();
        }

        if (padIndex >= 0)
        {
            // Ignores keyboard, both sticks and the d-pad, so stick or d-pad movement cannot be
            // captured; Escape on the keyboard still cancels.
            padOp = action.PerformInteractiveRebinding(padIndex)
                .WithCancelingThrough("<Keyboard>/escape")
                .WithControlsExcluding("<Keyboard>")
                .WithControlsExcluding("<Gamepad>/leftStick")
                .WithControlsExcluding("<Gamepad>/rightStick")
                .WithControlsExcluding("<Gamepad>/dpad")
                .WithControlsExcluding("<Mouse>")
                .WithControlsExcluding("<Pointer>")
                .WithControlsExcluding("<Pen>")
                .WithControlsExcluding("<Touchscreen>")
                .OnComplete(_ => CompleteRebind(fromKeyboard: false))
                .OnCancel(_ => CancelRebindOperation());

            padOp.Start();
        }

        // どっちも見つからなかったらフォールバック
        if (kbIndex < 0 && padIndex < 0)
        {
            // Neither binding exists: the action and UI are restored, then legacy key scanning
            // starts instead.
            RestoreActionAfterRebind();
            RestoreUiAfterListen();
            listeningLegacy = true;

            if (valueText != null)
                valueText.text = "キーを押してください… (Esc:キャンセル)";
        }
    }


    /// <summary>
    /// Legacy binds and binds without an action show the stored KeyCode name; otherwise the text is
    /// the keyboard part, " / ", then the gamepad part, each "-" when missing, so an action with
    /// only a keyboard binding ends in " / -".
    /// </summary>
    public void Refresh()
    {
        if (valueText == null) return;

        // ★移動キー（WASD固定）の旧方式表示
        if (IsLegacyKeycodeBind(bind))
        {
            valueText.text = OptionManager.GetKey(bind).ToString();
            return;
        }

        InputAction action = GetInputActionForBind(bind);
        if (action == null)
        {
            // Actionが見つからない場合はキーコードだけで表示
            valueText.text = OptionManager.GetKey(bind).ToString();
            return;
        }

        // action.bindings から <Keyboard>/<Gamepad> 系のバインディングを取り出して表示する
        string kbDisplay = GetBindingDisplay(action, "<Keyboard>", isGamepad: false);
        string padDisplay = GetBindingDisplay(action, "<Gamepad>", isGamepad: true);

        valueText.text = $"{kbDisplay} / {padDisplay}";
    }

    // ★共通UIパーツを使い回して表示対象を切り替えるための公開メソッド
    // - nameText（操作名ラベル）も一緒に更新する（同じUIパーツを別の操作に使うため）
    public void SetBind(OptionManager.Bind newBind, string newDisplayName)
    {
        bind = newBind;
        displayName = newDisplayName;

        if (nameText != null)
            nameText.text = displayName;

        Refresh();
    }

    // -------------------------
    // Input System Rebind Helpers
    // -------------------------
    private static bool IsAllowedKey(KeyCode k)
    {
        // Escape never reaches this check from Update, because the Escape branch there runs first
        // and returns.
        if (k == KeyCode.None) return false;

        // マウスボタン(323-329)除外
        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) return false;

        // ジョイスティックのボタン/軸などは名前でも判定（互換維持）
        if (k.ToString().StartsWith("Joystick")) return false;

        // Escは「キャンセル用」なので除外
        if (k == KeyCode.Escape) return false;

        return true;
    }

    private static bool IsLegacyKeycodeBind(OptionManager.Bind b)
    {
        // Only the four movement binds take the legacy path, whether or not an action exists for
        // them.
        return b == OptionManager.Bind.MoveUp ||
               b == OptionManager.Bind.MoveDown ||
               b == OptionManager.Bind.MoveLeft ||
               b == OptionManager.Bind.MoveRight;
    }

    private static InputAction GetInputActionForBind(OptionManager.Bind b)
    {
        return InputConfig.GetActionForRebind(b);
    }

    /// <summary>
    /// action.bindings の一覧から、
    /// path が指定デバイスレイアウトで始まるbindingのindexを返す。
    /// </summary>
    private static int FindBindingIndex(InputAction action, string deviceLayout)
    {
        if (action == null) return -1;
        if (string.IsNullOrWhiteSpace(deviceLayout)) return -1;

        var list = action.bindings;
        for (int i = 0; i < list.Count; i++)
        {
            var b = list[i];

            // Composite部品（上下左右）や「パートに含まれるbinding」は表示対象外
            if (b.isComposite || b.isPartOfComposite)
                continue;

            string path = b.path;
            if (string.IsNullOrWhiteSpace(path))
                continue;

            // Ordinal prefix match: "<Gamepad>/buttonSouth" matches "<Gamepad>", but a path
            // written for another layout such as "<XInputController>/..." does not.
            if (path.StartsWith(deviceLayout, StringComparison.Ordinal))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// action.bindings から対象デバイスのbindingを探し、
    /// effectivePath（無ければ path）を人が読める文字列に変換する。見つからなければ "-" を返す。
    /// </summary>
    private static string GetBindingDisplay(InputAction action, string deviceLayout, bool isGamepad)
    {
        if (action == null) return "-";

        // The lookup matches the binding's original path, so the row keeps finding the same
        // binding index even after an override changes its effective path.
        int idx = FindBindingIndex(action, deviceLayout);
        if (idx < 0)
            return "-";

        var b = action.bindings[idx];

        // オーバーライドが有効なら binding.effectivePath を優先する
        string path = b.effectivePath;
        if (string.IsNullOrWhiteSpace(path))
            path = b.path;

        if (string.IsNullOrWhiteSpace(path))
            return "-";

        // OmitDevice drops the device name; for the gamepad part it is put back as "Gamepad " with
        // a leading "Button " removed, so "Button South" becomes "Gamepad South".
        string display = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);

        if (string.IsNullOrWhiteSpace(display))
            return "-";

        // コントローラー側は見た目をわかりやすく（Gamepad 接頭辞）
        if (isGamepad)
        {
            // "Button " の接頭辞は省く
            if (display.StartsWith("Button ", StringComparison.Ordinal))
                display = display.Substring("Button ".Length);

            return $"Gamepad {display}";
        }

        return display;
    }

    private void CompleteRebind(bool fromKeyboard)
    {
        if (rebindResolved) return;
        rebindResolved = true;

        // もう片方は止める
        if (fromKeyboard)
        {
            // Cancelling the other operation can raise its OnCancel; rebindResolved is already
            // true, so CancelRebindOperation returns at once. Exceptions here are swallowed.
            try { padOp?.Cancel(); } catch { }
        }
        else
        {
            try { kbOp?.Cancel(); } catch { }
        }

        // Operations are disposed before the action is re-enabled, since the rebind needed the
        // action disabled while they ran.
        DisposeOps();
        RestoreActionAfterRebind();
        RestoreUiAfterListen();

        // 保存して、他シーンでも維持できるようにする
        InputConfig.SaveRebindOverrides();

        SfxRuntime.PlayOk();

        Refresh();
    }

    private void CancelRebindOperation()
    {
        if (rebindResolved) return;
        rebindResolved = true;

        DisposeOps();
        RestoreActionAfterRebind();
        RestoreUiAfterListen();

        SfxRuntime.PlayCancel();
        Refresh();
    }

    private void DisposeOps()
    {
        // Nulling both fields is what makes IsListening false once an interactive rebind ends.
        try { kbOp?.Dispose(); } catch { }
        try { padOp?.Dispose(); } catch { }
        kbOp = null;
        padOp = null;
    }

    private void RestoreActionAfterRebind()
    {
        var a = rebindAction;
        bool wasEnabled = rebindActionWasEnabled;
        // Fields are cleared before enabling, so a second call finds nothing to restore.
        rebindAction = null;
        rebindActionWasEnabled = false;

        if (a != null && wasEnabled && !a.enabled)
        {
            try { a.Enable(); } catch { }
        }
    }

    private void CancelRebind()
    {
        // 旧フォールバック含めて停止（※ listen フラグはここで落とす。
        // BeginRebind 内の旧フォールバック経路は「CancelRebind → listeningLegacy = true」の順なので、
        // ここで立てても後から上書きされる）
        listeningLegacy = false;

        // With nothing in progress each step has no effect beyond Refresh, which lets OnDisable
        // and BeginRebind call this unconditionally.
        DisposeOps();
        RestoreActionAfterRebind();
        RestoreUiAfterListen();
        Refresh();
    }

    // -------------------------
    // Rebind中だけUI操作を遮断（誤爆防止）
    // -------------------------
    private void PrepareUiForListen()
    {
        // Without this guard a second call would save the already disabled state, and the button
        // would stay disabled after restore.
        if (uiPrepared) return;
        uiPrepared = true;

        // Buttonは必ず止める
        prevRebindInteractable = rebindButton != null && rebindButton.interactable;
        if (rebindButton != null)
            rebindButton.interactable = false;

        // 現在のUI選択を解除（Enter等がUI決定として拾われるのを防ぐ）
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
    }

    private void RestoreUiAfterListen()
    {
        if (!uiPrepared) return;
        uiPrepared = false;

        if (rebindButton != null)
            rebindButton.interactable = prevRebindInteractable;

        // Reset so a later prepare always records a fresh value.
        prevRebindInteractable = false;
    }
}
