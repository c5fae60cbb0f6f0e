/*
 * Runs the scheduled check when the task starts the app. BeginAsync loads the shared settings and
 * closes quietly when scheduling is off, unset or not yet due. A missed run first asks for a
 * choice. RunAsync passes each discovered disk through SmartReader.Read, the read-only scanner and
 * the analyzers, writes one HTML report per disk, and stores LastAt, LastResult and NextAt back
 * through ScheduleService.Save. The _running flag ties the Closing handler to the scan, so closing
 * cancels instead of abandoning it, and ShowResults or Error replace the panel when work ends.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DiskCheckTW.App.Hardware;
using DiskCheckTW.Core;
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using DiskCheckTW.Core.Reporting;
using DiskCheckTW.Core.Scheduling;
using Microsoft.Win32;

namespace DiskCheckTW.App.Scheduling;

/// <summary>排程工作啟動時顯示的 WPF 視窗；排程已停用或尚未到期時自己結束。</summary>
[SupportedOSPlatform("windows")]
internal sealed class ScheduledWindow : Window
{
    /// <summary>
    /// The single panel whose children are swapped between the prompt, progress, result and error
    /// views.
    /// </summary>
    readonly StackPanel _content = new() { Margin = new Thickness(20) };
    readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// _running keeps the window open during a scan; _done marks that results are showing, so the
    /// auto-close timer acts only in that state.
    /// </summary>
    bool _running, _done;
    readonly string _reports = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "DiskCheck TW", "報告");

    internal ScheduledWindow()
    {
        Title = L.T("U097"); Width = 510; Height = 320; MinWidth = 420; MinHeight = 220;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei UI,Segoe UI");
        Content = new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += async (_, _) => await BeginAsync();
        // While a scan runs, a close request only signals cancellation and is refused; a later
        // close succeeds once RunAsync has cleared _running.
        Closing += (_, e) => { if (_running) { _cancel.Cancel(); e.Cancel = true; } };
    }

    async Task BeginAsync()
    {
        ScheduleSettings? settings;
        try { settings = ScheduleService.Load(); }
        catch (Exception ex) { Error(L.F("U098", ex.Message)); return; }
        // 排程已停用或尚未到期時直接結束。
        if (settings is null || !settings.Enabled || settings.NextAt == default || DateTime.Now < settings.NextAt)
        { Close(); return; }
        // For a missed run the choice value decides: 0 falls through to RunAsync, 1 closes with
        // NextAt unchanged, and 2 moves NextAt to the next slot after now without scanning.
        if (ScheduleRules.IsMissed(DateTime.Now, settings.NextAt))
        {
            int choice = await AskMissedAsync(settings.NextAt);
            if (choice == 1) { Close(); return; }
            if (choice == 2)
            {
                settings.NextAt = ScheduleRules.NextAfter(settings.StartAt, settings.IntervalMonths, DateTime.Now);
                // If saving fails the window stays open on the error view instead of closing.
                try { ScheduleService.Save(settings); Close(); } catch (Exception ex) { Error(L.F("U099", ex.Message)); }
                return;
            }
        }
        await RunAsync(settings);
    }

    /// <summary>
    /// Returns a task completed by the first clicked button's value; TrySetResult ignores any later
    /// clicks.
    /// </summary>
    Task<int> AskMissedAsync(DateTime due)
    {
        _content.Children.Clear();
        _content.Children.Add(Label(L.F("U100", due), 18));
        var actions = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
        _content.Children.Add(actions);
        var answer = new TaskCompletionSource<int>();
        (string Text, int Value)[] options = [(L.T("U101"), 0), (L.T("U102"), 1), (L.T("U103"), 2)];
        foreach (var option in options)
        {
            var button = new Button { Content = option.Text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 6, 10, 6) };
            button.Click += (_, _) => answer.TrySetResult(option.Value);
            actions.Children.Add(button);
        }
        return answer.Task;
    }

    async Task RunAsync(ScheduleSettings settings)
    {
        _content.Children.Clear();
        var status = Label(L.T("U104"), 20);
        var progress = Label(L.T("U105"), 15);
        _content.Children.Add(status); _content.Children.Add(progress);
        var cancel = new Button { Content = L.T("U106"), Width = 110, Height = 34, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        cancel.Click += (_, _) => _cancel.Cancel();
        _content.Children.Add(cancel);
        // Set before the first await, so from here on Closing cancels the run instead of closing.
        _running = true;
        var results = new List<(string Model, HealthStatus Status, string Text, string Reason)>();
        // Captured before discovery so LastAt records when the run began, on failure as well.
        var started = DateTime.Now;
        try
        {
            Directory.CreateDirectory(_reports);
            var disks = await Task.Run(DiskDiscovery.Discover);
            var scanner = new ReadOnlyScanner();
            foreach (var raw in disks)
            {
                // Cancellation is checked between disks here and passed to the scanner for the
                // disk in progress.
                if (_cancel.IsCancellationRequested) break;
                progress.Text = L.F("U107", raw.Model);
                var disk = await Task.Run(() => SmartReader.Read(raw));

                var reporter = new Progress<ScanProgress>(p =>
                    progress.Text = $"{disk.Model}{S.Colon}{(p.BlocksTotal == 0 ? 0 : 100.0 * p.CompletedBlocks / p.BlocksTotal):0.0}%");
                var scan = await scanner.RunAsync(disk, settings.FullScan ? ScanMode.Full : ScanMode.QuickSample, reporter, _cancel.Token);
                var diagnosis = HealthAnalyzer.Analyze(disk, scan);
                var plan = ActionAdvisor.Build(disk, diagnosis, scan);
                // The timestamp is converted to Taipei time whatever the machine's zone, and the
                // same value feeds both the report and its file name.
                var generated = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,
                    TimeZoneInfo.FindSystemTimeZoneById("Taipei Standard Time")).DateTime;
                var ctx = new ReportContext
                {
                    GeneratedAt = generated,
                    OsDescription = RuntimeInformation.OSDescription,
                    AppVersion = typeof(ScheduledWindow).Assembly.GetName().Version?.ToString(3) ?? L.T("U108"),
                    MaskSerial = true,
                };
                var safeModel = SafeName(disk.Model);
                var path = Path.Combine(_reports, $"DiskCheck_{safeModel}_{generated:yyyyMMdd_HHmm}.html");
                int suffix = 2;
                while (File.Exists(path)) path = Path.Combine(_reports, $"DiskCheck_{safeModel}_{generated:yyyyMMdd_HHmm}_{suffix++}.html");
                File.WriteAllText(path, ReportGenerator.GenerateHtml(disk, diagnosis, scan, ctx), new UTF8Encoding(false));
                // A cancelled or aborted scan still gets a report but is listed as
                // InsufficientData, with the abort reason or a fallback text.
                results.Add(scan.Cancelled || scan.AbortReason is not null
                    ? (disk.Model, HealthStatus.InsufficientData, L.T("U109"), scan.AbortReason ?? L.T("U110"))
                    : (disk.Model, diagnosis.Status, diagnosis.StatusText, plan.Headline));
                // After a cancelled scan the loop stops, so no further disks are started.
                if (scan.Cancelled) break;
            }
            settings.LastAt = started;
            // LastResult reports either a cancellation with the number of disks handled, no disks
            // found, or each model with its status text.
            settings.LastResult = _cancel.IsCancellationRequested ? L.F("U111", results.Count)
                : results.Count == 0 ? L.T("U112")
                : string.Format(L.T("U113"), results.Count, string.Join(S.ListSep, results.Select(r => r.Model + S.Colon + r.Text)));
            // NextAt advances only after an uncancelled run, so a cancelled run leaves the old due
            // time and the next launch still finds it due.
            if (!_cancel.IsCancellationRequested) settings.NextAt = ScheduleRules.NextAfter(settings.StartAt, settings.IntervalMonths, DateTime.Now);
            ScheduleService.Save(settings);
            ShowResults(results, settings.LastResult);
        }
        catch (Exception ex)
        {
            settings.LastAt = started; settings.LastResult = L.F("U114", ex.Message);
            // A save failure here is swallowed so that the original error is still shown.
            try { ScheduleService.Save(settings); } catch { }
            Error(settings.LastResult);
        }
        finally { _running = false; }
    }

    void ShowResults(List<(string Model, HealthStatus Status, string Text, string Reason)> results, string summary)
    {
        _done = true;
        _content.Children.Clear();
        _content.Children.Add(Label(L.T("U115"), 20));
        foreach (var result in results)
        {
            // Normal, Caution and Danger each get their own colour; any other status, including
            // InsufficientData, is gray.
            var brush = result.Status == HealthStatus.Normal ? System.Windows.Media.Brushes.ForestGreen
                : result.Status == HealthStatus.Caution ? System.Windows.Media.Brushes.DarkGoldenrod
                : result.Status == HealthStatus.Danger ? System.Windows.Media.Brushes.Firebrick
                : System.Windows.Media.Brushes.DimGray;
            _content.Children.Add(new TextBlock
            {
                Text = $"{result.Model}{S.Bar}{result.Text}{S.Bar}{result.Reason}",
                Foreground = brush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 2),
                FontSize = 15,
            });
        }
        _content.Children.Add(Label(summary, 13));
        var actions = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
        _content.Children.Add(actions);
        // The new window is made the application's main window and shown before this one closes.
        AddButton(actions, L.T("U116"), () => { var main = new MainWindow(); Application.Current.MainWindow = main; main.Show(); Close(); });
        AddButton(actions, L.T("U117"), () => Process.Start(new ProcessStartInfo(_reports) { UseShellExecute = true }));
        // 全部健康時，結果短暫顯示後自動關閉視窗。
        if (results.Count > 0 && !_cancel.IsCancellationRequested && results.All(r => r.Status == HealthStatus.Normal))
        {
            // Auto-close needs at least one result, no cancellation and every status Normal. The
            // tick stops the timer and closes only while _done is still set.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            timer.Tick += (_, _) => { timer.Stop(); if (_done) Close(); };
            timer.Start();
        }
    }

    void Error(string message)
    {
        _content.Children.Clear();
        _content.Children.Add(Label(message, 16));
        var actions = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
        _content.Children.Add(actions);
        AddButton(actions, L.T("U118"), Close);
    }

    static TextBlock Label(string text, double size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    static void AddButton(WrapPanel row, string title, Action action)
    {
        var button = new Button { Content = title, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8) };
        // An exception from a button action is shown in a message box instead of escaping the
        // click handler.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message, L.T("U119")); } };
        row.Children.Add(button);
    }

    /// <summary>把型號縮成可放進檔名的安全字串（過長會撞 Windows 260 字元路徑上限）。</summary>
    static string SafeName(string model)
    {
        // Invalid file-name characters and whitespace become underscores, then leading and
        // trailing underscores and dots are trimmed. An empty result becomes Disk, and anything
        // over 50 characters is cut to 50 and trimmed again; for example " Model A/1 " becomes
        // Model_A_1.
        string s = new(model.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        s = s.Trim('_', '.');
        return s.Length == 0 ? "Disk" : (s.Length <= 50 ? s : s[..50].TrimEnd('_', '.'));
    }
}
