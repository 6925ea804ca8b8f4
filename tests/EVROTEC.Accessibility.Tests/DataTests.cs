using System.Globalization;
using System.Text.RegularExpressions;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using EVROTEC.Accessibility.Generated;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>Shipped text resources, embedded data tables and generated tables.</summary>
public class DataTests
{
    // The key list lives in ../shared beside the clone: walk up to the folder holding the solution.
    private static string KeysFile()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && dir.GetFiles("*.slnx").Length == 0) dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir!.FullName, "..", "shared", "modtext_keys.tsv");
    }

    [Fact]
    public void ModTextResolvesEveryKeyWithPlaceholdersFittingItsArguments()
    {
        var rows = File.ReadAllLines(KeysFile()).Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
        Assert.NotEmpty(rows);
        foreach (var row in rows)
        {
            string key = row[0];
            int count = row[1] == "-" ? 0 : Regex.Matches(row[1], @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value)).Max() + 1;
            Assert.False(string.IsNullOrWhiteSpace(ModText.Get(key)), key);
            // Every argument must show up, and no placeholder may reach past the arguments (that throws).
            var args = Enumerable.Range(0, count).Select(i => (object?)$"<arg{i}>").ToArray();
            string text = ModText.Format(key, args);
            for (int i = 0; i < count; i++) Assert.Contains($"<arg{i}>", text);
        }
        // NativeOptionsDialogs maps a message back to its key, so the three error texts must differ.
        Assert.Equal(3, new[] { "AccessSaveFailed", "AccessEngineUnavailable", "AccessVoiceUnavailable" }
            .Select(ModText.Get).Distinct().Count());
    }

    [Fact]
    public void LoadersFindTheirEmbeddedCsv()
    {
        var asm = typeof(FieldTextData).Assembly;
        foreach (var name in new[] { "field_text", "item_parameter", "digimon_status", "battle_skill" })
        {
            using var stream = asm.GetManifestResourceStream($"EVROTEC.Accessibility.Data.{name}.csv");
            Assert.True(stream != null, name);
        }
    }

    [Fact]
    public void StatusDataMissesFallBackAsTheCallersExpect()
    {
        DigimonStatusData.EnsureLoaded();
        // A species missing from the status table: no row, no model name key, an empty species name.
        Assert.Null(DigimonStatusData.Get(123456));
        Assert.Null(DigimonStatusData.NameKeyForModel("chr021"));
        Assert.Equal("", MenuText.Species(123456));
    }

    [Fact]
    public void MainQuestGuideKeysAreGroupTimesThousandPlusStep()
    {
        Assert.All(MainQuestGuideTable.Entries, e => Assert.Equal(e.Value.Group * 1000 + e.Value.Step, e.Key));
    }

    [Fact]
    public void BattleArtworkCaptionMissesToEmpty()
    {
        // Reading a caption loads the shipped JSON; an invalid file would throw here.
        Assert.Equal("", BattleArtworkText.Get(0UL, 40));
        Assert.Equal("", BattleArtworkText.Get(ulong.MaxValue, 12345));
    }
}
