/*
 * Carries an admin update to a support user: the display name and active flag are required, and
 * each permission or budget field defaults to null.
 */
namespace DorvaVia.Core.Api;

public sealed record UpdateSupportUserRequest(
    string DisplayName,
    bool IsActive,
    bool? CanViewRatings = null,
    bool? CanGrantMinutes = null,
    bool? CanRecordVideo = null,
    int? GrantBudgetMinutes = null,
    bool? CanCreateGuests = null,
    bool? CanViewRatingDetails = null,
    bool? CanEditOutcomeCategories = null);
