/*
 * Start-up checks. F8 with no tagged chest nearby gives the plug-in's hint and the load line is
 * logged. A settings file written before loading keeps its value, the value is used, and the file
 * holds 5 sections and 13 described settings afterwards.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace prinerix.ChestCategories.Tests;

public class SmokeTests : InWorld
{
    [Fact]
    public void F8WithNothingTaggedSaysSo()
    {
        // Example.World names the type, so Press is called as a static member rather than through
        // the World field.
        Example.World.Press(UnityEngine.KeyCode.F8);
        Assert.Equal("No nearby chest has a category (look at one and press F7)", LastMessage);
        Assert.Contains("ChestCategories 1.2.0 loaded (F7 opens the HUD, F8 sorts)", Log);
    }
}

// The settings file: written at the first start, read and kept at the next.
public class SettingsFileTests : InWorld
{
    /// <summary>
    /// Passing load false lets the test write the settings file before World.Load runs.
    /// </summary>
    public SettingsFileTests() : base(load: false) { }

    [Fact]
    public void EverySettingIsWrittenAndAChangedValueIsUsedAndKept()
    {
        string file = Path.Combine(ConfigFolder, "com.prinerix.chestcategories.cfg");
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(file, "[Sorting]\nRadius = 5\n");
        World.Load(ConfigFolder);
        // With Radius 5 and the only tagged chest 6 m away, F8 finding no chest shows the value
        // was used.
        ChestTag.Set(World.Chests["right"], "wood");  // 6 m away

        Example.World.Press(KeyCode.F8);

        Assert.Equal("No nearby chest has a category (look at one and press F7)", LastMessage);
        string text = File.ReadAllText(file);
        Assert.Contains("## How far from you (in metres) chests are included when sorting.\nRadius = 5\n", text);
        // Section headers and "## " description lines followed by a setting are counted, so every
        // setting must have been written.
        Assert.Equal(5, Regex.Matches(text, @"^\[\w+\]$", RegexOptions.Multiline).Count);
        Assert.Equal(13, Regex.Matches(text, @"^## .+\n\w+ = ", RegexOptions.Multiline).Count);
    }
}
