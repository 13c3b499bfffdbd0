namespace DorvaVia.Client;

/// <summary>One line of a details list: a label and its value.</summary>
public sealed record FactRow(string Label, string Value);
