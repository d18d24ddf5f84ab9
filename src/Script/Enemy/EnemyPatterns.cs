/*
 * Turns a CSV shot type string, with an optional argument string, into a configured bullet-pattern
 * ScriptableObject whose Fire method is the single entry point used by enemies. The factory's
 * case-insensitive Map returns a fresh instance with preset Configure values for each key. The
 * two-parameter TryCreate only looks the name up. The four-parameter overload builds on it: it
 * parses the arguments with CsvArgs, finds a public ExpectedArgCount and ApplyShotArgs(string[])
 * by reflection, checks the count and applies the values. On every failure it leaves pattern null
 * and fills error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 적 탄 패턴 정의의 공통 규약.
/// 패턴은 ScriptableObject이므로 Inspector에서 할당할 수 있다.
/// 실제 탄 생성은 항상 적(EnemyBase)에게 위임한다 — 패턴은 방향·계획만 계산.
/// </summary>
public abstract class EnemyShotPattern : UnityEngine.ScriptableObject
{
    /// <summary>패턴 종류와 무관하게, 전투 루틴이 요청/호출하는 단일 발화 진입점.</summary>
    public abstract void Fire(EnemyBase emitter, Transform shooter, Transform player);
}

/// <summary>
/// CSV 문자열로 들어온 shotType을 실제 ScriptableObject 패턴 인스턴스로 바꾼다.
/// 단축 별칭과 클래스 풀네임을 모두 Map으로 지원(대소문자 무시). 매칭되지 않으면 TryCreate는 false.
/// </summary>
public static class EnemyShotTypeFactory
{
    /// <summary>
    /// Each lookup runs its delegate, so every call creates a new instance. The short aliases
    /// repeat the full-name entries with identical Configure values, so a preset change must be
    /// made in both places.
    /// </summary>
    private static readonly Dictionary<string, Func<EnemyShotPattern>> Map =
        new Dictionary<string, Func<EnemyShotPattern>>(StringComparer.OrdinalIgnoreCase)
        {
            // 클래스명(또는 자주 쓰는 alias)에 맞춰서 패턴 인스턴스를 만든다.
            // NOTE: CreateInstance는 일시적 ScriptableObject를 만드는 용도.
            //       (프로젝트 규칙상 ScriptableObject는 Inspector 할당이 이상적이지만,
            //        로더에서 처음 읽을 때는 인스턴스가 필요하므로 이렇게 생성한다.)
            { "EnemyAimAtPlayerPattern", () => ScriptableObject.CreateInstance<EnemyAimAtPlayerPattern>().Configure(5f) },
            { "EnemyAim3WayPattern", () => ScriptableObject.CreateInstance<EnemyAim3WayPattern>().Configure(4.5f, 14f, false) },
            { "EnemyFanPattern", () => ScriptableObject.CreateInstance<EnemyFanPattern>().Configure(5, 50f, 4.5f, false) },
            { "EnemyCircleBurstPattern", () => ScriptableObject.CreateInstance<EnemyCircleBurstPattern>().Configure(8, 4.2f, 0f) },
            { "EnemyRandomConePattern", () => ScriptableObject.CreateInstance<EnemyRandomConePattern>().Configure(6, 40f, 4.8f, false) },
            { "EnemySweepingFanPattern", () => ScriptableObject.CreateInstance<EnemySweepingFanPattern>().Configure(4, 30f, 4.4f, 12f, 0.9f, false) },
            { "EnemyMultiBurstPattern", () => ScriptableObject.CreateInstance<EnemyMultiBurstPattern>().Configure(2, 0.28f, 3, 22f, 4.4f, false) },
            { "EnemySpiralPattern", () => ScriptableObject.CreateInstance<EnemySpiralPattern>().Configure(4f, 16f, true) },

            // 간단한 alias (CSV 편의성)
            { "Aim", () => ScriptableObject.CreateInstance<EnemyAimAtPlayerPattern>().Configure(5f) },
            { "3Way", () => ScriptableObject.CreateInstance<EnemyAim3WayPattern>().Configure(4.5f, 14f, false) },
            { "Fan", () => ScriptableObject.CreateInstance<EnemyFanPattern>().Configure(5, 50f, 4.5f, false) },
            { "Circle", () => ScriptableObject.CreateInstance<EnemyCircleBurstPattern>().Configure(8, 4.2f, 0f) },
            { "Cone", () => ScriptableObject.CreateInstance<EnemyRandomConePattern>().Configure(6, 40f, 4.8f, false) },
            { "Sweep", () => ScriptableObject.CreateInstance<EnemySweepingFanPattern>().Configure(4, 30f, 4.4f, 12f, 0.9f, false) },
            { "Burst", () => ScriptableObject.CreateInstance<EnemyMultiBurstPattern>().Configure(2, 0.28f, 3, 22f, 4.4f, false) },
            { "Spiral", () => ScriptableObject.CreateInstance<EnemySpiralPattern>().Configure(4f, 16f, true) }
        };

    public static bool TryCreate(string shotType, out EnemyShotPattern pattern)
    {
        pattern = null;
        if (string.IsNullOrWhiteSpace(shotType))
        {
            return false;
        }

        // Trimming lets " Aim " match "Aim". Because the comparer ignores case, "fan" also
        // matches. A null delegate is treated as an unknown type.
        if (!Map.TryGetValue(shotType.Trim(), out var creator) || creator == null)
        {
            return false;
        }

        pattern = creator();
        // A delegate that produced null still counts as failure.
        return pattern != null;
    }

    public static bool TryCreate(string shotType, string shotArgsRaw, out EnemyShotPattern pattern, out string error)
    {
        error = null;
        pattern = null;

        // Any lookup failure, including a blank shotType, is reported as an unknown type.
        if (!TryCreate(shotType, out pattern) || pattern == null)
        {
            error = $"Unknown shotType='{shotType}'";
            return false;
        }

        // Blank args keep the preset values from the Map delegate.
        if (string.IsNullOrWhiteSpace(shotArgsRaw))
        {
            return true;
        }

        if (!CsvArgs.TryParseArray(shotArgsRaw, out string[] args))
        {
            error = $"Invalid shotArgs='{shotArgsRaw}'";
            pattern = null;
            return false;
        }

        // Reflection avoids requiring a shared interface. Only public instance members qualify,
        // and ApplyShotArgs must take exactly one string[] parameter.
        var type = pattern.GetType();
        var expectedArgCountProp = type.GetProperty("ExpectedArgCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        var applyShotArgsMethod = type.GetMethod("ApplyShotArgs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new Type[] { typeof(string[]) }, null);

        if (expectedArgCountProp == null || applyShotArgsMethod == null)
        {
            error = $"shotType='{shotType}' does not support shotArgs";
            pattern = null;
            return false;
        }

        int expectedArgs;
        try
        {
            // The cast throws if the property is not an int. Exceptions from the getter are caught
            // as well, and both become an error.
            expectedArgs = (int)expectedArgCountProp.GetValue(pattern);
        }
        catch
        {
            error = $"shotType='{shotType}' failed to read ExpectedArgCount";
            pattern = null;
            return false;
        }

        // The count must match exactly. For example, if ExpectedArgCount is 3 and two args were
        // parsed, the error reports expected=3, actual=2.
        if (args.Length != expectedArgs)
        {
            error = $"shotArgs count mismatch. expected={expectedArgs}, actual={args.Length}";
            pattern = null;
            return false;
        }

        try
        {
            // args is wrapped in an object[] so that the whole string[] is passed as the single
            // parameter instead of being spread. Exceptions from ApplyShotArgs surface here and
            // are caught below.
            applyShotArgsMethod.Invoke(pattern, new object[] { args });
        }
        catch
        {
            error = $"shotType='{shotType}' failed to apply shotArgs";
            pattern = null;
            return false;
        }

        return true;
    }
}
