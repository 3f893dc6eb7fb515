/*
 * Builds SettingsForm in the test process against ini files in the application base directory, and
 * reads its private controls by reflection to check what the dialog shows, writes and reports. The
 * constructor clears both files, and any folder left at the Settings.ini path, then fixes the mode
 * list through DISPLAY_MODES. A timer closes message boxes while a click handler blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The dialog's jobs through the real SettingsForm, with the ini files in the folder that it reads.
// Needs an X display (xvfb-run) with a 1024 x 600 screen.
public sealed class SettingsFormTests : IDisposable
{
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string SettingsFile = ScreenSettings.SettingsPath(Dir);
    private static readonly string ConfigFile = ScreenSettings.ConfigPath(Dir);

    public SettingsFormTests()
    {
        // Dispose runs first to clear what an earlier test or run left behind.
        Dispose();
        Environment.SetEnvironmentVariable("DISPLAY_MODES", "1920x1080x32 1600x900x32 1360x768x32 1280x1024");
    }

    public void Dispose()
    {
        // The folder must go before File.Delete, which fails on a directory path but not on a
        // missing file; the non-recursive delete relies on the folder being empty.
        if (Directory.Exists(SettingsFile)) Directory.Delete(SettingsFile);
        File.Delete(SettingsFile);
        File.Delete(ConfigFile);
    }

    private static T Get<T>(SettingsForm form, string field)
    {
        // GetField returns null for a name that is not a private instance field of SettingsForm,
        // so a renamed field fails here with a NullReferenceException.
        return (T)typeof(SettingsForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static string Shown(SettingsForm form)
    {
        // Joins mode index, selected resolution, slider value, label text and checkbox state, e.g.
        // "1 1360 x 768 240 240 True".
        return Get<ComboBox>(form, "modeBox").SelectedIndex + " " + Get<ComboBox>(form, "resolutionBox").SelectedItem + " " +
            Get<TrackBar>(form, "fpsBar").Value + " " + Get<Label>(form, "fpsValue").Text + " " + Get<CheckBox>(form, "hpBar").Checked;
    }

    // Clicks the button and closes each message box that it opens; returns how many there were.
    private static int ClickAndCloseBoxes(SettingsForm form, string button)
    {
        int boxes = 0;
        // A WinForms timer ticks on the UI thread; PerformClick blocks in the handler, but a modal
        // box pumps messages, so ticks still run and close it. Each tick closes at most one form,
        // since closing changes OpenForms.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form open in Application.OpenForms)
            {
                if (open != form && open.Visible)
                {
                    boxes++;
                    open.Close();
                    break;
                }
            }
        };
        timer.Start();
        Get<Button>(form, button).PerformClick();
        timer.Dispose();
        return boxes;
    }

    [Fact]
    public void OpensWithTheSavedValuesOrThoseOfConfigIni()
    {
        File.WriteAllText(SettingsFile, "[Screen]\r\nResolutionMode=custom\r\nCustomWidth=1366\r\nCustomHeight=768\r\nFps=240\r\n[Player]\r\nHPBar=1\r\n");
        using (SettingsForm form = new SettingsForm())
        {
            // custom gives index 1; 1366 x 768 is not in the list, so 1360 x 768 is shown; 240
            // fps; HPBar=1 checks the box.
            Assert.Equal("1 1360 x 768 240 240 True", Shown(form));
        }

        File.Delete(SettingsFile);
        File.WriteAllText(ConfigFile, "[Screen]\r\nFullScreen=1\r\nWidth=1600\r\nHeight=900\r\n[config]\r\nFPS=5000\r\n[Character]\r\nHpBar=0\r\n");
        using (SettingsForm form = new SettingsForm())
        {
            // FullScreen=1 gives index 0, FPS 5000 is clamped to 900 and HpBar=0 clears the box.
            Assert.Equal("0 1600 x 900 900 900 False", Shown(form));
        }
    }

    [Fact]
    public void SwitchingTheModeHidesTheResolutionRowAndResizesTheWindow()
    {
        using (SettingsForm form = new SettingsForm())
        {
            form.Show();
            ComboBox modeBox = Get<ComboBox>(form, "modeBox");

            modeBox.SelectedIndex = 0;
            Assert.False(Get<ComboBox>(form, "resolutionBox").Visible);
            // Hiding the resolution row takes 34 pixels off the client height (180 against 214)
            // and moves the fps row up under the mode box.
            Assert.Equal(180, form.ClientSize.Height);
            Assert.True(Get<TrackBar>(form, "fpsBar").Top > modeBox.Bottom);
            Assert.True(Get<Label>(form, "fpsLabel").Top > modeBox.Bottom);

            modeBox.SelectedIndex = 1;
            Assert.True(Get<ComboBox>(form, "resolutionBox").Visible);
            Assert.Equal(214, form.ClientSize.Height);
        }
    }

    [Fact]
    public void TheFpsLabelFollowsTheSlider()
    {
        using (SettingsForm form = new SettingsForm())
        {
            Get<TrackBar>(form, "fpsBar").Value = 300;
            Assert.Equal("300", Get<Label>(form, "fpsValue").Text);
        }
    }

    [Fact]
    public void SaveWritesBothFilesSaysSoAndCloses()
    {
        File.WriteAllText(SettingsFile, "[GM]\r\nValue=1\r\n");
        // Not in a using block: a successful save disposes the form, as asserted below.
        SettingsForm form = new SettingsForm();
        form.Show();
        Get<ComboBox>(form, "modeBox").SelectedIndex = 1;
        Get<ComboBox>(form, "resolutionBox").SelectedIndex = 1;
        Get<TrackBar>(form, "fpsBar").Value = 120;

        Assert.Equal(1, ClickAndCloseBoxes(form, "saveButton"));
        Assert.True(form.IsDisposed);
        // The [GM] section survives with [Screen] and [Player] added after it; config.ini is
        // written from nothing, and HP bar is 0 because no file set it.
        Assert.Equal("[GM]\r\nValue=1\r\n[Screen]\r\nResolutionMode=custom\r\nCustomWidth=1600\r\nCustomHeight=900\r\nFps=120\r\n[Player]\r\nHPBar=0\r\n",
            File.ReadAllText(SettingsFile));
        Assert.Equal("[config]\r\nFPS=120\r\n[Screen]\r\nFullScreen=0\r\nWidth=1600\r\nHeight=900\r\n[Character]\r\nHpBar=0\r\n",
            File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void SaveShowsTheErrorBoxAndStaysOpenWhenSettingsIniCannotBeWritten()
    {
        // A folder at the Settings.ini path makes saving fail; the one box is the error, the form
        // stays open and config.ini is never created.
        Directory.CreateDirectory(SettingsFile);
        using (SettingsForm form = new SettingsForm())
        {
            form.Show();
            Assert.Equal(1, ClickAndCloseBoxes(form, "saveButton"));
            Assert.True(form.Visible);
            Assert.False(File.Exists(ConfigFile));
        }
    }

    [Fact]
    public void ResetSetsTheDefaultsNearestTheScreenAndWritesNothing()
    {
        File.WriteAllText(ConfigFile, "[Screen]\r\nFullScreen=0\r\nWidth=1920\r\nHeight=1080\r\n[config]\r\nFPS=300\r\n");
        using (SettingsForm form = new SettingsForm())
        {
            form.Show();
            Assert.Equal(0, ClickAndCloseBoxes(form, "resetButton"));
            // Reset opens no box and fills index 0, 1360 x 768, 900 fps and a checked box,
            // ignoring config.ini; the asserts after the block show it writes neither file.
            Assert.Equal("0 1360 x 768 900 900 True", Shown(form));
        }

        Assert.False(File.Exists(SettingsFile));
        Assert.Equal("[Screen]\r\nFullScreen=0\r\nWidth=1920\r\nHeight=1080\r\n[config]\r\nFPS=300\r\n", File.ReadAllText(ConfigFile));
    }

    // UiText reads the language once when it loads, so the Turkish dialog opens in its own AppDomain.
    [Fact]
    public void TextsAreTurkishWhenTheUiLanguageIsTurkish()
    {
        AppDomain domain = AppDomain.CreateDomain("Turkish", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // The callback runs in the other domain; its texts come back through domain data as
            // one string.
            domain.DoCallBack(OpenInTurkish);
            Assert.Equal("Ekran Ayarları, Kaydet, Sıfırla", domain.GetData("texts"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    private static void OpenInTurkish()
    {
        // Set before SettingsForm is built, so UiText first loads in this domain with Turkish as
        // the UI language.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
        using (SettingsForm form = new SettingsForm())
        {
            AppDomain.CurrentDomain.SetData("texts", form.Text + ", " + Get<Button>(form, "saveButton").Text + ", " + Get<Button>(form, "resetButton").Text);
        }
    }
}
