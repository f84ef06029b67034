/*
 * Tests loading the settings: from an explicit path, from the first search name in the current
 * folder, with the Detectors list replaced whole and the JsonIgnore override flag still read, and
 * with the values left as they were when the file is missing, malformed or locked.
 */
using System.IO;
using LINPixCtrlMulti.Configuration;
using Xunit;

namespace LINPixCtrlMulti.Tests;

public class ConfigurationTests
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void ExplicitPathReplacesDetectorsWholeAndReadsTheIgnoredFlag()
    {
        var path = Path.Combine(NewFolder(), "settings.json");
        File.WriteAllText(path, """
            { "Detectors": [ { "Description": "B431", "HighVoltage": 1200, "Label": "left" } ],
              "TextFieldsScrollable": true, "IgnorePhotocathodeSettingFromConfig": true }
            """);
        // The list starts with two blank entries, so the single entry found afterwards shows the
        // file's list replaced the old one instead of being merged into it or appended to it.
        var config = new LinPixCtrlMultiConfiguration { Detectors = [new(), new()] };

        config.InterpolateFromConfigJSON(path);

        var detector = Assert.Single(config.Detectors);
        // Threshold is absent from the file, so the expected 2048 must come from the new entry
        // object itself rather than from the JSON.
        Assert.Equal(("B431", 1200, 2048, "left"), (detector.Description, (int)detector.HighVoltage, (int)detector.Threshold, detector.Label));
        Assert.True(config.TextFieldsScrollable);
        Assert.True(config.IgnorePhotocathodeSettingFromConfig);
    }

    [Fact]
    public void FirstSearchNameInTheCurrentFolderIsRead()
    {
        var folder = NewFolder();
        // Both names exist in the folder, and only the one that comes earlier in the search order
        // may be read.
        File.WriteAllText(Path.Combine(folder, "LINPixCtrlMulti.json"), """{ "Detectors": [ { "Description": "first" } ] }""");
        File.WriteAllText(Path.Combine(folder, "config.json"), """{ "Detectors": [ { "Description": "later" } ] }""");
        var config = new LinPixCtrlMultiConfiguration();
        var previous = Directory.GetCurrentDirectory();
        // The current directory belongs to the whole process, so the finally block puts it back
        // even when loading throws; otherwise later tests would resolve paths against the temp
        // folder.
        try
        {
            Directory.SetCurrentDirectory(folder);
            config.InterpolateFromConfigJSON();
        }
        finally { Directory.SetCurrentDirectory(previous); }

        Assert.Equal("first", Assert.Single(config.Detectors).Description);
    }

    [Fact]
    public void MissingMalformedOrLockedFileLeavesTheValuesUnchanged()
    {
        var folder = NewFolder();
        var malformed = Path.Combine(folder, "malformed.json");
        // The text stops in the middle of a string value, so parsing it cannot succeed.
        File.WriteAllText(malformed, """{ "Detectors": [ { "Description": """);
        var config = new LinPixCtrlMultiConfiguration { Detectors = [new() { Description = "kept" }] };

        // The three failures are applied in turn to the same object, and "kept" must survive each
        // of them.
        config.InterpolateFromConfigJSON(Path.Combine(folder, "missing.json"));
        config.InterpolateFromConfigJSON(malformed);
        // FileShare.None holds the file exclusively for the whole of the third load, which is the
        // locked case.
        using (new FileStream(malformed, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            config.InterpolateFromConfigJSON(malformed);

        Assert.Equal("kept", Assert.Single(config.Detectors).Description);
    }
}
