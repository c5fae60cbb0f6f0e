/*
 * Acts as the view model for a WPF disk-health window. RefreshAsync finds the physical disks and
 * reads their SMART data, but only when the process runs as administrator, and then selects the
 * first disk. Selecting a disk clears any scan and calls Show, which runs the health analysis and
 * action advice and fills the identity, SMART and NVMe views. StartScanAsync runs a read-only
 * surface scan whose progress callbacks paint cells on a bitmap grid, then stores the result and
 * calls Show again so the analysis includes the scan. The `_busy` flag and `_scanCancellation`
 * gate the Can* properties that enable commands.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Principal;

using DiskCheckTW.App.Hardware;
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.App;

/// <summary>
/// Each property setter raises PropertyChanged through Changed, so bindings refresh whenever any
/// display value is assigned.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged {
    public ObservableCollection<DiskChoice> Disks { get; } = new();
    public ObservableCollection<Finding> Findings { get; } = new();
    public ObservableCollection<ActionDisplayStep> ActionSteps { get; } = new();
    public ObservableCollection<SmartRow> SmartRows { get; } = new();
    public ObservableCollection<NvmeRow> NvmeRows { get; } = new();

    private DiskChoice? _selectedDisk;
    private string _progress = L.T("U001");
    public DiskChoice? SelectedDisk {
        get => _selectedDisk;
        // Changes are ignored while a scan runs or when the same instance is set again. A new
        // selection drops the previous scan, resets the scan counters and re-renders, including
        // Show(null) when the value is null.
        set { if (IsScanning || ReferenceEquals(_selectedDisk, value)) return; _selectedDisk = value; LastScan = null; ResetScan(); Changed(); Changed(nameof(CanStartScan)); Show(value?.Disk); }
    }
    public bool CanRefresh => !_busy && !IsScanning;
    public bool CanSelectDisk => !IsScanning;
    public bool CanStartScan => !_busy && !IsScanning && SelectedDisk is not null;
    public bool IsScanning => _scanCancellation is not null;
    public ScanResult? LastScan {
        get => _lastScan;
        // Clearing the scan also forgets which disk it belonged to, so SelectedDiskScan then
        // yields null.
        private set { _lastScan = value; if (value is null) _scannedDisk = null; Changed(); }
    }
    /// <summary>
    /// Compares by reference, so a scan is exposed only while the selected choice wraps the same
    /// disk object that was scanned.
    /// </summary>
    public ScanResult? SelectedDiskScan => ReferenceEquals(_scannedDisk, SelectedDisk?.Disk) ? LastScan : null;
    public WriteableBitmap? ScanGrid { get => _scanGrid; private set { _scanGrid = value; Changed(); } }
    public string ScanPercent { get => _scanPercent; private set { _scanPercent = value; Changed(); } }
    public string ScanCapacity { get => _scanCapacity; private set { _scanCapacity = value; Changed(); } }
    public string ScanElapsed { get => _scanElapsed; private set { _scanElapsed = value; Changed(); } }
    public string ScanErrors { get => _scanErrors; private set { _scanErrors = value; Changed(); } }
    public string ScanSlow { get => _scanSlow; private set { _scanSlow = value; Changed(); } }
    public string ScanAvg { get => _scanAvg; private set { _scanAvg = value; Changed(); } }
    public string ScanMax { get => _scanMax; private set { _scanMax = value; Changed(); } }
    public string Progress { get => _progress; private set { _progress = value; Changed(); } }
    /// <summary>
    /// Every detail field starts as localized placeholder text until Show assigns real values.
    /// </summary>
    private string _model = L.T("U002"), _vendor = L.T("U003"), _capacity = L.T("U004"), _kind = L.T("U005"),
        _bus = L.T("U006"), _serial = L.T("U007"), _letters = L.T("U008"),
        _temperature = L.T("U009"), _hours = L.T("U010"), _cycles = L.T("U011"),
        _lifeRemaining = L.T("U012"), _healthText = L.T("U013"), _summary = L.T("U014");
    private Brush _healthBrush = Brushes.Gray;
    private string _actionUrgencyText = "", _actionHeadline = "", _nextCheckDate = "";
    private Brush _actionBrush = Brushes.Gray, _actionTextBrush = Brushes.White;
    private Visibility _actionVisibility = Visibility.Collapsed, _nextCheckVisibility = Visibility.Collapsed;
    private Visibility _ataVisibility = Visibility.Collapsed, _nvmeVisibility = Visibility.Collapsed;
    private Visibility _noFindingsVisibility = Visibility.Collapsed;
    private string _smartUnavailableText = L.T("U015");

    public string Model { get => _model; private set { _model = value; Changed(); } }
    public string Vendor { get => _vendor; private set { _vendor = value; Changed(); } }
    public string Capacity { get => _capacity; private set { _capacity = value; Changed(); } }
    public string Kind { get => _kind; private set { _kind = value; Changed(); } }
    public string Bus { get => _bus; private set { _bus = value; Changed(); } }
    public string Serial { get => _serial; private set { _serial = value; Changed(); } }
    public string Letters { get => _letters; private set { _letters = value; Changed(); } }
    public string Temperature { get => _temperature; private set { _temperature = value; Changed(); } }
    public string Hours { get => _hours; private set { _hours = value; Changed(); } }
    public string Cycles { get => _cycles; private set { _cycles = value; Changed(); } }
    public string LifeRemaining { get => _lifeRemaining; private set { _lifeRemaining = value; Changed(); } }
    public string HealthText { get => _healthText; private set { _healthText = value; Changed(); } }
    public string Summary { get => _summary; private set { _summary = value; Changed(); } }
    public Brush HealthBrush { get => _healthBrush; private set { _healthBrush = value; Changed(); } }
    public string ActionUrgencyText { get => _actionUrgencyText; private set { _actionUrgencyText = value; Changed(); } }
    public string ActionHeadline { get => _actionHeadline; private set { _actionHeadline = value; Changed(); } }
    public Brush ActionBrush { get => _actionBrush; private set { _actionBrush = value; Changed(); } }
    public Brush ActionTextBrush { get => _actionTextBrush; private set { _actionTextBrush = value; Changed(); } }
    public Visibility ActionVisibility { get => _actionVisibility; private set { _actionVisibility = value; Changed(); } }
    public string NextCheckDate { get => _nextCheckDate; private set { _nextCheckDate = value; Changed(); } }
    public Visibility NextCheckVisibility { get => _nextCheckVisibility; private set { _nextCheckVisibility = value; Changed(); } }
    public Visibility AtaVisibility { get => _ataVisibility; private set { _ataVisibility = value; Changed(); } }
    public Visibility NvmeVisibility { get => _nvmeVisibility; private set { _nvmeVisibility = value; Changed(); } }
    public Visibility SmartUnavailableVisibility { get => _smartUnavailableVisibility; private set { _smartUnavailableVisibility = value; Changed(); } }
    public Visibility NoFindingsVisibility { get => _noFindingsVisibility; private set { _noFindingsVisibility = value; Changed(); } }
    public string SmartUnavailableText { get => _smartUnavailableText; private set { _smartUnavailableText = value; Changed(); } }

    /// <summary>
    /// The `_busy` flag blocks re-entry. It is cleared in the finally block even when the admin
    /// check returns early or discovery throws.
    /// </summary>
    public async Task RefreshAsync() {
        if (_busy) return;
        _busy = true; Changed(nameof(CanRefresh)); Changed(nameof(CanStartScan)); Progress = L.T("U017");
        Disks.Clear(); SelectedDisk = null;
        try {
            // Without administrator rights, discovery is skipped and the message is shown both as
            // progress and as the summary.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!admin) { Progress = L.T("U018"); Summary = Progress; return; }
            // ToArray forces discovery and SMART reads to finish on the thread pool, so the UI
            // thread only wraps and adds the results.
            foreach (var d in await Task.Run(() => DiskDiscovery.Discover().Select(SmartReader.Read).ToArray()))
                Disks.Add(new DiskChoice(d));
            // Selecting the first disk triggers Show through the setter. With no disks it stays
            // null.
            SelectedDisk = Disks.FirstOrDefault();
            Progress = Disks.Count == 0 ? L.T("U019") : L.F("U020", Disks.Count);
        } catch (Exception ex) { Progress = L.F("U021", ex.Message); Summary = Progress; }
        finally { _busy = false; Changed(nameof(CanRefresh)); Changed(nameof(CanStartScan)); }
    }

    /// <summary>
    /// The guard rejects the call while busy, while a scan runs or when no disk is selected.
    /// </summary>
    public async Task StartScanAsync(ScanMode mode) {
        if (!CanStartScan || SelectedDisk is not { } choice) return;
        var disk = choice.Disk; LastScan = null; ResetScan();
        // The layout is used here only for its IoSize in the completion message.
        var layout = ReadOnlyScanner.Layout(disk.SizeBytes, disk.LogicalSectorSize);
        CreateGrid();
        // Storing the token source is what makes IsScanning true, so every dependent Can* property
        // is re-announced.
        var cancellation = new CancellationTokenSource(); _scanCancellation = cancellation;
        Changed(nameof(IsScanning)); Changed(nameof(CanSelectDisk)); Changed(nameof(CanRefresh)); Changed(nameof(CanStartScan));
        Progress = mode == ScanMode.QuickSample ? L.T("U022") : L.T("U023");
        // Progress<T> posts each report to the synchronization context captured here, so
        // UpdateScan runs on the UI thread when this method is called from it.
        var progress = new Progress<ScanProgress>(UpdateScan);
        try {
            var scan = await _scanner.RunAsync(disk, mode, progress, cancellation.Token);
            // Yielding at Background priority lets progress reports that are already queued run
            // first, while IsScanning is still true, before the final figures below replace them.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            _scannedDisk = disk; LastScan = scan;
            // Counts OK, slow and error blocks as done. For example, 400 + 30 + 20 of 2000 blocks
            // gives "22.5%".
            ScanPercent = scan.BlocksTotal == 0 ? "0%" : $"{100.0 * (scan.OkBlocks + scan.SlowBlocks + scan.ErrorBlocks) / scan.BlocksTotal:0.0}%";
            ScanCapacity = FormatBytes(scan.BytesScanned);
            ScanElapsed = FormatElapsed(scan.Elapsed);
            // An error list holding exactly 1000 offsets is shown as the U024 text instead of a
            // count.
            ScanErrors = scan.ErrorOffsets.Count == 1000 ? L.T("U024") : scan.ErrorOffsets.Count.ToString("N0");
            ScanSlow = scan.SlowBlocks.ToString("N0");
            ScanAvg = $"{scan.AvgLatencyMs:0.0} ms";
            ScanMax = $"{scan.MaxLatencyMs:0.0} ms";
            // An abort reason wins, then the cancelled text, then the completion text with the I/O
            // size.
            Progress = scan.AbortReason ?? (scan.Cancelled ? L.T("U025") : L.F("U026", layout.IoSize));
            // Show runs again so that the diagnosis and action plan now take LastScan into
            // account.
            Show(disk);
        }
        catch (Exception ex) { Progress = L.F("U027", ex.Message); }
        finally {
            // Runs after success, cancellation or failure, so IsScanning always returns to false
            // and the buttons are re-enabled.
            _scanCancellation = null; cancellation.Dispose(); Changed(nameof(IsScanning)); Changed(nameof(CanSelectDisk));
            Changed(nameof(CanRefresh)); Changed(nameof(CanStartScan));
        }
    }
    /// <summary>
    /// Only requests cancellation. The scan stops when RunAsync observes the token.
    /// </summary>
    public void StopScan() => _scanCancellation?.Cancel();
    private void ResetScan() {
        ScanGrid = null; ScanPercent = "0%"; ScanCapacity = "0.0 GB"; ScanElapsed = L.T("U028");
        ScanErrors = "0"; ScanSlow = "0"; ScanAvg = "0 ms"; ScanMax = "0 ms";
    }
    private void CreateGrid() {
        // 50 columns × 9 px = 450 px wide and 40 rows × 9 px = 360 px tall, at 4 bytes per pixel
        // (648,000 bytes), matching the bitmap size below.
        var pixels = new byte[GridColumns * CellPixels * 40 * CellPixels * 4];
        for (int y = 0; y < 40 * CellPixels; y++) for (int x = 0; x < GridColumns * CellPixels; x++) {
            int i = (y * GridColumns * CellPixels + x) * 4;
            // The last pixel row and column of each 9 px cell are white gridlines, leaving an 8×8
            // interior. Bytes are in B, G, R, A order.
            bool line = x % CellPixels == CellPixels - 1 || y % CellPixels == CellPixels - 1;
            pixels[i] = line ? (byte)255 : (byte)178; pixels[i + 1] = line ? (byte)255 : (byte)185; pixels[i + 2] = line ? (byte)255 : (byte)194; pixels[i + 3] = 255;
        }
        ScanGrid = new WriteableBitmap(450, 360, 96, 96, PixelFormats.Bgra32, null);
        // Stride is one row of 450 pixels × 4 bytes = 1800.
        ScanGrid.WritePixels(new Int32Rect(0, 0, 450, 360), pixels, 450 * 4, 0);
    }
    private void UpdateScan(ScanProgress p) {
        // Reports that arrive after the scan has ended are dropped, so they cannot overwrite the
        // final figures.
        if (!IsScanning) return;
        ScanPercent = p.BlocksTotal == 0 ? "0%" : $"{100.0 * p.CompletedBlocks / p.BlocksTotal:0.0}%";
        ScanCapacity = FormatBytes(p.BytesScanned); ScanElapsed = FormatElapsed(p.Elapsed);
        ScanErrors = p.ErrorCount.ToString("N0"); ScanSlow = p.SlowCount.ToString("N0");
        ScanAvg = $"{p.AvgLatencyMs:0.0} ms"; ScanMax = $"{p.MaxLatencyMs:0.0} ms";
        // Untested blocks, negative indices or a missing grid update only the counters.
        if (p.BlockState == BlockState.Untested || p.BlockIndex < 0 || ScanGrid is null) return;
        var color = p.BlockState switch {
            BlockState.Ok => Color.FromRgb(51, 170, 103),
            BlockState.Slow => Color.FromRgb(231, 185, 53),
            _ => Color.FromRgb(210, 70, 70)
        };
        var pixel = new byte[4 * 8 * 8];
        // WriteableBitmap uses Bgra32 here, so copy the color and alpha before drawing the inner swatch.
        for (int i = 0; i < pixel.Length; i += 4) { pixel[i] = color.B; pixel[i + 1] = color.G; pixel[i + 2] = color.R; pixel[i + 3] = 255; }
        // Block 123 maps to column 23, row 2, so x = 207 and y = 18. The 8×8 swatch leaves that
        // cell's gridline untouched, and the stride is 8 × 4 = 32.
        ScanGrid.WritePixels(new Int32Rect((p.BlockIndex % GridColumns) * CellPixels, (p.BlockIndex / GridColumns) * CellPixels, 8, 8), pixel, 32, 0);
    }
    /// <summary>
    /// Uses decimal gigabytes: 1,500,000,000 bytes gives "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1_000_000_000.0:0.0} GB";
    /// <summary>
    /// The negative-time guard keeps the seconds text at zero or more. Hours do not wrap at 24.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) => elapsed < TimeSpan.FromMinutes(1) ? L.F("U029", Math.Max(0, elapsed.TotalSeconds)) : $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    /// <summary>
    /// Clears every list and panel first so nothing from the previous disk remains, then fills the
    /// identity fields. Analysis runs only when a disk is present.
    /// </summary>
    private void Show(PhysicalDiskInfo? disk) {
        Findings.Clear();
        ActionSteps.Clear();
        ActionVisibility = Visibility.Collapsed;
        NextCheckVisibility = Visibility.Collapsed;
        SmartRows.Clear();
        NvmeRows.Clear();
        NoFindingsVisibility = Visibility.Collapsed;
        Model = Value(disk?.Model); Vendor = Value(disk?.Vendor);
        // Shows up to two decimals, so 500,107,862,016 bytes becomes "500.11 GB".
        Capacity = disk is { SizeBytes: > 0 } ? $"{disk.SizeBytes / 1_000_000_000.0:0.##} GB" : L.T("U030");
        Kind = disk?.Kind switch { DriveKind.Hdd => "HDD", DriveKind.SataSsd => "SSD", DriveKind.NvmeSsd => "NVMe SSD", _ => L.T("U031") };
        // A bus type of "Unknown" counts as missing. The serial keeps at most its first four
        // characters followed by a mask.
        var bus = disk?.BusType; Bus = bus is null or "Unknown" ? L.T("U033") : bus; Serial = string.IsNullOrWhiteSpace(disk?.Serial) ? L.T("U034") : disk.Serial[..Math.Min(4, disk.Serial.Length)] + "••••";
        Letters = disk?.DriveLetters is { Count: > 0 } ? string.Join(" ", disk.DriveLetters) : L.T("U035");

        if (disk is null) { Temperature = Hours = Cycles = LifeRemaining = HealthText = L.T("U036"); HealthBrush = Brushes.Gray; Summary = L.T("U037"); AtaVisibility = NvmeVisibility = Visibility.Collapsed; SmartUnavailableVisibility = Visibility.Visible; SmartUnavailableText = L.T("U038"); return; }
        // LastScan here is either null or the scan of this disk, because changing the selection
        // clears it.
        var diagnosis = HealthAnalyzer.Analyze(disk, LastScan);
        var plan = ActionAdvisor.Build(disk, diagnosis, LastScan);
        ActionUrgencyText = plan.UrgencyText;
        ActionHeadline = plan.Headline;
        ActionBrush = plan.Urgency switch {
            ActionUrgency.Immediate => Brushes.Firebrick,
            ActionUrgency.Soon => Brushes.Goldenrod,
            ActionUrgency.Routine => Brushes.ForestGreen,
            _ => Brushes.Gray
        };
        // Black text is used on the goldenrod background. The other urgencies use white.
        ActionTextBrush = plan.Urgency == ActionUrgency.Soon ? Brushes.Black : Brushes.White;
        // Steps are numbered "1.", "2.", and so on in plan order.
        for (var i = 0; i < plan.Steps.Count; i++) ActionSteps.Add(new(i + 1 + ".", plan.Steps[i].Title, plan.Steps[i].Detail));
        if (plan.Urgency == ActionUrgency.Routine) {
            // The next-check date is shown only for routine urgency: today plus the configured
            // number of months.
            NextCheckDate = L.F("U040", DateTime.Now.AddMonths(ActionRules.FullCheckIntervalMonths));
            NextCheckVisibility = Visibility.Visible;
        }
        ActionVisibility = Visibility.Visible;
        // Falls back from the diagnosis to the NVMe log and then to ATA attribute 0xC2, keeping
        // only the low byte of its raw value (raw 0x1E2D gives 45 °C).
        Temperature = diagnosis.TemperatureCelsius is { } t ? $"{t} °C" : disk.NvmeHealth?.TemperatureCelsius is { } n ? $"{n} °C" : disk.AtaSmart?.Get(0xC2) is { } rt ? $"{rt.Raw & 0xFF} °C" : L.T("U041");
        // The same fallback order applies, ending with the full raw value of ATA attribute 9.
        ulong? hours = diagnosis.PowerOnHours ?? disk.NvmeHealth?.PowerOnHours ?? disk.AtaSmart?.Get(9)?.Raw;
        Hours = hours is null ? L.T("U043") : L.F("U042", hours.Value);
        // The same fallback order applies, ending with the full raw value of ATA attribute 12.
        ulong? cycles = diagnosis.PowerCycles ?? disk.NvmeHealth?.PowerCycles ?? disk.AtaSmart?.Get(12)?.Raw;
        Cycles = cycles is null ? L.T("U045") : L.F("U044", cycles.Value);
        // HDDs always show the fixed U046 text, whatever the diagnosis holds.
        LifeRemaining = disk.Kind == DriveKind.Hdd ? L.T("U046") : diagnosis.LifeRemainingPercent is { } life ? $"{life}%" : L.T("U047");
        HealthText = diagnosis.StatusText;
        HealthBrush = diagnosis.Status switch {
            HealthStatus.Normal => Brushes.ForestGreen,
            HealthStatus.Caution => Brushes.DarkGoldenrod,
            HealthStatus.Danger => Brushes.Firebrick,
            _ => Brushes.Gray
        };
        // A health-unavailable reason replaces the diagnosis summary.
        Summary = !string.IsNullOrWhiteSpace(disk.HealthUnavailableReason) ? disk.HealthUnavailableReason : Value(diagnosis.Summary);
        foreach (var f in diagnosis.Findings) Findings.Add(f);
        // The "no findings" panel is shown only when the diagnosis has no findings.
        NoFindingsVisibility = diagnosis.Findings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Each attribute becomes a row: a two-digit hex ID, current, worst, threshold (U052 text
        // when absent), and the raw value as 12 hex digits and as a grouped decimal.
        if (disk.AtaSmart is { } a) foreach (var attr in a.Attributes) SmartRows.Add(new($"{attr.Id:X2}", attr.Name, attr.Current.ToString(), attr.Worst.ToString(), attr.Threshold?.ToString() ?? L.T("U052"), $"0x{attr.Raw:X12}", attr.Raw.ToString("N0")));
        if (disk.NvmeHealth is { } n2) AddNvmeRows(n2);
        AtaVisibility = disk.AtaSmart is null ? Visibility.Collapsed : Visibility.Visible;
        NvmeVisibility = disk.NvmeHealth is null ? Visibility.Collapsed : Visibility.Visible;
        // The unavailable panel appears only when neither an ATA nor an NVMe table exists.
        SmartUnavailableVisibility = disk.AtaSmart is null && disk.NvmeHealth is null ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even while the panel is hidden, with a fallback when no reason is given.
        SmartUnavailableText = disk.HealthUnavailableReason ?? L.T("U053");
    }

    /// <summary>
    /// Adds twelve rows in a fixed order through the local Row helper.
    /// </summary>
    private void AddNvmeRows(NvmeHealthLog log) {
        // Falls back to U054 text if ToString returns null.
        void Row(string name, object value) => NvmeRows.Add(new NvmeRow(name, value.ToString() ?? L.T("U054")));
        // Critical warning flags are shown as two hex digits.
        Row(L.T("U055"), $"0x{log.CriticalWarning:X2}");
        Row(L.T("U056"), log.TemperatureCelsius is { } temperature ? $"{temperature} °C" : L.T("U057"));
        Row(L.T("U058"), $"{log.AvailableSpare}%");
        Row(L.T("U059"), $"{log.AvailableSpareThreshold}%");
        Row(L.T("U060"), $"{log.PercentageUsed}%");
        Row(L.T("U061"), FormatDataUnits(log.DataUnitsRead));
        Row(L.T("U062"), FormatDataUnits(log.DataUnitsWritten));
        Row(L.T("U063"), log.PowerCycles);
        Row(L.T("U064"), log.PowerOnHours);
        Row(L.T("U065"), log.UnsafeShutdowns);
        Row(L.T("U066"), log.MediaErrors);
        Row(L.T("U067"), log.ErrorLogEntries);
    }
    private static string FormatDataUnits(ulong units) {
        // Each data unit is 1000 × 512 bytes. Decimal keeps the product exact for any ulong input:
        // 2,000,000 units is 1.024 × 10¹² bytes, shown in terabytes as 1.024.
        decimal bytes = (decimal)units * 512_000m;
        return bytes >= 1_000_000_000_000m ? L.F("U068", units, bytes / 1_000_000_000_000m) : L.F("U069", units, bytes / 1_000_000_000m);
    }
    /// <summary>
    /// Blank or whitespace-only text is replaced by the U070 placeholder.
    /// </summary>
    private static string Value(string? text) => string.IsNullOrWhiteSpace(text) ? L.T("U070") : text;
    /// <summary>
    /// CallerMemberName fills in the calling property's name. Other members pass a name explicitly.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True only while RefreshAsync is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Left at the enum default, Visibility.Visible, until Show sets it.
    /// </summary>
    private Visibility _smartUnavailableVisibility;
    /// <summary>
    /// Non-null exactly while a scan is in progress. Its presence defines IsScanning.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    private ScanResult? _lastScan;
    /// <summary>
    /// Records the disk object the current LastScan came from.
    /// </summary>
    private PhysicalDiskInfo? _scannedDisk;
    private WriteableBitmap? _scanGrid;
    private readonly ReadOnlyScanner _scanner = new();
    /// <summary>
    /// Initial scan texts. The elapsed text starts as U016, while ResetScan uses U028.
    /// </summary>
    private string _scanPercent = "0%", _scanCapacity = "0.0 GB", _scanElapsed = L.T("U016"),
        _scanErrors = "0", _scanSlow = "0", _scanAvg = "0 ms", _scanMax = "0 ms";
    /// <summary>
    /// The grid holds 50 × 40 = 2000 cells. These constants must agree with the hard-coded 450×360
    /// bitmap.
    /// </summary>
    private const int GridColumns = 50;
    /// <summary>
    /// A 9 px cell holds an 8 px swatch plus a 1 px gridline.
    /// </summary>
    private const int CellPixels = 9;
}
