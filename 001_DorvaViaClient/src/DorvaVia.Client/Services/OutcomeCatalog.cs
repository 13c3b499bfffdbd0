using System.Runtime.CompilerServices;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>
/// The client's copy of the outcome tree (groups and their subs) the server keeps, with names for codes.
/// Until the server's tree arrives, and after sign-out, the built-in tree stands in.
/// </summary>
public static class OutcomeCatalog
{
    private static readonly object Gate = new();
    private static List<OutcomeGroupDto>? _groups;
    private static ApiClient? _owner;

    // The connections of sessions that have ended: a reply that comes back to one of them is too late.
    private static readonly ConditionalWeakTable<ApiClient, object> Ended = new();

    /// <summary>Raised when a new tree has been applied.</summary>
    public static event Action? Changed;

    /// <summary>Whether the signed-in account may edit the tree.</summary>
    public static bool CanEdit { get; private set; }

    private static List<OutcomeGroupDto> Tree
    {
        get { lock (Gate) return _groups ?? SessionOutcomes.DefaultTree(); }
    }

    /// <summary>Fetches the server's tree; on failure the one held stays.</summary>
    public static async Task RefreshAsync(ApiClient api)
    {
        try
        {
            Apply(api, await api.GetOutcomeCategoriesAsync());
        }
        catch (ApiException)
        {
        }
    }

    /// <summary>Takes a tree the server sent. False when there is none, or the session it came for has ended.</summary>
    public static bool Apply(ApiClient api, OutcomeCategoriesDto? categories)
    {
        if (categories is null) return false;
        lock (Gate)
        {
            if (Ended.TryGetValue(api, out _)) return false;
            _groups = categories.Groups;
            _owner = api;
            CanEdit = categories.CanEdit;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Forgets the tree at sign-out.</summary>
    public static void EndSession(ApiClient api)
    {
        lock (Gate)
        {
            Ended.GetValue(api, _ => new object());
            if (!ReferenceEquals(_owner, api)) return;
            _groups = null;
            _owner = null;
            CanEdit = false;
        }
        Changed?.Invoke();
    }

    /// <summary>What can be chosen now: without removed groups and subs.</summary>
    public static List<OutcomeGroupDto> Offered()
        => Tree.Where(g => !g.Removed).Select(g => g with { Subs = g.Subs.Where(s => !s.Removed).ToList() }).ToList();

    /// <summary>Everything, removed entries too, as old sessions can still carry them.</summary>
    public static List<OutcomeGroupDto> Everything() => Tree.ToList();

    public static string GroupName(OutcomeGroupDto group) => group.Name ?? Loc.T("OutcomeGroup_" + group.Code);

    public static string SubName(OutcomeGroupDto group, OutcomeSubDto sub)
        => sub.Name ?? Loc.T("OutcomeSub_" + group.Code + "_" + sub.Code);

    /// <summary>The group's name by code, or null when the tree does not know it.</summary>
    public static string? GroupName(string? group, string? sub) => Find(group, sub) is ({ } g, _) ? GroupName(g) : null;

    /// <summary>The sub's name by codes, or null when the tree does not know it.</summary>
    public static string? SubName(string? group, string? sub) => Find(group, sub) is ({ } g, { } s) ? SubName(g, s) : null;

    public static string GroupNameOf(string code) => GroupName(code, null) ?? code;

    public static bool Knows(string? group, string? sub) => Find(group, sub).Sub is not null;

    /// <summary>"Group › Sub", or the group alone when there is no sub; null when the tree does not know them.</summary>
    public static string? Label(string? group, string? sub)
    {
        var (g, s) = Find(group, sub);
        if (g is null) return null;
        if (sub is null) return GroupName(g);
        return s is null ? null : GroupName(g) + " › " + SubName(g, s);
    }

    /// <summary>The session's outcomes in words: its categories, or else the single group and sub older servers send.</summary>
    public static List<string> Labels(IReadOnlyList<SessionCategoryDto>? categories, string? group, string? sub)
    {
        var pairs = categories is { Count: > 0 } ? categories.Select(c => (c.Group, c.Sub)) : [(group, sub)];
        return pairs.Where(p => p.Group is not null || p.Sub is not null)
            .Select(p => Label(p.Group, p.Sub) ?? string.Join(" › ", new[] { p.Group, p.Sub }.Where(x => x is not null)))
            .ToList();
    }

    /// <summary>The group names and the sub names for the two columns of an export.</summary>
    public static (string Group, string Sub) ExportNames(IReadOnlyList<SessionCategoryDto>? categories, string? group, string? sub)
    {
        var pairs = (categories is { Count: > 0 } ? categories.Select(c => (c.Group, c.Sub)) : [(group, sub)])
            .Where(p => p.Group is not null || p.Sub is not null).ToList();
        return (string.Join("، ", pairs.Select(p => GroupName(p.Group, p.Sub) ?? p.Group ?? "")),
            string.Join("، ", pairs.Select(p => SubName(p.Group, p.Sub) ?? p.Sub ?? "")));
    }

    /// <summary>Marks an entry that can no longer be chosen.</summary>
    public static string FilterLabel(string name, bool removed) => removed ? name + " (" + Loc.T("Outcome_Removed") + ")" : name;

    // The group by its code, or, when only the sub is known, the one group that has it; then the sub in it.
    private static (OutcomeGroupDto? Group, OutcomeSubDto? Sub) Find(string? group, string? sub)
    {
        var tree = Tree;
        var g = group is not null
            ? tree.FirstOrDefault(x => x.Code == group)
            : sub is null ? null : tree.Where(x => x.Subs.Any(s => s.Code == sub)).Take(2).ToList() is [var only] ? only : null;
        return (g, sub is null ? null : g?.Subs.FirstOrDefault(s => s.Code == sub));
    }
}
