/*
 * Keeps one machine-wide scheduled task and its JSON settings file under the common application
 * data folder in step. Apply either removes the task or renders task XML for the current user's
 * SID and recreates it through schtasks.exe. It writes the settings with Save only once that step
 * has not thrown. Save writes a uniquely named temp file and then moves it over schedule.json, so
 * the file is only replaced by fully written text. Load returns null when no file exists.
 * IsInstalled limits scheduling to an unpackaged copy running from the registered install
 * directory.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Security.Principal;
using DiskCheckTW.Core.Scheduling;
using Microsoft.Win32;

namespace DiskCheckTW.App.Scheduling;

/// <summary>管理整台電腦共用的 Task Scheduler 排程及 ProgramData 設定。</summary>
[SupportedOSPlatform("windows")]
internal static class ScheduleService
{
    /// <summary>
    /// The backslash places the task inside a Task Scheduler folder, and this same name is used for
    /// create, delete and query.
    /// </summary>
    internal const string TaskName = @"DiskCheck TW\定期檢測";
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskCheck TW");
    internal static readonly string FilePath = Path.Combine(Folder, "schedule.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    internal static bool IsPackaged()
    {
        // Where kernel32 lacks this export the call throws EntryPointNotFoundException, and the
        // process is then treated as unpackaged.
        try
        {
            // A zero length with a null buffer only probes for a package identity; any return
            // other than 15700 counts as packaged.
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != 15700;
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>排程來源支援一般安裝與可攜版。Microsoft Store 的 MSIX
    /// 來源會被映象到隔離套件路徑，不是 Task Scheduler 可啟動的來源，
    /// 因此一律禁止透過路徑猜測、建立 Store 應用程式的開機排程。</summary>
    [SupportedOSPlatform("windows6.2")]
    internal static bool IsInstalled()
    {
        if (IsPackaged()) return false;
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"Software\DiskCheck TW");
        // Both paths are made full and stripped of a trailing separator before an ordinal
        // case-insensitive compare, so C:\App\ and c:\app match. A missing key, a missing value, a
        // non-string value or a blank value gives false.
        return key?.GetValue("InstallDir") is string marker && !string.IsNullOrWhiteSpace(marker)
            && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(marker)),
                             Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)),
                             StringComparison.OrdinalIgnoreCase);
    }

    internal static ScheduleSettings? Load()
    {
        if (!File.Exists(FilePath)) return null;
        // Read and parse errors propagate to the caller, and a JSON null literal yields null just
        // like a missing file.
        return JsonSerializer.Deserialize<ScheduleSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
    }

    internal static void Save(ScheduleSettings value)
    {
        Directory.CreateDirectory(Folder);
        // A fresh GUID name keeps concurrent writers from sharing one temp file.
        string temp = Path.Combine(Folder, $"schedule.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
            // The overwriting move happens only after the text is fully written; if the write or
            // the move fails, the finally removes the leftover temp file.
            File.Move(temp, FilePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    [SupportedOSPlatform("windows6.2")]
    internal static void Apply(ScheduleSettings settings)
    {
        if (!settings.Enabled)
        {
            // 停用時保留目前的 StartAt / IntervalMonths，只嘗試移除工作。
            bool removed = RunTask(true, "/Delete", "/TN", TaskName, "/F");
            // A failed delete is accepted when the task no longer exists. Query runs with failures
            // ignored, so its exit code only answers whether the task is still there.
            if (!removed && RunTask(true, "/Query", "/TN", TaskName))
                // 若刪除失敗但工作仍存在，拒絕宣稱成功，並保留原有設定
                // 不變，避免設定檔和即時工作不一致。
                throw new InvalidOperationException(L.T("U120"));
            Save(settings);
            return;
        }

        // The task XML is bound to the current user's SID; a null User throws before any file is
        // written.
        string sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException(L.T("U121"));
        // The XML path is unique per call and is deleted in the finally whether creation succeeds
        // or not.
        string xmlPath = Path.Combine(Path.GetTempPath(), $"DiskCheckTW-{Guid.NewGuid():N}.xml");
        try
        {
            string xml = ScheduleRules.TaskXml(settings, sid,
                Path.Combine(AppContext.BaseDirectory, "DiskCheckTW.App.exe"));
            File.WriteAllText(xmlPath, xml, Encoding.Unicode);
            // Task Scheduler XML 使用 UTF-16。
            RunTask(false, "/Create", "/XML", xmlPath, "/TN", TaskName, "/F");
            Save(settings);
        }
        finally { if (File.Exists(xmlPath)) File.Delete(xmlPath); }
    }

    /// <summary>
    /// Runs schtasks from the System folder by full path, adding each argument separately so values
    /// with spaces need no quoting. It returns whether the exit code was zero, or throws with
    /// trimmed stderr and stdout when failure is not ignored.
    /// </summary>
    private static bool RunTask(bool ignoreFailure, params string[] args)
    {
        using var p = new Process();
        p.StartInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
        };
        foreach (string arg in args) p.StartInfo.ArgumentList.Add(arg);
        p.Start();
        string error = p.StandardError.ReadToEnd();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 && !ignoreFailure) throw new InvalidOperationException(L.F("U122", error.Trim(), output.Trim()));
        return p.ExitCode == 0;
    }
}
