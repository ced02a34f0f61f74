using AcarsLib.Utils;
using Xunit;

namespace Acars.Tests;

/// <summary>
/// The library's time helpers: the flight's tracked time and the date texts.
/// </summary>
public class LibUtilsTests
{
    [Fact]
    public void TrackedTimeLeavesOutPausesUnlessIncluded()
    {
        var start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var tracker = new TimeTracker();
        tracker.TimePairs.Add(new TimePair { StartTime = start, EndTime = start.AddHours(2) });
        tracker.AddPauseTime(TimeSpan.FromMinutes(15));

        Assert.Equal(TimeSpan.FromMinutes(105), tracker.ElapsedTime());
        Assert.Equal(TimeSpan.FromHours(2), tracker.ElapsedTime(true));
    }

    [Fact]
    public void DateTextsAndTimeBands()
    {
        Assert.Equal("12-13hr", DateTimeUtils.TimeRangeString(750));
        Assert.Equal("19-20hr", DateTimeUtils.TimeRangeString(1180));

        // A time less than a day ahead has no text.
        Assert.Null(DateTimeUtils.GetPrettyDate(DateTime.Now.AddHours(1)));
        Assert.Null(Dates.GetPrettyDate(DateTime.Now.AddHours(1)));

        // A culture whose calendar is not the Gregorian one still writes an ISO date.
        TestRoot.InCulture("th-TH", () => Assert.Equal("2024-05-01T10:00:00Z", Dates.ToIso8601(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc))));
    }
}
