using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Registers the game's scenes and prefabs with the stand-in, as the editor's build settings and asset database hold them.
/// Also the small helpers the scene and prefab builders share.
/// </summary>
public static class GameSetup
{
    /// <summary>Set by the runner's --stage N / --boss: DebugStart in GameScene starts there.</summary>
    public static int DebugStage;
    public static bool DebugBoss;

    public static void Register()
    {
        Prefabs.Build();
        Engine.RegisterScene("TitleScene", () => BuildScene(Scenes.Title));
        Engine.RegisterScene("GameScene", () => BuildScene(Scenes.Game));
        Engine.RegisterScene("GalleryScene", () => BuildScene(Scenes.Gallery));
    }

    // Scene roots are built inactive and switched on together at the end, so every serialized value
    // is in place before the first Awake, as when Unity loads a scene.
    static readonly List<GameObject> roots = new List<GameObject>();

    static void BuildScene(Action build)
    {
        roots.Clear();
        build();
        foreach (var r in roots) r.SetActive(true);
        roots.Clear();
    }

    static readonly HashSet<GameObject> assets = new HashSet<GameObject>();

    /// <summary>A scene object with the given components (a prefab part when the parent is one).</summary>
    public static GameObject Obj(string name, Transform parent, params Type[] types)
    {
        if (parent != null && assets.Contains(parent.gameObject)) return Asset(name, parent, types);
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        else { go.SetActive(false); roots.Add(go); }
        foreach (var t in types) go.AddComponent(t);
        return go;
    }

    /// <summary>A prefab (asset) object with the given components.</summary>
    public static GameObject Asset(string name, Transform parent, params Type[] types)
    {
        var go = Engine.NewPrefab(name, parent);
        assets.Add(go);
        foreach (var t in types) go.AddComponent(t);
        return go;
    }

    /// <summary>Sets serialized fields (name, value, name, value ...) the way Unity's serializer does.</summary>
    public static T Set<T>(T target, params object[] nameValues) where T : Component
    {
        for (int i = 0; i < nameValues.Length; i += 2)
            Engine.SetField(target, (string)nameValues[i], nameValues[i + 1]);
        return target;
    }

    public static T C<T>(this GameObject go) where T : Component => go.GetComponent<T>();

    /// <summary>A Button; with a target, its onClick calls target.method as a persistent (inspector) call.</summary>
    public static Button Btn(string name, Transform parent, UnityEngine.Object target = null, string method = null)
    {
        var b = Obj(name, parent, typeof(Image), typeof(Button)).C<Button>();
        if (target != null) b.onClick.AddPersistentListener(target, method);
        return b;
    }

    public static TextMeshProUGUI Txt(string name, Transform parent, string text = "")
    {
        var t = Obj(name, parent, typeof(TextMeshProUGUI)).C<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    public static GameObject Camera2D()
    {
        var cam = Obj("Main Camera", null, typeof(Camera));
        cam.tag = "MainCamera";
        cam.transform.position = new Vector3(0f, 0f, -10f);
        var c = cam.C<Camera>();
        c.orthographic = true;
        c.orthographicSize = 5f;
        return cam;
    }
}
