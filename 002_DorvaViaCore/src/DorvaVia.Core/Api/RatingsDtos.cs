using System;

namespace DorvaVia.Core.Api {
// -----------------------------------------------------------------------------
// Partial update of the global settings.
// Fields are nullable: you only send what you want to change.
// -----------------------------------------------------------------------------
public sealed record UpdateSystemSettingsRequest(bool? RatingsEnabled);

// ---------------------------------------------------------------------
// LIMITS OF A SUPPORT RATING
// ---------------------------------------------------------------------
public static class RatingLimits {
    /// <summary>
    /// Both bounds are inclusive, so 1.0 and 5.0 are valid.
    /// </summary>
    public const int Min = 1;
    public const int Max = 5;
    /// <summary>
    /// IsValid rounds to this many places and compares, so 4.5 passes but 4.55 fails because
    /// rounding changes it.
    /// </summary>
    public const int Decimals = 1;
    public const int MinSessionSeconds = 60;

    public const int ReasonMinLength = 3;
    public const int ReasonMaxLength = 500;

    public const int MinRatingsForAverage = 5;

    // A reason is required when the mark is at or below 2.0.
    public const decimal ReasonRequiredAtOrBelow = 2.0m;

    /// <summary>
    /// The bound is inclusive: 2.0 needs a reason, 2.1 does not. It checks neither range nor
    /// decimals, so use it with IsValid.
    /// </summary>
    public static bool NeedsReason(decimal rating)
        => rating <= ReasonRequiredAtOrBelow;

    // Valid: between Min and Max, with at most one decimal.
    public static bool IsValid(decimal rating)
        => rating >= Min && rating <= Max
           && decimal.Round(rating, Decimals) == rating;
}

public sealed record PendingRatingDto(
    long SessionId,
    string SupportUsername,
    string SupportName,
    DateTime StartedUtc,
    DateTime EndedUtc,
    double Minutes);

public sealed record PendingRatingResponse(
    PendingRatingDto? Pending,
    bool Busy = false);
public sealed record SubmitRatingRequest(
    long SessionId,
    decimal Rating,
    string? Reason = null);
}
