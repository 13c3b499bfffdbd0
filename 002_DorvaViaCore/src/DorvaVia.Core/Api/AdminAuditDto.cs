using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>Admin audit feed — client models for admin's
/// GET /admin/api/audit. One row per audited action.</summary>
public sealed record AuditRowDto(
	long Id, DateTime TimeUtc, string Actor, string ActorRole, string Action,
	string? Target, string? Detail, string? Ip);

/// <summary>
/// Record equality compares Rows by list reference, not contents; Limit and Truncated are carried
/// as given, never derived from Rows.
/// </summary>
public sealed record AuditListDto(List<AuditRowDto> Rows, int Limit, bool Truncated);

/// <summary>Audit write body; Target and Detail are optional.</summary>
public sealed record AuditRequest(
	int? ActorUserId, string Actor, string Action,
	string? Target = null, string? Detail = null);
