/*
 * Runs a game launcher window that reports the server's status, brings local client files into
 * line with the server's file list, keeps display and sound settings, and starts the game. The
 * constructor loads the background, restores settings and starts the server check without awaiting
 * it. Patch_Click compares the server's list against the name-to-hash map in local_hashes.json,
 * downloads and checks each stale file, then saves the map. SaveSettings_Click writes
 * settings.json and Customs.ini. LoadSettings reads Customs.ini first, and Play_Click reads only
 * settings.json, turning it into values under a registry key before starting main.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace LanreLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every file path, including the paths of downloaded files, is resolved against the
    /// application's base directory, which also serves as the game's working directory.
    /// </summary>
    private static readonly string CLIENT_DIR = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string SETTINGS_FILE = Path.Combine(CLIENT_DIR, "settings.json");
    private static readonly string HASHES_FILE = Path.Combine(CLIENT_DIR, "local_hashes.json");
    /// <summary>
    /// The LANRELIO_SERVER_URL environment variable overrides the built-in address; request paths
    /// are appended directly, so the value should carry no trailing slash.
    /// </summary>
    private static readonly string SERVER_URL = Environment.GetEnvironmentVariable("LANRELIO_SERVER_URL") ?? "http://203.0.113.10:8888";

    public MainWindow()
    {
        InitializeComponent();
        LoadBackground();
        LoadSettings();
        CheckServer();
    }

    private void LoadBackground()
    {
        var bgPath = Path.Combine(CLIENT_DIR, "bg_mu.png");
        if (File.Exists(bgPath))
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(bgPath, UriKind.Absolute);
            // OnLoad reads the whole image at EndInit, so the file is not held open, and Freeze
            // makes the bitmap read-only.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            bgImage.Source = bmp;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so the state is checked before
        // calling it.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Settings_Click(object sender, MouseButtonEventArgs e)
    {
        settingsPanel.Visibility = settingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        settingsPanel.Visibility = Visibility.Collapsed;
    }

    private async void CheckServer()
    {
        try
        {
            // The five-second timeout keeps a dead server from leaving the status label unchanged
            // for long; any failure, including a timeout, goes to the catch block.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await client.GetStringAsync($"{SERVER_URL}/api/server");
            var data = JsonSerializer.Deserialize<JsonElement>(json);
            
            lblStatus.Text = "Online";
            lblStatus.Foreground = Brushes.LightGreen;
            // If xpRate or dropRate is missing or not an integer, the exception lands in the
            // catch, so the status briefly reads Online and then reads Offline.
            lblXp.Text = $"{data.GetProperty("xpRate").GetInt32()}x";
            lblDrop.Text = $"{data.GetProperty("dropRate").GetInt32()}x";
        }
        catch
        {
            lblStatus.Text = "Offline";
            lblStatus.Foreground = Brushes.Red;
        }
    }

    private async void Patch_Click(object sender, RoutedEventArgs e)
    {
        btnPatch.IsEnabled = false;
        btnPatch.Content = "UPDATING...";
        progressBar.Value = 0;
        lblProgress.Text = "Connecting...";
        lblPercent.Text = "0%";

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The server is expected to return an object whose files array holds name, hash and
            // url strings for each file.
            var filesJson = await client.GetStringAsync($"{SERVER_URL}/api/client/files");
            var filesData = JsonSerializer.Deserialize<JsonElement>(filesJson);
            var filesArr = filesData.GetProperty("files");

            var localHashes = LoadLocalHashes();
            var downloads = new List<JsonElement>();

            foreach (var f in filesArr.EnumerateArray())
            {
                var name = f.GetProperty("name").GetString()!;
                var hash = f.GetProperty("hash").GetString()!;
                // A file is queued when it has no recorded hash or its recorded hash differs; the
                // hashes on disk are not recomputed, so a file changed locally is not caught here.
                if (!localHashes.TryGetValue(name, out var local) || local != hash)
                    downloads.Add(f);
            }

            if (downloads.Count == 0)
            {
                progressBar.Value = 100;
                lblProgress.Text = "All files verified!";
                lblPercent.Text = "100%";
                btnPatch.Content = "UPDATE";
                btnPatch.IsEnabled = true;
                btnPlay.IsEnabled = true;
                return;
            }

            var total = downloads.Count;
            for (int i = 0; i < total; i++)
            {
                var f = downloads[i];
                var name = f.GetProperty("name").GetString()!;
                var hash = f.GetProperty("hash").GetString()!;
                var url = f.GetProperty("url").GetString()!;

                // Only the last path segment is shown, so "data/items.bmd" appears as "items.bmd".
                var displayName = name.Contains('/') ? name.Split('/')[^1] : name;
                lblProgress.Text = $"Downloading: {displayName} ({i+1}/{total})";
                // The loop fills the bar from 30% toward 90%, then it jumps to 100% at the end;
                // with 4 files, the file at index 2 shows 30 + 2 × 60 / 4 = 60%.
                progressBar.Value = 30.0 + (i * 60.0 / total);
                lblPercent.Text = $"{(int)progressBar.Value}%";

                var data = await client.GetByteArrayAsync($"{SERVER_URL}{url}");

                // The server's hash must take the form "sha256:" followed by lowercase hex,
                // because the comparison is an exact string match.
                var downloadedHash = $"sha256:{Convert.ToHexString(SHA256.HashData(data)).ToLower()}";
                if (downloadedHash != hash)
                    throw new InvalidDataException($"Hash mismatch: {displayName}");

                // GetFullPath resolves ".." segments so the prefix check below compares the real
                // target against the client folder.
                var filePath = Path.GetFullPath(Path.Combine(CLIENT_DIR, name));
                if (!filePath.StartsWith(CLIENT_DIR, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"File outside the client folder: {name}");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                await File.WriteAllBytesAsync(filePath, data);
                // The map is only written to disk after the whole loop; if a later file fails,
                // earlier files stay written but unrecorded and are downloaded again next time.
                localHashes[name] = hash;
            }

            SaveLocalHashes(localHashes);
            progressBar.Value = 100;
            lblProgress.Text = "Ready to play!";
            lblPercent.Text = "100%";
            btnPlay.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // The message is cut to 50 characters so it fits the progress label.
            var message = ex.Message.Length > 50 ? ex.Message.Substring(0, 50) : ex.Message;
            lblProgress.Text = $"Error: {message}";
        }

        // This runs after both success and caught failure, so the patch button is always
        // re-enabled, but Play is enabled only by a successful pass.
        btnPatch.Content = "UPDATE";
        btnPatch.IsEnabled = true;
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        var mainExe = Path.Combine(CLIENT_DIR, "main.exe");
        if (!File.Exists(mainExe))
        {
            MessageBox.Show("main.exe not found! Run UPDATE first.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        btnPlay.IsEnabled = false;
        btnPlay.Content = "LAUNCHING...";

        // Only settings.json is read here, under lowercase keys, even when Customs.ini was what
        // filled the settings panel.
        var settings = LoadSettingsDict();
        if (settings.TryGetValue("resolution", out var res))
        {
            // A value like "1280x720" splits into two integers stored as ResolutionX = 1280 and
            // ResolutionY = 720; anything else writes neither value.
            var parts = res.Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out var rx) && int.TryParse(parts[1], out var ry))
            {
                WriteRegistrySetting("ResolutionX", rx);
                WriteRegistrySetting("ResolutionY", ry);
            }
        }

        if (settings.TryGetValue("window", out var win))
            WriteRegistrySetting("WindowMode", win == "Windowed" ? 1 : 0);

        // The process is started on a pool thread so the window stays responsive during launch.
        await Task.Run(() =>
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = mainExe,
                WorkingDirectory = CLIENT_DIR
            });
        });

        // The two-second delay keeps the button disabled briefly so repeated clicks do not start
        // the game several times at once.
        await Task.Delay(2000);
        btnPlay.Content = "START";
        btnPlay.IsEnabled = true;
    }

    private void WriteRegistrySetting(string name, object value)
    {
        try
        {
            // CreateSubKey opens the key under HKEY_CURRENT_USER, creating it if absent, with
            // write access.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\webzen\Mu");
            if (key != null)
            {
                // Integers are stored as DWORD values, and every other value as its string form.
                if (value is int intVal)
                    key.SetValue(name, intVal, RegistryValueKind.DWord);
                else
                    key.SetValue(name, value.ToString()!, RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save setting: {ex.Message}", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LoadSettings()
    {
        try
        {
            var iniPath = Path.Combine(CLIENT_DIR, "Customs.ini");
            if (File.Exists(iniPath))
            {
                var lines = File.ReadAllLines(iniPath);
                var dict = new Dictionary<string, string>();
                foreach (var line in lines)
                {
                    // Section headers are skipped, and a line is split only at its first '=', so
                    // values may contain '='.
                    if (line.Contains('=') && !line.StartsWith("["))
                    {
                        var parts = line.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();
                            // Any trailing "//" comment is stripped, so "Resolution = 1024x768 //
                            // note" gives "1024x768".
                            var value = parts[1].Trim().Split("//")[0].Trim();
                            dict[key] = value;
                        }
                    }
                }

                // An unmatched value makes FindComboBoxItem return null, which clears the combo
                // box selection.
                cmbResolution.SelectedItem = FindComboBoxItem(cmbResolution, dict.GetValueOrDefault("Resolution", "1920x1080"));
                cmbWindow.SelectedItem = FindComboBoxItem(cmbWindow, dict.GetValueOrDefault("Window", "Fullscreen"));
                cmbSound.SelectedItem = FindComboBoxItem(cmbSound, dict.GetValueOrDefault("Sound", "On"));
                cmbMusic.SelectedItem = FindComboBoxItem(cmbMusic, dict.GetValueOrDefault("Music", "On"));
                txtLogin.Text = dict.GetValueOrDefault("Login", "");
            }
            else if (File.Exists(SETTINGS_FILE))
            {
                var json = File.ReadAllText(SETTINGS_FILE);
                var config = JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
                cmbResolution.SelectedItem = FindComboBoxItem(cmbResolution, config.GetValueOrDefault("resolution", "1920x1080"));
                cmbWindow.SelectedItem = FindComboBoxItem(cmbWindow, config.GetValueOrDefault("window", "Fullscreen"));
                cmbSound.SelectedItem = FindComboBoxItem(cmbSound, config.GetValueOrDefault("sound", "On"));
                cmbMusic.SelectedItem = FindComboBoxItem(cmbMusic, config.GetValueOrDefault("music", "On"));
                txtLogin.Text = config.GetValueOrDefault("login", "");
            }
        }
        catch { }
    }

    private Dictionary<string, string> LoadSettingsDict()
    {
        try
        {
            if (File.Exists(SETTINGS_FILE))
            {
                var json = File.ReadAllText(SETTINGS_FILE);
                // Deserializing the JSON literal null returns null, which this method passes on to
                // its caller.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
            }
        }
        catch { }
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Matches on the item's displayed content with an exact, case-sensitive string comparison.
    /// </summary>
    private ComboBoxItem? FindComboBoxItem(ComboBox combo, string value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Content?.ToString() == value)
                return cbi;
        }
        return null;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // A combo box with no selection falls back to the same default that LoadSettings uses.
        var settings = new Dictionary<string, string>
        {
            ["resolution"] = (cmbResolution.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080",
            ["window"] = (cmbWindow.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Fullscreen",
            ["sound"] = (cmbSound.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "On",
            ["music"] = (cmbMusic.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "On",
            ["login"] = txtLogin.Text
        };

        File.WriteAllText(SETTINGS_FILE, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));

        var iniPath = Path.Combine(CLIENT_DIR, "Customs.ini");
        // Customs.ini is rewritten in full, with fixed Camera, MiniMap and Fog lines, so any other
        // keys in it are lost.
        var iniContent = $"[Customs]\nCamera = 1\nMiniMap = 1\nFog = 1\n" +
                         $"Resolution = {settings["resolution"]}\n" +
                         $"Window = {settings["window"]}\n" +
                         $"Sound = {settings["sound"]}\n" +
                         $"Music = {settings["music"]}\n" +
                         $"Login = {settings["login"]}\n";
        File.WriteAllText(iniPath, iniContent);

        settingsPanel.Visibility = Visibility.Collapsed;
        MessageBox.Show("Settings saved!", "Game Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private Dictionary<string, string> LoadLocalHashes()
    {
        try
        {
            if (File.Exists(HASHES_FILE))
            {
                var json = File.ReadAllText(HASHES_FILE);
                // A hash file holding the JSON literal null deserializes to null rather than an
                // empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
            }
        }
        catch { }
        return new Dictionary<string, string>();
    }

    private void SaveLocalHashes(Dictionary<string, string> hashes)
    {
        // The map is written as indented JSON keyed by the server-supplied file names.
        File.WriteAllText(HASHES_FILE, JsonSerializer.Serialize(hashes, new JsonSerializerOptions { WriteIndented = true }));
    }
}
