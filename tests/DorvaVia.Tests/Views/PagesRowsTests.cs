using DorvaVia.Client;
using DorvaVia.Client.Views;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Views;

// The row texts of the list pages and windows; Loc gives keys back, so a text reads as the key it chose.
public class PagesRowsTests
{
    private static CompanyDto Company(int? quota, double used, double? left) =>
        new(1, "Acme", quota, used, left, 3, "", "admin", DateTime.UtcNow);

    [Fact]
    public void ACompanysUsageIsItsShareOfTheQuota()
    {
        Assert.Equal(25, CompanyRows.PercentUsed(Company(200, 50, 150)));
        Assert.Equal(100, CompanyRows.PercentUsed(Company(200, 300, -100)));
        Assert.Equal(0, CompanyRows.PercentUsed(Company(null, 300, null)));
        Assert.Equal(100, CompanyRows.PercentUsed(Company(0, 5, 0)));
        Assert.Equal("Companies_Status_Unlimited", CompanyRows.Status(Company(null, 300, null)));

        var details = Company(10, 0, 10) with { Phone = " 021 ", LockType = "", TaxpayerCount = 4, PurchaseDate = DateOnly.FromDateTime(new DateTime(2024, 3, 20)) };
        Assert.Equal("021 · Guests_Taxpayers · Companies_Purchase", CompanyRows.Details(details));
    }

    [Fact]
    public void AGuestInACompanyShowsTheCompanysBalance()
    {
        var own = new GuestDto(1, "g1", "Sara", true, MaxMinutes: null, MinutesUsed: 0, MinutesRemaining: null, DateTime.UtcNow, "admin");
        Assert.Equal(("Value_Unlimited", "Value_Unlimited"), (GuestRows.Quota(own), GuestRows.Remaining(own)));

        var limited = own with { MaxMinutes = 20, ExtraMinutes = 10, MinutesRemaining = 30, CompanyMinutesRemaining = 90 };
        Assert.Equal(("Fmt_Minutes", "Fmt_Minutes"), (GuestRows.Quota(limited), GuestRows.Remaining(limited)));

        var member = limited with { CompanyId = 4, CompanyName = "Acme" };
        Assert.Equal(("Guests_CompanyQuota", "Fmt_HoursMinutes"), (GuestRows.Quota(member), GuestRows.Remaining(member)));

        Assert.Equal("a، b", GuestRows.Tags(" a,, b "));
        Assert.Equal("0912 · L-7", GuestRows.Contact(own with { Phone = "0912", LockNumber = "L-7" }));
        Assert.Equal(("Presence_Busy", "WarningBrush"), GuestRows.Presence("busy"));
    }

    [Fact]
    public void TheGrantsReportReadsNoBudgetAsUnlimited()
    {
        var capped = GrantsReportLines.Summary(new GrantSummaryRow(3, "ali", "Ali", 120, 30, 90, 30, 2));
        Assert.Equal(new GrantSummaryLine("Ali (ali)", "Fmt_Hours", "Fmt_Minutes", "Fmt_HoursMinutes", "GrantHistory_Total"), capped);

        var open = GrantsReportLines.Summary(new GrantSummaryRow(4, "mina", null, null, 0, null, 0, 0));
        Assert.Equal(new GrantSummaryLine("mina", "Value_Unlimited", "Fmt_Minutes", "Value_Unlimited", "—"), open);

        var grant = GrantsReportLines.Grant(new GrantRowDto(DateTime.UtcNow, 3, "ali", "Ali", "100200300", "Sara", 15, null));
        Assert.Equal(("Sara (100 200 300)", ""), (grant.Guest, grant.Note));
    }

    [Fact]
    public void ASessionsFactsLeaveOutWhatIsNotThere()
    {
        var item = new SessionItemDto(9, 3, "ali", "Ali", 7, "100200300", "Sara", null, "0912", null,
            DateTime.UtcNow.AddMinutes(-5), null, 5, null, 0, Rating: null, Outcome: null);

        var facts = SessionFacts.Build(new SessionDetailDto(item, [], 4, 200));

        Assert.Equal(["Exp_Guest", "Field_Phone", "Exp_Support", "Exp_Start", "Exp_End", "Exp_Minutes", "SessionDetail_GuestAll"],
            facts.Select(f => f.Label));
        Assert.Equal("Session_Running", facts.Single(f => f.Label == "Exp_End").Value);

        var ended = item with { EndedUtc = DateTime.UtcNow, EndReason = "ended", Rating = 4.5m, Outcome = "resolved", Note = "done" };
        Assert.Equal(["Exp_EndReason", "Exp_Rating", "Exp_Outcome", "Exp_Note"],
            SessionFacts.Build(new SessionDetailDto(ended, [], 4, 200)).Select(f => f.Label).Intersect(["Exp_EndReason", "Exp_Rating", "Exp_Outcome", "Exp_Note"]));
    }
}
