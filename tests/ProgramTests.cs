/*
 * Runs the built program under mono as a separate process, with the mode list given through
 * DISPLAY_MODES, and checks its exit code and the files it writes. Each test instance gets its own
 * random temp folder, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The command-line jobs, run as a user runs them: mono Program.exe with arguments.
public sealed class ProgramTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static int RunProgram(string arguments, string displayModes)
    {
        string exe = typeof(ScreenSettings).Assembly.Location;
        // The path is quoted so a temp path with spaces stays one argument; UseShellExecute must
        // be false for EnvironmentVariables to reach the child.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["DISPLAY_MODES"] = displayModes;

        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void CheckSavesIntoANewFolderAndReadsItBack()
    {
        // The folder doesn't exist yet and DISPLAY_MODES is empty; exit code 0 and both ini files
        // afterwards show that --check created it.
        Assert.Equal(0, RunProgram("--check \"" + dir + "\"", ""));

        string settings = File.ReadAllText(Path.Combine(dir, "Settings.ini"));
        Assert.Contains("[DiscordStatus]", settings);
        Assert.Contains("CustomWidth=1600", settings);
        Assert.Contains("HpBar=1", File.ReadAllText(Path.Combine(dir, "config.ini")));
    }

    [Fact]
    public void ModesWritesTheUsableModesLargestFirst()
    {
        Directory.CreateDirectory(dir);
        string output = Path.Combine(dir, "modes.txt");

        int code = RunProgram("--modes \"" + output + "\"",
            "1600x900x32 1920x1080x32 1600x900x16 1024x768x32 2560x1440x32 1366x768x16 1280x1024 1680x1050x32");

        Assert.Equal(0, code);
        // 1366x768x16, 1024x768 and 2560x1440 are not in the expected list, the second 1600x900
        // adds no line, and 1280x1024 with no depth is kept; the rest run widest first.
        Assert.Equal(new[] { "1920 x 1080", "1680 x 1050", "1600 x 900", "1280 x 1024" }, File.ReadAllLines(output));
    }
}
