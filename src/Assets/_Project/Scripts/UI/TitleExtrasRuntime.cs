/*
 * Declares an empty sealed class with no fields or methods.
 */
#nullable disable
using UnityEngine;

public sealed class TitleExtrasRuntime
{
}
