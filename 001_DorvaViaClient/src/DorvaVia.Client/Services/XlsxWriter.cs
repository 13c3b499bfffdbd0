/*
 * Packs a list of tables into an Excel workbook, which is a zip of XML parts. Sheet names are
 * cleaned and made unique first, and that list drives every part that counts sheets. Write then
 * lays down the content types, the package and workbook relationships, the styles and the
 * workbook's sheet list, and finally one worksheet part per table. Sheet i is always
 * `sheet{i+1}.xml` with relationship `rId{i+1}`. Each worksheet writes its header row and then the
 * data rows. Every cell's XML type and style are chosen from the runtime type of its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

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
        /// <summary>
        /// The header list is kept as passed, not copied. Rows starts empty and is filled through
        /// Add.
        /// </summary>
        public ExportTable(string sheet, IReadOnlyList<string> headers)
        {
            Sheet = sheet;
            Headers = headers;
            Rows = new List<object[]>();
        }

        /// <summary>
        /// The cast sends the call to the list constructor instead of letting it bind back to this
        /// params overload.
        /// </summary>
        public ExportTable(string sheet, params string[] headers)
            : this(sheet, (IReadOnlyList<string>)headers)
        {
        }

        public string Sheet { get; }
        public IReadOnlyList<string> Headers { get; }
        public List<object[]> Rows { get; }

        /// <summary>
        /// Stores the array itself. Rows need not match the header count, because WriteRow writes
        /// whatever cells a row holds. Returning the table lets calls chain.
        /// </summary>
        public ExportTable Add(params object[] cells)
        {
            Rows.Add(cells);
            return this;
        }
    }

    /// <summary>
    /// Writes sheets as an Excel workbook (Office Open XML): text, numbers, and dates that Excel shows as dates.
    /// </summary>
    public static class XlsxWriter
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Longer text is cut to this length in WriteRow, after invalid characters have been
        /// removed.
        /// </summary>
        private const int MaxCellText = 32767;   // Excel's limit for one cell

        /// <summary>
        /// leaveOpen keeps the caller's stream usable after the archive is disposed. In Create mode
        /// a ZipArchive lets only one entry be open at a time, so each part below is written and
        /// closed before the next CreateEntry.
        /// </summary>
        public static void Write(Stream output, IReadOnlyList<ExportTable> sheets)
        {
            var names = SheetNames(sheets);
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

            Entry(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                + string.Concat(names.Select((_, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" "
                    + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                + "</Types>");
            Entry(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                + "</Relationships>");
            // Worksheets take rId1..rIdN and styles takes the next id. With three sheets, styles
            // is rId4. The workbook's r:id values below must use the same numbering.
            Entry(zip, "xl/_rels/workbook.xml.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(names.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" "
                    + $"Type=\"{Relationships}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))
                + $"<Relationship Id=\"rId{names.Count + 1}\" Type=\"{Relationships}/styles\" Target=\"styles.xml\"/>"
                + "</Relationships>");
            // Styles: 0 plain, 1 bold (headers), 2 date and time.
            Entry(zip, "xl/styles.xml",
                $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"{Main}\">"
                + "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd hh:mm\"/></numFmts>"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>"
                + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");

            // Scoped so the workbook entry is closed before the worksheet entries are created.
            using (var xml = Xml(zip, "xl/workbook.xml"))
            {
                xml.WriteStartElement("workbook", Main);
                xml.WriteAttributeString("xmlns", "r", null, Relationships);
                xml.WriteStartElement("sheets", Main);
                for (var i = 0; i < names.Count; i++)
                {
                    xml.WriteStartElement("sheet", Main);
                    xml.WriteAttributeString("name", names[i]);
                    xml.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                    // The r:id attribute, in the relationships namespace, ties this sheet to
                    // `worksheets/sheet{i+1}.xml` through workbook.xml.rels.
                    xml.WriteAttributeString("id", Relationships, "rId" + (i + 1).ToString(CultureInfo.InvariantCulture));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            // sheets.Count equals names.Count, because SheetNames adds exactly one name per table.
            for (var i = 0; i < sheets.Count; i++)
            {
                using var xml = Xml(zip, $"xl/worksheets/sheet{i + 1}.xml");
                WriteSheet(xml, sheets[i]);
            }
        }

        /// <summary>
        /// The frozen pane splits after one row and starts the scrolling part at A2, so row 1 stays
        /// visible.
        /// </summary>
        private static void WriteSheet(XmlWriter xml, ExportTable table)
        {
            xml.WriteStartElement("worksheet", Main);
            // Right to left, as the program reads, with the header row kept in view.
            xml.WriteStartElement("sheetViews", Main);
            xml.WriteStartElement("sheetView", Main);
            xml.WriteAttributeString("rightToLeft", "1");
            xml.WriteAttributeString("workbookViewId", "0");
            xml.WriteStartElement("pane", Main);
            xml.WriteAttributeString("ySplit", "1");
            xml.WriteAttributeString("topLeftCell", "A2");
            xml.WriteAttributeString("activePane", "bottomLeft");
            xml.WriteAttributeString("state", "frozen");
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();

            xml.WriteStartElement("sheetData", Main);
            // Headers fill row 1, so data row index 0 becomes sheet row 2.
            WriteRow(xml, 1, table.Headers.Cast<object?>().ToArray(), header: true);
            for (var r = 0; r < table.Rows.Count; r++)
                WriteRow(xml, r + 2, table.Rows[r], header: false);
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        /// <summary>
        /// Each cell carries its own reference, like `C5`. A skipped null, NaN or infinite value
        /// therefore leaves an empty cell instead of shifting later cells left. For example, {1,
        /// null, "x"} in row 3 writes A3 and C3.
        /// </summary>
        private static void WriteRow(XmlWriter xml, int row, object?[] cells, bool header)
        {
            xml.WriteStartElement("row", Main);
            xml.WriteAttributeString("r", row.ToString(CultureInfo.InvariantCulture));
            for (var c = 0; c < cells.Length; c++)
            {
                var value = cells[c];
                if (value is null || value is double d && (double.IsNaN(d) || double.IsInfinity(d))
                    || value is float f && (float.IsNaN(f) || float.IsInfinity(f))) continue;
                xml.WriteStartElement("c", Main);
                xml.WriteAttributeString("r", Column(c) + row.ToString(CultureInfo.InvariantCulture));
                switch (value)
                {
                    case DateTime time:
                        xml.WriteAttributeString("s", "2");
                        // Only UTC values are converted to local time. Local and Unspecified
                        // values are used as they are. Style 2 applies number format 164, so Excel
                        // shows a date and time instead of a serial number.
                        Number(xml, (time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time).ToOADate());
                        break;
                    case bool flag:
                        xml.WriteAttributeString("t", "b");
                        xml.WriteElementString("v", Main, flag ? "1" : "0");
                        break;
                    // bool is matched in its own case above, so it is written as a boolean, not as
                    // 0/1 through this numeric case.
                    case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                        Number(xml, value);
                        break;
                    default:
                        // Anything else, enums included, becomes inline text through its
                        // invariant-culture string. A null conversion becomes empty text. Only
                        // header text gets the bold style 1.
                        var text = Clean(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                        xml.WriteAttributeString("t", "inlineStr");
                        if (header) xml.WriteAttributeString("s", "1");
                        xml.WriteStartElement("is", Main);
                        xml.WriteStartElement("t", Main);
                        // xml:space="preserve" keeps leading and trailing spaces that XML would
                        // otherwise let a reader drop.
                        xml.WriteAttributeString("xml", "space", null, "preserve");
                        xml.WriteString(text.Length > MaxCellText ? text.Substring(0, MaxCellText) : text);
                        xml.WriteEndElement();
                        xml.WriteEndElement();
                        break;
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        /// <summary>
        /// float and double go through the "R" format so the stored text reads back as the same
        /// value. Every other type uses its invariant string, so decimal separators are always
        /// dots.
        /// </summary>
        private static void Number(XmlWriter xml, object value)
            => xml.WriteElementString("v", Main, value is double or float
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture));

        // A, B, ..., Z, AA, AB, ...
        private static string Column(int index)
        {
            // This is bijective base 26 over a 1-based index. Index 27 becomes 28: (27 % 26) gives
            // 'B', then (27 / 26) = 1 gives 'A', so the result is "AB".
            var name = "";
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        // Characters XML cannot carry at all are left out.
        private static string Clean(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    builder.Append(ch).Append(text[++i]);
                else if (ch is '\t' or '\n' or '\r' || ch >= ' ' && !char.IsSurrogate(ch) && ch is not ('\uFFFE' or '\uFFFF'))
                    builder.Append(ch);
            }
            return builder.ToString();
        }

        // Excel wants tab names unique, at most 31 characters, without : \ / ? * [ ].
        private static List<string> SheetNames(IReadOnlyList<ExportTable> sheets)
        {
            var names = new List<string>();
            for (var i = 0; i < sheets.Count; i++)
            {
                // Forbidden characters become spaces. Then surrounding spaces are trimmed,
                // followed by apostrophes, which Excel rejects at either end of a tab name.
                var name = new string(Clean(sheets[i].Sheet).Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? ' ' : ch).ToArray()).Trim().Trim('\'');
                // An empty name falls back to the table's position. The third table becomes
                // "Sheet3" even if the earlier tables have names.
                if (name.Length == 0) name = "Sheet" + (i + 1).ToString(CultureInfo.InvariantCulture);
                if (name.Length > 31) name = name.Substring(0, 31);
                var unique = name;
                // Duplicates are compared ignoring case. The base is shortened so the numbered
                // form still fits in 31 characters. Two tables named "Week" give "Week" and "Week
                // (2)". A duplicated 31-character name becomes its first 27 characters plus "
                // (2)".
                for (var n = 2; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
                {
                    var suffix = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                    unique = name.Substring(0, Math.Min(name.Length, 31 - suffix.Length)) + suffix;
                }
                names.Add(unique);
            }
            return names;
        }

        private static void Entry(ZipArchive zip, string path, string text)
        {
            // Writes UTF-8 without a byte order mark. Disposing the writer closes the entry
            // stream, which frees the archive for the next entry.
            using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        /// <summary>
        /// CloseOutput makes disposing the returned writer close the entry too. Callers must
        /// dispose it before the next part is created.
        /// </summary>
        private static XmlWriter Xml(ZipArchive zip, string path)
            => XmlWriter.Create(zip.CreateEntry(path).Open(),
                new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
    }
}
