/*
 * Plays a scripted dialogue loaded from a Resources CSV. It stops enemy waves, clears enemies
 * while keeping the given boss object, enters dialogue mode and pauses the boss. Each line then
 * gets a portrait, a bubble scale-in and a wait for input. RunFromResources is the coroutine entry
 * point. RunLines owns the session, and its finally block hides the HUD, exits dialogue mode,
 * resets the player character and resumes the boss after the last line or on an exception.
 * Portrait sprites come from Resources paths built from format strings and fall back to the "base"
 * face when missing.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// 東方風会話の再生制御（会話中はザコ敵の出現停止・一掃とボスの一時停止を行う）。
/// UI 側（TouhouDialogueHud）は「表示」だけを担当し、ここで住み分けます。
/// </summary>
public class TouhouDialogueRunner : MonoBehaviour
{
    [Header("Refs (auto-find)")]
    [SerializeField] private TouhouDialogueHud hud;
    [SerializeField] private EnemySpawner spawner;
    [SerializeField] private UIManager uiManager;

    [Header("Input")]
    [SerializeField] private float fastForwardInterval = 0.06f;

    [Header("Portrait Resources")]
    [Tooltip("Boss portrait path: Resources/Portraits/Bosses/{bossPortraitKey}_{face}")]
    [SerializeField] private string bossPortraitPathFormat = "Portraits/Bosses/{0}_{1}";
    [Tooltip("Player portrait path: Resources/Portraits/{characterKey}/Default/{characterKey}_{face} (optional). characterKey=Alice")]
    [SerializeField] private string playerPortraitPathFormat = "Portraits/{0}/Default/{0}_{1}";

    /// <summary>
    /// Falls back to a HUD in children (inactive included), then adds one, because RunLines calls
    /// hud without null checks; spawner and uiManager may stay null and are checked at each use.
    /// </summary>
    private void Awake()
    {
        if (hud == null)
        {
            hud = GetComponentInChildren<TouhouDialogueHud>(true);
        }
        if (hud == null)
        {
            hud = gameObject.AddComponent<TouhouDialogueHud>();
        }
        if (spawner == null)
        {
            spawner = FindFirstObjectByType<EnemySpawner>();
        }
        if (uiManager == null)
        {
            uiManager = FindFirstObjectByType<UIManager>();
        }
    }

    /// <summary>
    /// When the CSV fails to load or has no lines, it yields nothing, so no spawn stop, HUD or boss
    /// pause happens; callers can yield on it to wait for the whole dialogue.
    /// </summary>
    public IEnumerator RunFromResources(string resourcesPathWithoutExt, string bossPortraitKey, GameObject keepBossObject)
    {
        if (!StageDialogueCsv.TryLoad(resourcesPathWithoutExt, out var lines) || lines == null || lines.Count == 0)
        {
            yield break;
        }

        yield return RunLines(lines, bossPortraitKey, keepBossObject);
    }

    private IEnumerator RunLines(System.Collections.Generic.List<StageDialogueCsv.Line> lines, string bossPortraitKey, GameObject keepBossObject)
    {
        PlayerSelectManager.Load();
        // Character restored in the finally block; it is always Alice here.
        UIManager.CharacterType restoreCharacter = UIManager.CharacterType.Alice;

        // 会話の「開始演出」（ザコスポーン停止 + 一掃 + ボス演出の一時停止）を先に行う。
        if (spawner != null)
        {
            // Waves are stopped before the clear so the sweep is not followed by new spawns during
            // the dialogue.
            spawner.StopSpawnWaves();
        }
        if (spawner != null)
        {
            spawner.ClearForDialogue(keepBossObject);
        }

        DialogueMode.Enter();
        hud.SetVisible(true);
        hud.SetBossPortraitVisible(true);

        // Sets both portraits before the first line so each side already shows the first face it
        // will use.
        ApplyInitialPortraits(lines, bossPortraitKey);

        BossDialoguePause bossPause = null;
        if (keepBossObject != null)
        {
            bossPause = keepBossObject.GetComponent<BossDialoguePause>();
            // Adds the pause component when absent so Pause here and Resume in finally always have
            // a target.
            if (bossPause == null) bossPause = keepBossObject.AddComponent<BossDialoguePause>();
            bossPause.Pause();
        }

        try
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                if (l == null) continue;

                string t = SelectText(l);

                // Every non-Boss character goes through the player path, which always shows Alice.
                if (l.character == StageDialogueCsv.Character.Boss)
                {
                    ApplyBossPortrait(bossPortraitKey, l.face);
                }
                else
                {
                    ApplyPlayerPortrait(l.character, l.face);
                }

                hud.ShowLine(l.character, t);

                var active = hud.GetActiveBubble(l.character);
                // The bubble scale-in finishes before input is polled; without a bubble one frame
                // still passes before WaitAdvance starts.
                if (active != null)
                    yield return CoBubblePop(active, hud.BubblePopSeconds);
                else
                    yield return null;

                yield return WaitAdvance();
            }
        }
        finally
        {
            // Runs after the last line or if the loop throws, undoing the setup done before the
            // try.
            hud.SetVisible(false);

            DialogueMode.Exit();

            if (uiManager != null)
            {
                var select = uiManager.GetComponent<IPlayerPortraitCharacterSetter>();
                if (select != null)
                    select.SetPlayerCharacter(restoreCharacter);
            }

            bossPause?.Resume();
        }
    }

    private string SelectText(StageDialogueCsv.Line l)
    {
        // Never returns null, e.g. in English with a blank textEn it returns textJa, or "" when
        // that is null.
        if (GameLocale.CurrentLanguage == GameLocale.Language.En)
        {
            if (!string.IsNullOrWhiteSpace(l.textEn)) return l.textEn;
            return l.textJa ?? "";
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(l.textJa)) return l.textJa;
            return l.textEn ?? "";
        }
    }

    private void ApplyBossPortrait(string bossPortraitKey, string face)
    {
        if (hud == null)
            return;
        if (string.IsNullOrWhiteSpace(bossPortraitKey))
            return;

        if (string.IsNullOrWhiteSpace(face))
            face = "base";

        string path = string.Format(bossPortraitPathFormat, bossPortraitKey, face.Trim());
        var sprite = Resources.Load<Sprite>(path);
        if (sprite == null)
        {
            Debug.LogWarning($"[Dialogue] Boss portrait not found. path=Resources/{path}");
            // Retries once with "base"; if that sprite is also missing, the nested call logs again
            // and stops because face is then "base".
            if (face != "base")
                ApplyBossPortrait(bossPortraitKey, "base");
            return;
        }

        hud.SetBossPortrait(sprite);
        hud.SetBossPortraitVisible(true);
    }

    private void ApplyPlayerPortrait(StageDialogueCsv.Character who, string face)
    {
        if (uiManager == null)
            return;
        if (string.IsNullOrWhiteSpace(face))
            face = "base";

        // プレイヤー会話はアリス固定
        var select = uiManager.GetComponent<IPlayerPortraitCharacterSetter>();
        if (select != null)
            select.SetPlayerCharacter(UIManager.CharacterType.Alice);

        // Damage is used only when the reflected GameSession flag reads true.
        string variant = IsAliceDamagedPortrait() ? "Damage" : "Default";
        string fmt = playerPortraitPathFormat ?? "";
        // With the default format this yields e.g. "Portraits/Alice/Damage/Alice_smile" for face
        // "smile" when damaged.
        string path = fmt.Contains("{2}")
            ? string.Format(fmt, "Alice", face.Trim(), variant)
            : "Portraits/Alice/" + variant + "/Alice_" + face.Trim();
        var sprite = Resources.Load<Sprite>(path);
        if (sprite == null)
        {
            // Falls back to "base" like the boss path, but without logging a warning.
            if (face != "base")
                ApplyPlayerPortrait(who, "base");
            return;
        }

        var setter = uiManager.GetComponent<IPlayerPortraitFaceSetter>();
        setter?.SetPlayerPortraitFace(sprite);
    }

    /// <summary>
    /// Cached once per process; a failed lookup stays null, so the lookup is repeated on each call.
    /// </summary>
    private static PropertyInfo cachedAliceDamagedProp;

    /// <summary>GameSession.AliceDamagedPortrait の読み取り（会話中の立ち絵 Default/Damage）。</summary>
    private static bool IsAliceDamagedPortrait()
    {
        // Returns false when the property is missing, is not a bool, or reading it throws.
        try
        {
            if (cachedAliceDamagedProp == null)
            {
                cachedAliceDamagedProp = typeof(GameSession).GetProperty(
                    "AliceDamagedPortrait",
                    BindingFlags.Public | BindingFlags.Static);
            }
            if (cachedAliceDamagedProp == null)
                return false;
            var v = cachedAliceDamagedProp.GetValue(null);
            return v is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyInitialPortraits(System.Collections.Generic.List<StageDialogueCsv.Line> lines, string bossPortraitKey)
    {
        if (lines == null || lines.Count == 0)
            return;

        // 最初に出てくる Boss / Alice の顔をそれぞれ拾う（なければ base）
        string bossFace = "";
        string aliceFace = "";
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l == null) continue;
            // Only a non-empty face locks the choice, so a first Boss line with no face lets a
            // later Boss line fill bossFace.
            if (l.character == StageDialogueCsv.Character.Boss && string.IsNullOrEmpty(bossFace))
                bossFace = l.face ?? "";
            if (l.character == StageDialogueCsv.Character.Alice && string.IsNullOrEmpty(aliceFace))
                aliceFace = l.face ?? "";
            if (!string.IsNullOrEmpty(bossFace) && !string.IsNullOrEmpty(aliceFace))
                break;
        }

        // IsNullOrWhiteSpace also replaces a whitespace-only face picked above with "base".
        if (string.IsNullOrWhiteSpace(bossFace)) bossFace = "base";
        if (string.IsNullOrWhiteSpace(aliceFace)) aliceFace = "base";

        if (!string.IsNullOrWhiteSpace(bossPortraitKey))
            ApplyBossPortrait(bossPortraitKey, bossFace);
        // Applied even without a boss key, so the player portrait is set for every dialogue.
        ApplyPlayerPortrait(StageDialogueCsv.Character.Alice, aliceFace);
    }

    /// <summary>
    /// A shot press advances at once; holding focus advances after fastForwardInterval of unscaled
    /// time, e.g. 0.06 s, and releasing resets the timer; unscaled time keeps this working while
    /// Time.timeScale is 0.
    /// </summary>
    private IEnumerator WaitAdvance()
    {
        float ffTimer = 0f;
        while (true)
        {
            if (InputConfig.IsShotDown())
                yield break;

            if (InputConfig.IsFocusHeld())
            {
                ffTimer += Time.unscaledDeltaTime;
                if (ffTimer >= Mathf.Max(0.01f, fastForwardInterval))
                    yield break;
            }
            else
            {
                ffTimer = 0f;
            }

            yield return null;
        }
    }

    private static IEnumerator CoBubblePop(RectTransform bubble, float seconds)
    {
        if (bubble == null)
            yield break;

        float t = 0f;
        // The floor avoids division by zero when seconds is 0 or negative.
        float dur = Mathf.Max(0.001f, seconds);
        Vector3 from = bubble.localScale;
        Vector3 to = Vector3.one;
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            // E.g. 0.2 s with 0.05 s frames gives k = 0.25, 0.5, 0.75, 1, scaling from the
            // starting scale to one.
            float k = Mathf.Clamp01(t / dur);
            bubble.localScale = Vector3.Lerp(from, to, k);
            yield return null;
        }
        // Snaps exactly to one after the loop.
        bubble.localScale = to;
    }
}
