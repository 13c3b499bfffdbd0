using System;

namespace DorvaVia.Core.Api;

/// <summary>A live session as listed by admin, or consumed by the support
/// client. <c>GuestUserId</c> rides along (the admin layer needs it: the
/// guest-info pane is account-scoped).
/// <c>SupportUserId</c> is the connecting operator's — admin's
/// operator-to-machine reconciliation keys off it;
/// <c>SupportUsername</c>/<c>GuestId</c> ride along for display/debugging.</summary>
public sealed record LiveSessionDto(
	long SessionId,
	int SupportUserId,
	string SupportUsername,
	string SupportName,
	int GuestUserId,
	string GuestId,
	string GuestName,
	string? CompanyName,
	DateTime StartedUtc,
	double Minutes,
	double? MinutesLeft);
