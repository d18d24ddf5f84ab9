/*
 * Wires the Button on this object, or the nearest one above it, to open the options UI; with none
 * found it logs a warning only.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class OptionOpenButton : MonoBehaviour
{
    private void Awake()
    {
        var btn = GetComponent<Button>();
        if (btn == null) btn = GetComponentInParent<Button>();
        if (btn == null)
        {
            Debug.LogWarning("[OptionOpenButton] Button component not found.");
            return;
        }

        btn.onClick.AddListener(OnClick);
    }

    private static void OnClick() => OptionUIRuntime.Open();
}
