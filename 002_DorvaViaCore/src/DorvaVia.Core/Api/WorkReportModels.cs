using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// One person's share of a group's support session time.
    /// </summary>
    public sealed record CustomerWorkSupportRow(
        int SupportUserId,
        string SupportUsername,
        string SupportName,
        int Sessions,
        double Minutes);

    /// <summary>
    /// One bucket of sessions grouped by Group and Sub. Supports carries the per-person breakdown.
    /// </summary>
    public sealed record CustomerWorkRow(
        string? Group,
        string? Sub,
        bool Offline,
        int Sessions,
        double Minutes,
        List<CustomerWorkSupportRow> Supports);
}
