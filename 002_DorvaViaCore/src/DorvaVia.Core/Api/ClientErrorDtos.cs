using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>A stored fault report, with when and from where the server received it.</summary>
public sealed record ClientErrorDto(ClientErrorReport Report, DateTime ReceivedUtc, string? Address);

/// <summary>GET api/superadmin/errors: the newest reports, at most Limit of them.</summary>
public sealed record ClientErrorListDto(List<ClientErrorDto> Items, int Limit, bool Truncated);

public sealed record ClientErrorDeleteRequest(List<string> Ids);

public sealed record ClientErrorDeleteResult(int Removed);
