/*
 * Maps a class name to a concrete BulletPattern subclass, searching all loaded assemblies once, on
 * first use. TryCreate trims the id, matches it ignoring case, and creates a ScriptableObject
 * instance; an unknown id returns false with a null pattern.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CSV の patternId（BulletPattern 派生クラス名、例: "Stage4_4_SpellPattern"）から弾幕パターンを生成する。
/// </summary>
public static class BossBulletPatternFactory
{
    private static Dictionary<string, Type> typeByName;

    public static bool TryCreate(string patternId, out BulletPattern pattern)
    {
        pattern = null;
        if (string.IsNullOrWhiteSpace(patternId)) return false;

        EnsureCacheBuilt();
        string key = patternId.Trim();
        if (!typeByName.TryGetValue(key, out Type t) || t == null) return false;

        pattern = ScriptableObject.CreateInstance(t) as BulletPattern;
        return pattern != null;
    }

    private static void EnsureCacheBuilt()
    {
        if (typeByName != null) return;
        typeByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        var baseType = typeof(BulletPattern);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            // Assemblies whose types can't be listed are skipped.
            try { types = asm.GetTypes(); }
            catch { continue; }
            foreach (var t in types)
            {
                if (t == null || !t.IsClass || t.IsAbstract) continue;
                if (!baseType.IsAssignableFrom(t)) continue;
                // On a duplicate class name the first type found is kept.
                if (!typeByName.ContainsKey(t.Name)) typeByName.Add(t.Name, t);
            }
        }
    }
}
