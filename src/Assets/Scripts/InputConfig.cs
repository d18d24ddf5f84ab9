using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// ゲーム全体の入力。
/// - Shot / Bomb / Focus / Pause / UI戻る は Input System の Action（キーボード＋コントローラー）。
///   既定キーは OptionManager と同じ（Z / X / LeftShift / Space、戻るは Esc）。
///   KeybindEntryUI がリバインドした上書きは SaveRebindOverrides でセーブデータ（settings.inputBindingOverridesJson）に保存し、
///   初回使用時に読み込んで適用する。
/// - 移動は OptionManager に保存されたキー（MoveUp/Down/Left/Right、KeybindEntryUI の旧方式で変更）。
/// </summary>
public static class InputConfig
{
    static InputAction shot;
    static InputAction bomb;
    static InputAction focus;
    static InputAction pause;
    static InputAction uiBack;

    [Serializable]
    sealed class SavedOverride
    {
        public string bind;
        public int index;
        public string path;
    }

    [Serializable]
    sealed class SavedOverrides
    {
        public List<SavedOverride> overrides = new List<SavedOverride>();
    }

    public static bool IsShotDown() { EnsureCreated(); return shot.WasPressedThisFrame(); }
    public static bool IsShotHeld() { EnsureCreated(); return shot.IsPressed(); }
    public static bool IsFocusHeld() { EnsureCreated(); return focus.IsPressed(); }
    /// <summary>
    /// The Down queries are true only in the frame of the press.
    /// </summary>
    public static bool IsBombDown() { EnsureCreated(); return bomb.WasPressedThisFrame(); }
    public static bool IsPauseDown() { EnsureCreated(); return pause.WasPressedThisFrame(); }
    public static bool IsUiBackDown() { EnsureCreated(); return uiBack.WasPressedThisFrame(); }

    /// <summary>移動方向（斜めは長さ1に正規化）。</summary>
    public static Vector2 GetMoveVector()
    {
        Vector2 v = Vector2.zero;
        if (Input.GetKey(OptionManager.GetKey(OptionManager.Bind.MoveLeft))) v.x -= 1f;
        if (Input.GetKey(OptionManager.GetKey(OptionManager.Bind.MoveRight))) v.x += 1f;
        if (Input.GetKey(OptionManager.GetKey(OptionManager.Bind.MoveDown))) v.y -= 1f;
        if (Input.GetKey(OptionManager.GetKey(OptionManager.Bind.MoveUp))) v.y += 1f;
        // Opposite keys cancel to 0. Diagonal (1,1) has sqrMagnitude 2 and becomes about (0.707,
        // 0.707); single axes are left as is.
        return v.sqrMagnitude > 1f ? v.normalized : v;
    }

    /// <summary>KeybindEntryUI がリバインドする Action。移動キーは対象外（null → 旧方式）。</summary>
    public static InputAction GetActionForRebind(OptionManager.Bind bind)
    {
        EnsureCreated();
        switch (bind)
        {
            case OptionManager.Bind.Shot: return shot;
            case OptionManager.Bind.Bomb: return bomb;
            case OptionManager.Bind.Focus: return focus;
            case OptionManager.Bind.Pause: return pause;
            // Move binds and uiBack return null, so they are never rebound or saved.
            default: return null;
        }
    }

    /// <summary>現在の上書きをセーブデータへ保存する（次回起動時も維持）。</summary>
    public static void SaveRebindOverrides()
    {
        EnsureCreated();
        var saved = new SavedOverrides();
        foreach (OptionManager.Bind b in new[] { OptionManager.Bind.Shot, OptionManager.Bind.Bomb, OptionManager.Bind.Focus, OptionManager.Bind.Pause })
        {
            InputAction action = GetActionForRebind(b);
            var list = action.bindings;
            for (int i = 0; i < list.Count; i++)
            {
                if (!string.IsNullOrEmpty(list[i].overridePath))
                    saved.overrides.Add(new SavedOverride { bind = b.ToString(), index = i, path = list[i].overridePath });
            }
        }

        // bind is stored as the enum name. Renaming an OptionManager.Bind member makes TryParse
        // fail on load, and that entry is skipped.
        SaveDataStore.Data.settings.inputBindingOverridesJson = JsonUtility.ToJson(saved);
        SaveDataStore.Save();
    }

    /// <summary>
    /// Lazy setup on the first query. shot being non-null is the only marker, so all five actions
    /// must be created together here.
    /// </summary>
    static void EnsureCreated()
    {
        if (shot != null)
            return;

        shot = CreateAction("Shot", "<Keyboard>/z", "<Gamepad>/buttonSouth");
        bomb = CreateAction("Bomb", "<Keyboard>/x", "<Gamepad>/buttonEast");
        focus = CreateAction("Focus", "<Keyboard>/leftShift", "<Gamepad>/rightShoulder");
        pause = CreateAction("Pause", "<Keyboard>/space", "<Gamepad>/start");
        uiBack = CreateAction("UiBack", "<Keyboard>/escape", "<Gamepad>/select");

        // Overrides are applied before Enable, so the first frame already uses the saved keys.
        LoadRebindOverrides();

        shot.Enable();
        bomb.Enable();
        focus.Enable();
        pause.Enable();
        uiBack.Enable();
    }

    static InputAction CreateAction(string name, string keyboardPath, string gamepadPath)
    {
        // The keyboard path becomes binding index 0 and the gamepad path index 1. Saved overrides
        // refer to these indices, so changing the order misroutes them.
        var action = new InputAction(name, InputActionType.Button, keyboardPath);
        action.AddBinding(gamepadPath);
        return action;
    }

    static void LoadRebindOverrides()
    {
        string json = SaveDataStore.Data.settings.inputBindingOverridesJson;
        if (string.IsNullOrWhiteSpace(json))
            return;

        SavedOverrides saved;
        try
        {
            saved = JsonUtility.FromJson<SavedOverrides>(json);
        }
        catch
        {
            return; // 壊れていたら既定キーのまま
        }
        if (saved?.overrides == null)
            return;

        foreach (var o in saved.overrides)
        {
            if (o == null || !Enum.TryParse(o.bind, out OptionManager.Bind b))
                continue;
            InputAction action = GetActionForRebind(b);
            // Range check drops entries saved against a different binding layout instead of
            // throwing.
            if (action != null && o.index >= 0 && o.index < action.bindings.Count)
                action.ApplyBindingOverride(o.index, o.path);
        }
    }
}
