/*
 * Loads a whole .xls workbook into memory with NPOI and turns one sheet into a string DataTable,
 * or rewrites cells and saves the file in place. Both paths open the file through OpenWorkbook.
 * Reading formats each cell as its displayed text and names the columns from the header row or by
 * position. It then checks each row against an NCalc filter, with that row's cells bound as
 * parameters, and copies the picked columns. Writing parses a narrow UPDATE statement, finds the
 * rows whose WHERE cell matches by SameValue, and sets text or numeric values in them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NCalc;
using NCalc.Handlers;
using NPOI.HSSF.Record.Crypto;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace PRIDALIN.DBPatch
{
    /// <summary>
    /// Reads and writes the patch sheets (.xls). A sheet's columns are named by its header row, or
    /// by position as F1, F2, ... (F1 the first column).
    /// </summary>
    public static class SpreadSheets
    {
        #region "Read"
        /// <summary>
        /// Returns the rows of the sheet that pass the filter, or null when the file or the sheet
        /// cannot be read. Row headerRow names the columns; with hasHeader false it is returned too.
        /// The filter is a Jet-style condition on the columns (CInt, CDbl, IIf, IsNumeric, IsNull,
        /// >=, =, or), and columns (null for all) picks sheet columns by position, as F1, F2, ....
        /// The returned columns take the header row's names in order.
        /// </summary>
        public static DataTable RetrieveDataFromSpreadSheet(string path, string sheetName, string filter, string[] columns, int headerRow, string password, bool hasHeader)
        {
            HSSFWorkbook workbook;
            try
            {
                // NPOI keeps this password in a static setting, which later opens on the same
                // thread also use; an empty password becomes null so unencrypted files open
                // normally.
                Biff8EncryptionKey.CurrentUserPassword = string.IsNullOrEmpty(password) ? null : password;
                workbook = OpenWorkbook(path);
            }
            catch (Exception)
            {
                return null;
            }
            ISheet sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                return null;
            }
            // With the evaluator, formula cells give their computed result, formatted as Excel
            // shows it.
            DataFormatter formatter = new DataFormatter();
            IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            List<string[]> rows = new List<string[]>();
            // Rows above headerRow are skipped, so rows[0] is always the header row.
            for (int r = headerRow; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                // A missing row becomes an empty array and still counts as a row; LastCellNum is
                // -1 for a row with no cells, hence the Max with 0.
                string[] values = new string[row == null ? 0 : Math.Max((int)row.LastCellNum, 0)];
                for (int c = 0; c < values.Length; c++)
                {
                    ICell cell = row.GetCell(c);
                    string text = cell == null ? string.Empty : formatter.FormatCellValue(cell, evaluator);
                    // Blank text becomes null, which later turns into DBNull in the table and a
                    // null filter parameter.
                    values[c] = text.Length == 0 ? null : text;
                }
                rows.Add(values);
            }
            // Rows can differ in length, so the widest row sets how many columns get names.
            int width = rows.Count == 0 ? 0 : rows.Max(v => v.Length);
            string[] header = rows.Count == 0 ? new string[0] : rows[0];
            string[] names = new string[width];
            for (int c = 0; c < width; c++)
            {
                // Blank header cells and cells past the header's end take position names: a header
                // of "Code", blank, "Name" with width 4 gives Code, F2, Name, F4.
                names[c] = c < header.Length && header[c] != null ? header[c] : "F" + (c + 1);
            }
            // "F3" gives index 2, so columns {"F3","F1"} gives {2,0}; the table columns are then
            // named names[0] and names[1] and hold sheet columns 3 and 1.
            int[] picked = columns == null ? Enumerable.Range(0, width).ToArray() : columns.Select(f => int.Parse(f.Trim().Substring(1)) - 1).ToArray();

            DataTable table = new DataTable(sheetName);
            for (int k = 0; k < picked.Length; k++)
            {
                table.Columns.Add(k < names.Length ? names[k] : "F" + (k + 1), typeof(string));
            }
            // The expression is parsed once and reads this dictionary, which is refilled for each
            // row.
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Expression expression = null;
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // CINT rounds through double, so "3.7" gives 4. ISNUMERIC turns a null into empty
                // text, which gives false. ISNULL is true for blank cells.
                Dictionary<string, ExpressionFunction> functions = new Dictionary<string, ExpressionFunction>(StringComparer.OrdinalIgnoreCase)
                {
                    { "CINT", args => Convert.ToInt32(Convert.ToDouble(args.Evaluate(0), CultureInfo.InvariantCulture)) },
                    { "CDBL", args => Convert.ToDouble(args.Evaluate(0), CultureInfo.InvariantCulture) },
                    { "IIF", args => Convert.ToBoolean(args.Evaluate(0)) ? args.Evaluate(1) : args.Evaluate(2) },
                    { "ISNUMERIC", args => double.TryParse(Convert.ToString(args.Evaluate(0), CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double number) },
                    { "ISNULL", args => args.Evaluate(0) == null }
                };
                expression = new Expression(filter, new ExpressionContext(parameters, null, functions, null, null));
                // A blank cell is a null parameter, as Jet's Null.
                expression.Options = ExpressionOptions.AllowNullParameter | ExpressionOptions.CaseInsensitiveStringComparer;
            }
            // With hasHeader false, the header row also goes through the filter and into the
            // table.
            for (int r = hasHeader ? 1 : 0; r < rows.Count; r++)
            {
                string[] values = rows[r];
                if (expression != null)
                {
                    for (int c = 0; c < width; c++)
                    {
                        // Cells past a short row's end are set to null, so no value left over from
                        // the previous row stays in the shared dictionary.
                        object value = c < values.Length ? values[c] : null;
                        parameters["F" + (c + 1)] = value;
                        // Each cell can be referred to both by its position name and by its header
                        // name.
                        parameters[names[c]] = value;
                    }
                    // A null filter result converts to false, so the row is dropped.
                    if (!Convert.ToBoolean(expression.Evaluate()))
                    {
                        continue;
                    }
                }
                // A picked index outside the row, such as F9 on a five-cell row or F0 (index -1),
                // gives DBNull.
                table.Rows.Add(picked.Select(c => c >= 0 && c < values.Length ? (object)values[c] ?? DBNull.Value : DBNull.Value).ToArray());
            }
            return table;
        }
        #endregion

        #region "Write"
        /// <summary>
        /// Carries out "UPDATE [Sheet$] SET [Col] = 'text', [Col] = 1 WHERE [Col] = value" on the
        /// workbook, with the first row naming the columns, and saves the file.
        /// </summary>
        public static void UpdateCellValue(string path, string commandquery)
        {
            // For "UPDATE [Codes$] SET [Done] = 1 WHERE [Code] = 'A''B'" this gives sheet Codes,
            // set "[Done] = 1" and where "[Code] = 'A''B'"; the greedy SET part makes the last
            // WHERE the split point.
            Match command = Regex.Match(commandquery, @"UPDATE\s+\[(?<sheet>[^\]]+?)\$?\]\s+SET\s+(?<set>.*)\s+WHERE\s+(?<where>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A value is either quoted text with doubled quotes or a bare token that runs up to a
            // comma or whitespace.
            Regex assignment = new Regex(@"\[(?<col>[^\]]+)\]\s*=\s*(?:'(?<text>(?:[^']|'')*)'|(?<number>[^,\s]+))");
            HSSFWorkbook workbook = OpenWorkbook(path);
            ISheet sheet = workbook.GetSheet(command.Groups["sheet"].Value);
            DataFormatter formatter = new DataFormatter();
            IRow header = sheet.GetRow(0);
            // Columns are found by header text, ignoring case; a name that no header cell holds
            // makes First throw InvalidOperationException.
            Func<string, int> columnIndex = name => header.Cells.First(cell => string.Equals(formatter.FormatCellValue(cell), name, StringComparison.OrdinalIgnoreCase)).ColumnIndex;
            Match where = assignment.Match(command.Groups["where"].Value);
            int wherecolumn = columnIndex(where.Groups["col"].Value);
            // Quoted text is unescaped, so 'A''B' compares as A'B.
            string wherevalue = where.Groups["text"].Success ? where.Groups["text"].Value.Replace("''", "'") : where.Groups["number"].Value;
            // Row 0 is the header and is never updated.
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null || !SameValue(formatter.FormatCellValue(row.GetCell(wherecolumn)), wherevalue))
                {
                    continue;
                }
                // Every matching row gets all the assignments, not only the first match.
                foreach (Match set in assignment.Matches(command.Groups["set"].Value))
                {
                    int c = columnIndex(set.Groups["col"].Value);
                    // A cell that does not exist yet is created so it can hold the value.
                    ICell cell = row.GetCell(c) ?? row.CreateCell(c);
                    if (set.Groups["text"].Success)
                    {
                        cell.SetCellValue(set.Groups["text"].Value.Replace("''", "'"));
                    }
                    else
                    {
                        // Bare values are parsed as invariant doubles, so "1.5" works and a word
                        // throws FormatException.
                        cell.SetCellValue(double.Parse(set.Groups["number"].Value, CultureInfo.InvariantCulture));
                    }
                }
            }
            // The workbook is already fully in memory and the read stream closed, so the same path
            // can be truncated and rewritten.
            using (FileStream stream = File.Create(path))
            {
                workbook.Write(stream);
            }
        }

        private static HSSFWorkbook OpenWorkbook(string path)
        {
            // The HSSFWorkbook constructor reads the whole stream, so disposing the stream here
            // leaves the workbook usable.
            using (FileStream stream = File.OpenRead(path))
            {
                return new HSSFWorkbook(stream);
            }
        }

        /// <summary>
        /// Numbers compare as numbers, text without case.
        /// </summary>
        private static bool SameValue(string cellvalue, string value)
        {
            double left, right;
            // "1.0" and "1" compare equal as numbers; "abc" and "ABC" compare equal as text.
            if (double.TryParse(cellvalue, NumberStyles.Any, CultureInfo.InvariantCulture, out left) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out right))
            {
                return left == right;
            }
            return string.Equals(cellvalue, value, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
