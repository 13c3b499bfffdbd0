/*
 * Defines the records that session endpoints exchange and the fixed rules for closing a session:
 * three outcome codes, numeric limits and a two-level category tree. Groups holds that tree, and
 * both category validation and DefaultTree read from it, so a code added there becomes valid and
 * appears in the default tree together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DorvaVia.Core.Api;

// רשימת סשנים.
public sealed record SessionListDto(List<SessionItemDto> Sessions, int Limit, bool Truncated, bool RatingsVisible = false, bool SupportsDetailFilters = false);

// פרט סשן: רשומה + הצ'אט + מספר הסשנים וסך הדקות של האורח.
public sealed record SessionDetailDto(SessionItemDto Session, List<ChatLineDto> Chat, int GuestSessionCount, double GuestTotalMinutes);

public static class SessionOutcomes
{
    public const string Resolved = "resolved";
    public const string Referred = "referred";
    public const string Incomplete = "incomplete";
    public const int MaxNoteLength = 1000;
    public const int MaxCategories = 8;
    public const int MinSessionSeconds = 30;

    /// <summary>
    /// Every group ends with the sub code "other", so a sub code alone does not identify a category
    /// and is always checked together with its group.
    /// </summary>
    public const string OtherSub = "other";

    /// <summary>
    /// A sub is valid only under its own group; ("data", "update") fails because update is listed
    /// under install.
    /// </summary>
    public static readonly IReadOnlyList<(string Group, string[] Subs)> Groups =
    [
        ("install",   new[]{ "new_install", "update", "license", "move_pc", "other" }),
        ("software",  new[]{ "documents", "reports", "print_export", "settings", "users_access", "other" }),
        ("data",      new[]{ "backup_restore", "db_error", "data_fix", "other" }),
        ("network",   new[]{ "lan_server", "internet", "firewall_antivirus", "other" }),
        ("system",    new[]{ "windows", "devices", "slow_pc", "other" }),
        ("training",  new[]{ "how_to", "consulting", "other" }),
        ("other",     new[]{ "no_problem", "guest_absent", "other" }),
    ];

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Resolved" is rejected.
    /// </summary>
    public static bool IsValid(string outcome)
        => outcome == Resolved || outcome == Referred || outcome == Incomplete;

    // (group,sub) חוקי מול עץ ברירת המחדל.
    public static bool IsValidCategory(string? group, string? sub)
        => Groups.Any(g => g.Group == group && sub is not null && g.Subs.Contains(sub));

    // עץ ברירת המחדל — removed=false בכולם.
    public static List<OutcomeGroupDto> DefaultTree()
        => Groups.Select(g => new OutcomeGroupDto(g.Group, null, g.Subs.Select(s => new OutcomeSubDto(s)).ToList())).ToList();
}

/// <summary>
/// DefaultTree sets only Code, leaving Name null and Removed false.
/// </summary>
public sealed record OutcomeSubDto(string Code, string? Name = null, bool Removed = false);
public sealed record OutcomeGroupDto(string Code, string? Name, List<OutcomeSubDto> Subs, bool Removed = false);
public sealed record OutcomeCategoriesDto(List<OutcomeGroupDto> Groups, bool IsDefault = true, bool CanEdit = false);
public sealed record SaveOutcomeCategoriesRequest(List<OutcomeGroupDto> Groups);
