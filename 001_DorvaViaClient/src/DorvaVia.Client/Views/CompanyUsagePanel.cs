/*
 * Renders a company's usage into this panel and builds an export table from the same data. Show
 * rebuilds the panel's children in a fixed order. First comes a summary line, then a usage bar if
 * the quota is positive. After that comes either an empty-state line, or a live-plus-offline bar
 * chart and a table with one row per guest. GuestLabel supplies the guest text for both the chart
 * and the table. Table writes the raw values (display name, username, minutes, timestamp) instead
 * of formatted strings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>Company usage: a summary line with the budget (plus a usage bar
/// when a quota is defined) and the per-guest breakdown — live time, offline
/// and its share of the company's live minutes.</summary>
public sealed class CompanyUsagePanel : StackPanel
{
    public void Show(CompanyUsageDto usage)
    {
        // Every call replaces the previous content, so showing a new DTO never stacks onto the old
        // one.
        Children.Clear();
        // "No quota" instead of a number that looks like a limit: an unset quota
        // means the company has no cap, and must never read as "0 minutes allowed".
        var allowed = usage.QuotaMinutes is { } q
            ? Format.Minutes(q)
            : Loc.T("CompUsage_Unlimited");
        // A null remaining value uses the same "unlimited" text as a null quota, so the two stay
        // consistent.
        var left = usage.RemainingMinutes is { } remaining
            ? Format.Minutes(remaining)
            : Loc.T("CompUsage_Unlimited");
        Children.Add(new TextBlock
        {
            Text = Loc.T("CompUsage_Summary", usage.Name, allowed,
                Format.Minutes(usage.UsedMinutes), left),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Requiring a positive quota prevents a division by zero. The value is clamped, so 90 used
        // of a 60-minute quota gives 150, which is shown as 100.
        if (usage.QuotaMinutes is { } quota && quota > 0)
        {
            Children.Add(new ProgressBar
            {
                Style = (Style)Application.Current.FindResource("AppProgressBar"),
                Value = System.Math.Min(100, usage.UsedMinutes * 100.0 / quota),
                Margin = new Thickness(0, 0, 0, 14)
            });
        }
        if (usage.Guests.Count == 0)
        {
            Children.Add(new TextBlock
            {
                Text = Loc.T("CompUsage_None"),
                Style = (Style)Application.Current.FindResource("DimText"),
                TextWrapping = TextWrapping.Wrap
            });
            // With no guests, the chart and table are skipped entirely.
            return;
        }
        // Each guest becomes a label, a total, and two bar segments. For example, 30 live and 10
        // offline minutes gives the total Format.Minutes(40), with an accent segment of 30 and a
        // warning segment of 10.
        var series = usage.Guests
            .Select(g => (GuestLabel(g), Format.Minutes(g.UsedMinutes + g.OfflineMinutes),
                new[] { (g.UsedMinutes, "AccentBrush"), (g.OfflineMinutes, "WarningBrush") }))
            .ToList();
        Children.Add(new Border
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = ChartKit.Bars(series, 160)            // live + offline per guest
        });
        // Headers and widths pair up by position, so adding a column means adding a width too. The
        // share uses "0.#", so 33.33 prints as "33.3%" and 50 prints as "50%".
        Children.Add(SimpleTable.Build(
            new[] { Loc.T("CompUsage_Col_Guest"), Loc.T("CompUsage_Col_Live"), Loc.T("CompUsage_Col_Offline"),
                Loc.T("CompUsage_Col_Sessions"), Loc.T("CompUsage_Col_Last"), Loc.T("CompUsage_Col_Share") },
            new[] { 2.0, 1.1, 1.1, 0.8, 1.3, 0.9 },
            usage.Guests.Select(g => new[]
            {
                GuestLabel(g), Format.Minutes(g.UsedMinutes), Format.Minutes(g.OfflineMinutes),
                g.Sessions.ToString(System.Globalization.CultureInfo.InvariantCulture),
                g.LastSessionUtc is { } last ? Format.DateTimeLocal(last) : "—",
                g.SharePercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
            }), new[] { 4 }));
    }

    private static string GuestLabel(GuestUsageDto g)
    {
        // An empty username shows the display name alone, with no empty parentheses.
        var name = g.Username.Length == 0
            ? g.DisplayName
            : g.DisplayName + " (" + Format.Id(g.Username) + ")";
        return g.IsMe ? name + Loc.T("CompUsage_Me") : name;
    }

    /// <summary>
    /// Last-session times are tagged with Utc kind, and null is kept when there was no session.
    /// </summary>
    public static ExportTable Table(string sheet, CompanyUsageDto usage)
    {
        var t = new ExportTable(sheet, new[]
        {
            Loc.T("CompUsage_Col_Guest"), Loc.T("Exp_GuestId"),
            Loc.T("CompUsage_Col_Live"), Loc.T("CompUsage_Col_Offline"),
            Loc.T("CompUsage_Col_Sessions"), Loc.T("CompUsage_Col_Last"),
            Loc.T("CompUsage_Col_Share")
        });
        foreach (var g in usage.Guests)
        {
            // The label's IsMe suffix is not included here; username and display name stay in
            // separate columns.
            t.Add(g.DisplayName, g.Username, g.UsedMinutes, g.OfflineMinutes, g.Sessions,
                g.LastSessionUtc is { } l ? System.DateTime.SpecifyKind(l, System.DateTimeKind.Utc) : null,
                g.SharePercent);
        }
        return t;
    }
}
