using System.Collections.Generic;
using DorvaVia.Client.Services;

namespace DorvaVia.Client.Dialogs;

/// <summary>یک زیرمجموعه در حال ویرایش.</summary>
internal sealed class SubEdit
{
    public string? Name { get; set; }
    public string Code { get; init; } = "";
}

/// <summary>یک دسته در حال ویرایش، با زیرمجموعه‌هایش.</summary>
internal sealed class GroupEdit
{
    public string? Name { get; set; }

    /// <summary>
    /// With no custom name, the title is the localized key built from Code, e.g. Code "a" gives
    /// "OutcomeGroup_a".
    /// </summary>
    public string Title => Name ?? Loc.T("OutcomeGroup_" + Code);

    /// <summary>
    /// The sub key holds both codes, e.g. group "a" and sub "b" give "OutcomeSub_a_b".
    /// </summary>
    public string SubTitle(SubEdit s) => s.Name ?? Loc.T("OutcomeSub_" + Code + "_" + s.Code);

    public string Code { get; init; } = "";
    public List<SubEdit> Subs { get; init; } = new();
}

/// <summary>یک ردیف دسته در فهرست.</summary>
internal sealed record GroupRow(GroupEdit Item, string Title, string CountText, bool IsSelected);
