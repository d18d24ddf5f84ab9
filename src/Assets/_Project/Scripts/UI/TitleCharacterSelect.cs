/*
 * Loads the saved player choice on start, saves Alice when SelectAlice is called, and always
 * writes the same label text.
 */
using UnityEngine;
using TMPro;

public class TitleCharacterSelect : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI selectedText;

    void Start()
    {
        PlayerSelectManager.Load();
        Refresh();
    }

    public void SelectAlice() { PlayerSelectManager.Save(PlayerSelectManager.Alice); Refresh(); }

    void Refresh()
    {
        if (selectedText == null) return;
        selectedText.text = "選択中：アリス";
    }
}
