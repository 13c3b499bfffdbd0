using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Services;

// Without the strings dictionary, Loc gives the key back: that is the name a code falls back to.
public class OutcomeCatalogTests
{
    private static readonly OutcomeCategoriesDto Server = new(
    [
        new OutcomeGroupDto("install", "Setup", [new OutcomeSubDto("update", "New version"), new OutcomeSubDto("license", null, Removed: true)]),
        new OutcomeGroupDto("old", "Old", [new OutcomeSubDto("x", "X")], Removed: true),
    ], IsDefault: false, CanEdit: true);

    [Fact]
    public void NamesComeFromTheServersTreeElseFromTheBuiltInOne()
    {
        using var api = new ApiClient("http://127.0.0.1:1");
        OutcomeCatalog.EndSession(api);
        Assert.Equal("OutcomeGroup_network › OutcomeSub_network_internet", OutcomeCatalog.Label("network", "internet"));

        using var signedIn = new ApiClient("http://127.0.0.1:2");
        Assert.True(OutcomeCatalog.Apply(signedIn, Server));

        Assert.True(OutcomeCatalog.CanEdit);
        Assert.Equal("Setup › New version", OutcomeCatalog.Label("install", "update"));
        Assert.Equal("OutcomeSub_install_license", OutcomeCatalog.SubName("install", "license"));
        Assert.Equal("Setup", OutcomeCatalog.Label("install", null));
        Assert.Null(OutcomeCatalog.Label("network", "internet"));
        Assert.False(OutcomeCatalog.Knows("install", "nope"));
        Assert.Equal("Old", OutcomeCatalog.GroupName(null, "x"));   // a sub alone finds its group
        Assert.Equal(["install"], OutcomeCatalog.Offered().Select(g => g.Code));
        Assert.Equal(["update"], OutcomeCatalog.Offered()[0].Subs.Select(s => s.Code));
        Assert.Equal(2, OutcomeCatalog.Everything().Count);
        Assert.Equal(["Setup › New version", "zz › 1"],
            OutcomeCatalog.Labels([new SessionCategoryDto("install", "update"), new SessionCategoryDto("zz", "1")], "old", "x"));
        Assert.Equal(["Old › X"], OutcomeCatalog.Labels(null, "old", "x"));
        Assert.Equal(("Setup، zz", "New version، 1"),
            OutcomeCatalog.ExportNames([new SessionCategoryDto("install", "update"), new SessionCategoryDto("zz", "1")], null, null));
    }

    [Fact]
    public void SignOutForgetsTheTreeAndItsLateReplies()
    {
        using var first = new ApiClient("http://127.0.0.1:3");
        using var second = new ApiClient("http://127.0.0.1:4");
        OutcomeCatalog.Apply(first, Server);

        OutcomeCatalog.EndSession(first);

        Assert.False(OutcomeCatalog.CanEdit);
        Assert.Equal("OutcomeGroup_install", OutcomeCatalog.GroupNameOf("install"));
        Assert.False(OutcomeCatalog.Apply(first, Server));
        Assert.True(OutcomeCatalog.Apply(second, Server));
        OutcomeCatalog.EndSession(first);
        Assert.Equal("Setup", OutcomeCatalog.GroupNameOf("install"));
        OutcomeCatalog.EndSession(second);
    }
}
