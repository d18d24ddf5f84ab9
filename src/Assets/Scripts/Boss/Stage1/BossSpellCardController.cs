/*
 * Plays a boss fight as an ordered list of phase rows loaded from a CSV named by bossId, one row
 * at a time. Start loads the rows, subscribes to BossHealth.OnDead and starts row 0. Each
 * StartPhase resets phase HP, builds the row's bullet and move patterns and sets up the spell HUD,
 * and Update ticks both patterns and counts down a spell's timer. A phase ends when its HP runs
 * out or the spell timer reaches zero; EndPhaseAndAdvance pays any spell bonus, then a coroutine
 * glides the boss back to its anchor, with other behaviours paused, before the next row starts or
 * the boss is finished. The transitioning flag blocks Update and repeated endings during that
 * glide, and phaseToken keeps a delayed invincibility release from acting on a later phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

/// <summary>
/// ボスフェーズ(非スペル/スペル)を管理し、BossPhases/{bossId}.csv から順に再生します。
/// ・非スペル中（invincible=0）: 撃破しても次フェーズへ
/// ・非スペル中（invincible=1）: HPが0になるまで待機。0で次フェーズ
/// ・スペル（HUD表示/時間制限あり；invincible=1=耐久、0=非耐久）
/// ・全て終わったらボスを破壊
/// </summary>
[DisallowMultipleComponent]
public class BossSpellCardController : MonoBehaviour
{
    /// <summary>
    /// bossId is the name passed to BossPhaseCsv.TryLoad in Start. Initialize overwrites it, which
    /// only changes the loaded rows if it happens before Start runs.
    /// </summary>
    [Header("CSV")]
    [SerializeField] private string bossId = "Stage1Boss";

    [Header("Refs")]
    [SerializeField] private BossHealth bossHealth;
    /// <summary>
    /// Awake adds a BossCore when none is found, and FinishBoss calls NotifyDefeated on it once the
    /// last phase is over.
    /// </summary>
    [SerializeField] private BossCore bossCore;
    [SerializeField] private BulletEmitter emitter;
    [SerializeField] private Transform fireOrigin;

    [Header("Tuning")]
    [Tooltip("フェーズ切替直後に“同フレームの残り当たり判定”で即落ちしないための開始無敵秒")]
    [SerializeField] private float phaseStartInvincibleSeconds = 0.5f;

    [Header("Transition")]
    [Tooltip("非スペル→スペル等のフェーズ切替時に、定位置(Anchor)へ移動する秒数")]
    [SerializeField] private float phaseTransitionMoveSeconds = 3f;
    /// <summary>
    /// Evaluated with the normalized glide time 0..1, and a null curve falls back to linear.
    /// Because the position uses LerpUnclamped, curve values above 1 carry the boss past the anchor
    /// before the final snap.
    /// </summary>
    [SerializeField] private AnimationCurve phaseTransitionEase = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("HUD")]
    [SerializeField] private BossSpellHud hud;

    [Header("Debug")]
    [SerializeField] private bool debugLog = false;

    /// <summary>弾パターンの発射原点（未設定ならボス自身）。</summary>
    public Transform PatternOrigin => fireOrigin != null ? fireOrigin : transform;

    /// <summary>
    /// Looked up once in Awake and may be null, so every use goes through ?. when clearing enemy
    /// bullets at phase start and end.
    /// </summary>
    private EnemySpawner spawner;
    /// <summary>
    /// Transform of the first PlayerHealth found. Update looks it up again whenever it is null or
    /// inactive, so patterns may receive null.
    /// </summary>
    private Transform player;

    private List<BossPhaseCsv.PhaseRow> phases;
    /// <summary>
    /// Index of the current row. EndPhaseAndAdvance increments it, and once it reaches phases.Count
    /// the boss is finished instead of another row starting.
    /// </summary>
    private int phaseIndex = 0;
    private BossPhaseCsv.PhaseRow currentRow;

    private BulletPattern currentPattern;
    /// <summary>
    /// State handed by ref to currentPattern on each tick. StartPhase resets it to default and then
    /// to the pattern's own start values, and transitions clear it together with the pattern.
    /// </summary>
    private PatternState currentState;

    private BossMovePattern currentMovePattern;
    private BossMoveState currentMoveState;

    /// <summary>
    /// True only from a successful load in Start until FinishBoss. While it is false, Update only
    /// clears emit markers and the HP and GameSession handlers do nothing.
    /// </summary>
    private bool running = false;
    /// <summary>
    /// Set by EndPhaseAndAdvance and cleared at the end of CoReturnToAnchor. While it is true,
    /// Update skips movement, firing and the timer, and further HP depletions are ignored.
    /// </summary>
    private bool transitioning = false;
    /// <summary>スペルの残り秒。</summary>
    private float timeLeft = 0f;
    /// <summary>
    /// The spell's limit, zero for rows that are not spells. It is the denominator of the time
    /// bonus and gates the time-out sound.
    /// </summary>
    private float timeLimit = 0f;
    private bool isSpell = false;
    private int spellBaseScore = 0;
    /// <summary>SE: time_out — 表示丸め秒 1〜10 で 1 秒刻みに 1 回。</summary>
    private int lastTimeOutTickSecond = -1;

    /// <summary>
    /// Copy of the row's invincible flag that decides the bonus rules. It is separate from
    /// BossHealth's own invincibility, which is also forced on during the start grace and during
    /// transitions.
    /// </summary>
    private bool invincible = false;
    /// <summary>
    /// The three capture flags are set true at every phase start and cleared by GameSession events
    /// only while a spell runs. The extra base score needs all three still true.
    /// </summary>
    private bool captureNoMiss = false;
    private bool captureNoBomb = false;
    private bool captureNoSkill = false;
    /// <summary>
    /// True when the phase ended through OnDead, false when the spell timer ran out; it decides
    /// durability success versus survival success.
    /// </summary>
    private bool endedByHpZero = false;

    // Phase lifetime / transition 制御
    private int phaseToken = 0;
    /// <summary>
    /// Grows only in frames where the pattern actually ticks, so time spent with firing blocked is
    /// not counted. It is copied into currentState.phaseElapsed before each tick.
    /// </summary>
    private float phasePatternElapsed = 0f;

    /// <summary>
    /// Cached by GetHpBarUi, which looks it up again on every call while it is still null.
    /// </summary>
    private BossHpBarUI hpBarUi;

    /// <summary>現在フェーズの代表パターン ID が完全一致するかを返します。</summary>
    public bool IsCurrentPattern(string patternId) =>
        currentRow != null && currentRow.patternId == patternId;

    // ★ Initialize メソッド: 正しいIDを受け取ってセットする
    public void Initialize(string id)
    {
        // CSVファイル名として使う文字列をセット (例: "Stage1Boss", "Stage2Boss")
        bossId = id;
    }

    private void Awake()
    {
        // Missing references are filled from this object. BossCore and BossSpellHud are created
        // when absent, and the HUD search includes inactive children.
        if (bossHealth == null) bossHealth = GetComponent<BossHealth>();
        if (bossCore == null) bossCore = GetComponent<BossCore>();
        if (bossCore == null) bossCore = gameObject.AddComponent<BossCore>();
        if (emitter == null) emitter = GetComponent<BulletEmitter>();
        if (fireOrigin == null) fireOrigin = transform;
        if (hud == null) hud = GetComponentInChildren<BossSpellHud>(true);
        if (hud == null) hud = gameObject.AddComponent<BossSpellHud>();

        spawner = FindFirstObjectByType<EnemySpawner>();
    }

    private void OnEnable()
    {
        // Every BossController on this object or its children, inactive ones included, is turned
        // off here, and CoReturnToAnchor never turns them back on.
        foreach (BossController c in GetComponentsInChildren<BossController>(true))
        {
            if (c != null)
                c.enabled = false;
        }

        // Each subscription is removed in OnDisable, so a disabled boss stops clearing capture
        // flags.
        GameSession.OnBombUsed += OnBombUsed;
        GameSession.OnSkillUsed += OnSkillUsed;
        GameSession.OnLifeLost += OnLifeLost;
    }

    private void OnDisable()
    {
        GameSession.OnBombUsed -= OnBombUsed;
        GameSession.OnSkillUsed -= OnSkillUsed;
        GameSession.OnLifeLost -= OnLifeLost;
    }

    /// <summary>
    /// A failed or empty load leaves running false, so Update only clears emit markers, OnDead is
    /// never subscribed and the HUD stays hidden.
    /// </summary>
    private void Start()
    {
        TryAcquirePlayer();

        // ★ CSVを読み込む
        // bossIdも "Stage1Boss" 形式になっている必要があります
        if (!BossPhaseCsv.TryLoad(bossId, out phases) || phases == null || phases.Count == 0)
        {
            Debug.LogWarning($"[BossSpell] CSV not found or empty. bossId={bossId} (Resources/BossPhases/{bossId}.csv)");
            hud.SetVisible(false);
            return;
        }

        if (debugLog)
        {
            Debug.Log($"[BossSpell] Loaded phases. bossId={bossId} count={phases.Count}");
            for (int i = 0; i < phases.Count; i++)
            {
                var p = phases[i];
                Debug.Log($"[BossSpell] phase[{i}] type={p.phaseType} hp={p.hp} timeLimit={p.timeLimit} invincible={p.invincible} patternId={p.patternId} score={p.score} name={p.name}");
            }
        }

        // フェーズ0から開始
        phaseIndex = 0;
        running = true;

        // Subscribed before the first phase so that depletion in any phase advances the fight;
        // FinishBoss removes the subscription.
        bossHealth.OnDead += OnPhaseHpDepleted;
        StartPhase(phases[phaseIndex]);
    }

    private void Update()
    {
        if (!running)
        {
            ClearEmitPointMarkers();
            return;
        }

        if (transitioning)
        {
            ClearEmitPointMarkers();
            return;
        }

        if (player == null || !player.gameObject.activeInHierarchy)
        {
            TryAcquirePlayer();
        }

        bool fireBlocked = false;
        // Checked every frame. While the twin rig blocks fire, bullets and the spell timer both
        // pause, but movement continues.
        ExStage5TwinBossRig twinRig = GetComponent<ExStage5TwinBossRig>();
        if (twinRig != null && twinRig.BlocksBossPatternFire)
        {
            fireBlocked = true;
        }

        BossEmitPointMahoujinVisuals mahoujinVisuals = null;
        // The marker visuals are added to the emitter on first use, and BeginFrame and EndFrame
        // bracket the pattern tick every frame.
        if (emitter != null)
        {
            mahoujinVisuals = emitter.GetComponent<BossEmitPointMahoujinVisuals>();
            if (mahoujinVisuals == null)
            {
                mahoujinVisuals = emitter.gameObject.AddComponent<BossEmitPointMahoujinVisuals>();
            }
            mahoujinVisuals.BeginFrame();
        }

        if (currentMovePattern != null)
        {
            // Movement ticks before firing, so the pattern fires from this frame's position.
            currentMovePattern.TickMove(transform, player, ref currentMoveState);
        }

        if (currentPattern != null && emitter != null && !fireBlocked)
        {
            phasePatternElapsed += Time.deltaTime;
            currentState.phaseElapsed = phasePatternElapsed;
            currentPattern.Tick(emitter, PatternOrigin, player, ref currentState);
        }

        mahoujinVisuals?.EndFrame();

        // Example: a 30 s spell ends after 30 s of unblocked frames with endedByHpZero false, so
        // it counts as a time-out. The return stops this frame from doing anything more once the
        // phase has ended.
        if (isSpell && !fireBlocked)
        {
            // 発射が止められている間はスペルタイマーも進めない
            timeLeft -= Time.deltaTime;
            if (hud != null)
                hud.SetTimer(timeLeft);
            TickTimeOutSe();

            if (timeLeft <= 0f)
            {
                endedByHpZero = false;
                EndPhaseAndAdvance();
                return;
            }
        }
    }

    /// <summary>切り上げ表示秒 10…1 の間、整数秒ごとに SE を 1 回。</summary>
    private void TickTimeOutSe()
    {
        // Example: timeLeft 9.98 gives ceilSec 10 and the first play, 8.99 gives 9 and another,
        // and so on down to 0.01 giving 1, so a full countdown plays ten times. The 1e-6 lifts an
        // exact whole value such as 10.0 to 11, so that frame plays nothing. A spell shorter than
        // ten seconds plays once on its first frame because lastTimeOutTickSecond starts at -1.
        if (timeLimit <= 0f || timeLeft <= 0f)
            return;

        int ceilSec = Mathf.CeilToInt(timeLeft + 1e-6f);
        if (ceilSec > 10)
        {
            // Resetting while above ten lets the first second inside the window play again.
            lastTimeOutTickSecond = -1;
            return;
        }

        if (ceilSec < 1)
            return;

        if (lastTimeOutTickSecond < 0)
        {
            SfxRuntime.PlayTimeOut();
            lastTimeOutTickSecond = ceilSec;
            return;
        }

        if (ceilSec < lastTimeOutTickSecond)
        {
            SfxRuntime.PlayTimeOut();
            lastTimeOutTickSecond = ceilSec;
        }
    }

    /// <summary>
    /// Used while patterns are not ticking. It runs an empty BeginFrame/EndFrame pair on an
    /// existing visuals component and does not add one when it is missing.
    /// </summary>
    private void ClearEmitPointMarkers()
    {
        if (emitter == null)
        {
            return;
        }

        BossEmitPointMahoujinVisuals visuals = emitter.GetComponent<BossEmitPointMahoujinVisuals>();
        if (visuals == null)
        {
            return;
        }

        visuals.BeginFrame();
        visuals.EndFrame();
    }

    /// <summary>
    /// The order matters: snap to the anchor, clear bullets, make HP invincible before resetting
    /// it, build the patterns, then fire OnPhaseStart once the new pattern exists. A null row
    /// finishes the boss.
    /// </summary>
    private void StartPhase(BossPhaseCsv.PhaseRow row)
    {
        if (row == null)
        {
            FinishBoss();
            return;
        }

        currentRow = row;

        // ★ フェーズ開始時にボスを定位置に戻す
        // （移動パターン＋ゆらゆらで定位置からずれるので）
        SnapToAnchor();
        // Restarts the pattern clock that Update copies into the pattern state.
        phasePatternElapsed = 0f;

        if (debugLog)
        {
            Debug.Log($"[BossSpell] StartPhase index={phaseIndex}/{phases?.Count ?? 0} type={row.phaseType} hp={row.hp} timeLimit={row.timeLimit} invincible={row.invincible} patternId={row.patternId}");
        }

        endedByHpZero = false;
        phaseToken++;
        // Captured so the grace coroutine below can tell, when it wakes, whether this phase is
        // still the current one.
        int myToken = phaseToken;

        // フェーズ切り替わり時に残弾削除
        spawner?.ClearEnemyBullets();

        // HPゲージリセット
        if (bossHealth != null)
        {
            // Invincibility is switched on before the HP reset and stays on for the grace period,
            // so damage arriving in the same frame cannot end the new phase.
            bossHealth.SetInvincible(true);
            bossHealth.ResetPhaseHp(row.hp);
        }

        invincible = row.invincible;
        isSpell = row.phaseType == BossPhaseCsv.PhaseType.Spell;

        // フェーズ開始直後に“残り当たり判定”で即落ちするケースを防ぐ
        if (bossHealth != null)
        {
            if (phaseStartInvincibleSeconds > 0f)
            {
                StartCoroutine(CoEndStartInvincible(myToken, phaseStartInvincibleSeconds, row.invincible));
            }
            else
            {
                bossHealth.SetInvincible(row.invincible);
            }
        }

        captureNoMiss = true;
        captureNoBomb = true;
        captureNoSkill = true;

        // 弾パターン（CSVにIDがある場合のみ）
        currentPattern = null;
        currentState = default;
        // Unknown or empty ids fall through to the warning, and the phase runs without bullets.
        // Unlike movePatternId, patternId is not checked for blanks first.
        if (BossBulletPatternFactory.TryCreate(row.patternId, out BulletPattern pattern))
        {
            currentPattern = pattern;
            currentPattern.ResetState(ref currentState);
        }
        else
        {
            Debug.LogWarning($"[BossSpell] Unknown patternId='{row.patternId}' line={row.lineNumber} bossId={bossId}. No bullets.");
        }

        // 移動パターン（CSVにIDがある場合のみ）
        currentMovePattern = null;
        currentMoveState = default;
        // A blank move id means no movement and no warning.
        if (!string.IsNullOrWhiteSpace(row.movePatternId))
        {
            if (BossMovePatternFactory.TryCreate(row.movePatternId, out BossMovePattern movePattern))
            {
                currentMovePattern = movePattern;
                currentMovePattern.ResetState(ref currentMoveState);
            }
            else
            {
                Debug.LogWarning($"[BossSpell] Unknown movePatternId='{row.movePatternId}' line={row.lineNumber} bossId={bossId}. No movement.");
            }
        }

        // スペルUI
        lastTimeOutTickSecond = -1;
        if (isSpell)
        {
            // A negative limit becomes 0, and a spell with a zero limit ends on its first Update
            // because timeLeft drops below zero at once.
            timeLimit = Mathf.Max(0f, row.timeLimit);
            timeLeft = timeLimit;
            spellBaseScore = Mathf.Max(0, row.score);
            // Called after the pattern is built, so the new pattern receives this controller and
            // the row.
            InvokePatternLifecycleHook("OnPhaseStart", row);

            if (hud != null)
            {
                hud.SetSpellName(string.IsNullOrWhiteSpace(row.name) ? "" : row.name);
                hud.SetTimer(timeLeft);
                hud.SetVisible(true);
            }
        }
        else
        {
            timeLimit = 0f;
            timeLeft = 0f;
            spellBaseScore = 0;
            InvokePatternLifecycleHook("OnPhaseStart", row);
            if (hud != null)
            {
                hud.SetSpellName("");
                hud.SetVisible(false);
            }
        }

        // The HP bar's survival block is shown only for spell rows marked invincible.
        UpdateSurvivalBlockForPhase(row);
        UpdateStage4FinalSpellFlag(row);
    }

    /// <summary>
    /// The flag is static and shared by every instance: the last phase started by any controller
    /// decides it, and FinishBoss passes null to clear it.
    /// </summary>
    private static void UpdateStage4FinalSpellFlag(BossPhaseCsv.PhaseRow row)
    {
        IsStage4FinalSpellActive = row != null && row.patternId == Stage4FinalPatternId;
    }

    /// <summary>現在フェーズの HP が 0 になった瞬間にコールされる（フェーズ遷移中は無視）。</summary>
    private void OnPhaseHpDepleted()
    {
        if (!running)
        {
            return;
        }

        if (transitioning)
        {
            return;
        }

        // The break sound plays only for depletions that are not ignored above.
        SfxRuntime.PlayBossBreak();
        endedByHpZero = true;
        EndPhaseAndAdvance();
    }

    /// <summary>
    /// Ends the current phase only once. The transitioning check turns a second call during the
    /// same phase end into a no-op.
    /// </summary>
    private void EndPhaseAndAdvance()
    {
        if (transitioning)
        {
            return;
        }
        transitioning = true;

        if (currentRow != null)
        {
            // Runs while currentPattern is still the ending phase's pattern; CoReturnToAnchor
            // clears it afterwards.
            InvokePatternLifecycleHook("OnPhaseEnd", currentRow);
        }

        SetSurvivalBlockVisible(false);
        // The boss stays invincible until the next phase's grace coroutine releases it.
        if (bossHealth != null) bossHealth.SetInvincible(true);
        spawner?.ClearEnemyBullets();

        if (debugLog)
        {
            Debug.Log($"[BossSpell] EndPhase index={phaseIndex}/{phases?.Count ?? 0} endedByHpZero={endedByHpZero} isSpell={isSpell} timeLeft={timeLeft}");
        }

        // スペルの場合はボーナススコア付与
        if (isSpell)
        {
            // Example: score 1000, limit 60 and 30 s left give a timeBonus of 500 and a bonus of
            // 1500; a capture adds 1000 more, for 2500. A time-out leaves leftSec at 0, so the
            // base 1000 is still paid.
            int baseScore = Mathf.Max(0, spellBaseScore);
            // The 0.0001 floor keeps a zero limit from dividing by zero.
            float limit = Mathf.Max(0.0001f, timeLimit);
            float leftSec = Mathf.Clamp(timeLeft, 0f, limit);
            // 残り時間の割合に応じた加算分
            int timeBonus = Mathf.RoundToInt(baseScore * (leftSec / limit));
            int bonus = baseScore + timeBonus;

            // 条件（仕様通り）
            bool durabilitySuccess = endedByHpZero && !invincible;
            bool survivalSuccess = !endedByHpZero && invincible && timeLeft <= 0f;
            if ((durabilitySuccess || survivalSuccess) && captureNoMiss && captureNoBomb && captureNoSkill)
            {
                bonus += baseScore; // ノーミス・ノーボム・ノースキルで基本点を追加
            }

            // A zero base score yields zero in every case, so nothing is added.
            if (bonus > 0)
            {
                GameSession.AddScore(bonus);
            }
        }

        phaseIndex++;

        // After the last row, the boss still glides home before finishing.
        if (phaseIndex >= phases.Count)
        {
            // 最後のフェーズが終わったら、定位置へ戻ってから撃破判定&演出へ
            StartCoroutine(CoReturnToAnchorThenFinish());
            return;
        }

        // 次フェーズへ: まず定位置へ戻してから開始
        StartCoroutine(CoMoveToAnchorAndStartNextPhase(phases[phaseIndex]));
    }

    /// <summary>
    /// Looks up a public instance method by name on the pattern's runtime type. It calls the method
    /// only when it takes exactly (BossSpellCardController, PhaseRow) and silently skips a missing
    /// method or any other signature.
    /// </summary>
    private void InvokePatternLifecycleHook(string methodName, BossPhaseCsv.PhaseRow row)
    {
        if (currentPattern == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(methodName))
        {
            return;
        }

        MethodInfo hook = currentPattern.GetType().GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Public);
        if (hook == null)
        {
            return;
        }

        ParameterInfo[] parameters = hook.GetParameters();
        if (parameters.Length == 2
            && parameters[0].ParameterType == typeof(BossSpellCardController)
            && parameters[1].ParameterType == typeof(BossPhaseCsv.PhaseRow))
        {
            hook.Invoke(currentPattern, new object[] { this, row });
        }
    }

    /// <summary>
    /// CoReturnToAnchor clears transitioning before StartPhase runs, so the new phase starts with
    /// Update active again.
    /// </summary>
    private IEnumerator CoMoveToAnchorAndStartNextPhase(BossPhaseCsv.PhaseRow next)
    {
        yield return CoReturnToAnchor();
        StartPhase(next);
    }

    /// <summary>
    /// Plays the death sound after the glide, then FinishBoss reports the defeat.
    /// </summary>
    private IEnumerator CoReturnToAnchorThenFinish()
    {
        yield return CoReturnToAnchor();
        // ★フェーズ終了→スポーン退場演出の前に撃破SEを鳴らす
        SfxRuntime.PlayBossDeath();
        FinishBoss();
    }

    /// <summary>
    /// Repositions instantly and does nothing without a BossAnchor. It recentres a BossController
    /// on this object only, not on children.
    /// </summary>
    private void SnapToAnchor()
    {
        // BossAnchor がアタッチされていれば AnchorPosition に戻す
        BossAnchor anchor = GetComponent<BossAnchor>();
        if (anchor == null) return;

        transform.position = anchor.AnchorPosition;

        BossController controller = GetComponent<BossController>();
        if (controller != null) controller.SetCenter(anchor.AnchorPosition);
    }

    /// <summary>
    /// The patterns are dropped so nothing fires or moves during the glide. With no BossAnchor the
    /// target is the current position, so the boss waits out the duration in place.
    /// </summary>
    private IEnumerator CoReturnToAnchor()
    {
        // ★覚えておいた1か所（スポーン時マーカー）へ戻す
        // なければ、移動をやめて現在地を暫定アンカーにする
        currentPattern = null;
        currentState = default;
        currentMovePattern = null;
        currentMoveState = default;
        if (bossHealth != null) bossHealth.SetInvincible(true);

        BossAnchor anchor = GetComponent<BossAnchor>();
        Vector3 target = anchor != null ? anchor.AnchorPosition : transform.position;

        // 切替中は位置を動かす MonoBehaviour を一時停止し、トランジション後に復帰する（BossController は復帰させない）。
        List<MonoBehaviour> pausedForTransition = new List<MonoBehaviour>();
        // Every enabled MonoBehaviour here or in children is paused, except this one and the
        // listed types. Ones that are already disabled are skipped, so they stay disabled
        // afterwards.
        foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null || mb == this)
            {
                continue;
            }
            if (mb is BossHealth || mb is BossCore || mb is BossDeathHandler
                || mb is BossPortraitVerticalBob || mb is BossMahoujinRing)
            {
                continue;
            }
            if (!mb.enabled)
            {
                continue;
            }

            mb.enabled = false;
            pausedForTransition.Add(mb);
        }

        Vector3 start = transform.position;
        // Example: 3 s at 60 fps takes about 180 frames, with u rising from 0 toward 1. The 0.01
        // floor keeps the division defined.
        float dur = Mathf.Max(0.01f, phaseTransitionMoveSeconds);
        float t = 0f;

        while (t < dur)
        {
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / dur);
            float k = phaseTransitionEase != null ? phaseTransitionEase.Evaluate(u) : u;
            transform.position = Vector3.LerpUnclamped(start, target, k);

            yield return null;
        }

        // The final snap removes any gap left by the last frame's ease value.
        transform.position = target;

        // Every BossController, inactive ones included, gets the anchor as its centre even though
        // they remain disabled.
        BossController[] controllers = GetComponentsInChildren<BossController>(true);
        for (int i = 0; i < controllers.Length; i++)
        {
            BossController c = controllers[i];
            if (c == null)
            {
                continue;
            }
            c.SetCenter(target);
        }

        for (int i = 0; i < pausedForTransition.Count; i++)
        {
            MonoBehaviour mb = pausedForTransition[i];
            if (mb == null)
            {
                continue;
            }
            // BossControllers stay off, matching what OnEnable did.
            if (mb is BossController)
            {
                continue;
            }
            mb.enabled = true;
        }

        transitioning = false;
    }

    /// <summary>
    /// Setting running to false stops Update, the HP handler and the capture handlers. OnDead is
    /// unsubscribed before the defeat is reported.
    /// </summary>
    private void FinishBoss()
    {
        running = false;

        UpdateStage4FinalSpellFlag(null);

        if (bossHealth != null)
        {
            bossHealth.OnDead -= OnPhaseHpDepleted;
        }
        if (hud != null) hud.SetVisible(false);
        SetSurvivalBlockVisible(false);

        bossCore?.NotifyDefeated();
    }

    private BossHpBarUI GetHpBarUi()
    {
        if (hpBarUi == null)
        {
            hpBarUi = FindFirstObjectByType<BossHpBarUI>();
        }

        return hpBarUi;
    }

    private static bool IsSurvivalSpellPhase(BossPhaseCsv.PhaseRow row)
    {
        return row != null
               && row.phaseType == BossPhaseCsv.PhaseType.Spell
               && row.invincible;
    }

    private void UpdateSurvivalBlockForPhase(BossPhaseCsv.PhaseRow row)
    {
        SetSurvivalBlockVisible(IsSurvivalSpellPhase(row));
    }

    private void SetSurvivalBlockVisible(bool visible)
    {
        GetHpBarUi()?.SetSurvivalBlockVisible(visible);
    }

    /// <summary>
    /// Restores the row's invincibility after the grace wait, unless the fight has finished, a
    /// newer phase has started, or BossHealth is gone.
    /// </summary>
    private IEnumerator CoEndStartInvincible(int token, float seconds, bool phaseInvincible)
    {
        float wait = Mathf.Max(0f, seconds);
        if (wait > 0f)
        {
            yield return new WaitForSeconds(wait);
        }
        else
        {
            yield return null;
        }

        if (!running)
        {
            yield break;
        }
        if (phaseToken != token)
        {
            yield break;
        }
        if (bossHealth == null)
        {
            yield break;
        }

        // 開始無敵を解除し、フェーズ本来の無敵状態にする。
        bossHealth.SetInvincible(phaseInvincible);
    }

    /// <summary>
    /// Takes the first PlayerHealth found; the result is null when none exists, and Update retries.
    /// </summary>
    private void TryAcquirePlayer()
    {
        PlayerHealth playerHealth = FindFirstObjectByType<PlayerHealth>();
        player = playerHealth != null ? playerHealth.transform : null;
    }

    /// <summary>
    /// Bomb, skill and life-loss events count only during a running spell. Phases that are not
    /// spells ignore them, and every StartPhase resets the flags.
    /// </summary>
    private void OnBombUsed()
    {
        if (!running || !isSpell)
        {
            return;
        }
        captureNoBomb = false;
    }

    private void OnSkillUsed()
    {
        if (!running || !isSpell)
        {
            return;
        }
        captureNoSkill = false;
    }

    private void OnLifeLost()
    {
        if (!running || !isSpell)
        {
            return;
        }
        captureNoMiss = false;
    }

    /// <summary>Stage4 最終行の代表パターン ID。</summary>
    private const string Stage4FinalPatternId = "Stage4_4_SpellPattern";

    /// <summary>Stage4 の最終スペルが再生中か。</summary>
    public static bool IsStage4FinalSpellActive { get; private set; }

    /// <summary>現フェーズが耐久フェーズ扱いか。CSV で invincible=1 のとき true。</summary>
    public bool IsCurrentPhaseDurability => invincible;
}
