using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.Services;

public class ExportTests
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    [Fact]
    public async Task TheWorkbookIsAZipExcelCanRead()
    {
        var path = Path.Combine(Path.GetTempPath(), "dorvavia-" + Guid.NewGuid().ToString("N") + ".xlsx");
        var when = new DateTime(2025, 3, 4, 5, 6, 0, DateTimeKind.Utc);
        var sessions = new ExportTable("Sessions: March [2025] and the rest of the year", "Who", "Minutes", "When", "Note")
            .Add("Sara", 42, when, "a\u0001b")
            .Add(null!, 1.5m, null!, "<&>");
        var again = new ExportTable("Sessions: March [2025] and the rest of the year", "Who");

        await TableExport.SaveAsync(path, sessions, again);

        using var zip = ZipFile.OpenRead(path);
        XDocument Part(string name) => XDocument.Load(zip.GetEntry(name)!.Open());
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.NotNull(zip.GetEntry("xl/styles.xml"));
        var names = Part("xl/workbook.xml").Descendants(Main + "sheet").Select(s => (string)s.Attribute("name")!).ToList();
        Assert.Equal(2, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(names, n => Assert.True(n.Length <= 31 && n.IndexOfAny(":[]".ToCharArray()) < 0, n));

        var cells = Part("xl/worksheets/sheet1.xml").Descendants(Main + "c")
            .ToDictionary(c => (string)c.Attribute("r")!, c => (Style: c.Attribute("s")?.Value, Text: c.Value));
        Assert.Equal(("1", "Who"), cells["A1"]);
        Assert.Equal((null, "42"), cells["B2"]);
        Assert.Equal("2", cells["C2"].Style);
        Assert.Equal(when.ToLocalTime().ToOADate(), double.Parse(cells["C2"].Text, System.Globalization.CultureInfo.InvariantCulture), 6);
        Assert.Equal("ab", cells["D2"].Text);
        Assert.Equal(("1.5", "<&>"), (cells["B3"].Text, cells["D3"].Text));
        Assert.False(cells.ContainsKey("A3"));
    }
}
