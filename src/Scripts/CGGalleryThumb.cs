/*
 * Opens the serialized index in the assigned gallery when clicked, and does nothing if no gallery
 * is set.
 */
using UnityEngine;
using UnityEngine.UI;

// サムネイルボタンから Open(index) を呼ぶためのアダプター
public class CGGalleryThumb : MonoBehaviour
{
    [SerializeField] private CGGalleryManager gallery;
    [SerializeField] private int index;

    public void OnClick()
    {
        if (gallery == null) return;
        gallery.Open(index);
    }
}
