/*
 * Checks the ScheduleRules date arithmetic for checks that repeat every few months, and the Task
 * Scheduler XML it writes, which the tests parse back with LINQ to XML. Month-end clamping is
 * checked both in Occurrence and in the LastDayOfMonth triggers, and the two must agree.
 */
using System.Xml.Linq;
using DiskCheckTW.Core.Scheduling;

namespace DiskCheckTW.Core.Tests;

public class ScheduleRulesTests
{
    /// <summary>
    /// This is the Windows Task Scheduler task schema namespace, which every element lookup needs.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    [Fact]
    public void MonthsWrapAroundTheYearAndComeBackSorted()
    {
        // Starting in November every 3 months gives 11, 2, 5 and 8, returned sorted as 2, 5, 8,
        // 11. An interval of 4 is rejected.
        Assert.Equal(new[] { 2, 5, 8, 11 }, ScheduleRules.Months(11, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScheduleRules.Months(1, 4));
    }

    [Fact]
    public void OccurrenceClampsToMonthEndWithoutDriftingLaterCycles()
    {
        var start = new DateTime(2025, 1, 31, 9, 30, 45);
        // Each cycle is counted from the start date, so March keeps day 31 after February was
        // clamped to the 28th. Seconds are dropped.
        Assert.Equal(new DateTime(2025, 2, 28, 9, 30, 0), ScheduleRules.Occurrence(start, 1, 1));
        Assert.Equal(new DateTime(2025, 3, 31, 9, 30, 0), ScheduleRules.Occurrence(start, 1, 2));
    }

    [Fact]
    public void NextAfterIsStrictlyLater()
    {
        var start = new DateTime(2025, 1, 15, 9, 0, 0);
        // A time equal to the start is not after it, so the next cycle, April 15, is returned.
        Assert.Equal(new DateTime(2025, 4, 15, 9, 0, 0), ScheduleRules.NextAfter(start, 3, start));
        Assert.Equal(start, ScheduleRules.NextAfter(start, 3, start.AddSeconds(-1)));
    }

    [Fact]
    public void IsMissedOnlyAfterOneHourOfGrace()
    {
        var due = new DateTime(2025, 1, 15, 9, 0, 0);
        // Exactly one hour late does not count as missed, but one tick more does.
        Assert.False(ScheduleRules.IsMissed(due.AddHours(1), due));
        Assert.True(ScheduleRules.IsMissed(due.AddHours(1).AddTicks(1), due));
    }

    [Fact]
    public void TaskXmlUsesLastDayOfMonthForShortMonthsAndAddsLogonTrigger()
    {
        var settings = new ScheduleSettings { IntervalMonths = 3, StartAt = new DateTime(2025, 5, 31, 9, 0, 0), FullScan = true };
        // A May 31 start every 3 months gives four calendar triggers: May, August, November and
        // February.
        var task = XDocument.Parse(ScheduleRules.TaskXml(settings, "S-1-5-21-1", @"C:\App\DiskCheckTW.App.exe")).Root!;

        var calendar = task.Descendants(Ns + "CalendarTrigger").ToList();
        Assert.Equal(4, calendar.Count);
        // May and August have 31 days; February and November do not.
        var lastDayMonths = calendar.Where(t => t.Descendants(Ns + "LastDayOfMonth").Any())
            .Select(t => t.Element(Ns + "ScheduleByMonth")!.Element(Ns + "Months")!.Elements().Single().Name.LocalName);
        Assert.Equal(new[] { "February", "November" }, lastDayMonths);
        Assert.Equal("S-1-5-21-1", task.Descendants(Ns + "LogonTrigger").Single().Element(Ns + "UserId")!.Value);
        // A full scan gets a 12-hour limit, and without it the limit is one hour, as checked
        // below.
        Assert.Equal("PT12H", task.Descendants(Ns + "ExecutionTimeLimit").Single().Value);
        Assert.Equal("--scheduled", task.Descendants(Ns + "Arguments").Single().Value);

        // Day 29 in February must fall back to the last day, as Occurrence does in a non-leap year.
        settings.StartAt = new DateTime(2025, 11, 29, 9, 0, 0);
        Assert.Contains("<LastDayOfMonth />", ScheduleRules.TaskXml(settings, "S-1-5-21-1", "x.exe"));
        Assert.Equal(new DateTime(2026, 2, 28, 9, 0, 0), ScheduleRules.Occurrence(settings.StartAt, 3, 1));

        settings.FullScan = false;
        Assert.Contains("<ExecutionTimeLimit>PT1H</ExecutionTimeLimit>", ScheduleRules.TaskXml(settings, "S-1-5-21-1", "x.exe"));
    }

    [Fact]
    public void TaskXmlRejectsIncompleteSettings()
    {
        var settings = new ScheduleSettings { IntervalMonths = 3, StartAt = new DateTime(2025, 1, 31, 9, 0, 0) };
        // A blank user id throws, and so do default settings.
        Assert.Throws<ArgumentException>(() => ScheduleRules.TaskXml(settings, " ", "x.exe"));
        Assert.Throws<ArgumentException>(() => ScheduleRules.TaskXml(new ScheduleSettings(), "S-1-5-21-1", "x.exe"));
    }
}
