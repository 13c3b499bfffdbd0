using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    /// <summary>The request body for validating a set of accounts.</summary>
    public sealed record ValidateAccountsRequest(List<AccountCheck> Accounts);

    /// <summary>The account validation response, listing the invalid entries.</summary>
    public sealed record ValidateAccountsResponse(List<int> Invalid);

    /// <summary>One colleague as listed among the contacts.</summary>
    public sealed record ColleagueDto(
        int Id,
        string Username,
        string DisplayName,
        UserRole Role,
        string Presence);
}
