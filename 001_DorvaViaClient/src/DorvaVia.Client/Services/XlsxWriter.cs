using System.Collections.Generic;
using System.IO.Compression;

namespace DorvaVia.Client.Services
{
    /// <summary>
    /// One sheet of a workbook, described as data rather than as styling code.
    ///
    /// <para>
    /// <c>Sheet</c> is what the workbook tab is named, so it should be the localised word for the
    /// period and not the program's internal name for it. It has no default, so a forgotten sheet
    /// name cannot pass for a correct one.
    /// </para>
    /// </summary>
    public sealed class ExportTable
    {
        public ExportTable(string sheet, IReadOnlyList<string> headers)
        {
            Sheet = sheet;
            Headers = headers;
            Rows = new List<object[]>();
        }

        public string Sheet { get; }
        public IReadOnlyList<string> Headers { get; }
        public List<object[]> Rows { get; }

        public ExportTable Add(params object[] cells)
        {
            Rows.Add(cells);
            return this;
        }
    }
}
