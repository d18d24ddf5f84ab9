/*
 * Keeps the HUD texts in step with GameSession by redrawing them on every GameSession.OnChanged
 * while enabled. It also swaps the player portrait sprite when dialogue asks for a character or a
 * face. Any text or image left unassigned in the Inspector is skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ゲーム画面の HUD（残機・ボム・スコア・グレイズ）とプレイヤー立ち絵。
/// 立ち絵は会話（TouhouDialogueRunner）から IPlayerPortraitCharacterSetter / IPlayerPortraitFaceSetter で切り替える。
/// </summary>
public class UIManager : MonoBehaviour, IPlayerPortraitCharacterSetter, IPlayerPortraitFaceSetter
{
    public enum CharacterType
    {
        Alice
    }

    [Header("Portrait")]
    [SerializeField] private Image playerPortrait;

    [Header("HUD")]
    [SerializeField] private TMP_Text livesText;
    [SerializeField] private TMP_Text bombsText;
    [SerializeField] private TMP_Text scoreText;
    [SerializeField] private TMP_Text grazeText;

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps a disabled or destroyed HUD from
        // being called, and the immediate Refresh shows current values without waiting for a
        // change.
        GameSession.OnChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        GameSession.OnChanged -= Refresh;
    }

    private void Refresh()
    {
        if (livesText != null) livesText.text = "Lives: " + GameSession.Lives;
        if (bombsText != null) bombsText.text = "Bombs: " + GameSession.Bombs;
        // Pads to seven digits, so 1234 prints as 0001234; larger scores print in full.
        if (scoreText != null) scoreText.text = "Score: " + GameSession.Score.ToString("0000000");
        if (grazeText != null) grazeText.text = "Graze: " + GameSession.GrazeCount;
    }

    /// <summary>キャラの基本立ち絵（Portraits/{type}/Default|Damage/{type}_base）に戻す。</summary>
    public void SetPlayerCharacter(CharacterType type)
    {
        string variant = GameSession.AliceDamagedPortrait ? "Damage" : "Default";
        var sprite = Resources.Load<Sprite>($"Portraits/{type}/{variant}/{type}_base");
        // A missing sprite keeps the current portrait.
        if (sprite != null)
            SetPlayerPortraitFace(sprite);
    }

    public void SetPlayerPortraitFace(Sprite sprite)
    {
        if (playerPortrait != null)
            playerPortrait.sprite = sprite;
    }
}
