/*
 * Builds every prefab once and keeps each in a static field, so the scene builders can assign them
 * to serialized references. The order of steps matters: the player, option and bomb shots exist
 * before the player that points at them, and EnemyBullet exists before the enemy and bosses that
 * copy it into their fields. Body makes a tagged sprite with a trigger circle and the given
 * scripts, Kinematic adds a kinematic rigidbody, and Shot, Bullet, Enemy and Boss build on these
 * two. Prefabs that code loads by path are also passed to Engine.RegisterPrefab under that
 * Resources path.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static GameSetup;

/// <summary>The prefabs the scenes hold and the code loads from Resources: components, tags, colliders, serialized values.</summary>
public static class Prefabs
{
    /// <summary>
    /// These stay null until Build runs; GameSetup.Register calls Build before it registers any
    /// scene, and Scenes.Game reads them when GameScene is built.
    /// </summary>
    public static GameObject Player, PlayerBullet, OptionBullet, BombBullet, EnemyBullet, EnemyBasic, Boss1, Boss2, Boss3;
    /// <summary>
    /// Held as the BossHealth component that Boss returns, so these three are handed to the scene's
    /// spawner as components and not as GameObjects.
    /// </summary>
    public static BossHealth Boss4Mid, Boss4Final, ExBoss5;

    public static void Build()
    {
        // Shot speed and power per prefab: main 16 and 2, option 14 and 1, bomb 10 and 5; all
        // three must exist before BuildPlayer copies them into the controller.
        PlayerBullet = Shot("PlayerBullet", 16f, 2);
        OptionBullet = Shot("OptionBullet", 14f, 1);
        BombBullet = Kinematic(Shot("BombBullet", 10f, 5)); // its BombBulletEraser meets enemy bullets
        // Built before Enemy and Boss, because both copy the EnemyBullet field into their
        // components and would get null if this came later.
        EnemyBullet = Bullet("EnemyBullet");
        Player = BuildPlayer();

        EnemyBasic = Enemy("Basic"); // the only enemy id of Resources/Stages/*.csv

        Boss1 = Boss("Boss_Stage1").gameObject;
        Boss2 = Boss("Boss_Stage2").gameObject;
        Boss3 = Boss("Boss_Stage3").gameObject;
        // The second argument adds a BossSpellCardController with that bossId; bosses called
        // without it get no such controller.
        Boss4Mid = Boss("Boss_Stage4Mid", "Stage4MidBoss");
        Boss4Final = Boss("Boss_Stage4Final", "Stage4Boss");
        ExBoss5 = Boss("ExStage5Boss");
        // The Ex boss takes a BossPatternController keyed by the same id instead, and is the only
        // boss that is also registered under a Resources path here.
        Set(ExBoss5.gameObject.AddComponent<BossPatternController>(), "spellCardBossId", "ExStage5Boss");
        Engine.RegisterPrefab("Prefabs/Bosses/ExStage5Boss", ExBoss5.gameObject);

        // Each name becomes an EnemyBullet-tagged bullet prefab registered as
        // "Prefabs/BossBullets/" plus the name exactly as written.
        foreach (var n in new[] { "Stage2ShotSakura", "Stage3ShotRock", "Stage3ShotLog", "stage4_shot_black", "stage4_shot_sword",
                     "stage4_shot_smalle", "ex3_2", "ex1_3_main", "ex1_3_sub", "ex1_3_bom" })
            Engine.RegisterPrefab("Prefabs/BossBullets/" + n, Bullet(n));

        Engine.RegisterPrefab("Prefabs/Effects/HitPuffFx", Asset("HitPuffFx", null, typeof(SpriteRenderer), typeof(ParticleSystem), typeof(HitPuffFxLife)));
        Engine.RegisterPrefab("Prefabs/UI/Option", BuildOption());
    }

    /// <summary>A sprite with a trigger collider.</summary>
    static GameObject Body(string name, string tag, float radius, params Type[] scripts)
    {
        // A null parent makes this a root prefab, not a part of another one.
        var go = Asset(name, null, typeof(SpriteRenderer), typeof(CircleCollider2D));
        // A null tag leaves the default tag, which is how the three player shots end up untagged.
        if (tag != null) go.tag = tag;
        var col = go.C<CircleCollider2D>();
        col.isTrigger = true;
        // Radii in use: shots 0.1, enemy bullets 0.08, enemies 0.35, bosses 0.6.
        col.radius = radius;
        foreach (var t in scripts) go.AddComponent(t);
        return go;
    }

    /// <summary>A kinematic Rigidbody2D, so trigger messages reach the bodies that meet bullets (bullets themselves need none).</summary>
    static GameObject Kinematic(GameObject go)
    {
        var rb = go.AddComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;
        return go;
    }

    /// <summary>Resources "Prefabs/Enemies/Enemy_{id}" (StageCsvWaveRunner); the wave rows override HP, score and shots.</summary>
    static GameObject Enemy(string id)
    {
        var e = Kinematic(Body("Enemy_" + id, "Enemy", 0.35f, typeof(EnemyBase), typeof(EnemyOffscreenDestroy)));
        var eb = e.C<EnemyBase>();
        // Defaults held by the prefab until a wave row replaces them; every enemy fires the shared
        // EnemyBullet prefab.
        eb.maxHp = 3; eb.moveSpeed = 1.5f; eb.enemyBulletPrefab = EnemyBullet; eb.shotInterval = 1.2f; eb.bulletSpeed = 3f;
        Engine.RegisterPrefab("Prefabs/Enemies/Enemy_" + id, e);
        return e;
    }

    static GameObject Bullet(string name) => Body(name, "EnemyBullet", 0.08f, typeof(EnemyBullet));

    static GameObject Shot(string name, float speed, int power)
    {
        var go = Body(name, null, 0.1f, typeof(Bullet));
        go.C<Bullet>().speed = speed;
        go.C<Bullet>().power = power;
        return go;
    }

    static GameObject BuildPlayer()
    {
        // The root takes no collider; the only collider the player has is on the Hitbox child
        // below.
        var p = Kinematic(Asset("Player", null, typeof(PlayerHealth), typeof(PlayerController), typeof(PlayerGraze)));
        p.tag = "Player";
        var pc = p.C<PlayerController>();
        pc.normalSpeed = 5f; pc.focusSpeed = 2.2f;
        pc.bulletPrefab = PlayerBullet; pc.optionBulletPrefab = OptionBullet; pc.bombBulletPrefab = BombBullet;
        pc.shotInterval = 0.08f; pc.mainShotDualOffsetX = 0.12f; pc.mainBulletPower = 2; pc.optionBulletPower = 1;
        pc.optionOffsetXFast = 0.7f; pc.optionOffsetXFocus = 0.35f; pc.optionBackOffsetY = 0.2f;
        pc.optionFanAngle1 = 8f; pc.optionFanAngle2 = 16f; pc.marginX = 0.3f; pc.marginY = 0.4f;

        var hitbox = Asset("Hitbox", p.transform, typeof(CircleCollider2D), typeof(PlayerHitbox));
        hitbox.C<CircleCollider2D>().isTrigger = true;
        hitbox.C<CircleCollider2D>().radius = 0.05f;
        // Field names must match PlayerHitbox's serialized fields, since Set looks them up by
        // name; the hitbox reports to the root's PlayerHealth.
        Set(hitbox.C<PlayerHitbox>(), "health", p.C<PlayerHealth>(), "bulletDamage", 1, "deathbombWindowSeconds", 0.15f);
        Asset("ImgCore", p.transform, typeof(SpriteRenderer));
        Asset("ImgJiki", p.transform, typeof(SpriteRenderer));
        return p;
    }

    /// <summary>A boss: phase HP, anchor, emitter; stage 4 bosses carry their CSV-driven controller (SpawnBossInternal adds none).</summary>
    static BossHealth Boss(string name, string spellCardBossId = null)
    {
        // BossHitbox sits on the same object as BossHealth, so its parent lookup finds this one;
        // all bosses are tagged "Boss".
        var b = Kinematic(Body(name, "Boss", 0.6f, typeof(BossHealth), typeof(BossHitbox), typeof(BossAnchor), typeof(BulletEmitter)));
        Set(b.C<BulletEmitter>(), "bulletPrefab", EnemyBullet);
        if (spellCardBossId != null) Set(b.AddComponent<BossSpellCardController>(), "bossId", spellCardBossId);
        return b.C<BossHealth>();
    }

    static GameObject BuildOption()
    {
        var root = Asset("Option", null, typeof(CanvasGroup), typeof(OptionUIController));
        var t = root.transform;
        var bgm = Obj("Slider_BGM", t, typeof(Slider)).C<Slider>();
        var se = Obj("Slider_SE", t, typeof(Slider)).C<Slider>();
        foreach (var s in new[] { bgm, se }) { s.maxValue = 5f; s.wholeNumbers = true; } // steps 0..5
        Set(root.C<OptionUIController>(), "bgmSlider", bgm, "seSlider", se,
            "bgmValueText", Txt("Txt_BGM_Value", t), "seValueText", Txt("Txt_SE_Value", t));
        // These three buttons get no target, so no persistent onClick call is added to them here.
        Btn("Btn_19201080", t);
        Btn("Btn_1280720", t);
        Btn("Btn_SaveDelete", t);
        Btn("Btn_OptionClose", t, root.C<OptionUIController>(), "Close");

        // Indexed by the integer value of each Bind, so it needs one entry for each Bind value, in
        // value order.
        var names = new[] { "ショット", "ボム", "低速", "ポーズ", "上", "下", "左", "右" };
        foreach (OptionManager.Bind bind in Enum.GetValues(typeof(OptionManager.Bind)))
        {
            // Each row is named after the Bind's enum name, and its text and button children carry
            // the same suffix.
            var row = Obj("Key_" + bind, t, typeof(KeybindEntryUI));
            Set(row.C<KeybindEntryUI>(), "bind", bind, "displayName", names[(int)bind],
                "nameText", Txt("Name_" + bind, row.transform), "valueText", Txt("Value_" + bind, row.transform),
                "rebindButton", Btn("Btn_Key_" + bind, row.transform));
        }
        return root;
    }
}
