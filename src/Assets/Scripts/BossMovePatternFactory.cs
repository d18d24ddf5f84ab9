/*
 * Builds boss movement patterns from a text id by matching it, trimmed and case-insensitively,
 * against the simple class names of concrete BossMovePattern subclasses. The name table is built
 * lazily on the first call by scanning every loaded assembly, and it is kept for later calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BossMovePatternFactory
{
    private static Dictionary<string, Type> typeByName;

    public static bool TryCreate(string movePatternId, out BossMovePattern pattern)
    {
        pattern = null;
        if (string.IsNullOrWhiteSpace(movePatternId)) return false;

        EnsureCacheBuilt();
        string key = movePatternId.Trim();
        if (!typeByName.TryGetValue(key, out Type t) || t == null) return false;

        // Each successful call creates a new instance, so callers do not share pattern objects.
        pattern = ScriptableObject.CreateInstance(t) as BossMovePattern;
        return pattern != null;
    }

    private static void EnsureCacheBuilt()
    {
        if (typeByName != null) return;
        typeByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        var baseType = typeof(BossMovePattern);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            // An assembly whose types cannot be listed is skipped rather than aborting the whole
            // scan.
            try { types = asm.GetTypes(); }
            catch { continue; }
            foreach (var t in types)
            {
                if (t == null || !t.IsClass || t.IsAbstract) continue;
                if (!baseType.IsAssignableFrom(t)) continue;
                // When two classes share a name, the first one found keeps the key.
                if (!typeByName.ContainsKey(t.Name)) typeByName.Add(t.Name, t);
            }
        }
    }
}
