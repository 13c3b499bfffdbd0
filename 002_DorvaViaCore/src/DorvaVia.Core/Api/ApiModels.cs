using System;
using System.Text.Json;

namespace DorvaVia.Core.Api;

/// <summary>
/// Code and Message are plain strings; this record sets no fixed list of codes.
/// </summary>
public sealed record ApiError(string Code, string Message);

/// <summary>
/// Device is optional; omitting it leaves it null.
/// </summary>
public sealed record LoginRequest(string Username, string Password, string? Device = null);

/// <param name="CanGrantMinutes">
/// Granting extra call time is a management permission (senior/admin group),
/// independent of the account tier — a support agent may be granted it.
/// </param>
/// <param name="CanRecordVideo">
/// Support can always record the remote desktop; a general user can only when granted.
/// </param>
/// <param name="CanEditOutcomeCategories">
/// Compiling per-session reasons into monthly reports — management group.
/// </param>
/// <param name="TenantId">
/// The mandator (account.users_mandators) — end users see outbound support
/// calls to this tenant's group accounts only. <c>null</c> for consoles that
/// don't start support sessions (senior/admin) — they have no target list.
/// </param>
public sealed record UserDto(int Id, string Username, string DisplayName, UserRole Role,
    bool CanGrantMinutes = false, bool CanRecordVideo = false, bool CanCreateGuests = true,
    bool CanViewRatingDetails = false, int? TenantId = null,
    bool CanEditOutcomeCategories = false);

public sealed record LoginResponse(string Token, DateTime ExpiresUtc, UserDto User);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
/// <summary>
/// Unlike ChangePasswordRequest, this carries no current password, only the new one.
/// </summary>
public sealed record ResetPasswordRequest(string NewPassword);
