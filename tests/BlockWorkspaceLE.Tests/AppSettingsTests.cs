using System.Text.Json;
using BlockWorkspaceLE.Core;
using Xunit;

namespace BlockWorkspaceLE.Tests;

/// <summary>The settings file: clamping, saving and loading, all inside a temporary data folder.</summary>
public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so no test reads a settings file that another wrote.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "bws-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// DataDir is static, so the value is kept here and restored in Dispose for whatever runs next.
    /// </summary>
    readonly string original = AppSettings.DataDir;

    string SettingsFile => Path.Combine(dir, "settings.json");

    public AppSettingsTests()
    {
        AppSettings.DataDir = dir;
        AppSettings.SaveDisabled = false;
    }

    public void Dispose()
    {
        AppSettings.DataDir = original;
        AppSettings.SaveDisabled = false;
        // The handler is static; clearing it stops a capturing lambda from outliving its test.
        AppSettings.SaveFailed = null;
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void Clamp_PullsEveryValueBackIntoThePanelsRange()
    {
        var low = new AppSettings
        {
            LongPressSeconds = 0.01, FileListFontSize = 2, GroundWidth = 1, GroundDepth = -3, Fps = 1,
            Shadow = (ShadowMode)9, Labels = (LabelMode)(-1),
        };
        low.Clamp();
        // The asserted bounds: seconds 0.2–2, font size 9–24, ground 4–64, fps 15–120.
        Assert.Equal((0.2, 9.0, 4, 4, 15), (low.LongPressSeconds, low.FileListFontSize, low.GroundWidth, low.GroundDepth, low.Fps));
        // Out-of-range enum values come back as Solid and Always.
        Assert.Equal((ShadowMode.Solid, LabelMode.Always), (low.Shadow, low.Labels));

        var high = new AppSettings
        {
            LongPressSeconds = 9, FileListFontSize = 80, GroundWidth = 500, GroundDepth = 65, Fps = 1000,
            Shadow = ShadowMode.None, Labels = LabelMode.Never,
        };
        high.Clamp();
        Assert.Equal((2.0, 24.0, 64, 64, 120), (high.LongPressSeconds, high.FileListFontSize, high.GroundWidth, high.GroundDepth, high.Fps));
        Assert.Equal((ShadowMode.None, LabelMode.Never), (high.Shadow, high.Labels));
    }

    [Fact]
    public void Save_ThenLoad_GivesTheValuesBack()
    {
        var s = new AppSettings
        {
            LightTheme = true, Shadow = ShadowMode.Simple, Labels = LabelMode.Hover, ShowGround = false,
            Smooth3D = false, UseOwnWindow = false, ShowInTaskbar = true, WallpaperLight = false,
            LongPressSeconds = 1.2, GroundWidth = 30, GroundDepth = 22, Fps = 90, FileListFont = "Meiryo",
            FileListFontSize = 16, FileListWidth = 700, FileListHeight = 500, FileListLeft = -40, FileListTop = 12,
            EditPanelX = 33, EditPanelY = -7,
        };
        s.Save();

        var back = AppSettings.Load();
        // Comparing the serialized JSON checks every public property without listing them one by
        // one.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(back));
    }

    [Fact]
    public void Load_ClampsWhatTheFileHolds()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(SettingsFile, """{ "Fps": 5000, "GroundDepth": 2, "Shadow": 7 }""");

        var s = AppSettings.Load();
        Assert.Equal((120, 4, ShadowMode.Solid), (s.Fps, s.GroundDepth, s.Shadow));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Fps\": 30, ")]
    [InlineData("null")]
    public void Load_MissingOrMalformedFile_GivesTheDefaults(string content)
    {
        if (content != null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsFile, content);
        }

        var s = AppSettings.Load();
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(s));
    }

    [Fact]
    public void Save_WhileSaveDisabled_WritesNothing()
    {
        AppSettings.SaveDisabled = true;
        new AppSettings { Fps = 30 }.Save();

        Assert.False(File.Exists(SettingsFile));
        // Nothing was written, so Load gives the default of 60.
        Assert.Equal(60, AppSettings.Load().Fps);
    }

    [Fact]
    public void Save_ThatCannotWrite_TellsSaveFailed()
    {
        // A folder at the file's path makes the write fail without touching permissions.
        Directory.CreateDirectory(SettingsFile);   // a folder where the file should go
        string told = null;
        AppSettings.SaveFailed = (path, _) => told = path;

        new AppSettings().Save();
        Assert.Equal(SettingsFile, told);
    }
}
