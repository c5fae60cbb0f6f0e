/*
 * Computes when a check recurring every 1, 3 or 6 months is due, and turns a schedule into Windows
 * Task Scheduler task XML. Months lists the calendar months a schedule touches, and Occurrence
 * gives the date of each cycle counted from the start. NextAfter walks those cycles to the first
 * one past a given time. TaskXml uses Months to emit one monthly calendar trigger per month, plus
 * a logon trigger.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DiskCheckTW.Core.Scheduling;

/// <summary>
/// Pure schedule rules.
/// </summary>
public static class ScheduleRules
{
    /// <summary>
    /// This is Task Scheduler's task schema namespace; every element is created in it.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Returns the 12/interval months the schedule falls in, sorted. Start 11 with interval 3 gives
    /// 11, 2, 5, 8, returned as 2, 5, 8, 11. An out-of-range start month also throws, reported
    /// under the intervalMonths name.
    /// </summary>
    public static IReadOnlyList<int> Months(int startMonth, int intervalMonths)
    {
        if (startMonth is < 1 or > 12 || intervalMonths is not (1 or 3 or 6))
        {
            throw new ArgumentOutOfRangeException(nameof(intervalMonths));
        }

        return Enumerable.Range(0, 12 / intervalMonths)
            .Select(i => (startMonth - 1 + i * intervalMonths) % 12 + 1)
            .Order()
            .ToArray();
    }

    /// <summary>A month shorter than the start day clamps to the month end.</summary>
    public static DateTime Occurrence(DateTime start, int intervalMonths, int cycle)
    {
        if (intervalMonths is not (1 or 3 or 6) || cycle < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalMonths));
        }

        // Each cycle is counted from the first of the start month, with seconds dropped. The
        // checked multiply throws on overflow instead of wrapping.
        var target = new DateTime(start.Year, start.Month, 1, start.Hour, start.Minute, 0).AddMonths(checked(cycle * intervalMonths));
        // The day is clamped per target month, so it never drifts: starting 31 January with
        // interval 1 gives 28 or 29 February for cycle 1 and 31 March for cycle 2.
        return target.AddDays(Math.Min(start.Day, DateTime.DaysInMonth(target.Year, target.Month)) - 1);
    }

    public static DateTime NextAfter(DateTime start, int intervalMonths, DateTime after)
    {
        // Tries cycles in order, up to 10,000, and throws if none lies after the given time.
        for (var cycle = 0; cycle < 10_000; cycle++)
        {
            var value = Occurrence(start, intervalMonths, cycle);
            // The test is strictly later, so an occurrence equal to after is skipped.
            if (value > after)
            {
                return value;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(after));
    }

    /// <summary>
    /// There is one hour of grace: a check counts as missed only when now is more than an hour past
    /// due.
    /// </summary>
    public static bool IsMissed(DateTime now, DateTime due) => now > due.AddHours(1);

    public static string TaskXml(ScheduleSettings settings, string userSid, string exePath)
    {
        if (settings.IntervalMonths is not (1 or 3 or 6)
            || settings.StartAt == default
            || string.IsNullOrWhiteSpace(userSid)
            || string.IsNullOrWhiteSpace(exePath))
        {
            throw new ArgumentException("Schedule settings are incomplete.");
        }

        var triggers = Months(settings.StartAt.Month, settings.IntervalMonths)
            .Select(month =>
            {
                // Day 29 becomes LastDayOfMonth for February, because 2023 is not a leap year; the
                // task then runs on February 28 or 29, as Occurrence does.
                var day = settings.StartAt.Day;
                // A start day beyond the month's length (non-leap February counted) runs on the last day.
                XElement dayElement = day > DateTime.DaysInMonth(2023, month)
                    ? new XElement(Ns + "LastDayOfMonth")
                    : new XElement(Ns + "Day", day);
                // Months are named by their invariant English names, e.g. March, used as element
                // names. Every trigger shares the start time as its StartBoundary, written without
                // an offset.
                return new XElement(Ns + "CalendarTrigger",
                    new XElement(Ns + "StartBoundary", settings.StartAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement(Ns + "Enabled", "true"),
                    new XElement(Ns + "ScheduleByMonth",
                        new XElement(Ns + "DaysOfMonth", dayElement),
                        new XElement(Ns + "Months", new XElement(Ns + CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month)))));
            }).ToList();
        triggers.Add(new XElement(Ns + "LogonTrigger",
            new XElement(Ns + "Enabled", "true"),
            new XElement(Ns + "UserId", userSid)));

        // The task runs the executable with --scheduled in the user's interactive session at the
        // highest available level. It ignores new starts while one is running and stops after 12
        // hours for a full scan, or 1 hour otherwise.
        var document = new XDocument(
            new XDeclaration("1.0", "utf-16", null),
            new XElement(Ns + "Task",
                new XAttribute("version", "1.4"),
                new XElement(Ns + "Triggers", triggers),
                new XElement(Ns + "Principals",
                    new XElement(Ns + "Principal",
                        new XAttribute("id", "Author"),
                        new XElement(Ns + "UserId", userSid),
                        new XElement(Ns + "LogonType", "InteractiveToken"),
                        new XElement(Ns + "RunLevel", "HighestAvailable"))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", "true"),
                    new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(Ns + "StartWhenAvailable", "true"),
                    new XElement(Ns + "ExecutionTimeLimit", settings.FullScan ? "PT12H" : "PT1H")),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(Ns + "Exec",
                        new XElement(Ns + "Command", exePath),
                        new XElement(Ns + "Arguments", "--scheduled")))));
        // XDocument's ToString leaves out the declaration, so it is prepended here.
        return document.Declaration + Environment.NewLine + document;
    }
}
