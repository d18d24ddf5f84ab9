using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// タイトルの短い通知。Enqueue された順に1件ずつ、指定秒数だけ表示する。
/// </summary>
public class ToastPresenter : MonoBehaviour
{
    [SerializeField] private TMP_Text text;

    private readonly Queue<KeyValuePair<string, float>> queue = new Queue<KeyValuePair<string, float>>();
    /// <summary>
    /// Prevents a second display coroutine from starting; messages enqueued during display join the
    /// running loop.
    /// </summary>
    private bool showing;

    private void Awake()
    {
        if (text != null) text.text = "";
    }

    public void Enqueue(string message, float seconds)
    {
        queue.Enqueue(new KeyValuePair<string, float>(message, seconds));
        // A message added while another is showing waits its turn instead of replacing the current
        // one.
        if (!showing)
            StartCoroutine(CoShow());
    }

    private IEnumerator CoShow()
    {
        showing = true;
        while (queue.Count > 0)
        {
            var m = queue.Dequeue();
            if (text != null) text.text = m.Key;
            // Realtime wait so toasts still expire while timeScale is 0.
            yield return new WaitForSecondsRealtime(m.Value);
        }
        // Cleared only once the queue is empty, so consecutive messages follow each other with no
        // blank gap.
        if (text != null) text.text = "";
        showing = false;
    }
}
