/*
 * Checks the static TryParse readers for boss phases, stage waves and dialogue, plus
 * CsvArgs.TryParseArray, by feeding them literal CSV text and asserting on what comes back. Across
 * the three readers the tests expect one contract: lines starting with # and blank lines are
 * ignored, and header names match regardless of case. A row with any bad value is dropped while
 * the other rows are kept. TryParse returns false when a required column is missing or no row is
 * usable. Each row keeps its 1-based physical line number, which still counts the skipped lines.
 */
using System.Linq;
using Xunit;

/// <summary>The game's CSV readers: boss phases, stage waves, dialogue, and the [a,b] argument lists.</summary>
public class DataCsvTests
{
    // ---------- BossPhaseCsv ----------

    [Fact]
    public void BossPhases_GoodCsv_GivesPhasesWithTheirFields()
    {
        // Mixes \n and \r\n endings, a leading comment and blank line, a mid-file comment, empty
        // optional cells, and a quoted name holding doubled quotes and a comma, so one input
        // covers the tokenizer's edge cases.
        string csv =
            "# boss of stage 1\n" +
            "\n" +
            "PhaseType,name,hp,timeLimit,invincible,patternId,movePatternId,score\r\n" +
            "NonSpell,,1200,30.5,0,Fan,Sway,\r\n" +
            "# comment row\n" +
            "spell,\"Spell \"\"A\"\", part 1\",800,,TRUE,Spiral,,50000\n";

        // True here because both data rows are valid; the two comment rows and the blank line
        // produce no rows.
        Assert.True(BossPhaseCsv.TryParse(csv, out var rows));
        Assert.Equal(2, rows.Count);

        var a = rows[0];
        Assert.Equal((4, BossPhaseCsv.PhaseType.NonSpell, "", 1200, 30.5f, false, "Fan", "Sway", 0),
            (a.lineNumber, a.phaseType, a.name, a.hp, a.timeLimit, a.invincible, a.patternId, a.movePatternId, a.score));
        var b = rows[1];
        Assert.Equal((6, BossPhaseCsv.PhaseType.Spell, "Spell \"A\", part 1", 800, 0f, true, "Spiral", "", 50000),
            (b.lineNumber, b.phaseType, b.name, b.hp, b.timeLimit, b.invincible, b.patternId, b.movePatternId, b.score));
    }

    [Fact]
    public void BossPhases_RowWithABadValue_IsSkippedAndTheRestKept()
    {
        // This header has no movePatternId column, yet the file still parses, so that column is
        // optional; each bad row breaks one rule, and only the last row is well formed.
        string csv =
            "phaseType,name,hp,timeLimit,invincible,patternId,score\n" +
            "Boss,n,100,10,0,P,0\n" +      // unknown phase type
            "Spell,n,0,10,0,P,0\n" +       // hp must be > 0
            "Spell,n,abc,10,0,P,0\n" +     // hp not a number
            "Spell,n,100,x,0,P,0\n" +      // timeLimit not a number
            "Spell,n,100,10,yes,P,0\n" +   // invincible not 1/0/true/false
            "Spell,n,100,10,0,,0\n" +      // patternId empty
            "Spell,n,100,10,0,P,1.5\n" +   // score not an int
            "Spell,n,100,10\n" +           // row too short
            "Spell,kept,100,10,1,P,7\n";

        Assert.True(BossPhaseCsv.TryParse(csv, out var rows));
        Assert.Equal(new[] { "kept" }, rows.Select(r => r.name));
        Assert.Equal(10, rows[0].lineNumber);
    }

    [Fact]
    public void BossPhases_NoUsableData_ReturnsFalse()
    {
        // Whitespace-only text and comment-only text never reach a header, so both fail.
        Assert.False(BossPhaseCsv.TryParse("  \n", out _));
        Assert.False(BossPhaseCsv.TryParse("# only a comment\n\n", out _));
        // "score" column missing
        Assert.False(BossPhaseCsv.TryParse("phaseType,name,hp,timeLimit,invincible,patternId\nSpell,n,100,10,0,P\n", out _));
        // header only / every row invalid
        Assert.False(BossPhaseCsv.TryParse("phaseType,name,hp,timeLimit,invincible,patternId,score\nSpell,n,-5,10,0,P,0\n", out var rows));
        // Even with a valid header, the out list is empty rather than null when every row is
        // rejected; hp -5 breaks the hp > 0 rule.
        Assert.Empty(rows);
    }

    // ---------- CsvArgs ----------

    [Fact]
    public void CsvArgs_BracketedList_IsSplitAtCommasAndTrimmed()
    {
        // Outer whitespace and both brackets are stripped and each item is trimmed; an empty slot
        // between two commas is kept as "", so later items keep their positions.
        Assert.True(CsvArgs.TryParseArray("  [ 0.6, 0.35 ,,90 ]  ", out var args));
        Assert.Equal(new[] { "0.6", "0.35", "", "90" }, args);
    }

    [Fact]
    public void CsvArgs_EmptyInputOrEmptyBrackets_GiveNoArgs()
    {
        // Null, blank and [] all succeed with zero items, so an args cell may be left empty.
        Assert.True(CsvArgs.TryParseArray(null, out var a));
        Assert.Empty(a);
        Assert.True(CsvArgs.TryParseArray("   ", out var b));
        Assert.Empty(b);
        Assert.True(CsvArgs.TryParseArray("[]", out var c));
        Assert.Empty(c);
    }

    [Fact]
    public void CsvArgs_WithoutBothBrackets_Fails()
    {
        // A missing bracket on either side fails, and the out array is still empty rather than
        // null.
        Assert.False(CsvArgs.TryParseArray("1,2", out var a));
        Assert.Empty(a);
        Assert.False(CsvArgs.TryParseArray("[1,2", out _));
        Assert.False(CsvArgs.TryParseArray("1,2]", out _));
    }

    // ---------- StageCsvEnemyWave ----------

    const string WaveHeader =
        "time,enemyId,spawnX,spawnY,moveType,moveSpeed,spawnDelay,spawnJitterX,spawnJitterY,hpOverride,scoreOnKillOverride,shotType,shotArgs,shotInterval,bulletSpeed,moveArgs\n";

    [Fact]
    public void Waves_GoodRow_GivesAllFieldsWithOptionalOnesEmptyWhenBlank()
    {
        string csv = "# stage 1\n" + WaveHeader +
            "1.5,Zako_Diver,-2,6,Down,5,0.25,0.5,0.1,30,200,Fan,\"[3,20]\",0.8,4.5,\"[0.6,0.35]\"\n" +
            "2,Zako_B,0,6,Straight,3,,,,,,,,,,\n";

        Assert.True(StageCsvEnemyWave.TryParse(csv, out var rows));
        Assert.Equal(2, rows.Count);

        var r = rows[0];
        // SpawnAt is time plus spawnDelay: 1.5 + 0.25 = 1.75.
        Assert.Equal((3, 1.5f, 0.25f, 1.75f, -2f, 6f, 0.5f, 0.1f, "Zako_Diver", "Down", 5f, "[0.6,0.35]"),
            (r.lineNumber, r.time, r.spawnDelay, r.SpawnAt, r.spawnX, r.spawnY, r.spawnJitterX, r.spawnJitterY, r.enemyId, r.moveType, r.moveSpeed, r.moveArgsRaw));
        // shotInterval and bulletSpeed land in the ...Override fields; both args cells come back
        // as raw strings with their brackets, unparsed.
        Assert.Equal<(int?, int?, string, string, float?, float?)>((30, 200, "Fan", "[3,20]", 0.8f, 4.5f),
            (r.hpOverride, r.scoreOnKillOverride, r.shotType, r.shotArgsRaw, r.shotIntervalOverride, r.bulletSpeedOverride));

        var e = rows[1];
        // Blank optional floats read as 0 and blank strings as "", while the four override columns
        // read as null, so callers can tell "not set" from zero.
        Assert.Equal((0f, 0f, 0f, "", ""), (e.spawnDelay, e.spawnJitterX, e.spawnJitterY, e.shotType, e.moveArgsRaw));
        Assert.Null(e.hpOverride);
        Assert.Null(e.scoreOnKillOverride);
        Assert.Null(e.shotIntervalOverride);
        Assert.Null(e.bulletSpeedOverride);
    }

    [Fact]
    public void Waves_AreOrderedBySpawnTimeThenLine_WithNegativeDelayClampedToZero()
    {
        // Only seven columns are given, so every column after spawnDelay is optional.
        string csv = "time,enemyId,spawnX,spawnY,moveType,moveSpeed,spawnDelay\n" +
            "3,late,0,0,Down,1,\n" +
            "1,delayed,0,0,Down,1,2\n" +     // spawns at 3, after "late" (same time, later line)
            "2,negative,0,0,Down,1,-5\n" +   // delay clamped to 0: spawns at 2
            "0.5,first,0,0,Down,1,0\n";

        Assert.True(StageCsvEnemyWave.TryParse(csv, out var rows));
        Assert.Equal(new[] { "first", "negative", "late", "delayed" }, rows.Select(r => r.enemyId));
        // rows[1] is the negative row, whose stored delay is the clamped value.
        Assert.Equal(0f, rows[1].spawnDelay);
    }

    [Fact]
    public void Waves_RowWithABadValue_IsSkippedAndTheRestKept()
    {
        string csv = WaveHeader +
            "NaN,a,0,0,Down,1,,,,,,,,,,\n" +       // time not finite
            ",b,0,0,Down,1,,,,,,,,,,\n" +          // time missing
            "1,,0,0,Down,1,,,,,,,,,,\n" +          // enemyId missing
            "1,c,x,0,Down,1,,,,,,,,,,\n" +         // spawnX not a number
            "1,d,0,0,,1,,,,,,,,,,\n" +             // moveType missing
            "1,e,0,0,Down,1,soon,,,,,,,,,\n" +     // spawnDelay not a number
            "1,f,0,0,Down,1,,,,1.5,,,,,,\n" +      // hpOverride not an int
            "1,g,0,0,Down,1,,,,,,,,,fast,\n" +     // bulletSpeed not a number
            "1,kept,0,0,Down,1,,,,,,,,,,\n";

        Assert.True(StageCsvEnemyWave.TryParse(csv, out var rows));
        Assert.Equal(new[] { "kept" }, rows.Select(r => r.enemyId));
    }

    [Fact]
    public void Waves_MissingRequiredColumn_ReturnsFalse()
    {
        // Only moveSpeed is missing from this header, so it is a required column: the whole file
        // fails even though its data row is fine.
        Assert.False(StageCsvEnemyWave.TryParse("time,enemyId,spawnX,spawnY,moveType\n1,a,0,0,Down\n", out var rows));
        Assert.Empty(rows);
    }

    // ---------- StageDialogueCsv ----------

    [Fact]
    public void Dialogue_GoodCsv_GivesSpeakerFaceAndBothLanguages()
    {
        // Speaker cells accept several spellings, including Japanese ones and "p", in any case.
        // The face cell is trimmed, and a lone \r also ends a line.
        string csv =
            "# pre-boss\r\n" +
            "Character,face,textJa,textEn\r\n" +
            "Boss, angry ,\"来たわね、人間\",\"So, you came\"\r\n" +
            "p,smile,\"「はい」\"\"\",\r\n" +
            "ボス,,,Only English\r" +
            "自機,normal,日本語だけ,\n";

        Assert.True(StageDialogueCsv.TryParse(csv, out var lines));
        Assert.Equal(4, lines.Count);
        Assert.Equal((3, StageDialogueCsv.Character.Boss, "angry", "来たわね、人間", "So, you came"),
            (lines[0].lineNumber, lines[0].character, lines[0].face, lines[0].textJa, lines[0].textEn));
        // "p" maps to Alice, the quoted cell unescapes its doubled quote, and the empty last cell
        // gives textEn "".
        Assert.Equal((StageDialogueCsv.Character.Alice, "smile", "「はい」\"", ""),
            (lines[1].character, lines[1].face, lines[1].textJa, lines[1].textEn));
        Assert.Equal((StageDialogueCsv.Character.Boss, "", "Only English"),
            (lines[2].character, lines[2].textJa, lines[2].textEn));
        Assert.Equal((6, StageDialogueCsv.Character.Alice, "日本語だけ"),
            (lines[3].lineNumber, lines[3].character, lines[3].textJa));
    }

    [Fact]
    public void Dialogue_UnknownSpeakerOrNoText_IsSkipped()
    {
        // Marisa is not a known speaker and an empty speaker is rejected. Whitespace in both text
        // cells counts as no text, and ALICE passes because matching ignores case.
        string csv = "character,face,textJa,textEn\n" +
            "Marisa,,こんにちは,Hello\n" +
            ",,こんにちは,Hello\n" +
            "alice,,  ,\n" +
            "ALICE,,残る,kept\n";

        Assert.True(StageDialogueCsv.TryParse(csv, out var lines));
        Assert.Equal(new[] { "kept" }, lines.Select(l => l.textEn));
    }

    [Fact]
    public void Dialogue_MissingLanguageColumn_ReturnsFalse()
    {
        // Both text columns are required. A file whose only row names an unknown speaker also
        // returns false, because no usable line remains.
        Assert.False(StageDialogueCsv.TryParse("character,face,textJa\nboss,,やあ\n", out var lines));
        Assert.Empty(lines);
        Assert.False(StageDialogueCsv.TryParse("character,face,textJa,textEn\nnobody,,a,b\n", out _));
    }
}
