/*
 * Runs a boss's bullet phases in order. Each frame, the current phase's pattern fires through the
 * emitter. When the phase's duration runs out, the next phase starts with a fresh state, and after
 * the last phase nothing more fires. If spellCardBossId is set, Start hands control to a
 * BossSpellCardController and disables this component instead.
 */
using UnityEngine;

public class BossPatternController : MonoBehaviour
{
    [Header("Optional: Switch to BossSpellCardController (CSV-driven)")]
    [Tooltip("空でなければ、このBossPatternControllerは起動せず、代わりに BossSpellCardController を追加/起動する。例: ExStage5Boss")]
    [SerializeField] private string spellCardBossId;

    [SerializeField] private BulletEmitter emitter;
    [SerializeField] private Transform fireOrigin;

    [SerializeField] private Phase[] phases;

    private Transform player;
    private int phaseIndex;
    private float phaseTimer;
    private float phaseElapsedSinceStart;

    [System.Serializable]
    public class Phase
    {
        public BulletPattern pattern;
        [HideInInspector] public PatternState state;
        public float duration = 8f;
    }

    private void Awake()
    {
        if (emitter == null) emitter = GetComponent<BulletEmitter>();
        if (fireOrigin == null) fireOrigin = transform;
        ResetAllPhaseStates();
    }

    private void Start()
    {
        if (!string.IsNullOrWhiteSpace(spellCardBossId))
        {
            SwitchToSpellCardController(spellCardBossId.Trim());
            // Disabling this component stops Update, so the phase list never runs alongside the
            // spell-card controller.
            enabled = false;
            return;
        }

        AcquirePlayer();
        StartFromPhase(0);
    }

    private void Update()
    {
        if (phases == null || phases.Length == 0) return;
        if (phaseIndex >= phases.Length) return;

        // The player is looked up again when it is destroyed or deactivated, so patterns aim at
        // whichever PlayerHealth exists now.
        if (player == null || !player.gameObject.activeInHierarchy)
        {
            AcquirePlayer();
        }

        Phase phase = phases[phaseIndex];

        // 発射点の魔法陣表示をフレームごとに更新
        BossEmitPointMahoujinVisuals mahoujinVis = null;
        // The visuals component is added to the emitter's object on first use, and
        // BeginFrame/EndFrame bracket this frame's pattern tick.
        if (emitter != null)
        {
            mahoujinVis = emitter.GetComponent<BossEmitPointMahoujinVisuals>();
            if (mahoujinVis == null)
                mahoujinVis = emitter.gameObject.AddComponent<BossEmitPointMahoujinVisuals>();
            mahoujinVis.BeginFrame();
        }

        if (phase.pattern != null && emitter != null)
        {
            // Elapsed time only grows while a pattern actually ticks, but phaseTimer below counts
            // down regardless.
            phaseElapsedSinceStart += Time.deltaTime;
            phase.state.phaseElapsed = phaseElapsedSinceStart;
            // Phase is a class, so passing ref phase.state updates the state stored in the array
            // element.
            phase.pattern.Tick(emitter, fireOrigin, player, ref phase.state);
        }

        mahoujinVis?.EndFrame();

        phaseTimer -= Time.deltaTime;
        // Any time past zero is not carried over. With duration 8, the next phase begins after
        // roughly 8 s, and a duration of 0 or less advances after a single frame.
        if (phaseTimer <= 0f)
        {
            StartFromPhase(phaseIndex + 1);
        }
    }

    private void StartFromPhase(int index)
    {
        phaseIndex = index;
        // An index past the end is still stored, which makes Update return early from then on.
        if (phaseIndex >= phases.Length) return;

        Phase phase = phases[phaseIndex];
        phaseElapsedSinceStart = 0f;
        if (phase.pattern != null) phase.pattern.ResetState(ref phase.state);
        phaseTimer = phase.duration;
    }

    private void ResetAllPhaseStates()
    {
        if (phases == null) return;
        foreach (var phase in phases)
        {
            if (phase?.pattern != null) phase.pattern.ResetState(ref phase.state);
        }
    }

    private void AcquirePlayer()
    {
        PlayerHealth playerHealth = FindFirstObjectByType<PlayerHealth>();
        player = playerHealth != null ? playerHealth.transform : null;
    }

    public void RestartPatterns()
    {
        ResetAllPhaseStates();
        AcquirePlayer();
        StartFromPhase(0);
    }

    private void SwitchToSpellCardController(string bossId)
    {
        if (string.IsNullOrWhiteSpace(bossId)) return;

        // 既に付いていればそれを設定して終了（二重起動防止）
        var existing = GetComponent<BossSpellCardController>();
        if (existing == null)
        {
            existing = gameObject.AddComponent<BossSpellCardController>();
        }

        // An existing controller is reused and re-initialized, so repeated calls never stack a
        // second one.
        existing.Initialize(bossId);
        existing.enabled = true;
    }
}
