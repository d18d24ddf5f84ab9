/*
 * Keeps a best-ten score list per mode on top of SaveDataStore. Loading copies saved ScoreEntry
 * records into Entry objects, drops nulls, sorts and trims them. Adding a run reloads that mode's
 * list, appends the new entry, then sorts, trims and writes the list back.
 */
using System.Collections.Generic;
using System.Linq;
using System;

public static class ScoreHistoryStore
{
    /// <summary>
    /// With ten stored entries, a new run makes eleven and the lowest is cut, so a score below all
    /// ten is not kept.
    /// </summary>
    private const int MaxEntriesPerMode = 10;

    [Serializable]
    public sealed class Entry
    {
        public long unixTime;
        public int characterId;
        public int score;
    }

    public static List<Entry> LoadStoryTop10()
    {
        return SortTop10(ConvertFrom(SaveDataStore.GetStoryScores()));
    }

    public static List<Entry> LoadExTop10()
    {
        return SortTop10(ConvertFrom(SaveDataStore.GetExScores()));
    }

    public static void AddCurrentRun(int score)
    {
        // Runs that have continued are never recorded.
        if (RunContext.HasContinued) return;

        Entry e = new Entry
        {
            unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            characterId = RunContext.SelectedCharacterId,
            score = score
        };

        // Any mode other than Ex is stored in the Story list.
        if (RunContext.CurrentMode == RunContext.Mode.Ex)
            AddEx(e);
        else
            AddStory(e);
    }

    private static void AddStory(Entry e)
    {
        List<Entry> list = LoadStoryTop10();
        list.Add(e);
        SaveStory(list);
    }

    private static void AddEx(Entry e)
    {
        List<Entry> list = LoadExTop10();
        list.Add(e);
        SaveEx(list);
    }

    /// <summary>
    /// Orders by score, highest first, and breaks ties by newer unixTime; two scores of 500 saved
    /// at times 100 and 200 rank the 200 one first. A null list gives an empty result.
    /// </summary>
    private static List<Entry> SortTop10(List<Entry> list)
    {
        return (list ?? new List<Entry>())
            .Where(x => x != null)
            .OrderByDescending(x => x.score)
            .ThenByDescending(x => x.unixTime)
            .Take(MaxEntriesPerMode)
            .ToList();
    }

    /// <summary>
    /// Writes empty lists for both modes rather than deleting them.
    /// </summary>
    public static void ClearAll()
    {
        SaveDataStore.SetStoryScores(new List<SaveDataStore.ScoreEntry>());
        SaveDataStore.SetExScores(new List<SaveDataStore.ScoreEntry>());
    }

    private static void SaveStory(List<Entry> list)
    {
        SaveDataStore.SetStoryScores(ConvertTo(SortTop10(list)));
    }

    private static void SaveEx(List<Entry> list)
    {
        SaveDataStore.SetExScores(ConvertTo(SortTop10(list)));
    }

    /// <summary>
    /// Copies fields one by one and skips null records; a null source gives an empty list.
    /// </summary>
    private static List<Entry> ConvertFrom(List<SaveDataStore.ScoreEntry> src)
    {
        if (src == null) return new List<Entry>();
        return src.Where(x => x != null)
                  .Select(x => new Entry
                  {
                      unixTime = x.unixTime,
                      characterId = x.characterId,
                      score = x.score
                  })
                  .ToList();
    }

    private static List<SaveDataStore.ScoreEntry> ConvertTo(List<Entry> src)
    {
        if (src == null) return new List<SaveDataStore.ScoreEntry>();
        return src.Where(x => x != null)
                  .Select(x => new SaveDataStore.ScoreEntry
                  {
                      unixTime = x.unixTime,
                      characterId = x.characterId,
                      score = x.score
                  })
                  .ToList();
    }
}
