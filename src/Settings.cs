/*
 * Reads and writes the client's screen settings (window mode, resolution, frame rate, HP bar) in
 * two INI files in the program's base directory. DisplayModes lists the monitor's modes through
 * user32 and filters them with the limits and blocked pairs in ScreenSettings. SettingsForm fills
 * its resolution list from that, then shows the values from ScreenSettings.Load, picking the
 * nearest listed mode when the stored one is not offered. Saving validates the values, writes them
 * to both files through the kernel32 profile functions in IniFile, reads one key back and flushes.
 * Main also offers two command-line paths: --check runs a save-and-reload round trip into a given
 * directory, and --modes writes the mode list to a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class UiText
{
    /// <summary>
    /// Chosen once, when the type is first used, from the current UI culture: any culture whose
    /// two-letter code is "tr" gets the Turkish text, and every other culture gets English.
    /// </summary>
    private static readonly bool Turkish =
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("tr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// There is no lookup table, so each call site passes both translations and this only picks one
    /// of them.
    /// </summary>
    public static string Get(string english, string turkish)
    {
        return Turkish ? turkish : english;
    }
}

internal static class IniFile
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetPrivateProfileString(
        string section, string key, string def, StringBuilder ret, int size, string file);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WritePrivateProfileString(
        string section, string key, string val, string file);

    public static string Read(string file, string section, string key, string def)
    {
        // The buffer holds 256 characters, and the profile API cuts longer values to fit it. The
        // API's return value is ignored, so a missing file, section or key all yield the default,
        // trimmed like any other value.
        StringBuilder value = new StringBuilder(256);
        GetPrivateProfileString(section, key, def, value, value.Capacity, file);
        return value.ToString().Trim();
    }

    public static void Write(string file, string section, string key, string value)
    {
        // Failure is reported by throwing an IOException whose message is the file path. Callers
        // such as ScreenSettings.Save let it stop any writes still to come.
        if (!WritePrivateProfileString(section, key, value, file))
        {
            throw new IOException(file);
        }
    }

    // Forces the buffered profile cache out to disk.
    public static void Flush(string file)
    {
        // Passing null for the section, key and value is the profile API's flush request. Its
        // result is not checked, so a failed flush goes unreported.
        WritePrivateProfileString(null, null, null, file);
    }
}

/// <summary>
/// Immutable width and height pair. ToString is the text the resolution combo box shows and the
/// line --modes writes, e.g. "1600 x 900".
/// </summary>
internal sealed class Resolution
{
    public readonly int Width;
    public readonly int Height;

    public Resolution(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public override string ToString() { return Width + " x " + Height; }
}

internal static class DisplayModes
{
    /// <summary>
    /// Managed copy of the ANSI display form of the Win32 DEVMODE structure, with 32-character name
    /// fields. The API reads dmSize to learn how large the structure is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
    }

    /// <summary>
    /// With a null device name this queries the current display device. It returns false once
    /// modeNum passes the last mode, which ends the loop in List.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    // Modes the client supports, blocked modes removed, largest first.
    public static Resolution[] List()
    {
        // Keyed by "WxH", so modes that differ only in refresh rate or colour depth collapse into
        // one entry, and the first one seen is kept.
        Dictionary<string, Resolution> unique = new Dictionary<string, Resolution>();
        DevMode mode = new DevMode();
        mode.dmSize = (short)Marshal.SizeOf(typeof(DevMode));

        for (int index = 0; EnumDisplaySettings(null, index, ref mode); index++)
        {
            int width = mode.dmPelsWidth;
            int height = mode.dmPelsHeight;

            // Keeps only modes from 1024 to 1920 wide and 768 to 1200 high, the same bounds Load
            // clamps to and Save enforces.
            if (width < ScreenSettings.MinWidth || width > ScreenSettings.MaxWidth ||
                height < ScreenSettings.MinHeight || height > ScreenSettings.MaxHeight)
            {
                continue;
            }

            // A depth of 0 (not reported) is let through. Any reported depth below 32, e.g. 16,
            // drops the mode.
            if (mode.dmBitsPerPel != 0 && mode.dmBitsPerPel < 32)
            {
                continue;
            }

            if (ScreenSettings.IsBlocked(width, height))
            {
                continue;
            }

            string key = width + "x" + height;

            if (!unique.ContainsKey(key))
            {
                unique[key] = new Resolution(width, height);
            }

            // Set again before the next call so each EnumDisplaySettings call sees the structure's
            // marshalled size.
            mode.dmSize = (short)Marshal.SizeOf(typeof(DevMode));
        }

        // Fallback so the list is never empty. The primary screen size is clamped into range, and
        // if that lands on a blocked pair it becomes 1280x768. For example, an 800x600 screen
        // clamps to 1024x768, which is blocked, so 1280x768 is offered.
        if (unique.Count == 0)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            int width = bounds.Width;
            int height = bounds.Height;

            if (width < ScreenSettings.MinWidth) width = ScreenSettings.MinWidth;
            if (width > ScreenSettings.MaxWidth) width = ScreenSettings.MaxWidth;
            if (height < ScreenSettings.MinHeight) height = ScreenSettings.MinHeight;
            if (height > ScreenSettings.MaxHeight) height = ScreenSettings.MaxHeight;
            if (ScreenSettings.IsBlocked(width, height))
            {
                width = 1280;
                height = 768;
            }

            unique[width + "x" + height] = new Resolution(width, height);
        }

        List<Resolution> sorted = new List<Resolution>(unique.Values);
        // Sorts by width, then height, both descending: 1920x1200 comes before 1920x1080, which
        // comes before 1600x900.
        sorted.Sort(delegate(Resolution a, Resolution b)
        {
            int byWidth = b.Width.CompareTo(a.Width);
            return byWidth != 0 ? byWidth : b.Height.CompareTo(a.Height);
        });
        return sorted.ToArray();
    }
}

internal static class ScreenSettings
{
    /// <summary>
    /// These bounds are shared by mode listing, Load clamping, Save validation and the form's FPS
    /// track bar range.
    /// </summary>
    public const int MinWidth = 1024;
    public const int MaxWidth = 1920;
    public const int MinHeight = 768;
    public const int MaxHeight = 1200;
    public const int MinFps = 60;
    public const int MaxFps = 900;

    /// <summary>
    /// Listing, the fallback in List, and Save all refuse these exact pairs. Load does not check
    /// them, so a stored 1024x768 can still come back from it.
    /// </summary>
    public static bool IsBlocked(int width, int height)
    {
        return (width == 800 && height == 600) || (width == 1024 && height == 768);
    }

    public static string SettingsPath(string dir) { return Path.Combine(dir, "Settings.ini"); }
    public static string ConfigPath(string dir) { return Path.Combine(dir, "config.ini"); }

    /// <summary>
    /// Each value comes from Settings.ini when it is present and numeric, and otherwise from
    /// config.ini under different section and key names, and otherwise from a built-in default.
    /// mode is 0 only for the text "fullscreen" in any letter case; any other text means 1
    /// (custom).
    /// </summary>
    public static void Load(string dir, out int mode, out int width, out int height, out int fps, out bool hpBar)
    {
        string settings = SettingsPath(dir);
        string config = ConfigPath(dir);

        string savedMode = IniFile.Read(settings, "Screen", "ResolutionMode", "");

        // Used only when Settings.ini has no mode: config.ini FullScreen "1" means fullscreen, and
        // anything else, including an absent key, means custom.
        if (savedMode.Length == 0)
        {
            string full = IniFile.Read(config, "Screen", "FullScreen", "");
            savedMode = (full == "1") ? "fullscreen" : "custom";
        }

        mode = savedMode.Equals("fullscreen", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        // The config.ini value is read first as the default, and a parseable Settings.ini value
        // overrides it. With neither present the result is 1024.
        width = ReadInt(settings, "Screen", "CustomWidth", ReadInt(config, "Screen", "Width", MinWidth));
        height = ReadInt(settings, "Screen", "CustomHeight", ReadInt(config, "Screen", "Height", MinHeight));
        fps = ReadInt(settings, "Screen", "Fps", ReadInt(config, "config", "FPS", 90));
        // Any positive number turns the HP bar on. Zero, negative or unparseable values turn it
        // off.
        hpBar = ReadInt(settings, "Player", "HPBar", ReadInt(config, "Character", "HpBar", 0)) > 0;

        // Clamped after reading, e.g. a stored fps of 30 becomes 60 and 1000 becomes 900, so the
        // form's track bar can take the value.
        if (width < MinWidth) width = MinWidth;
        if (width > MaxWidth) width = MaxWidth;
        if (height < MinHeight) height = MinHeight;
        if (height > MaxHeight) height = MaxHeight;
        if (fps < MinFps) fps = MinFps;
        if (fps > MaxFps) fps = MaxFps;
    }

    /// <summary>
    /// All checks run before any write, so a rejected argument leaves both files untouched. mode
    /// must be 0 (full screen) or 1 (custom) to match the form's combo box indexes.
    /// </summary>
    public static void Save(string dir, int mode, int width, int height, int fps, bool hpBar)
    {
        if (mode != 0 && mode != 1)
        {
            throw new ArgumentOutOfRangeException("mode");
        }

        if (width < MinWidth || width > MaxWidth || height < MinHeight || height > MaxHeight ||
            IsBlocked(width, height))
        {
            throw new ArgumentOutOfRangeException("resolution");
        }

        if (fps < MinFps || fps > MaxFps)
        {
            throw new ArgumentOutOfRangeException("fps");
        }

        string settings = SettingsPath(dir);
        string config = ConfigPath(dir);

        // The same choice is stored twice: as text in Settings.ini and as a "1"/"0" flag in
        // config.ini, the flag Load falls back to.
        string modeText = (mode == 0) ? "fullscreen" : "custom";
        string fullScreen = (mode == 0) ? "1" : "0";
        string hp = hpBar ? "1" : "0";

        IniFile.Write(settings, "Screen", "ResolutionMode", modeText);
        IniFile.Write(settings, "Screen", "CustomWidth", width.ToString());
        IniFile.Write(settings, "Screen", "CustomHeight", height.ToString());
        IniFile.Write(settings, "Screen", "Fps", fps.ToString());
        IniFile.Write(settings, "Player", "HPBar", hp);

        // config.ini keeps its own section and key names ([config] FPS, [Character] HpBar), which
        // are the fallbacks Load reads.
        IniFile.Write(config, "config", "FPS", fps.ToString());
        IniFile.Write(config, "Screen", "FullScreen", fullScreen);
        IniFile.Write(config, "Screen", "Width", width.ToString());
        IniFile.Write(config, "Screen", "Height", height.ToString());
        IniFile.Write(config, "Character", "HpBar", hp);

        // Verify the write by reading it back before reporting success.
        string verify = IniFile.Read(settings, "Screen", "ResolutionMode", "");

        // Only the mode key is read back. A mismatch throws before the flushes run.
        if (!verify.Equals(modeText, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("verify");
        }

        IniFile.Flush(settings);
        IniFile.Flush(config);
    }

    /// <summary>
    /// Read returns "" for a missing key, which TryParse rejects, so absent, empty and non-numeric
    /// text all give def. For example, "120" gives 120 and "abc" gives def.
    /// </summary>
    private static int ReadInt(string file, string section, string key, int def)
    {
        string text = IniFile.Read(file, section, key, "");
        int value;
        return int.TryParse(text, out value) ? value : def;
    }
}

/// <summary>
/// Builds its controls in code, positions them in LayoutForMode, and reads and writes values only
/// through ScreenSettings in the application's base directory.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly ComboBox modeBox;
    private readonly Label resolutionLabel;
    private readonly ComboBox resolutionBox;
    private readonly Label fpsLabel;
    private readonly TrackBar fpsBar;
    private readonly Label fpsValue;
    private readonly CheckBox hpBar;
    private readonly Button saveButton;
    private readonly Button resetButton;
    private readonly Label note;

    public SettingsForm()
    {
        Text = UiText.Get("Screen Settings", "Ekran Ayarları");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        Label modeLabel = new Label { Text = UiText.Get("Screen", "Ekran"), Left = 16, Top = 18, Width = 100 };
        // Item order matters: index 0 is full screen and index 1 is custom, the same numbering
        // ScreenSettings uses for mode.
        modeBox = new ComboBox { Left = 124, Top = 14, Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
        modeBox.Items.Add(UiText.Get("Full screen", "Tam ekran"));
        modeBox.Items.Add(UiText.Get("Custom resolution", "Özel çözünürlük"));
        // Wired before LoadCurrent sets SelectedIndex, so loading the mode also triggers a layout
        // pass.
        modeBox.SelectedIndexChanged += delegate { LayoutForMode(); };

        resolutionLabel = new Label { Text = UiText.Get("Resolution", "Çözünürlük"), Left = 16, Width = 100 };
        resolutionBox = new ComboBox { Left = 124, Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };

        // The mode list is gathered once, when the form is built.
        foreach (Resolution resolution in DisplayModes.List())
        {
            resolutionBox.Items.Add(resolution);
        }

        fpsLabel = new Label { Text = "FPS", Left = 16, Width = 100 };
        // The range equals the ScreenSettings FPS bounds, so assigning the clamped value from Load
        // never falls outside Minimum to Maximum.
        fpsBar = new TrackBar { Left = 120, Width = 160, Minimum = ScreenSettings.MinFps, Maximum = ScreenSettings.MaxFps, TickFrequency = 60, SmallChange = 10, LargeChange = 60, Value = ScreenSettings.MaxFps };
        // Attached after the initializer has set Value, so the handler does not run while fpsValue
        // is still unassigned.
        fpsBar.ValueChanged += delegate { fpsValue.Text = fpsBar.Value.ToString(); };
        fpsValue = new Label { Left = 286, Width = 48, Text = ScreenSettings.MaxFps.ToString() };

        hpBar = new CheckBox { Text = "HP bar", Left = 124, Width = 140 };

        saveButton = new Button { Text = UiText.Get("Save", "Kaydet"), Left = 124, Width = 96 };
        saveButton.Click += delegate { SaveClicked(); };
        resetButton = new Button { Text = UiText.Get("Reset", "Sıfırla"), Left = 230, Width = 96 };
        resetButton.Click += delegate { ResetClicked(); };

        note = new Label { Text = UiText.Get("Applied the next time the client starts.", "Kayıt, istemci yeniden açılınca uygulanır."), Left = 16, Width = 330, ForeColor = SystemColors.GrayText };

        // Only left positions and widths are set so far. Top positions and the client size come
        // from LayoutForMode.
        Controls.AddRange(new Control[] { modeLabel, modeBox, resolutionLabel, resolutionBox, fpsLabel, fpsBar, fpsValue, hpBar, saveButton, resetButton, note });

        LoadCurrent();
    }

    private void LoadCurrent()
    {
        int mode;
        int width;
        int height;
        int fps;
        bool hp;
        ScreenSettings.Load(AppDomain.CurrentDomain.BaseDirectory, out mode, out width, out height, out fps, out hp);

        modeBox.SelectedIndex = mode;
        SelectResolution(width, height);
        fpsBar.Value = fps;
        fpsValue.Text = fps.ToString();
        hpBar.Checked = hp;
        LayoutForMode();
    }

    /// <summary>
    /// An exact match wins at once. Otherwise the entry with the smallest sum of width and height
    /// differences wins, and ties keep the earlier, larger entry. For example, a stored 1024x768
    /// against 1366x768 (342) and 1280x800 (256+32=288) selects 1280x800. An empty list leaves
    /// nothing selected.
    /// </summary>
    private void SelectResolution(int width, int height)
    {
        if (resolutionBox.Items.Count == 0)
        {
            return;
        }

        int best = 0;
        long bestScore = long.MaxValue;

        for (int index = 0; index < resolutionBox.Items.Count; index++)
        {
            Resolution item = (Resolution)resolutionBox.Items[index];

            if (item.Width == width && item.Height == height)
            {
                best = index;
                break;
            }

            long score = Math.Abs(item.Width - width) + Math.Abs(item.Height - height);

            if (score < bestScore)
            {
                bestScore = score;
                best = index;
            }
        }

        resolutionBox.SelectedIndex = best;
    }

    private void LayoutForMode()
    {
        // Anything other than index 1, including no selection (-1), lays out the full-screen form.
        bool custom = modeBox.SelectedIndex == 1;
        resolutionLabel.Visible = custom;
        resolutionBox.Visible = custom;

        // Row 52 is where the FPS row sits when the resolution row is hidden; showing that row
        // moves everything below it down to 86.
        int row = 52;

        if (custom)
        {
            resolutionLabel.Top = 52;
            resolutionBox.Top = 48;
            row = 86;
        }

        fpsLabel.Top = row + 4;
        fpsBar.Top = row - 4;
        fpsValue.Top = row + 4;
        hpBar.Top = row + 36;
        saveButton.Top = row + 70;
        resetButton.Top = row + 70;
        note.Top = row + 104;
        // The window height follows the last row, so hiding the resolution row shrinks the dialog
        // by 34 pixels.
        ClientSize = new Size(360, row + 128);
    }

    private void SaveClicked()
    {
        Resolution resolution = resolutionBox.SelectedItem as Resolution;

        // Custom mode needs a listed resolution, so with an empty list nothing is saved and the
        // dialog stays open.
        if (modeBox.SelectedIndex == 1 && resolution == null)
        {
            MessageBox.Show(this, UiText.Get("This screen has no supported resolution.", "Bu ekranda desteklenen çözünürlük yok."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // In full-screen mode the selection still supplies the stored width and height. With
        // nothing selected, the minimum width and height are passed on to Save instead.
        if (resolution == null)
        {
            resolution = new Resolution(ScreenSettings.MinWidth, ScreenSettings.MinHeight);
        }

        // Every exception, whether an argument rejected by validation or an I/O failure, shows the
        // same message and keeps the form open.
        try
        {
            ScreenSettings.Save(AppDomain.CurrentDomain.BaseDirectory, modeBox.SelectedIndex, resolution.Width, resolution.Height, fpsBar.Value, hpBar.Checked);
        }
        catch (Exception)
        {
            MessageBox.Show(this, UiText.Get("Could not write the settings file.", "Ayar dosyası yazılamadı."), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show(this, UiText.Get("Saved. Resolution and FPS apply the next time you start the client.", "Kaydedildi. Çözünürlük ve FPS bir sonraki girişte uygulanır."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The dialog closes only after a successful save.
        Close();
    }

    /// <summary>
    /// Changes only the controls: full screen, the listed mode nearest the primary screen size, 900
    /// FPS and the HP bar on. Nothing is written until Save.
    /// </summary>
    private void ResetClicked()
    {
        modeBox.SelectedIndex = 0;
        Rectangle bounds = Screen.PrimaryScreen.Bounds;
        SelectResolution(bounds.Width, bounds.Height);
        fpsBar.Value = ScreenSettings.MaxFps;
        hpBar.Checked = true;
        LayoutForMode();
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Self-test: writes settings into the given directory and verifies the readback.
        if (args.Length >= 2 && args[0] == "--check")
        {
            return Check(args[1]);
        }

        // Writes one "W x H" line per listed mode to the path in args[1]. The exit code is 1 when
        // the list is empty.
        if (args.Length >= 2 && args[0] == "--modes")
        {
            Resolution[] modes = DisplayModes.List();
            string[] lines = new string[modes.Length];

            for (int index = 0; index < modes.Length; index++)
            {
                lines[index] = modes[index].ToString();
            }

            File.WriteAllLines(args[1], lines);
            return (modes.Length > 0) ? 0 : 1;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SettingsForm());
        return 0;
    }

    /// <summary>
    /// Round-trip test in dir. It recreates Settings.ini with unrelated sections, saves custom
    /// 1600x900 at 120 FPS with the HP bar on, and reloads. Exit codes are 2 for values that
    /// changed, 3 for lost foreign keys, 4 and 5 for wrong config.ini keys, and 0 for a pass.
    /// Exceptions from Save are not caught here and propagate out of Main.
    /// </summary>
    private static int Check(string dir)
    {
        Directory.CreateDirectory(dir);

        string settings = ScreenSettings.SettingsPath(dir);

        if (File.Exists(settings))
        {
            File.Delete(settings);
        }

        // These foreign sections must survive Save, which shows that the profile writes change
        // only their own keys.
        File.WriteAllText(settings,
            "[Start]\r\nFixWhiteScreen = 1\r\n" +
            "[DiscordStatus]\r\nValue=1\r\n" +
            "[GM]\r\nValue=1\r\n");

        ScreenSettings.Save(dir, 1, 1600, 900, 120, true);

        int mode;
        int width;
        int height;
        int fps;
        bool hp;
        ScreenSettings.Load(dir, out mode, out width, out height, out fps, out hp);

        string gmKept = IniFile.Read(settings, "GM", "Value", "");
        string preserved = IniFile.Read(settings, "Start", "FixWhiteScreen", "");

        if (mode != 1 || width != 1600 || height != 900 || fps != 120 || !hp)
        {
            return 2;
        }

        if (gmKept != "1" || preserved != "1")
        {
            return 3;
        }

        // Mode 1 must be stored as "0" in config.ini, the flag Load falls back to when
        // Settings.ini has no mode.
        if (IniFile.Read(ScreenSettings.ConfigPath(dir), "Screen", "FullScreen", "") != "0")
        {
            return 4;
        }

        if (IniFile.Read(ScreenSettings.ConfigPath(dir), "config", "FPS", "") != "120")
        {
            return 5;
        }

        return 0;
    }
}
