/*
 * Base asset for boss movement: subclasses advance a BossMoveState each tick, and ResetState
 * clears its index and target.
 */
using UnityEngine;

public abstract class BossMovePattern : ScriptableObject
{
    public abstract void TickMove(Transform bossRoot, Transform player, ref BossMoveState state);

    public virtual void ResetState(ref BossMoveState state)
    {
        state.index = 0;
        state.target = default;
        state.hasTarget = false;
    }
}
