/*
 * Spawns and clears the enemies, bosses and bullets of a stage. While waves are on, Update drops a
 * plain enemy at a random X at fixed intervals. The SpawnEnemyAt, SpawnFormation and boss methods
 * place specific prefabs, and bosses get BossCore and related components added when their prefab
 * lacks them. The clear methods read live lists from a RuntimeRegistry type found by reflection,
 * copy the active entries into static buffers shared by every spawner, and only then despawn them.
 * Boss dot sprites are loaded from Resources once per index and cached statically.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class EnemySpawner : MonoBehaviour
{
    /// <summary>
    /// {0} receives the clamped index from ApplyBossDotSprite, so index 2 loads
    /// "Portraits/Bosses/stage2_dot".
    /// </summary>
    private const string BossDotPathFormat = "Portraits/Bosses/stage{0}_dot";

    /// <summary>
    /// Finds the RuntimeRegistry type and its static list properties by name at runtime. Each
    /// property below returns null when the type, the property or the expected element type is
    /// missing.
    /// </summary>
    static class Registry
    {
        static bool initialized;
        static System.Type regType;
        static PropertyInfo enemyBulletsProp;
        static PropertyInfo playerBulletsProp;
        static PropertyInfo enemiesProp;
        static PropertyInfo bossesProp;
        static PropertyInfo bombWavesProp;

        static void EnsureInitialized()
        {
            if (initialized) return;
            // Set before the lookup so a failed search is not retried; whatever is found here
            // holds for the rest of the session.
            initialized = true;
            // The first form searches the calling assembly and the core library. The second names
            // Unity's default script assembly explicitly.
            regType = System.Type.GetType("RuntimeRegistry") ?? System.Type.GetType("RuntimeRegistry, Assembly-CSharp");
            if (regType == null) return;

            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            enemyBulletsProp = regType.GetProperty("EnemyBullets", flags);
            playerBulletsProp = regType.GetProperty("PlayerBullets", flags);
            enemiesProp = regType.GetProperty("Enemies", flags);
            bossesProp = regType.GetProperty("Bosses", flags);
            bombWavesProp = regType.GetProperty("BombWaves", flags);
        }

        public static IEnumerable<EnemyBullet> EnemyBullets
        {
            get
            {
                EnsureInitialized();
                // The as cast gives null, not an exception, if the property holds a different
                // collection type.
                return enemyBulletsProp?.GetValue(null) as IEnumerable<EnemyBullet>;
            }
        }

        public static IEnumerable<Bullet> PlayerBullets
        {
            get
            {
                EnsureInitialized();
                return playerBulletsProp?.GetValue(null) as IEnumerable<Bullet>;
            }
        }

        public static IEnumerable<EnemyBase> Enemies
        {
            get
            {
                EnsureInitialized();
                return enemiesProp?.GetValue(null) as IEnumerable<EnemyBase>;
            }
        }

        public static IEnumerable<BossHealth> Bosses
        {
            get
            {
                EnsureInitialized();
                return bossesProp?.GetValue(null) as IEnumerable<BossHealth>;
            }
        }

        public static IEnumerable<BombWave> BombWaves
        {
            get
            {
                EnsureInitialized();
                return bombWavesProp?.GetValue(null) as IEnumerable<BombWave>;
            }
        }
    }

    // ★メンバパラメータ（直書き可）
    [SerializeField] private float spawnInterval = 1.5f;
    [SerializeField] private float minX = -4f;
    [SerializeField] private float maxX = 4f;
    [SerializeField] private float spawnY = 6f;
    // ★ボスプレハブ（ScriptableObject不要）
    [Header("Boss Prefabs")]
    [SerializeField] private GameObject bossStage1Prefab;
    [SerializeField] private GameObject bossStage2Prefab;
    [SerializeField] private GameObject bossStage3Prefab;
    [Header("Stage4 Boss Prefabs")]
    [SerializeField] private BossHealth stage4MidBossPrefab;
    [SerializeField] private BossHealth stage4FinalBossPrefab;
    [Header("EX Boss Prefabs")]
    [Tooltip("EX5ボス（共通HPの2人ボスなど）")]
    [SerializeField] private BossHealth exStage5BossPrefab;
    [Header("Boss Spawn Point")]
    [SerializeField] private Transform bossSpawnPoint;

    [Header("Enemy Wave Settings")]
    [SerializeField] private GameObject enemyPrefab;

    private bool waveSpawning;
    /// <summary>
    /// Seconds left until the next wave spawn; zero or below means spawn on the next Update.
    /// </summary>
    private float timer;

    public bool IsWaveSpawning
    {
        get { return waveSpawning; }
    }

    // ★ウェーブ開始（シーン階層に置いて参照で呼ぶ想定）
    public void StartSpawnWaves(int stage)
    {
        waveSpawning = true;
        // Resetting to zero makes the first enemy appear on the next frame rather than after a
        // full interval.
        timer = 0f;
    }

    // ★ウェーブ停止（ボス出現時など）
    public void StopSpawnWaves()
    {
        waveSpawning = false;
    }

    void Update()
    {
        if (!waveSpawning) return;
        if (enemyPrefab == null) return;

        timer -= Time.deltaTime;
        if (timer > 0f) return;

        // ★自在X位置 → ★Y固定位置
        float randomX = Random.Range(minX, maxX);
        // Float Random.Range may return either end, so X lies within [minX, maxX].
        Vector3 spawnPos = new Vector3(randomX, spawnY, 0f);
        Instantiate(enemyPrefab, spawnPos, Quaternion.identity);

        // The timer is reset rather than added to, so at most one enemy spawns per frame and
        // overshoot is dropped. Example: an interval of 1.5 gives spawns near t = 0, 1.5 and 3.0.
        timer = spawnInterval;
    }

    // ★スポーナーが出す敵（直下はプレハブ参照が必要だが、ScriptableObjectは不要）
    public void SpawnEnemyAt(GameObject prefab, Vector3 worldPos)
    {
        SpawnEnemyAt(prefab, worldPos, null);
    }

    public void SpawnEnemyAt(GameObject prefab, Vector3 worldPos, EnemyShotPattern shotPatternOverride)
    {
        // A null prefab falls back to the inspector's enemyPrefab; if both are null, nothing
        // spawns.
        GameObject p = prefab != null ? prefab : enemyPrefab;
        if (p == null) return;
        var go = Instantiate(p, worldPos, Quaternion.identity);
        var enemy = go.GetComponent<EnemyBase>();
        if (enemy != null)
        {
            // Called even when the override is null, which is what the two-argument overload
            // passes. Objects without an EnemyBase get no call.
            enemy.SetShotPattern(shotPatternOverride);
        }
    }

    public void SpawnFormation(EnemyFormation formation, GameObject prefabOverride, Vector2 basePos)
    {
        SpawnFormation(formation, prefabOverride, basePos, null);
    }

    public void SpawnFormation(EnemyFormation formation, GameObject prefabOverride, Vector2 basePos, EnemyShotPattern shotPatternOverride)
    {
        if (formation == null || formation.offsets == null || formation.offsets.Length == 0) return;

        // Resolved once so every member uses the same prefab. Example: offsets (0,0) and (1,-1) at
        // basePos (2,5) place enemies at (2,5) and (3,4).
        GameObject p = prefabOverride != null ? prefabOverride : enemyPrefab;
        if (p == null) return;

        foreach (var o in formation.offsets)
        {
            var pos = new Vector3(basePos.x + o.x, basePos.y + o.y, 0f);
            SpawnEnemyAt(p, pos, shotPatternOverride);
        }
    }

    // ★ボス出現（ScriptableObject不要：inspectorでキー割当）
    public BossHealth SpawnBoss(int stage)
    {
        return SpawnBoss(stage, true);
    }

    public BossHealth SpawnBoss(int stage, bool startSpellCardController)
    {
        GameObject prefab = null;

        // Only stages 1 to 3 map to a prefab. Any other stage leaves prefab null and takes the
        // error path below.
        switch (stage)
        {
            case 1: prefab = bossStage1Prefab; break;
            case 2: prefab = bossStage2Prefab; break;
            case 3: prefab = bossStage3Prefab; break;
        }

        if (prefab == null)
        {
            Debug.LogError($"[EnemySpawner] Boss prefab is null. stage={stage}");
            return null;
        }

        // Without a spawn point, bosses appear at (0, 3.5, 0).
        Vector3 pos = bossSpawnPoint != null ? bossSpawnPoint.position : new Vector3(0f, 3.5f, 0f);
        var bossObj = Instantiate(prefab, pos, Quaternion.identity);
        ApplyBossDotSprite(bossObj, stage);

        if (bossObj.GetComponent<BossCore>() == null)
        {
            bossObj.AddComponent<BossCore>();
        }

        var spellCardController = bossObj.GetComponent<BossSpellCardController>();
        if (spellCardController == null)
        {
            spellCardController = bossObj.AddComponent<BossSpellCardController>();
        }

        // Inspector 側で enabled=false のプレハブでも起動できるようにしておく
        spellCardController.enabled = startSpellCardController;
        // Initialize runs whether or not the controller is enabled, with a name such as
        // "Stage2Boss".
        spellCardController.Initialize($"Stage{stage}Boss");

        if (!startSpellCardController)
        {
            // When the spell-card controller stays off, any BossPatternController on the boss is
            // disabled as well.
            BossPatternController legacyController = bossObj.GetComponent<BossPatternController>();
            if (legacyController != null)
            {
                legacyController.enabled = false;
            }
        }

        // Gives null if the prefab has no BossHealth, even though the boss object was still
        // created.
        return bossObj.GetComponent<BossHealth>();
    }

    public BossHealth SpawnMidBossStage4()
    {
        // SpawnBossInternal clamps this dot index into 1..4 before it loads the sprite.
        return SpawnBossInternal(stage4MidBossPrefab, 3);
    }

    public BossHealth SpawnFinalBossStage4()
    {
        return SpawnBossInternal(stage4FinalBossPrefab, 4);
    }

    public BossHealth SpawnExBossStage5()
    {
        BossHealth prefab = exStage5BossPrefab;
        if (prefab == null)
        {
            // Editor から紐付けが無い場合の保険（そのまま後で差し替え可能）
            GameObject loaded = Resources.Load<GameObject>("Prefabs/Bosses/ExStage5Boss");
            // A loaded prefab without BossHealth becomes null and ends in the null-prefab error
            // inside SpawnBossInternal.
            prefab = loaded != null ? loaded.GetComponent<BossHealth>() : null;
        }

        // Passing false skips the dot sprite swap, so the prefab keeps its own sprite.
        return SpawnBossInternal(prefab, 4, false);
    }

    // ★敵が多すぎる場合にクリア（雑に全敵を消す運用の簡易版）
    public void ClearAllEnemiesAndBullets()
    {
        // 全EnemyBaseを探して回収する（簡易版）
        tmpEnemies.Clear();
        // Null when the registry is unavailable; this step then despawns nothing.
        var enemies = EnemySpawner.Registry.Enemies;
        if (enemies != null)
        {
            foreach (var e in enemies)
            {
                if (e == null) continue;
                // Inactive entries are treated as already despawned.
                if (!e.gameObject.activeInHierarchy) continue;
                tmpEnemies.Add(e);
            }
        }
        // Despawning happens in a second pass over the copy, so the registry collection is not
        // changed while it is enumerated.
        for (int ei = 0; ei < tmpEnemies.Count; ei++)
        {
            var e = tmpEnemies[ei];
            if (e == null) continue;
            GameObjectPool.DespawnOrDestroy(e.gameObject);
        }
        

        // ★ボスも消す（必要なら）
        tmpBosses.Clear();
        // Bosses go through the same copy-then-despawn pass, whatever their stage.
        var bosses = EnemySpawner.Registry.Bosses;
        if (bosses != null)
        {
            foreach (var b in bosses)
            {
                if (b == null) continue;
                if (!b.gameObject.activeInHierarchy) continue;
                tmpBosses.Add(b);
            }
        }
        for (int bi = 0; bi < tmpBosses.Count; bi++)
        {
            var b = tmpBosses[bi];
            if (b == null) continue;
            GameObjectPool.DespawnOrDestroy(b.gameObject);
        }
        

        // ★弾も消す
        ClearAllBullets();
    }

    // Registry から取得したコレクションを foreach 中に変更するのを避けて tmp にコピーして処理する
    static readonly List<GameObject> tmpEnemyBulletRoots = new List<GameObject>(2048);
    /// <summary>
    /// Keyed by instance ID so a bullet found through more than one source is queued only once.
    /// </summary>
    static readonly HashSet<int> tmpEnemyBulletRootIds = new HashSet<int>();

    /// <summary>
    /// Gathers active enemy bullets from three sources into tmpEnemyBulletRoots: the registry, a
    /// scene search, and the "EnemyBullet" tag.
    /// </summary>
    static void CollectActiveEnemyBulletRootsForClear()
    {
        void TryAddRoot(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return;
            // HashSet.Add returns false for an ID that was already added.
            if (!tmpEnemyBulletRootIds.Add(go.GetInstanceID())) return;
            tmpEnemyBulletRoots.Add(go);
        }

        // Both buffers are static and still hold the previous call's contents, so they are emptied
        // first.
        tmpEnemyBulletRoots.Clear();
        tmpEnemyBulletRootIds.Clear();

#pragma warning disable UNT0028
        IEnumerable<EnemyBullet> regBullets = EnemySpawner.Registry.EnemyBullets;
#pragma warning restore UNT0028
        if (regBullets != null)
        {
            foreach (var b in regBullets)
            {
                if (b == null) continue;
                TryAddRoot(b.gameObject);
            }
        }

        // Includes inactive objects in the search, but TryAddRoot still drops them.
        var sceneBullets = FindObjectsByType<EnemyBullet>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var b in sceneBullets)
        {
            if (b == null) continue;
            TryAddRoot(b.gameObject);
        }

        try
        {
            // Unity throws UnityException when this tag is not defined in the project; the catch
            // lets the clear continue.
            var tagged = GameObject.FindGameObjectsWithTag("EnemyBullet");
            foreach (var go in tagged)
            {
                TryAddRoot(go);
            }
        }
        catch (UnityEngine.UnityException)
        {
            // "EnemyBullet" タグ未定義時
        }
    }

    static void DespawnCollectedEnemyBulletRoots()
    {
        for (int i = 0; i < tmpEnemyBulletRoots.Count; i++)
        {
            var go = tmpEnemyBulletRoots[i];
            if (go == null) continue;
            // Bullets use Despawn, while enemies, bosses and bomb waves go through
            // DespawnOrDestroy.
            GameObjectPool.Despawn(go);
        }
    }

    public void ClearAllBullets()
    {
        // ★アクティブな敵弾を洗い出して回収（GameObjectPool.Despawn で enemyBullet は SetActive(false)）
        CollectActiveEnemyBulletRootsForClear();
        DespawnCollectedEnemyBulletRoots();

        // ★プレイヤー弾も回収（SetActive(false)）
#pragma warning disable UNT0028
        IEnumerable<Bullet> regPlayerBullets = EnemySpawner.Registry.PlayerBullets;
#pragma warning restore UNT0028
        if (regPlayerBullets != null)
        {
            // Emptied only after the registry returns a collection. When it returns null, the
            // buffer is neither cleared nor read.
            tmpPlayerBullets.Clear();
            foreach (var b in regPlayerBullets)
            {
                if (b == null) continue;
                // inactive は回収済み（または回収不要）扱い
                if (!b.gameObject.activeInHierarchy) continue;
                tmpPlayerBullets.Add(b);
            }
            for (int bi = 0; bi < tmpPlayerBullets.Count; bi++)
            {
                var b = tmpPlayerBullets[bi];
                if (b == null) continue;
                GameObjectPool.Despawn(b.gameObject);
            }
        }
    }

    // 敵弾（プレイヤー弾は残す）をクリア（会話開始/終了時に使う）
    public void ClearEnemyBullets()
    {
        // Unlike ClearAllBullets, this leaves player bullets in place.
        CollectActiveEnemyBulletRootsForClear();
        DespawnCollectedEnemyBulletRoots();
    }

    /// <summary>
    /// Follows the same steps as ClearAllEnemiesAndBullets, except that keepBossObject is skipped
    /// in both the enemy and the boss passes. Active bomb waves are removed too. A null
    /// keepBossObject keeps nothing.
    /// </summary>
    public void ClearForDialogue(GameObject keepBossObject)
    {
        // 1) 敵（雑魚）を回収（ボス以外）
        tmpEnemies.Clear();
        var regEnemies = EnemySpawner.Registry.Enemies;
        if (regEnemies != null)
        {
            foreach (var e in regEnemies)
            {
                if (e == null) continue;
                if (!e.gameObject.activeInHierarchy) continue;
                // The kept object is compared against both the enemy and the boss lists.
                if (keepBossObject != null && e.gameObject == keepBossObject) continue;
                tmpEnemies.Add(e);
            }
        }
        for (int ei = 0; ei < tmpEnemies.Count; ei++)
        {
            var e = tmpEnemies[ei];
            if (e == null) continue;
            GameObjectPool.DespawnOrDestroy(e.gameObject);
        }

        // 2) ボスも残さない（keepBossObject は残す）
        tmpBosses.Clear();
        var regBosses = EnemySpawner.Registry.Bosses;
        if (regBosses != null)
        {
            foreach (var b in regBosses)
            {
                if (b == null) continue;
                if (!b.gameObject.activeInHierarchy) continue;
                if (keepBossObject != null && b.gameObject == keepBossObject) continue;
                tmpBosses.Add(b);
            }
        }
        for (int bi = 0; bi < tmpBosses.Count; bi++)
        {
            var b = tmpBosses[bi];
            if (b == null) continue;
            GameObjectPool.DespawnOrDestroy(b.gameObject);
        }

        // 3) 全弾（プレイヤー弾含む）を回収
        ClearAllBullets();

        // 4) ボム波も残さない
        tmpBombWaves.Clear();
        var regBombWaves = EnemySpawner.Registry.BombWaves;
        if (regBombWaves != null)
        {
            foreach (var w in regBombWaves)
            {
                if (w == null) continue;
                if (!w.gameObject.activeInHierarchy) continue;
                tmpBombWaves.Add(w);
            }
        }
        for (int wi = 0; wi < tmpBombWaves.Count; wi++)
        {
            var w = tmpBombWaves[wi];
            if (w == null) continue;
            GameObjectPool.DespawnOrDestroy(w.gameObject);
        }
    }

    // クリア処理用の再利用バッファ
    static readonly List<EnemyBase> tmpEnemies = new List<EnemyBase>(512);
    static readonly List<BossHealth> tmpBosses = new List<BossHealth>(16);
    static readonly List<BombWave> tmpBombWaves = new List<BombWave>(8);
    static readonly List<Bullet> tmpPlayerBullets = new List<Bullet>(2048);

    // ステージスプライト切り替え用に参照
    static readonly Dictionary<int, Sprite> bossDotSpriteCache = new Dictionary<int, Sprite>(4);

    /// <summary>
    /// Unlike SpawnBoss(int), this also adds a BossDeathHandler when one is missing and leaves any
    /// spell-card controller as the prefab has it.
    /// </summary>
    BossHealth SpawnBossInternal(BossHealth prefab, int stageDotIndex, bool applyBossDotSprite = true)
    {
        if (prefab == null)
        {
            Debug.LogError("[EnemySpawner] Boss prefab is null.");
            return null;
        }

        Vector3 pos = bossSpawnPoint != null ? bossSpawnPoint.position : new Vector3(0f, 3.5f, 0f);

        // Instantiating a component clones its whole GameObject and returns the clone's
        // BossHealth.
        var boss = Instantiate(prefab, pos, Quaternion.identity);
        if (applyBossDotSprite)
        {
            ApplyBossDotSprite(boss != null ? boss.gameObject : null, stageDotIndex);
        }

        if (boss.GetComponent<BossCore>() == null)
        {
            boss.gameObject.AddComponent<BossCore>();
        }

        if (boss.GetComponent<BossDeathHandler>() == null)
        {
            boss.gameObject.AddComponent<BossDeathHandler>();
        }

        return boss;
    }

    static void ApplyBossDotSprite(GameObject bossObject, int stageDotIndex)
    {
        if (bossObject == null) return;

        // Example: index 0 becomes 1, and index 6 becomes 4.
        stageDotIndex = Mathf.Clamp(stageDotIndex, 1, 4);
        if (!bossDotSpriteCache.TryGetValue(stageDotIndex, out Sprite stageSprite) || stageSprite == null)
        {
            string path = string.Format(BossDotPathFormat, stageDotIndex);
            stageSprite = Resources.Load<Sprite>(path);
            bossDotSpriteCache[stageDotIndex] = stageSprite;
        }

        if (stageSprite == null) return;

        var sr = bossObject.GetComponent<SpriteRenderer>();
        // Only a SpriteRenderer on the root object is changed; child renderers are not searched.
        if (sr == null) return;
        sr.sprite = stageSprite;
    }
}
