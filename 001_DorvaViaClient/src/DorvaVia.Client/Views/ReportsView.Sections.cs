/*
 * Draws the customers tab and exports it. RenderCustomers rebuilds CustomersHost from the cached
 * _customers report: one heading block and one table per customer, with a row per kind of work.
 * ExportCustomers_Click reads the filter again, fetches a fresh report and writes one row per
 * customer, work row and support. A null _customers is shown as a hint rather than as an empty
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>The customers page: one block per customer with the outcomes and the supports.</summary>
public partial class ReportsView
{
    /// <summary>
    /// Offline work is checked first, then missing category, then the catalog label. When the
    /// catalog has no label, the raw codes are shown, joined with " › " if there is a sub.
    /// </summary>
    static string WorkLabel(CustomerWorkRow w)
    {
        if (w.Offline) return Loc.T("Customers_Offline");
        if (w.Group is null) return Loc.T("Outcome_None");
        return OutcomeCatalog.Label(w.Group, w.Sub) ?? (w.Sub is null ? w.Group : w.Group + " › " + w.Sub);
    }

    /// <summary>
    /// One localized phrase per support, with minutes and session count, all joined into a single
    /// table cell.
    /// </summary>
    static string Who(CustomerWorkRow w) =>
        string.Join("، ", w.Supports.Select(s => Loc.T("Customers_Who", s.SupportName, Format.Minutes(s.Minutes), s.Sessions.ToString(CultureInfo.InvariantCulture))));

    void RenderCustomers()
    {
        // Cleared first so that repeated renders don't stack blocks.
        CustomersHost.Children.Clear();
        if (_customers is null)
        {
            // An older server; the page says so instead of pretending there is no work.
            CustomersHint.Text = Loc.T("Customers_ApiOutdated");
            return;
        }

        CustomersHint.Text = _customers.Customers.Count == 0
            ? Loc.T("Customers_None")
            : Loc.T("Customers_Hint", _customers.Customers.Count, Format.Minutes(_customers.TotalMinutes), Format.Minutes(_customers.OfflineMinutes));

        foreach (CustomerRow c in _customers.Customers)
        {
            // The company is appended only when it has a name.
            string who = c.GuestName + " (" + Format.Id(c.GuestId) + ")" + (string.IsNullOrEmpty(c.CompanyName) ? "" : " · " + c.CompanyName);
            string totals = Loc.T("Customers_Totals", Format.Minutes(c.Minutes), c.Sessions.ToString(CultureInfo.InvariantCulture), Format.Minutes(c.OfflineMinutes), c.LastUtc is { } last ? Format.DateTimeLocal(last) : "—");
            var block = new StackPanel { Margin = new Thickness(0, 18, 0, 8) };
            block.Children.Add(new TextBlock { Text = who, Style = (Style)FindResource("SectionText"), TextWrapping = TextWrapping.Wrap });
            block.Children.Add(new TextBlock { Text = totals, Style = (Style)FindResource("DimText"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            CustomersHost.Children.Add(block);
            // The four column weights pair with the four headers in order.
            CustomersHost.Children.Add(SimpleTable.Build(
                new List<string> { Loc.T("Customers_Col_Work"), Loc.T("Customers_Col_Count"), Loc.T("Customers_Col_Minutes"), Loc.T("Customers_Col_By") },
                new[] { 2d, .7, 1, 3 },
                c.Work.Select(w => new[] { WorkLabel(w), w.Sessions.ToString(CultureInfo.InvariantCulture), Format.Minutes(w.Minutes), Who(w) })));
        }
    }

    async void ExportCustomers_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        ErrorBar.Visibility = Visibility.Collapsed;
        // The filter is read before anything else, so bad input shows its error before any save
        // dialog appears.
        if (!TryReadFilter(out ReportFilter filter)) return;
        // The on-screen report decides whether there is anything to export, but the file itself is
        // built from a fresh fetch.
        if (_customers is null || _customers.Customers is null || _customers.Customers.Count == 0) { SetState(Loc.T("Export_Nothing")); return; }
        string path = TableExport.AskPath("DorvaVia-customers");
        // A null path means the save dialog was cancelled.
        if (path is null) return;
        try
        {
            // The current filter is applied again so the file is the report on screen,
            // not whatever was there when the page last refreshed.
            CustomerReport report = await _session.Api.GetCustomerReportAsync(filter);
            var table = new ExportTable(Loc.T("Report_Tab_Customers"), new List<string>
            {
                Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"), Loc.T("Exp_Company"), Loc.T("Exp_OutcomeGroup"),
                Loc.T("Exp_OutcomeSub"), Loc.T("Customers_Col_Kind"), Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"),
                Loc.T("Customers_Col_Count"), Loc.T("Exp_Minutes"),
            });
            // Rows are flattened to the support level, so a work row with no supports adds no
            // line. Offline rows leave group and sub empty and are told apart by the kind column.
            foreach (CustomerRow c in report.Customers)
                foreach (CustomerWorkRow w in c.Work)
                    foreach (CustomerWorkSupportRow s in w.Supports)
                        table.Add(c.GuestId, c.GuestName, c.CompanyName,
                            w.Offline ? null : OutcomeCatalog.GroupName(w.Group, w.Sub) ?? w.Group,
                            w.Offline ? null : OutcomeCatalog.SubName(w.Group, w.Sub) ?? w.Sub,
                            w.Offline ? Loc.T("Customers_Offline") : Loc.T("Customers_Live"),
                            s.SupportName, s.SupportUsername, s.Sessions, s.Minutes);
            await TableExport.SaveAsync(path, new[] { table });
            SetState(Loc.T("Customers_Exported", table.Rows.Count, path));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}
