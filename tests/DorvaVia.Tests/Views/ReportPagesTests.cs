using DorvaVia.Client.Views;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Views;

// The aggregations of the management, referral, offline and error pages; Loc gives keys back.
public class ReportPagesTests
{
    private static ManagementSupportRow Support(string name, double minutes, int resolved, int referred) =>
        new(name.Length, name.ToLowerInvariant(), name, 1, minutes, 0, 1, 1, resolved, referred, 0, 0, null, 0, 0);

    [Fact]
    public void TheManagementReportRanksTheTopThreeAndNeedsThreeOutcomesForARate()
    {
        var supports = new List<ManagementSupportRow>
        {
            Support("Ali", 10, 2, 0), Support("Mina", 40, 3, 1), Support("Reza", 30, 1, 2), Support("Sara", 20, 9, 0),
        };

        var cards = MgmtRank.SupportRankings(supports).ToDictionary(c => c.Id, c => c.Rows.ToList());

        Assert.Equal([("1", "Mina (mina)"), ("2", "Reza (reza)"), ("3", "Sara (sara)")],
            cards["Mgmt_Card_TopMinutes"].Select(l => (l.Rank, l.Label)));
        // Ali decided two sessions: too few for a rate, so he is not ranked at all.
        Assert.Equal(["Sara (sara)", "Mina (mina)", "Reza (reza)"], cards["Mgmt_Card_BestResolve"].Select(l => l.Label));
        Assert.Empty(cards["Mgmt_Card_BestRated"]);
        Assert.Null(MgmtRank.ResolveRate(2, 0));
        Assert.Equal(0.75, MgmtRank.ResolveRate(3, 1));
    }

    [Fact]
    public void TheReferralTablesKeepFifteenGuestsAndTheLastFourteenDaysNewestFirst()
    {
        var start = DateOnly.FromDateTime(new DateTime(2024, 3, 1));
        var report = new ReferralReport(DateTime.UtcNow, DateTime.UtcNow, 5, 1, 1, 3, 0, null,
            [new ReferralAssigneeRow(1, "ali", "Ali", 5, 1, 1, 3, 0, null)],
            Enumerable.Range(1, 20).Select(i => new ReferralGuestRow(i, "g" + i, "Guest " + i, 1, 0)).ToList(),
            Enumerable.Range(0, 20).Select(i => new ReferralDayBucket(start.AddDays(i), i, 0)).ToList());

        Assert.Equal(new ReferralAssigneeLine("Ali (ali)", "5", "1", "1", "3", "0", "—"), ReferralStats.Assignees(report).Single());
        Assert.Equal(15, ReferralStats.Guests(report).Count);
        var days = ReferralStats.Days(report);
        Assert.Equal(14, days.Count);
        Assert.Equal(["19", "6"], new[] { days[0].Created, days[13].Created });
    }

    [Fact]
    public void OfflineWorkListsEachSupportWithItsFirstThreeGuests()
    {
        var guests = Enumerable.Range(1, 4).Select(i => new OfflineGuestRow(i, "g" + i, "G" + i, 10, 1)).ToList();
        var report = new OfflineWorkReport(DateTime.UtcNow, DateTime.UtcNow, 40, 4, 0, [new OfflineSupportRow(1, "ali", "Ali", 40, 4, 0, guests)], []);

        var line = OfflineRows.OfflineSupportLines(report).Single();

        Assert.Equal(("Ali (ali)", "4", "G1 Fmt_Minutes، G2 Fmt_Minutes، G3 Fmt_Minutes"), (line.Name, line.Entries, line.Guests));
    }

    [Fact]
    public void ClientErrorsGroupByWindowsFamilyAndByTheFirstStackFrame()
    {
        ClientErrorDto Error(string os, bool x64, string device, string kind, string stack, int count) => new(
            new ClientErrorReport(Guid.NewGuid().ToString(), DateTime.UtcNow, kind, "", "IOException", "m", stack, "1.2", "ali", "Support", count,
                new ClientSystemInfo(device, os, "10.0", 19045, x64, "x64", "net48", "fa-IR", 8000, 4, "cpu", "gpu", "1", false, false, false, null, false)),
            DateTime.UtcNow, null);
        var errors = new List<ClientErrorDto>
        {
            Error("Windows 10 Pro", true, "pc1", "fatal", "   at A.B() in C:\\a.cs:line 4\n   at C.D()", 1),
            Error("Windows 10 Home", true, "pc2", "handled", "   at A.B() in C:\\a.cs:line 9", 5),
            Error("Windows 7 Ultimate", false, "pc3", "fatal", "   at A.B()", 1),
        };

        var byWindows = ClientErrorSummary.ByWindows(errors);
        Assert.Equal(["Windows 10", "Windows 7 (32-bit)"], byWindows.Select(r => r[0]));
        Assert.Equal(["2", "2", "1"], byWindows[0].Skip(1).Take(3));

        // Both fatal reports fail at the same frame, file and line aside: one row, two PCs.
        var top = ClientErrorSummary.TopErrors(errors);
        Assert.Equal(["5", "2"], top.Select(r => r[2]));
        Assert.Equal("IOException\nat A.B()", top[0][1]);
        Assert.Equal(["2", "Windows 10، Windows 7 (32-bit)"], top[1].Skip(3));
    }
}
