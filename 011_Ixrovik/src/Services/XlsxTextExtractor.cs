/*
 * Converts an XLSX byte array into plain text with the Open XML SDK. Each sheet gets a "### Sheet
 * i/n: name" heading, a column-letter header and one line per row holding text, with cells joined
 * by CellSeparator. WorkbookContext is built once per workbook from the shared strings, cell
 * formats, custom number formats and the 1904 date flag. Its GetCellText turns each cell into text
 * for AppendSheetRows. Output length is checked after each row and each sheet; once it passes
 * maxCharacters, extraction stops and a truncation notice is added. An empty payload, a workbook
 * without sheets, or any exception yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Ixrovik.Services
{
    /// <summary>
    /// Server-side text projection for uploaded workbooks. Every sheet is rendered as rows under a
    /// column-letter header, keeping the positions of omitted blank cells within each row. Shared strings,
    /// inline strings, boolean cells, hyperlinks, and built-in/custom date formats are interpreted without
    /// exposing raw spreadsheet XML.
    /// </summary>
    public static class XlsxTextExtractor
    {
        /// <summary>
        /// Captures the leading letters of a reference, for example "AB" from "AB12".
        /// </summary>
        private static readonly Regex ColumnLettersRegex = new Regex(@"^[A-Za-z]+", RegexOptions.Compiled);
        /// <summary>
        /// This and the next two patterns let IsDateFormat strip quoted literals, bracketed
        /// sections such as colors or conditions, and backslash-escaped characters before looking
        /// for date letters.
        /// </summary>
        private static readonly Regex QuotedSectionRegex = new Regex("\"[^\"]*\"", RegexOptions.Compiled);
        private static readonly Regex BracketSectionRegex = new Regex(@"\[[^\]]*\]", RegexOptions.Compiled);
        private static readonly Regex EscapedCharRegex = new Regex(@"\\.", RegexOptions.Compiled);
        private static readonly Regex DateTokenRegex = new Regex(@"[ymdhsYMDHS]", RegexOptions.Compiled);
        /// <summary>
        /// Matches elapsed-time tokens such as [h] or [mm]. IsDateFormat tests it before bracket
        /// stripping, which would otherwise erase them.
        /// </summary>
        private static readonly Regex ElapsedTimeRegex = new Regex(@"\[(h+|m+|s+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Checked first, so a cell whose format id has no custom format code can still be treated
        /// as a date.
        /// </summary>
        private static readonly HashSet<uint> BuiltInDateFormatIds = new HashSet<uint>
        {
            14, 15, 16, 17, 18, 19, 20, 21, 22,
            27, 28, 29, 30, 31, 32, 33, 34, 35, 36,
            45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58
        };

        public const string CellSeparator = " | ";
        /// <summary>
        /// A soft limit: it is compared only after a whole row or sheet heading is appended, so
        /// output can run past it by that much before the notice.
        /// </summary>
        public const int DefaultMaxCharacters = 2000000;

        /// <summary>
        /// Extracts all worksheets from an XLSX package. Returns null when the payload is not a readable
        /// XLSX package, letting callers fall back to their existing file handling paths.
        /// </summary>
        public static string Extract(byte[] fileContent, int maxCharacters = DefaultMaxCharacters)
        {
            // An empty payload is reported the same way as an unreadable one, letting callers take
            // their fallback path.
            if (fileContent == null || fileContent.Length == 0)
                return null;

            try
            {
                // The stream is read-only and the package is opened without edit access, so the
                // caller's bytes are only read.
                using (MemoryStream stream = new MemoryStream(fileContent, false))
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(stream, false))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    // Any missing link in workbook, Sheets or sheet elements yields null, and the
                    // method returns null as for an unreadable file.
                    List<Sheet> sheetElements = workbookPart?.Workbook?.Sheets?.Elements<Sheet>().ToList();
                    if (sheetElements == null || sheetElements.Count == 0)
                        return null;

                    WorkbookContext workbookContext = new WorkbookContext(workbookPart);
                    StringBuilder output = new StringBuilder();
                    bool truncated = false;

                    for (int sheetIndex = 0; sheetIndex < sheetElements.Count; sheetIndex++)
                    {
                        Sheet sheet = sheetElements[sheetIndex];
                        if (sheetIndex > 0)
                            output.AppendLine();

                        // A blank sheet name is replaced by its 1-based position, e.g. the third
                        // sheet becomes "Sheet3". Names are normalized so embedded line breaks
                        // cannot split the heading.
                        string sheetName = string.IsNullOrWhiteSpace(sheet.Name?.Value) ? ("Sheet" + (sheetIndex + 1)) : sheet.Name.Value;
                        // Any state other than Visible, such as hidden or very hidden, is flagged,
                        // and the sheet's content is still extracted.
                        bool hiddenSheet = sheet.State != null && sheet.State.HasValue && sheet.State.Value != SheetStateValues.Visible;
                        output.Append("### Sheet ")
                            .Append(sheetIndex + 1)
                            .Append('/')
                            .Append(sheetElements.Count)
                            .Append(": ")
                            .Append(NormalizeCellText(sheetName));
                        if (hiddenSheet)
                            output.Append(" (hidden)");
                        output.AppendLine();

                        // A sheet with no relationship id, or whose part is not a WorksheetPart,
                        // prints "(empty sheet)" instead of rows.
                        WorksheetPart worksheetPart = sheet.Id != null && sheet.Id.HasValue
                            ? workbookPart.GetPartById(sheet.Id.Value) as WorksheetPart
                            : null;
                        if (worksheetPart == null)
                            output.AppendLine("(empty sheet)");
                        else
                            AppendSheetRows(output, worksheetPart, workbookContext, maxCharacters);

                        // AppendSheetRows returns as soon as a row crosses the limit; this check
                        // then stops the remaining sheets.
                        if (output.Length > maxCharacters)
                        {
                            truncated = true;
                            break;
                        }
                    }

                    if (truncated)
                    {
                        output.AppendLine();
                        // With the default limit the notice reads "2,000,000 characters", since N0
                        // with the invariant culture inserts comma group separators.
                        output.AppendLine("[Output truncated: workbook text exceeds " + maxCharacters.ToString("N0", CultureInfo.InvariantCulture) + " characters]");
                    }

                    return output.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works in two passes. The first collects each row's non-empty cells and the widest column
        /// over the sheet; the second writes the header and rows. The header spans the widest
        /// column, but each row writes separators only up to its own last cell. Trailing blanks are
        /// dropped while inner gaps keep their position, e.g. cells in A and C give "5 |  A-text |
        /// | C-text".
        /// </summary>
        private static void AppendSheetRows(
            StringBuilder output,
            WorksheetPart worksheetPart,
            WorkbookContext context,
            int maxCharacters)
        {
            Dictionary<string, string> hyperlinks = ReadHyperlinks(worksheetPart);
            SheetData sheetData = worksheetPart.Worksheet?.GetFirstChild<SheetData>();
            List<ExtractedRow> extractedRows = new List<ExtractedRow>();
            int maxColumn = 0;

            if (sheetData != null)
            {
                uint implicitRowIndex = 0;
                foreach (Row row in sheetData.Elements<Row>())
                {
                    // Rows without an explicit index continue from the previous one, so rows 3,
                    // unnumbered, unnumbered become 3, 4, 5.
                    uint rowIndex = row.RowIndex != null && row.RowIndex.HasValue ? row.RowIndex.Value : implicitRowIndex + 1;
                    implicitRowIndex = rowIndex;

                    SortedDictionary<int, string> cells = new SortedDictionary<int, string>();
                    int implicitColumn = 0;
                    foreach (Cell cell in row.Elements<Cell>())
                    {
                        // Cells without a parsable reference take the column after the previous
                        // cell, e.g. the cell after C5 becomes column 4.
                        int columnIndex = ParseColumnIndex(cell.CellReference?.Value);
                        if (columnIndex <= 0)
                            columnIndex = implicitColumn + 1;
                        implicitColumn = columnIndex;

                        string cellText = context.GetCellText(cell);
                        // Empty cells are neither stored nor counted toward the column width.
                        if (string.IsNullOrEmpty(cellText))
                            continue;

                        // The hyperlink key is the cell's own reference, or one rebuilt from its
                        // position, e.g. column 28 in row 7 gives "AB7".
                        string cellReference = cell.CellReference?.Value
                            ?? (ColumnIndexToLetters(columnIndex) + rowIndex.ToString(CultureInfo.InvariantCulture));
                        string target;
                        // The target is appended in angle brackets unless the cell text already
                        // contains it, ignoring case, so a cell showing its own URL is not
                        // doubled.
                        if (hyperlinks.TryGetValue(cellReference, out target) && !string.IsNullOrEmpty(target) && cellText.IndexOf(target, StringComparison.OrdinalIgnoreCase) < 0)
                            cellText = cellText + " <" + target + ">";

                        // If two cells resolve to the same column, the later one replaces the
                        // earlier.
                        cells[columnIndex] = cellText;
                    }

                    // Rows with no text are left out entirely, so printed row numbers can skip.
                    if (cells.Count == 0)
                        continue;

                    int rowMax = cells.Keys.Max();
                    if (rowMax > maxColumn)
                        maxColumn = rowMax;

                    extractedRows.Add(new ExtractedRow
                    {
                        RowIndex = rowIndex,
                        Cells = cells
                    });
                }
            }

            if (extractedRows.Count == 0)
            {
                output.AppendLine("(empty sheet)");
                return;
            }

            // Emit a compact A/B/C header once per sheet so cells can be referenced unambiguously.
            output.Append("Row");
            for (int columnIndex = 1; columnIndex <= maxColumn; columnIndex++)
                output.Append(CellSeparator).Append(ColumnIndexToLetters(columnIndex));
            output.AppendLine();

            foreach (ExtractedRow row in extractedRows)
            {
                // The first column carries the sheet's row number rather than the row's position
                // in the output.
                output.Append(row.RowIndex);
                int rowMax = row.Cells.Keys.Max();
                for (int columnIndex = 1; columnIndex <= rowMax; columnIndex++)
                {
                    output.Append(CellSeparator);
                    string cellText;
                    if (row.Cells.TryGetValue(columnIndex, out cellText))
                        output.Append(cellText);
                }
                output.AppendLine();

                // Stops mid-sheet; Extract sees the length and marks the output truncated.
                if (output.Length > maxCharacters)
                    return;
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from cell reference to link target. A range such as
        /// "A1:B3" is keyed by its first cell, so only that cell shows the link. Only links with a
        /// relationship id are resolved; a hyperlink without one gets no entry.
        /// </summary>
        private static Dictionary<string, string> ReadHyperlinks(WorksheetPart worksheetPart)
        {
            Dictionary<string, string> hyperlinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Hyperlinks hyperlinksElement = worksheetPart.Worksheet?.GetFirstChild<Hyperlinks>();
            if (hyperlinksElement == null)
                return hyperlinks;

            foreach (Hyperlink hyperlink in hyperlinksElement.Elements<Hyperlink>())
            {
                string reference = hyperlink.Reference?.Value;
                if (string.IsNullOrEmpty(reference))
                    continue;

                int colon = reference.IndexOf(':');
                if (colon > 0)
                    reference = reference.Substring(0, colon);

                string target = null;
                if (hyperlink.Id != null && hyperlink.Id.HasValue)
                    target = worksheetPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == hyperlink.Id.Value)?.Uri?.OriginalString;

                if (!string.IsNullOrEmpty(target))
                    hyperlinks[reference] = target;
            }

            return hyperlinks;
        }

        /// <summary>
        /// Reads the letters as a base-26 number whose digits run 1 to 26, e.g. "ab12" becomes
        /// "AB", which is 1*26+2 = 28. Returns 0 for null, empty or letterless input such as "12",
        /// which makes callers fall back to the implicit column.
        /// </summary>
        internal static int ParseColumnIndex(string cellReference)
        {
            if (string.IsNullOrEmpty(cellReference))
                return 0;

            Match columnMatch = ColumnLettersRegex.Match(cellReference);
            if (!columnMatch.Success)
                return 0;

            int columnIndex = 0;
            string columnLetters = columnMatch.Value.ToUpperInvariant();
            for (int i = 0; i < columnLetters.Length; i++)
            {
                char c = columnLetters[i];
                columnIndex = (columnIndex * 26) + (c - 'A' + 1);
            }

            return columnIndex;
        }

        /// <summary>
        /// Inverse of ParseColumnIndex: 28 gives remainder 1 ('B') and leaves 1, which gives
        /// remainder 0 ('A'), so "AB". Zero or negative input returns an empty string.
        /// </summary>
        internal static string ColumnIndexToLetters(int columnIndex)
        {
            string letters = string.Empty;
            while (columnIndex > 0)
            {
                int remainder = (columnIndex - 1) % 26;
                char letter = (char)('A' + remainder);
                letters = letter + letters;
                columnIndex = (columnIndex - 1) / 26;
            }
            return letters;
        }

        /// <summary>
        /// Collapses every whitespace run, including tabs and line breaks, into one space so each
        /// row stays on one output line. A space is emitted only before a following non-space
        /// character, so leading and trailing whitespace never appear, e.g. "  a\n\n b " becomes "a
        /// b".
        /// </summary>
        internal static string NormalizeCellText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            StringBuilder normalized = new StringBuilder(text.Length);
            bool previousWasWhitespace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    previousWasWhitespace = normalized.Length > 0;
                    continue;
                }

                if (previousWasWhitespace)
                {
                    normalized.Append(' ');
                    previousWasWhitespace = false;
                }
                normalized.Append(c);
            }

            return normalized.ToString().Trim();
        }

        /// <summary>
        /// Decides in order: a built-in date id gives true, a missing code false, an elapsed-time
        /// token true. Otherwise literals are stripped, a remaining "General" gives false, and any
        /// y, m, d, h or s letter gives true. For example "[Red]dd/mm" reduces to "dd/mm" (true),
        /// and "0.00 \"days\"" reduces to "0.00 " (false).
        /// </summary>
        internal static bool IsDateFormat(uint numberFormatId, string formatCode)
        {
            if (BuiltInDateFormatIds.Contains(numberFormatId))
                return true;
            if (string.IsNullOrEmpty(formatCode))
                return false;
            if (ElapsedTimeRegex.IsMatch(formatCode))
                return true;

            string withoutLiterals = QuotedSectionRegex.Replace(formatCode, string.Empty);
            withoutLiterals = BracketSectionRegex.Replace(withoutLiterals, string.Empty);
            withoutLiterals = EscapedCharRegex.Replace(withoutLiterals, string.Empty);
            if (withoutLiterals.IndexOf("General", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return DateTokenRegex.IsMatch(withoutLiterals);
        }

        internal static string FormatDate(double serial, bool date1904)
        {
            // Adding 1462 days converts a 1904-system serial to the 1900 system before it is
            // converted.
            if (date1904)
                serial += 1462.0;
            // Values outside [1, 2958466) are printed as plain numbers with 15 significant digits
            // instead of being passed to DateTime.FromOADate.
            if (serial < 1 || serial >= 2958466)
                return serial.ToString("G15", CultureInfo.InvariantCulture);

            DateTime date = DateTime.FromOADate(serial);
            // Any fractional part above the tolerance adds the time, e.g. a serial ending in .5
            // prints with 12:00:00, while whole serials print the date only.
            if (Math.Abs(serial - Math.Floor(serial)) > 0.000000001)
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only the time of day, e.g. 0.75 gives "18:00:00"; GetCellText calls it only for
        /// serials in [0, 1).
        /// </summary>
        internal static string FormatTime(double serial)
        {
            DateTime date = DateTime.FromOADate(serial);
            return date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Normalizes raw numeric spreadsheet values to 15 significant digits so trailing floating-point
        /// artifacts do not leak into the text representation.
        /// </summary>
        internal static string FormatNumber(string rawValue)
        {
            double numericValue;
            // For example "0.30000000000000004" becomes "0.3"; text that does not parse as a
            // number is returned unchanged.
            if (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue))
                return numericValue.ToString("G15", CultureInfo.InvariantCulture);
            return rawValue;
        }

        /// <summary>
        /// Cells are kept sorted by column so the highest key gives the row's width and output runs
        /// left to right.
        /// </summary>
        private sealed class ExtractedRow
        {
            public uint RowIndex { get; set; }
            public SortedDictionary<int, string> Cells { get; set; }
        }

        /// <summary>
        /// Built once per Extract call so every cell reads its shared strings, styles and number
        /// formats through index or key lookups.
        /// </summary>
        private sealed class WorkbookContext
        {
            /// <summary>
            /// Positions match the shared string table, since shared-string cells store a number
            /// that indexes it.
            /// </summary>
            private readonly List<string> _sharedStrings;
            /// <summary>
            /// Indexed by a cell's StyleIndex.
            /// </summary>
            private readonly List<CellFormat> _cellFormats;
            /// <summary>
            /// Holds only custom formats from the stylesheet, so a built-in id has no entry here
            /// and its format code is null.
            /// </summary>
            private readonly Dictionary<uint, string> _numberFormats;
            private readonly bool _date1904;

            public WorkbookContext(WorkbookPart workbookPart)
            {
                _sharedStrings = new List<string>();
                SharedStringTable sharedStringTable = workbookPart.SharedStringTablePart?.SharedStringTable;
                if (sharedStringTable != null)
                {
                    // Each item is flattened to plain text, dropping rich-text formatting.
                    foreach (SharedStringItem item in sharedStringTable.Elements<SharedStringItem>())
                        _sharedStrings.Add(GetRichText(item));
                }

                _cellFormats = new List<CellFormat>();
                _numberFormats = new Dictionary<uint, string>();
                Stylesheet stylesheet = workbookPart.WorkbookStylesPart?.Stylesheet;
                if (stylesheet != null)
                {
                    if (stylesheet.CellFormats != null)
                        _cellFormats.AddRange(stylesheet.CellFormats.Elements<CellFormat>());

                    if (stylesheet.NumberingFormats != null)
                    {
                        foreach (NumberingFormat numberingFormat in stylesheet.NumberingFormats.Elements<NumberingFormat>())
                        {
                            if (numberingFormat.NumberFormatId != null && numberingFormat.NumberFormatId.HasValue && numberingFormat.FormatCode != null)
                                _numberFormats[numberingFormat.NumberFormatId.Value] = numberingFormat.FormatCode.Value;
                        }
                    }
                }

                WorkbookProperties properties = workbookPart.Workbook?.WorkbookProperties;
                // False unless the workbook explicitly sets the 1904 flag to true.
                _date1904 = properties?.Date1904 != null && properties.Date1904.HasValue && properties.Date1904.Value;
            }

            public string GetCellText(Cell cell)
            {
                if (cell == null)
                    return string.Empty;

                string value = cell.CellValue?.Text;
                // A cell without a data type is treated as a number, which is the path that can
                // turn it into a date.
                CellValues dataType = cell.DataType != null && cell.DataType.HasValue
                    ? cell.DataType.Value
                    : CellValues.Number;

                if (dataType == CellValues.SharedString)
                {
                    int index;
                    // A non-numeric or out-of-range index gives empty text, so AppendSheetRows
                    // skips the cell.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                        && index >= 0 && index < _sharedStrings.Count)
                        return NormalizeCellText(_sharedStrings[index]);
                    return string.Empty;
                }
                if (dataType == CellValues.InlineString)
                    return NormalizeCellText(GetRichText(cell.InlineString));
                // Formula string results and error values such as #DIV/0! are shown as stored.
                if (dataType == CellValues.String || dataType == CellValues.Error)
                    return NormalizeCellText(value);
                if (dataType == CellValues.Boolean)
                {
                    // Booleans are stored as "1" or "0"; any other stored value is passed through
                    // normalized.
                    if (value == "1")
                        return "TRUE";
                    if (value == "0")
                        return "FALSE";
                    return NormalizeCellText(value);
                }
                if (dataType == CellValues.Date)
                    return NormalizeCellText(value);

                // Dates may be stored as plain numeric cells with a date number format rather than the
                // legacy CellValues.Date type. Convert only then, leaving other numbers as normalized values.
                if (string.IsNullOrEmpty(value))
                    return string.Empty;
                uint numberFormatId;
                string formatCode;
                double serial;
                if (TryGetNumberFormat(cell, out numberFormatId, out formatCode)
                    && IsDateFormat(numberFormatId, formatCode)
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out serial))
                {
                    // A serial in [0, 1) with a date format and no elapsed token prints as a time,
                    // e.g. 0.5 with "h:mm" gives "12:00:00". With "[h]:mm" the same value goes to
                    // FormatDate, which prints it as a number because it is below 1.
                    bool elapsedTime = serial >= 0
                        && serial < 1
                        && !ElapsedTimeRegex.IsMatch(formatCode ?? string.Empty);
                    return elapsedTime ? FormatTime(serial) : FormatDate(serial, _date1904);
                }

                return FormatNumber(value);
            }

            /// <summary>
            /// Returns true whenever the cell's style has a number format id, even with no custom
            /// code. formatCode then stays null and IsDateFormat relies on the built-in id set. The
            /// unchecked cast turns StyleIndex values above int.MaxValue negative, and the range
            /// test rejects them.
            /// </summary>
            private bool TryGetNumberFormat(Cell cell, out uint numberFormatId, out string formatCode)
            {
                numberFormatId = 0;
                formatCode = null;
                if (cell.StyleIndex == null || !cell.StyleIndex.HasValue)
                    return false;

                int styleIndex = (int)cell.StyleIndex.Value;
                if (styleIndex < 0 || styleIndex >= _cellFormats.Count)
                    return false;

                CellFormat cellFormat = _cellFormats[styleIndex];
                if (cellFormat?.NumberFormatId == null || !cellFormat.NumberFormatId.HasValue)
                    return false;

                numberFormatId = cellFormat.NumberFormatId.Value;
                _numberFormats.TryGetValue(numberFormatId, out formatCode);
                return true;
            }

            /// <summary>
            /// Used for both shared string items and inline strings. A plain text child wins;
            /// otherwise the text of every run is joined in order.
            /// </summary>
            private static string GetRichText(RstType item)
            {
                if (item == null)
                    return string.Empty;

                if (item.Text != null)
                    return item.Text.Text ?? string.Empty;

                StringBuilder builder = new StringBuilder();
                foreach (Run run in item.Elements<Run>())
                {
                    if (run.Text != null)
                        builder.Append(run.Text.Text);
                }

                return builder.ToString();
            }
        }
    }
}
