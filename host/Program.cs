using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The start: plays Unity's part. Boots TitleScene (GameScene with --stage N), then reads one command a line from standard input
/// (wait N, press KEY (down one frame, up the next), hold/release KEY, click NAME, slide NAME VALUE, look; # comments) until the end of input or Application.Quit.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--stage" && i + 1 < args.Length) GameSetup.DebugStage = int.Parse(args[++i]);
            else if (args[i] == "--boss") GameSetup.DebugBoss = true;
        }

        UnityEngine.Random.InitState(0); // Unity seeds Random at start; a fixed seed makes every run of an input script the same
        GameSetup.Register();
        Engine.Boot(GameSetup.DebugStage > 0 ? "GameScene" : "TitleScene"); // DebugStart runs when Play is pressed in GameScene

        string line;
        while (!Engine.Quit && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "wait": Frames(int.Parse(arg)); break;
                case "press": var k = Key(arg); Input.SetKey(k, true); Frames(1); Input.SetKey(k, false); Frames(1); break; // down one frame, up the next
                case "hold": Input.SetKey(Key(arg), true); break;
                case "release": Input.SetKey(Key(arg), false); break;
                case "click": Click(arg); break;
                case "slide": Slide(arg); break;
                case "look": Look(); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    static void Frames(int n)
    {
        for (int i = 0; i < n && !Engine.Quit; i++) Engine.Step();
    }

    static void Click(string name)
    {
        var b = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .LastOrDefault(x => x.gameObject.name == name && Clickable(x));
        if (b == null) { Console.WriteLine("no clickable button: " + name); return; }
        b.onClick.Invoke();
        Frames(1);
    }

    static void Slide(string arg)
    {
        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var s = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(x => x.gameObject.name == p[0]);
        if (s == null) { Console.WriteLine("no slider: " + p[0]); return; }
        s.value = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
    }

    static void Look()
    {
        Console.WriteLine("scene: " + SceneManager.GetActiveScene().name);
        foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (Visible(t) && !string.IsNullOrEmpty(t.text))
                Console.WriteLine("  " + t.gameObject.name + ": " + t.text.Replace("\n", " / "));
        var images = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(i => Visible(i) && i.sprite != null).Select(i => i.gameObject.name + "=" + i.sprite.name);
        Console.WriteLine("images: " + string.Join(" ", images));
        var buttons = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(Clickable).Select(b => b.gameObject.name);
        Console.WriteLine("buttons: " + string.Join(" ", buttons));
        var tags = Engine.Objects.Where(g => g != null && g.activeInHierarchy && g.tag != "Untagged" && g.tag != "MainCamera")
            .GroupBy(g => g.tag).OrderBy(g => g.Key).Select(g => g.Key + "=" + g.Count());
        Console.WriteLine("tags: " + string.Join(" ", tags));
        Console.WriteLine($"lives {GameSession.Lives} bombs {GameSession.Bombs} score {GameSession.Score} graze {GameSession.GrazeCount}");
    }

    /// <summary>On screen: active and enabled, no disabled Canvas and no transparent CanvasGroup above it.</summary>
    static bool Visible(Behaviour c)
    {
        if (!c.isActiveAndEnabled) return false;
        for (var t = c.transform; t != null; t = t.parent)
        {
            var canvas = t.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return false;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0.001f) return false;
        }
        return true;
    }

    static bool Clickable(Button b) => b.IsInteractable() && Visible(b);
}
