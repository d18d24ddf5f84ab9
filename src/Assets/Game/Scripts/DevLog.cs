/*
 * Thin wrappers over Unity's Debug logging. The Conditional attributes make the compiler drop
 * every call unless UNITY_EDITOR or DEVELOPMENT_BUILD is defined, so other builds log nothing
 * through this class.
 */
using System.Diagnostics;
using UnityEngine;

public static class DevLog
{
    [Conditional("UNITY_EDITOR")] [Conditional("DEVELOPMENT_BUILD")]
    public static void Log(object message) => UnityEngine.Debug.Log(message);

    [Conditional("UNITY_EDITOR")] [Conditional("DEVELOPMENT_BUILD")]
    public static void LogWarning(object message) => UnityEngine.Debug.LogWarning(message);

    [Conditional("UNITY_EDITOR")] [Conditional("DEVELOPMENT_BUILD")]
    public static void LogError(object message) => UnityEngine.Debug.LogError(message);
}
