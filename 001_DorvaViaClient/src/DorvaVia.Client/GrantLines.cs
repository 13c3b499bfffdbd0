namespace DorvaVia.Client;

/// <summary>One row of the grant history table, fully formatted for display.</summary>
public sealed record GrantHistoryLine(string When, string Support, string Minutes, string Note);

/// <summary>One guest's grant totals, fully formatted for display.</summary>
public sealed record GrantSummaryLine(string Name, string Budget, string Given, string Left, string Period);

/// <summary>One grant with its guest, fully formatted for display.</summary>
public sealed record GrantLine(string When, string Support, string Guest, string Minutes, string Note);
