/*
 * Calls ScreenSettings and DisplayModes directly in the test process; the constructor creates a
 * fresh temp folder per test and Dispose deletes it with its contents.
 */
using System;
using System.IO;
using Xunit;

// The rules that loading, saving and listing modes rest on.
public sealed class RulesTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public RulesTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void LoadFallsBackFromSettingsToConfigToConstantsAndClamps()
    {
        int mode, width, height, fps;
        bool hp;

        // With no ini files every value comes from the constants: mode 1, 1024 x 768, 90 fps, no
        // HP bar.
        ScreenSettings.Load(dir, out mode, out width, out height, out fps, out hp);
        Assert.Equal(new object[] { 1, 1024, 768, 90, false }, new object[] { mode, width, height, fps, hp });

        // Settings.ini wins key by key; text that doesn't parse counts as missing; low values are clamped.
        File.WriteAllText(ScreenSettings.SettingsPath(dir), "[Screen]\r\nResolutionMode=custom\r\nCustomWidth=wide\r\nFps=30\r\n");
        File.WriteAllText(ScreenSettings.ConfigPath(dir),
            "[Screen]\nFullScreen=1\nWidth=1280\nHeight=600\n[config]\nFPS=300\n[Character]\nHpBar=1\n");

        // Traced: custom gives mode 1; CustomWidth=wide fails, so config.ini's 1280 is used;
        // Height exists only in config.ini, and its 600 is clamped to 768; Fps 30 beats FPS=300
        // and is clamped to 60; HpBar=1 gives true.
        ScreenSettings.Load(dir, out mode, out width, out height, out fps, out hp);
        Assert.Equal(new object[] { 1, 1280, 768, 60, true }, new object[] { mode, width, height, fps, hp });
    }

    [Fact]
    public void SaveRejectsWhatLoadCouldNotProduceAndFailsWhenTheFileCannotBeWritten()
    {
        // Each call has one value Load could never return: mode 2, 1024 x 768 in mode 0, and 901
        // fps.
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenSettings.Save(dir, 2, 1600, 900, 120, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenSettings.Save(dir, 0, 1024, 768, 120, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenSettings.Save(dir, 0, 1600, 900, 901, true));
        // The rejections happen before anything reaches disk.
        Assert.False(File.Exists(ScreenSettings.SettingsPath(dir)));

        // A folder at the file's path makes the write fail even with valid values, and the
        // IOException is expected to reach the caller.
        Directory.CreateDirectory(ScreenSettings.SettingsPath(dir));
        Assert.Throws<IOException>(() => ScreenSettings.Save(dir, 0, 1600, 900, 120, true));
    }

    [Fact]
    public void ListKeepsOneEntryASizeSortsByHeightTooAndFallsBackToTheScreen()
    {
        // 1600x900 appears twice, with and without a depth, and yields one entry; equal widths are
        // ordered by height, tallest first.
        Environment.SetEnvironmentVariable("DISPLAY_MODES", "1600x900 1600x1200x32 1600x900x32");
        Assert.Equal(new[] { "1600 x 1200", "1600 x 900" }, Array.ConvertAll(DisplayModes.List(), m => m.ToString()));

        // No usable mode: the screen's size, clamped into range (the tests' 1024 x 600 screen gives
        // the blocked 1024 x 768), and then 1280 x 768.
        Environment.SetEnvironmentVariable("DISPLAY_MODES", "800x600x32 1024x768x32");
        Assert.Equal(new[] { "1280 x 768" }, Array.ConvertAll(DisplayModes.List(), m => m.ToString()));
    }
}
