/// <summary>
/// Holds a pattern's cooldown, angle and elapsed time in its phase.
/// </summary>
public struct PatternState { public float cooldown; public float angle; public float phaseElapsed; }
