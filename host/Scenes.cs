/*
 * Each method is passed to GameSetup's BuildScene: every object made with a null parent is held
 * inactive and switched on only after the method returns, so every Set call here lands before the
 * first Awake. Objects are wired to each other by serialized field name through Set, and buttons
 * call their target's methods by name through persistent listeners, so renaming a field or method
 * breaks the string here. Game reads the Prefabs fields, so Prefabs.Build must have run before
 * GameScene is built.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static GameSetup;

/// <summary>The scenes as the editor holds them: objects, components and their serialized values.</summary>
public static class Scenes
{
    public static void Title()
    {
        Camera2D();
        Obj("EventSystem", null, typeof(EventSystem));
        // One SceneLoader per scene; the title menu gets it through its sceneLoader field.
        var loader = Obj("SceneLoader", null, typeof(SceneLoader)).C<SceneLoader>();
        var sparkles = Obj("TitleBackgroundSparkles", null, typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(TitleBackgroundSparkles));

        var canvas = Obj("Canvas", null, typeof(Canvas)).transform;
        // The presenter is a root object, while its text sits under the Canvas.
        var toast = Obj("ToastPresenter", null, typeof(ToastPresenter)).C<ToastPresenter>();
        Set(toast, "text", Txt("ToastText", canvas));

        var menu = Obj("TitleMenu", canvas, typeof(TitleMenuController)).C<TitleMenuController>();
        Set(menu, "sceneLoader", loader, "toast", toast);
        // Each button calls the named TitleMenuController method on click.
        Btn("Btn_Start", menu.transform, menu, "OnClickStart");
        Btn("Btn_StartEasy", menu.transform, menu, "OnClickStartEasy");
        Btn("Btn_StartNormal", menu.transform, menu, "OnClickStartNormal");
        Btn("Btn_Ex", menu.transform, menu, "OnClickEx");
        Btn("Btn_Gallery", menu.transform, menu, "OnClickGallery");
        Btn("Btn_Score", menu.transform, menu, "OnClickScore");
        Btn("Btn_Exit", menu.transform, menu, "OnClickExit");
        // No target is given, so this button has no persistent call; the added OptionOpenButton is
        // left to handle it.
        Btn("Btn_Option", menu.transform).gameObject.AddComponent<OptionOpenButton>();

        var select = Obj("TitleCharacterSelect", canvas, typeof(TitleCharacterSelect)).C<TitleCharacterSelect>();
        Set(select, "selectedText", Txt("SelectedText", select.transform));

        // The overlay and the history panel find their parts by these child names (Awake).
        var overlay = Obj("CharacterSelectOverlay", canvas, typeof(CanvasGroup), typeof(TitleCharacterSelectOverlay)).transform;
        Txt("ModeText", overlay, "キャラクター / 難易度");
        Txt("MessageText", overlay);
        foreach (var n in new[] { "Btn_Alice", "Btn_Easy", "Btn_Normal", "Btn_Extra", "Btn_Cancel" }) Btn(n, overlay);

        var history = Obj("ScoreHistory", canvas, typeof(CanvasGroup), typeof(ScoreHistoryRuntime)).transform;
        Txt("BodyText", history);
        foreach (var n in new[] { "Tab_Story", "Tab_EX", "Btn_Close" }) Btn(n, history);
    }

    public static void Game()
    {
        Camera2D();
        Obj("EventSystem", null, typeof(EventSystem));

        var spawnerGo = Obj("PlayerSpawner", null, typeof(PlayerSpawner));
        // The player comes from the shared Player prefab through the alicePlayerPrefab field.
        Set(spawnerGo.C<PlayerSpawner>(), "alicePlayerPrefab", Prefabs.Player);

        var enemies = Obj("EnemySpawner", null, typeof(EnemySpawner)).C<EnemySpawner>();
        // Stage 1 to 3 bosses and the basic enemy are passed as GameObjects, the stage 4 and Ex
        // bosses as their BossHealth components.
        Set(enemies, "bossStage1Prefab", Prefabs.Boss1, "bossStage2Prefab", Prefabs.Boss2, "bossStage3Prefab", Prefabs.Boss3,
            "stage4MidBossPrefab", Prefabs.Boss4Mid, "stage4FinalBossPrefab", Prefabs.Boss4Final,
            "exStage5BossPrefab", Prefabs.ExBoss5, "enemyPrefab", Prefabs.EnemyBasic);

        var refs = Obj("StagePoolWarmupReferences", null, typeof(StagePoolWarmupReferences)).C<StagePoolWarmupReferences>();
        Set(refs, "enemyBulletPrefab", Prefabs.EnemyBullet, "playerBulletPrefab", Prefabs.PlayerBullet,
            "optionBulletPrefab", Prefabs.OptionBullet, "playerBombBulletPrefab", Prefabs.BombBullet);

        var checkpoints = Obj("CheckpointManager", null, typeof(CheckpointManager)).C<CheckpointManager>();
        var stage = Obj("StageManager", null, typeof(StageManager)).C<StageManager>();
        // StageManager reaches the spawner, checkpoints and pool references through these fields.
        Set(stage, "spawner", enemies, "checkpointManager", checkpoints, "poolRefs", refs);

        var debug = Obj("DebugStart", null, typeof(DebugStart)).C<DebugStart>();
        // Off unless --stage gave a stage above 0; then the component is enabled, told its stage,
        // and starts at the boss when --boss was given, else at the waves.
        debug.enabled = DebugStage > 0;
        Set(debug, "enableDebugStart", DebugStage > 0, "startStage", DebugStage,
            "startPoint", DebugBoss ? DebugStart.StartPoint.Boss : DebugStart.StartPoint.Waves);

        // Canvas/Panel_GameArea/BossUI/Txt_Spell|Txt_Time and .../BossPortrait: found by path (BossSpellHud, TouhouDialogueHud).
        var canvas = Obj("Canvas", null, typeof(Canvas)).transform;
        var area = Obj("Panel_GameArea", canvas).transform;
        var bossUi = Obj("BossUI", area).transform;
        Txt("Txt_Spell", bossUi);
        Txt("Txt_Time", bossUi);
        Obj("BossPortrait", area, typeof(Image));
        // The bar's root, fill and survival block are handed to BossHpBarUI by field.
        var hpBar = Obj("BossHpBar", area, typeof(BossHpBarUI)).C<BossHpBarUI>();
        var barRoot = Obj("Bar", hpBar.transform, typeof(Image));
        var survival = Obj("SurvivalBlock", barRoot.transform, typeof(Image));
        // The survival block starts hidden; the scene turns it on later, not here.
        survival.SetActive(false);
        Set(hpBar, "barRoot", barRoot, "fill", Obj("Fill", barRoot.transform, typeof(Image)).C<RectTransform>(), "survivalBlock", survival);

        var ui = Obj("UIManager", null, typeof(UIManager)).C<UIManager>();
        var hud = Obj("HUD", canvas).transform;
        Set(ui, "playerPortrait", Obj("PlayerPortrait", hud, typeof(Image)).C<Image>(),
            "livesText", Txt("LivesText", hud), "bombsText", Txt("BombsText", hud),
            "scoreText", Txt("ScoreText", hud), "grazeText", Txt("GrazeText", hud));

        // The pause panel is a child of the main Canvas; its CanvasGroup is what PauseManager
        // receives.
        var pauseCanvas = Obj("PauseCanvas", canvas, typeof(CanvasGroup)).transform;
        var pause = Obj("PauseManager", null, typeof(PauseManager)).C<PauseManager>();
        var gameOver = Obj("GameOverManager", null, typeof(GameOverManager)).C<GameOverManager>();
        // GameOverManager and PauseManager point at each other; both refs are set here, before
        // either one wakes.
        Set(gameOver, "stageManager", stage, "checkpointManager", checkpoints, "pauseManager", pause);
        var resume = Btn("Btn_Resume", pauseCanvas, pause, "Resume");
        Btn("Btn_Retry", pauseCanvas, pause, "Retry");
        // Back to title goes through GameOverManager, unlike the other pause buttons, which call
        // PauseManager.
        Btn("Btn_Title", pauseCanvas, gameOver, "BackToTitle");
        Btn("Btn_Quit", pauseCanvas, pause, "Quit");
        // The Resume button's object goes in separately as resumeButtonRoot.
        Set(pause, "pauseCanvas", pauseCanvas.GetComponent<CanvasGroup>(), "resumeButtonRoot", resume.gameObject, "gameOverManager", gameOver);
    }

    public static void Gallery()
    {
        Camera2D();
        Obj("EventSystem", null, typeof(EventSystem));
        var loader = Obj("SceneLoader", null, typeof(SceneLoader)).C<SceneLoader>();
        var canvas = Obj("Canvas", null, typeof(Canvas)).transform;
        var gallery = Obj("CGGalleryManager", canvas, typeof(CGGalleryManager)).C<CGGalleryManager>();

        var thumbs = new Image[10]; // slots 1..10 (Resources/Gallery/{n}_1, {n}_l)
        for (int i = 0; i < thumbs.Length; i++)
        {
            // Names run Thumb_1 to Thumb_10 while index runs 0 to 9; Thumb_1, for example, holds
            // index 0.
            var b = Btn("Thumb_" + (i + 1), gallery.transform);
            var thumb = Set(b.gameObject.AddComponent<CGGalleryThumb>(), "gallery", gallery, "index", i);
            // The thumb's own OnClick is added after its fields are set.
            b.onClick.AddPersistentListener(thumb, "OnClick");
            // The gallery gets each button's Image in index order.
            thumbs[i] = b.GetComponent<Image>();
        }

        // Clicking the full-screen image turns the page (CGGalleryManager.Close: next page, or close after the last).
        var full = Btn("Fullscreen", canvas, gallery, "Close");
        // The full-screen button gets a CanvasGroup, which the gallery takes as fullscreenGroup.
        full.gameObject.AddComponent<CanvasGroup>();
        // Back calls the scene's SceneLoader.LoadTitle.
        var back = Btn("Btn_Back", canvas, loader, "LoadTitle");
        Set(gallery, "thumbs", thumbs, "fullscreenGroup", full.GetComponent<CanvasGroup>(),
            "fullscreenImage", full.GetComponent<Image>(), "backButton", back.gameObject);
    }
}
