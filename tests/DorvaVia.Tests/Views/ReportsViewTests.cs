using DorvaVia.Client.Views;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Views;

// Without the strings dictionary, Loc gives the key back, so labels read as their keys.
public class ReportsViewTests
{
    private static DateOnly Day(int month, int day) => DateOnly.FromDateTime(new DateTime(2024, month, day));

    // 2024-03-19 is 1402/12/29 (a Tuesday), 2024-03-20 opens 1403; 2024-03-23 is a Saturday, the first day of the Iranian week.
    private static readonly List<DayBucket> Days =
    [
        new(Day(3, 23), 5, 1),
        new(Day(3, 19), 10, 1, OfflineMinutes: 4),
        new(Day(3, 21), 20, 2),
    ];

    [Fact]
    public void TheTimelineFillsGapsAndBucketsByIranianWeekAndMonth()
    {
        var days = ReportBuckets.Timeline(Days, Grouping.Day);
        Assert.Equal([10d, 0, 20, 0, 5], days.Select(d => d.Minutes));
        Assert.Equal("Day_3 1402/12/29", days[0].Label);

        var weeks = ReportBuckets.Timeline(Days, Grouping.Week);
        Assert.Equal([(30d, 3, 4d), (5d, 1, 0d)], weeks.Select(w => (w.Minutes, w.Sessions, w.Offline)));

        // Esfand 1402 holds the 19th alone; Farvardin 1403 starts the next day.
        var months = ReportBuckets.Timeline(Days, Grouping.Month);
        Assert.Equal([(10d, 1), (25d, 3)], months.Select(m => (m.Minutes, m.Sessions)));
        Assert.Empty(ReportBuckets.Timeline([], Grouping.Month));
    }

    [Fact]
    public void ACustomRangeIsReadAsIranianLocalDaysEndingAtTheNextMidnight()
    {
        Assert.True(ReportBuckets.TryJalali("۱۴۰۳/۰۱/۰۱", out var from));
        Assert.Equal(new DateTime(2024, 3, 20, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), from);
        Assert.True(ReportBuckets.TryJalali("1403-1-1", out var to, nextDay: true));
        Assert.Equal(new DateTime(2024, 3, 21, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), to);
        Assert.False(ReportBuckets.TryJalali("1403/13/01", out _));
        Assert.False(ReportBuckets.TryJalali("1403/01", out _));
    }

    [Fact]
    public void ByGuestCardsAddUpEverySupportsWorkForOneCustomer()
    {
        var rows = new List<SupportUsageRow>
        {
            new(1, "ali", "Ali", 30, 2, [new(7, "100200300", "Sara", 30, 2), new(8, "g8", "Reza", 0, 0, OfflineMinutes: 5)]),
            new(2, "mina", "Mina", 90, 1, [new(7, "100200300", "Sara", 90, 1)]),
        };

        var cards = ReportBuckets.ToGuestCards(rows);

        Assert.Equal(["Sara", "Reza"], cards.Select(c => c.Name));
        Assert.Equal("100 200 300", cards[0].Username);
        Assert.Equal(["Mina", "Ali"], cards[0].Guests.Select(g => g.Name));
        Assert.Equal([75d, 25d], cards[0].Guests.Select(g => g.Percent));
        // A customer with only offline work says so rather than "0 sessions".
        Assert.Equal("Fmt_Offline", cards[1].Sessions);
    }
}
