/*
 * Code-behind for the main window, which connects UI controls to a MainViewModel used as the
 * DataContext. The view model handles disk listing and scanning, while this class runs
 * confirmations, HTML report export, scheduled-scan settings and the language setting. On load it
 * fills the schedule panel first and then refreshes the disks. _savedReportPath and the Open
 * Report button form one piece of state: ClearSavedReport resets both whenever the selected disk
 * changes or a new export begins.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using DiskCheckTW.App.Scheduling;
using DiskCheckTW.Core;
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using DiskCheckTW.Core.Reporting;
using DiskCheckTW.Core.Scheduling;
using Microsoft.Win32;

namespace DiskCheckTW.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the path of the last successfully written report. It stays null until a write
    /// succeeds, and OpenReport_Click does nothing while it is null.
    /// </summary>
    private string? _savedReportPath;
    /// <summary>
    /// Stays false while the constructor presets LanguageChoice, so the handler ignores that
    /// programmatic selection and saves nothing at startup.
    /// </summary>
    private bool _languageReady;

    /// <summary>
    /// Maps index 0 to "zh-TW" and any other index to "en", then stores the choice with
    /// AppLanguage.Save and shows a message. The shown code does not switch the running window's
    /// language here.
    /// </summary>
    private void LanguageChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_languageReady) return;
        var chosen = LanguageChoice.SelectedIndex == 0 ? "zh-TW" : "en";
        // 和目前語言一樣就什麼都不做。
        if (chosen == S.Language.Name) return;
        // Only IO and access-denied failures are caught and shown as a warning; any other
        // exception from Save propagates out of the handler.
        try
        {
            AppLanguage.Save(chosen);
            MessageBox.Show(this, L.T("X075"), L.T("X076"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, L.T("X076"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build; when the assembly has no version, a fallback string
        // is appended instead.
        AboutVersion.Text = L.T("U073") + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? L.T("U074"));
        // 先把旗標關掉再選好語言選項，避免一開始就觸發儲存語言設定。
        _languageReady = false;
        // Uses the same index-to-language mapping as LanguageChoice_SelectionChanged, so the
        // selection matches the current language and the handler's equality check would return
        // early anyway.
        LanguageChoice.SelectedIndex = S.Language.Name == "zh-TW" ? 0 : 1;
        _languageReady = true;
        DataContext = _viewModel;
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedDisk))
            {
                ClearSavedReport();
            }
        };
        // LoadSchedule runs synchronously before the disk refresh is awaited, so the schedule
        // panel is filled even while disks are still loading.
        Loaded += async (_, _) =>
        {
            LoadSchedule();
            await _viewModel.RefreshAsync();
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.RefreshAsync();

    /// <summary>
    /// Runs the health analysis on the selected disk and LastScan only to decide whether the
    /// confirmation text gets an extra leading warning. The scan starts only after the user answers
    /// Yes.
    /// </summary>
    private async void StartScan_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanStartScan || _viewModel.SelectedDisk is null)
        {
            return;
        }

        // The extra warning text goes in front only for a Danger diagnosis. Otherwise the prefix
        // is empty.
        var warn = HealthAnalyzer.Analyze(_viewModel.SelectedDisk.Disk, _viewModel.LastScan).Status == HealthStatus.Danger
            ? L.T("U075")
            : "";
        var confirm = MessageBox.Show(
            this,
            warn + L.T("U076"),
            L.T("U077"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // A checked QuickMode box selects QuickSample; unchecked or indeterminate (null) selects
        // Full.
        await _viewModel.StartScanAsync(
            QuickMode.IsChecked == true ? ScanMode.QuickSample : ScanMode.Full);
    }

    private void StopScan_Click(object sender, RoutedEventArgs e) => _viewModel.StopScan();

    /// <summary>
    /// Uses the same guard as starting a scan, so a report cannot be exported unless CanStartScan
    /// is true and a disk is selected.
    /// </summary>
    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanStartScan || _viewModel.SelectedDisk is null)
        {
            return;
        }

        var disk = _viewModel.SelectedDisk.Disk;
        // 報告時間一律換成台北時間（系統在外地／外國時區也一樣）。
        var generatedAt = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,
            TimeZoneInfo.FindSystemTimeZoneById("Taipei Standard Time")).DateTime;
        // 檔名以型號帶出是哪顆硬碟；非法字元、空白換成底線。
        var invalid = Path.GetInvalidFileNameChars();
        // Example: a model of " WDC WD10 " trims to "WDC WD10", and the space becomes '_', giving
        // "WDC_WD10". Leading and trailing '_' and '.' are then removed.
        var safeModel = new string(disk.Model.Trim()
            .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray())
            .Trim('_', '.');
        // Caps the model part at 50 characters and trims again, so the cut cannot leave a trailing
        // '_' or '.'.
        if (safeModel.Length > 50)
        {
            safeModel = safeModel[..50].TrimEnd('_', '.');
        }
        // A model made only of invalid characters, whitespace, '_' or '.' ends up empty, so a
        // fixed name is used instead.
        if (safeModel.Length == 0)
        {
            safeModel = "Disk";
        }
        var dialog = new SaveFileDialog
        {
            Title = L.T("U078"),
            Filter = L.T("U079"),
            DefaultExt = ".html",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = $"DiskCheck_{safeModel}_{generatedAt:yyyyMMdd_HHmm}.html",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Cleared before writing, so a failed write leaves no Open button pointing at an older
        // file.
        ClearSavedReport();
        try
        {
            // The report uses SelectedDiskScan, whereas StartScan_Click's warning used LastScan.
            var scan = _viewModel.SelectedDiskScan;
            var diagnosis = HealthAnalyzer.Analyze(disk, scan);
            var ctx = new ReportContext
            {
                GeneratedAt = generatedAt,
                OsDescription = GetOsDescription(),
                AppVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? L.T("U080"),
                MaskSerial = MaskSerialCheck.IsChecked == true,
            };
            var html = ReportGenerator.GenerateHtml(disk, diagnosis, scan, ctx);
            // UTF8Encoding(false) writes the HTML without a byte-order mark.
            File.WriteAllText(dialog.FileName, html, new System.Text.UTF8Encoding(false));
            _savedReportPath = dialog.FileName;
            ExportStatus.Text = L.T("U081");
            OpenReportButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ExportStatus.Text = L.F("U082", ex.Message);
        }
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        if (_savedReportPath is null)
        {
            return;
        }
        try
        {
            // UseShellExecute hands the path to the shell, which opens it with the program
            // associated with .html. Failures are shown in ExportStatus.
            Process.Start(new ProcessStartInfo(_savedReportPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ExportStatus.Text = L.F("U083", ex.Message);
        }
    }

    private void OfficialSite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(OfficialLinks.OfficialSite)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("U084", ex.Message));
        }
    }

    private void OpenNotices_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The notices file is expected beside the application binaries and is opened through
            // the shell's file association.
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md"))
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("U085", ex.Message));
        }
    }

    private void ClearSavedReport()
    {
        _savedReportPath = null;
        ExportStatus.Text = "";
        OpenReportButton.Visibility = Visibility.Collapsed;
    }

    private void LoadSchedule()
    {
        // Days until Saturday are counted modulo 7. For example, on Wednesday (3) this gives (6 -
        // 3 + 7) % 7 = 3; on Saturday it gives 0, which becomes 7, so the default date is never
        // today.
        var daysUntilSaturday = ((int)DayOfWeek.Saturday - (int)DateTime.Today.DayOfWeek + 7) % 7;
        var nextSaturday = DateTime.Today.AddDays(daysUntilSaturday == 0 ? 7 : daysUntilSaturday);
        ScheduleDate.SelectedDate = nextSaturday;
        ScheduleNext.Text = L.T("U086");
        ScheduleLast.Text = L.T("U087");
        // The schedule controls are usable only when ScheduleService reports it is installed. The
        // install notice shows exactly when they are disabled, and packaged builds replace its
        // text.
        ScheduleControls.IsEnabled = ScheduleService.IsInstalled();
        ScheduleInstallNotice.Visibility = ScheduleControls.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        if (ScheduleService.IsPackaged())
        {
            // 微軟商店版被系統寫檔權限擋住，直接講清楚而不是丟錯誤。
            ScheduleInstallNotice.Text = L.T("X077");
        }
        if (!ScheduleControls.IsEnabled)
        {
            return;
        }
        try
        {
            var settings = ScheduleService.Load();
            if (settings is null)
            {
                return;
            }
            ScheduleEnabled.IsChecked = settings.Enabled;
            // Inverse of the mapping in SaveSchedule_Click: 1 month maps to index 0, 6 to index 2,
            // and any other value falls back to index 1 (3 months).
            ScheduleFrequency.SelectedIndex = settings.IntervalMonths switch { 1 => 0, 6 => 2, _ => 1 };
            ScheduleDate.SelectedDate = settings.StartAt.Date;
            // Formatted with the invariant culture as HH:mm so the text parses back with the
            // pattern used in SaveSchedule_Click.
            ScheduleTime.Text = settings.StartAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            ScheduleMode.SelectedIndex = settings.FullScan ? 1 : 0;
            ShowScheduleState(settings);
        }
        catch (Exception ex)
        {
            ScheduleMessage.Text = L.F("U088", ex.Message);
        }
    }

    private void SaveSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (!ScheduleControls.IsEnabled)
        {
            return;
        }
        var date = ScheduleDate.SelectedDate;
        // A missing date or a time that does not parse as hour:minute under the invariant culture
        // stops the save with a message.
        if (date is null || !TimeSpan.TryParseExact(ScheduleTime.Text.Trim(), @"hh\:mm",
                System.Globalization.CultureInfo.InvariantCulture, out var time))
        {
            ScheduleMessage.Text = L.T("U089");
            return;
        }
        var startAt = date.Value.Date.Add(time);
        bool enabled = ScheduleEnabled.IsChecked == true;
        // Index 0 maps to 1 month, 2 to 6, and anything else to 3.
        int months = ScheduleFrequency.SelectedIndex switch { 0 => 1, 2 => 6, _ => 3 };
        try
        {
            var previous = ScheduleService.Load();
            var settings = new ScheduleSettings
            {
                Enabled = enabled,
                IntervalMonths = months,
                StartAt = startAt,
                FullScan = ScheduleMode.SelectedIndex == 1,
                // 「下次執行」顯示從本機現在時間實際算出來的，不沿用畫面畫出來的期望值。
                NextAt = enabled
                    ? (startAt > DateTime.Now ? startAt : ScheduleRules.NextAfter(startAt, months, DateTime.Now))
                    : default
            };
            // Carries over the last-run time and result from the stored settings, so saving does
            // not erase run history; both become null when nothing was stored.
            settings.LastAt = previous?.LastAt;
            settings.LastResult = previous?.LastResult;
            ScheduleService.Apply(settings);
            ShowScheduleState(settings);
            ScheduleMessage.Text = enabled ? L.T("U090") : L.T("U091");
        }
        catch (Exception ex)
        {
            ScheduleMessage.Text = L.F("U092", ex.Message);
        }
    }

    private void ScheduleMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before ScheduleFullWarning is
        // assigned, hence the null check.
        if (ScheduleFullWarning is not null)
        {
            ScheduleFullWarning.Visibility = ScheduleMode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ShowScheduleState(ScheduleSettings settings)
    {
        // A disabled schedule shows a fixed text instead of NextAt, which is default in that case.
        ScheduleNext.Text = settings.Enabled ? L.F("U093", settings.NextAt) : L.T("U094");
        ScheduleLast.Text = settings.LastAt is { } last
            ? L.F("U095", last, settings.LastResult ?? L.T("U138"))
            : L.T("U096");
    }

    /// <summary>
    /// Appends the registry's ProductName and DisplayVersion, skipping blank ones, to the runtime
    /// OS description. It falls back to the plain description if the key is missing, both values
    /// are blank, or reading fails.
    /// </summary>
    private static string GetOsDescription()
    {
        var osDescription = RuntimeInformation.OSDescription;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName = key?.GetValue("ProductName") as string;
            var displayVersion = key?.GetValue("DisplayVersion") as string;
            var suffix = string.Join(" ", new[] { productName, displayVersion }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            return suffix.Length == 0 ? osDescription : $"{osDescription}{S.Paren(suffix)}";
        }
        catch (Exception)
        {
            return osDescription;
        }
    }
}
