/*
 * Report payload combining support summary rows, grant rows and a truncation flag.
 */
using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    public sealed record GrantsReportDto(
        List<GrantSummaryRow> Supports,
        List<GrantRowDto> Grants,
        bool Truncated);
}
