/*
 * Declares contracts for components configured from CSV argument arrays, reset when returned to a
 * pool, notified as a boss phase starts and ends, or given a player character or portrait face
 * sprite.
 */
using UnityEngine;

// ─── Helpers ─────────────────────────────────────────────
public interface ICsvConfigurable
{
    void ApplyArgs(string[] args);
    int ExpectedArgCount { get; }
}

public interface IPoolPersistentMonoBehaviour
{
    void OnReturnedToPool();
}

public interface IBossPhaseLifecycle
{
    /// <summary>
    /// Both phase hooks receive the same controller and phase row.
    /// </summary>
    void OnPhaseStart(BossSpellCardController controller, BossPhaseCsv.PhaseRow row);
    void OnPhaseEnd(BossSpellCardController controller, BossPhaseCsv.PhaseRow row);
}

public interface IShotCsvConfigurable
{
    int ExpectedArgCount { get; }
    void ApplyShotArgs(string[] args);
}

public interface IPlayerPortraitCharacterSetter
{
    void SetPlayerCharacter(UIManager.CharacterType type);
}

public interface IPlayerPortraitFaceSetter
{
    void SetPlayerPortraitFace(Sprite sprite);
}
