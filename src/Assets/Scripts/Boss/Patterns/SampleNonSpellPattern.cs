/*
 * Reuses the Stage1_1 aimed fan unchanged under its own asset menu entry.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Boss/Patterns/Sample NonSpell")]
public class SampleNonSpellPattern : Stage1_1_NonSpellPattern
{
}
