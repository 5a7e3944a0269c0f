/*
 * Finds, downloads, installs and launches a client executable named Neuz.exe from a WPF window.
 * The constructor restores a saved executable path from a JSON settings file and, if that path
 * fails Installed(), searches the install folder instead. RefreshFlyff then turns the main button
 * into either a play or a download action. A download streams a zip into a throwaway work folder,
 * extracts it on a worker thread, moves the result into installRoot and saves the path. The busy
 * flag stops a second install or a file pick while one is running.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;

namespace valmeNix;

public partial class MainWindow : Window
{
    private const string PortalUrl = "https://portal.example/";
    private const string DownloadUrl = "https://files.example/downloads/client.zip";
    /// <summary>
    /// The settings file sits in per-user local app data, and SaveSettings creates its folder
    /// before writing.
    /// </summary>
    private readonly string settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "valmeNix", "settings.json");
    private readonly string installRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "cynoZa", "FlyFF");
    /// <summary>
    /// Holds the client path, which is null until it is loaded, found or chosen. It counts as
    /// installed only while Installed() passes.
    /// </summary>
    private string? flyffExe;
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
        // Any read or parse failure is swallowed and leaves no path, so a corrupt settings file
        // falls back to the folder search below.
        try
        {
            if (File.Exists(settingsPath))
                flyffExe = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath))?.FlyffExecutable;
        }
        catch { flyffExe = null; }

        if (!Installed() && Directory.Exists(installRoot))
            flyffExe = FindClient(installRoot);
        RefreshFlyff();
    }

    /// <summary>
    /// Searches every subfolder and keeps the shortest full path. For example, root\Neuz.exe wins
    /// over root\old\Neuz.exe. Returns null when no match exists.
    /// </summary>
    private static string? FindClient(string root) => Directory.EnumerateFiles(root, "Neuz.exe", SearchOption.AllDirectories)
        .OrderBy(p => p.Length).FirstOrDefault();

    /// <summary>
    /// The path must be non-blank, end in the file name Neuz.exe (ignoring case) and exist on disk.
    /// </summary>
    private bool Installed() => !string.IsNullOrWhiteSpace(flyffExe)
        && string.Equals(Path.GetFileName(flyffExe), "Neuz.exe", StringComparison.OrdinalIgnoreCase)
        && File.Exists(flyffExe);

    private void RefreshFlyff()
    {
        FlyffStatus.Text = Installed() ? "Installé — prêt à lancer" : "Non installé / non détecté";
        FlyffAction.Content = Installed() ? "▶ JOUER" : "↓ TÉLÉCHARGER";
    }

    private void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new Settings { FlyffExecutable = flyffExe }));
    }

    private void Portal_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(PortalUrl) { UseShellExecute = true });

    private async void FlyffAction_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (Installed())
        {
            try
            {
                Process.Start(new ProcessStartInfo(flyffExe!)
                {
                    Arguments = "Sunkist", UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(flyffExe)!
                });
            }
            catch (Exception ex) { MessageBox.Show("Impossible de démarrer FlyFF : " + ex.Message); }
            return;
        }

        busy = true;
        FlyffAction.IsEnabled = ChooseFlyff.IsEnabled = false;
        FlyffProgress.Visibility = FlyffProgressText.Visibility = Visibility.Visible;
        // The work folder is a randomly named sibling of installRoot. Partial files therefore
        // never land in installRoot, and the finally block can delete the whole folder.
        var work = Path.Combine(Path.GetDirectoryName(installRoot)!, "install-" + Guid.NewGuid().ToString("N"));
        var zip = Path.Combine(work, "FlyFF.zip");
        var extracted = Path.Combine(work, "client");
        try
        {
            // Refusing here keeps an existing client from being overwritten. Directory.Move below
            // also needs the target to be absent.
            if (Directory.Exists(installRoot))
                throw new IOException("Le dossier d'installation existe déjà. Sélectionne Neuz.exe ou renomme ce dossier avant de réessayer : " + installRoot);
            Directory.CreateDirectory(work);
            FlyffStatus.Text = "Téléchargement en cours…";
            FlyffProgress.Value = 0;
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body be streamed chunk by chunk with progress, instead
            // of buffering the whole zip first.
            using var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            // Without a Content-Length header there is no percentage, so the bar just animates.
            FlyffProgress.IsIndeterminate = total is null;
            using var source = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(zip);
            var buffer = new byte[128 * 1024]; long received = 0;
            // Starting last at -500 makes the first chunk update the display at once, because 0 -
            // (-500) >= 500. After that, updates come at most every 500 ms.
            var clock = Stopwatch.StartNew(); long last = -500;
            while (await source.ReadAsync(buffer) is int n && n > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n));
                received += n;
                if (clock.ElapsedMilliseconds - last >= 500)
                {
                    last = clock.ElapsedMilliseconds;
                    // Gives MiB/s, with the divisor floored at 0.1 s. For example, 5,242,880 bytes
                    // after 2 s gives 2.5.
                    double speed = received / Math.Max(clock.Elapsed.TotalSeconds, .1) / 1048576.0;
                    // For example, 52,428,800 of 104,857,600 bytes gives 50.0 %.
                    double pct = total is > 0 ? 100.0 * received / total.Value : 0;
                    FlyffProgress.Value = Math.Min(100, pct);
                    FlyffProgressText.Text = (total is > 0 ? $"{pct:F1} % — " : "") + $"{received / 1048576.0:F0} Mio — {speed:F1} Mio/s";
                }
            }
            // Closing flushes the file and releases it before the size check and before extraction
            // opens it.
            output.Close();
            // The size check only applies when the server sent a length.
            if (total is not null && received != total.Value) throw new IOException("Téléchargement incomplet.");

            FlyffStatus.Text = "Installation en cours…";
            FlyffProgress.IsIndeterminate = true;
            FlyffProgressText.Text = "Extraction des fichiers, merci de patienter…";
            // Extraction runs off the UI thread. It returns a path relative to the extracted
            // folder, so the path stays valid after that folder is moved.
            var relative = await Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(zip, extracted);
                var exe = FindClient(extracted) ?? throw new IOException("Neuz.exe introuvable dans l'archive.");
                return Path.GetRelativePath(extracted, exe);
            });
            // The folder move makes the install appear in one step. The relative path is then
            // re-rooted under installRoot.
            Directory.Move(extracted, installRoot);
            flyffExe = Path.Combine(installRoot, relative);
            SaveSettings();
            FlyffProgressText.Text = "Installation terminée !";
            FlyffProgress.Value = 100;
        }
        catch (Exception ex)
        {
            FlyffProgressText.Text = "Installation interrompue.";
            MessageBox.Show("FlyFF : " + ex.Message, "cynoZa Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This runs after success and after failure, and cleanup errors are ignored. On
            // success, the extracted client has already been moved out of work.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            busy = false;
            FlyffProgress.IsIndeterminate = false;
            FlyffAction.IsEnabled = ChooseFlyff.IsEnabled = true;
            RefreshFlyff();
        }
    }

    private void ChooseFlyff_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new OpenFileDialog
        {
            Title = "Sélectionne Neuz.exe",
            Filter = "Client FlyFF (Neuz.exe)|Neuz.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Installed() rejects any other file name, so storing a different file would never mark
        // the client as installed.
        if (!string.Equals(Path.GetFileName(dialog.FileName), "Neuz.exe", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Sélectionne uniquement Neuz.exe dans le dossier du jeu.", "cynoZa Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        flyffExe = dialog.FileName;
        // If saving fails, the choice still applies for this session but is lost on restart.
        try { SaveSettings(); } catch (Exception ex) { MessageBox.Show("Impossible d'enregistrer le réglage : " + ex.Message); }
        RefreshFlyff();
    }

    /// <summary>
    /// FlyffExecutable is the only key read from or written to the settings JSON.
    /// </summary>
    private sealed class Settings
    {
        public string? FlyffExecutable { get; set; }
    }
}
