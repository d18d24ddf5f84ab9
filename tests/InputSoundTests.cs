using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The options UI (host's "Prefabs/UI/Option"): key rebinding reaches InputConfig and lasts; the SE volume reaches the SE source.</summary>
public class InputSoundTests
{
    static OptionUIController OpenOptions()
    {
        var ui = Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/Option")).GetComponent<OptionUIController>();
        ui.Open();
        return ui;
    }

    static void Click(string name) =>
        Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.gameObject.name == name).onClick.Invoke();

    static void Press(KeyCode key)
    {
        // Held for one frame, then released for one, so the UI sees both the press and the
        // release.
        Input.SetKey(key, true);
        Engine.Step();
        Input.SetKey(key, false);
        Engine.Step();
    }

    /// <summary>InputConfig builds its actions again from the save on next use, as at the start of a run.</summary>
    static void ForgetInputConfig()
    {
        // Clearing the private static "shot" field is what makes InputConfig rebuild; it depends
        // on that field name.
        typeof(InputConfig).GetField("shot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void AReboundKeyDrivesTheActionAndSurvivesAReload()
    {
        PlayerTests.Fresh();
        ForgetInputConfig();
        try
        {
            OpenOptions();
            Click("Btn_Key_Shot");   // Input System rebind of the action
            Press(KeyCode.C);
            Click("Btn_Key_MoveLeft"); // move keys: the key code kept by OptionManager
            Press(KeyCode.A);

            // Reloads prefs and drops the cached save, so the bindings must come from what was
            // stored.
            PlayerPrefs.Reload();
            PlayerTests.ForgetSave();
            ForgetInputConfig();

            Input.SetKey(KeyCode.C, true);
            Input.SetKey(KeyCode.A, true);
            Engine.Step();
            Assert.True(InputConfig.IsShotHeld());
            Assert.Equal(Vector2.left, InputConfig.GetMoveVector());
            Input.SetKey(KeyCode.C, false);
            // With C released, Z alone must not count as shot.
            Input.SetKey(KeyCode.Z, true);
            Engine.Step();
            Assert.False(InputConfig.IsShotHeld());
        }
        finally
        {
            ForgetInputConfig(); // later tests start from the default keys
        }
    }

    [Fact]
    public void TheSeVolumeSettingReachesTheSeSource()
    {
        PlayerTests.Fresh();
        SfxRuntime.PlayOk();
        // The stored default gives 0.6 on the SE source.
        Assert.Equal(0.6f, SfxRuntime.Source.volume, 3);

        var ui = OpenOptions();
        // Slider value 2 must give 0.4, both on the source and in the save.
        ui.GetComponentsInChildren<Slider>(true).Single(s => s.gameObject.name == "Slider_SE").value = 2f;

        Assert.Equal(0.4f, SfxRuntime.Source.volume, 3);
        Assert.Equal(0.4f, SaveDataStore.GetSeVolume(), 3);
    }
}
