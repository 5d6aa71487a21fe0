/*
 * Runs a WPF installer flow: a disclaimer that must be scrolled through and accepted, then loading
 * a patch file found next to the executable, then finding the game folder automatically or through
 * a folder picker, then running the patcher on a background thread. Control passes from the
 * disclaimer handlers to LoadPatchAndDetectGame, then to DetectGame, which enables the install
 * button only when the patcher reports the assets file exists. The parsed patch JSON and the
 * chosen folder are shared state, and InstallButton_Click needs both to be non-null. Patcher log
 * and progress events are marshalled to the UI thread through the Dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using AskaFriend.Services;

namespace AskaFriend;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passed to the detector as a string and used to build the header image address.
    /// </summary>
    private const int SteamAppId = 1898300;
    private const string GameName = "ASKA";
    private const string Author = "Valdazo";
    /// <summary>
    /// Set by automatic detection or by the folder picker, and null until one of them runs.
    /// </summary>
    private string? _gamePath;
    private JObject? _patchData;
    private readonly string _exeDirectory;
    private readonly GameDetector _gameDetector;
    private readonly AskaPatcher _patcher;
    /// <summary>
    /// Latches, so the checkbox is unlocked only once and scrolling back up does not lock it again.
    /// </summary>
    private bool _disclaimerScrolledToBottom;

    public MainWindow()
    {
        InitializeComponent();
        // Environment.ProcessPath can be null, so the app domain base directory is used instead;
        // patch files are searched in this directory.
        _exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        _gameDetector = new GameDetector();
        _patcher = new AskaPatcher();
        // Install runs inside Task.Run, so these events fire on a pool thread; touching controls
        // without Dispatcher.Invoke would throw.
        _patcher.OnLog += msg => Dispatcher.Invoke(() => Log(msg));
        _patcher.OnProgress += val => Dispatcher.Invoke(() => ProgressBar.Value = val);
    }

    private void DisclaimerScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The 10-pixel tolerance counts near-bottom as bottom: with ScrollableHeight 500, an
        // offset of 492 passes. If the text fits without scrolling, ScrollableHeight is 0 and the
        // first ScrollChanged event unlocks the checkbox.
        if (sender is ScrollViewer sv && sv.VerticalOffset >= sv.ScrollableHeight - 10 && !_disclaimerScrolledToBottom)
        {
            _disclaimerScrolledToBottom = true;
            AgreeCheckbox.IsEnabled = true;
            ScrollHintText.Text = "✓ Můžeš pokračovat";
            ScrollHintText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
    }

    private void AgreeCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?, so comparing it to true treats null as not agreed.
        ContinueButton.IsEnabled = AgreeCheckbox.IsChecked == true;
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DisclaimerSection.Visibility = Visibility.Collapsed;
        InstallerSection.Visibility = Visibility.Visible;
        await LoadPatchAndDetectGame();
    }

    private async Task LoadPatchAndDetectGame()
    {
        // Files with this prefix are dropped before the format check, and the first remaining .dat
        // that passes IsGtpkFile is used, in the order Directory.GetFiles returns them.
        var datFiles = Directory.GetFiles(_exeDirectory, "*.dat")
            .Where(f => !Path.GetFileName(f).StartsWith("ASKA_CZ_Preklad.", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        string? dataFile = null;
        foreach (var f in datFiles)
        {
            if (!GtpkReader.IsGtpkFile(f)) continue;
            dataFile = f;
            break;
        }

        if (dataFile == null)
        {
            // The plain JSON file is tried only when no qualifying .dat file was found.
            var plainFiles = Directory.GetFiles(_exeDirectory, "aska_cz_patch.json");
            if (plainFiles.Length > 0) dataFile = plainFiles[0];
        }

        if (dataFile == null)
        {
            SetStatus("Patch soubor nenalezen!", false);
            Log("CHYBA: aska_cz_patch.dat nenalezen vedle EXE");
            Log($"Hledáno v: {_exeDirectory}");
            return;
        }

        try
        {
            Log("=== ASKA ===");
            Log($"Patch: {Path.GetFileName(dataFile)}");

            string json;
            // The format is checked again so that the plain JSON fallback is read as text while a
            // .dat file goes through ReadPatchData.
            if (GtpkReader.IsGtpkFile(dataFile))
            {
                Log("Dešifruji patch data...");
                json = GtpkReader.ReadPatchData(dataFile);
            }
            else
            {
                json = await File.ReadAllTextAsync(dataFile);
            }

            _patchData = JObject.Parse(json);

            // "translations" may be an object or an array, and its count is taken for either; any
            // other shape or a missing key gives 0.
            var translations = _patchData["translations"];
            var transCount = 0;
            if (translations is JObject tobj) transCount = tobj.Count;
            else if (translations is JArray tarr) transCount = tarr.Count;

            var fontPatches = _patchData["font_patches"] as JObject;
            // Missing "font_patches" or sub-arrays fall through the null-conditional chain to 0
            // instead of throwing.
            var assetsPatchCount = (fontPatches?["assets_patches"] as JArray)?.Count ?? 0;
            var ressPatchCount = (fontPatches?["ress_patches"] as JArray)?.Count ?? 0;

            TranslationInfoText.Text = $"Český překlad ({transCount} textů) | {Author}";
            Log($"Překladů: {transCount}");
            Log($"Fontových patchů: {assetsPatchCount}, atlasů: {ressPatchCount}");
            Log("");

            LoadSteamHeaderImage(SteamAppId);
            // DetectGame runs on the thread pool, which is why every control update inside it goes
            // through Dispatcher.Invoke.
            await Task.Run(DetectGame);
        }
        catch (Exception ex)
        {
            SetStatus("Chyba při načítání!", false);
            Log($"CHYBA: {ex.Message}");
        }
    }

    private void DetectGame()
    {
        // A null success value gives the amber "in progress" colour in SetStatus.
        Dispatcher.Invoke(() => { SetStatus("Hledám hru...", null); GamePathTextBox.Text = "Hledám..."; });

        var config = new GameDetectionConfig
        {
            SteamAppId = SteamAppId.ToString(),
            ExeName = "Aska.exe",
            DataFolder = "Aska_Data"
        };

        var result = _gameDetector.DetectGame(config);

        Dispatcher.Invoke(() =>
        {
            if (result.Found && result.Path != null)
            {
                _gamePath = result.Path;
                GamePathTextBox.Text = result.Path;
                SetStatus($"Hra nalezena ({result.Source})", true);
                Log($"Hra nalezena: {result.Path}");

                // The install button is enabled only when the target assets file is present;
                // otherwise the path is kept but the button is left unchanged here.
                if (_patcher.AssetsExist(result.Path))
                {
                    Log("Cílový soubor: OK");
                    InstallButton.IsEnabled = true;
                }
                else
                {
                    SetStatus("sharedassets0.assets nenalezen!", false);
                    Log($"CHYBA: {_patcher.GetAssetsPath(result.Path)} neexistuje");
                }
            }
            else
            {
                GamePathTextBox.Text = "";
                SetStatus("Hra nenalezena - vyberte ručně", false);
                Log("Automatická detekce selhala");
                Log("Klikni na 'Procházet' a vyber složku hry");
            }
        });
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Vyber složku hry ASKA" };
        if (dialog.ShowDialog() == true)
        {
            // _gamePath is set even when validation fails, but the install button is then disabled,
            // also when an earlier valid path had enabled it.
            _gamePath = dialog.FolderName;
            GamePathTextBox.Text = dialog.FolderName;
            Log($"Vybráno: {dialog.FolderName}");

            if (_patcher.AssetsExist(dialog.FolderName))
            {
                SetStatus("Hra ověřena", true);
                Log("Cílový soubor: OK");
                InstallButton.IsEnabled = true;
            }
            else
            {
                SetStatus("sharedassets0.assets nenalezen!", false);
                Log($"CHYBA: {_patcher.GetAssetsPath(dialog.FolderName)} neexistuje");
                InstallButton.IsEnabled = false;
            }
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Both values must be set; the patch data stays null if loading failed.
        if (_patchData == null || _gamePath == null) return;

        InstallButton.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;

        try
        {
            // Install returns false on a handled failure, while an exception thrown inside it
            // comes through the await to the catch below.
            var success = await Task.Run(() => _patcher.Install(_gamePath, _patchData));

            Dispatcher.Invoke(() =>
            {
                if (success)
                {
                    SetStatus("Překlad nainstalován!", true);
                    Log("");
                    Log("════════════════════════════════");
                    Log("   HOTOVO! Můžeš spustit hru.");
                    Log("════════════════════════════════");
                    MessageBox.Show(
                        "Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.",
                        "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Instalace selhala!", false);
                    // The button is re-enabled so that the install can be retried; on success it
                    // stays disabled.
                    InstallButton.IsEnabled = true;
                }
            });
        }
        catch (Exception ex)
        {
            SetStatus("Instalace selhala!", false);
            Log($"CHYBA: {ex.Message}");
            InstallButton.IsEnabled = true;
        }
        finally
        {
            // Runs on success, failure or exception, so the progress bar is always hidden
            // afterwards.
            Dispatcher.Invoke(() => ProgressBar.Visibility = Visibility.Collapsed);
        }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(LogText.Text))
        {
            // The status text is updated only when there was something to copy.
            Clipboard.SetText(LogText.Text);
            SetStatus("Log zkopírován do schránky", true);
        }
    }

    private void LoadSteamHeaderImage(int steamAppId)
    {
        try
        {
            var url = $"https://cdn.cloudflare.steamstatic.com/steam/apps/{steamAppId}/header.jpg";
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(url, UriKind.Absolute);
            // OnLoad makes the bitmap read all of its data at load time instead of on demand;
            // errors raised while building the Uri or the bitmap are caught below and only logged.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            GameHeaderImage.Source = bitmap;
        }
        catch (Exception ex)
        {
            Log($"Nepodařilo se načíst obrázek hry: {ex.Message}");
        }
    }

    private void SetStatus(string text, bool? success)
    {
        StatusText.Text = text;
        // Green means success, red means failure, and null gives amber for a step still in
        // progress.
        StatusIndicator.Fill = new SolidColorBrush(success switch
        {
            true => Color.FromRgb(0, 200, 83),
            false => Color.FromRgb(255, 82, 82),
            null => Color.FromRgb(255, 193, 7)
        });
    }

    private void Log(string message)
    {
        LogText.AppendText(message + "\n");
        // Keeps the newest line visible as messages are appended.
        LogText.ScrollToEnd();
    }
}
