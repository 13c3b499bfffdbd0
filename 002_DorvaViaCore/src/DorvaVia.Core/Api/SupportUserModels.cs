/*
 * Immutable records describing portal support users: a listing record carrying permissions, rating
 * and minute-grant figures, a guest-access setting, and a creation request. Trailing constructor
 * parameters have defaults, so callers may omit them, for example Role becomes Support.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace DorvaVia.Core.Api
{
    /// <summary>Utente principale del portale (lista).</summary>
    public sealed record SupportUserDto(
        int Id,
        string Username,
        string DisplayName,
        bool IsActive,
        DateTime CreatedUtc,
        DateTime? LastLoginUtc,
        bool CanViewRatings = true,
        bool CanGrantMinutes = false,
        bool CanRecordVideo = false,
        double? RatingAverage = null,
        int RatingCount = 0,
        int? GrantBudgetMinutes = null,
        int GrantedMinutes = 0,
        UserRole Role = UserRole.Support,
        bool CanCreateGuests = true,
        string? CreatedBy = null,
        bool CanViewRatingDetails = false,
        bool OnlySelectedGuests = false,
        int AllowedGuestCount = 0,
        bool CanEditOutcomeCategories = false);

    /// <summary>
    /// Pairs a restriction flag with guest ids; the record does not tie them together, so any
    /// combination can be constructed.
    /// </summary>
    public sealed record GuestAccessDto(bool OnlySelected, List<int> GuestIds);

    /// <summary>
    /// Username, DisplayName and Password are required; Role falls back to Support when omitted.
    /// </summary>
    public sealed record CreateSupportUserRequest(string Username, string DisplayName, string Password,
        UserRole Role = UserRole.Support);
}
