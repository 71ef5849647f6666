/*
 * Calls the spreadsheet helper directly on a DBPatchUpdates.xls sheet that the constructor builds.
 * One mode names columns from the header row and filters on [Version]. The other reads the header
 * row as data and addresses cells by position. The last test writes cells through an UPDATE
 * statement and reads the sheet back.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace PRIDALIN.DBPatch.Tests
{
    public class SpreadSheetsTests : FormDriver
    {
        private readonly string path = Beside("DBPatchUpdates.xls");

        public SpreadSheetsTests()
        {
            // Row 2 has a null version and row 4 an empty one, and row 4's twenty-second value "3"
            // lands in column F22 for the positional filter.
            Sheet(this.path,
                new object[] { 1, 1, null, "dbo" },
                new object[] { 2, null, null, "dbo" },
                new object[] { 3, 2, "x", "hr" },
                new object[] { 4, "", null, "hr", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "3" });
        }

        [Fact]
        public void VersionFilter_KeepsRowsAtOrAboveTheVersion_BlankAsZero()
        {
            // IIF/ISNULL counts a missing version as 0, so with ">= 2" only row 3 (version 2)
            // passes; rows 2 and 4 fall below.
            DataTable table = SpreadSheets.RetrieveDataFromSpreadSheet(this.path, "DBPatchUpdate", " CDBL(IIF(ISNULL([Version]),0,[Version])) >= 2", null, 0, string.Empty, true);
            Assert.Equal(new[] { "3" }, table.Rows.Cast<DataRow>().Select(r => r["DBPatchID"]));
            // With the last argument true, column names come from the header and equal
            // FormDriver.Header.
            Assert.Equal(FormDriver.Header, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            table = SpreadSheets.RetrieveDataFromSpreadSheet(this.path, "DBPatchUpdate", " CDBL(IIF(ISNULL([Version]),0,[Version])) >= 1", null, 0, string.Empty, true);
            Assert.Equal(new[] { "1", "3" }, table.Rows.Cast<DataRow>().Select(r => r["DBPatchID"]));
            // A missing file or an absent sheet name gives null instead of throwing.
            Assert.Null(SpreadSheets.RetrieveDataFromSpreadSheet(Beside("missing.xls"), "DBPatchUpdate", string.Empty, null, 0, string.Empty, true));
            Assert.Null(SpreadSheets.RetrieveDataFromSpreadSheet(this.path, "Other", string.Empty, null, 0, string.Empty, true));
        }

        [Fact]
        public void PositionFilter_ReadsTheHeaderRowToo_AndNamesColumnsByHeaderOrder()
        {
            // Twenty positional names: F1 to F19, then F22, skipping F20 and F21.
            string[] columns = { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F13", "F14", "F15", "F16", "F17", "F18", "F19", "F22" };
            // ISNUMERIC turns the header text "Version" and blank cells into 0, so row 3 passes on
            // F2 = 2 and row 4 only through F22 = '3'.
            DataTable table = SpreadSheets.RetrieveDataFromSpreadSheet(this.path, "DBPatchUpdate", " CInt(IIF( ISNUMERIC(F2),F2, 0)) >= 2 or F22 = '3'", columns, 0, string.Empty, false);
            Assert.Equal(new[] { "3", "4" }, table.Rows.Cast<DataRow>().Select(r => r["DBPatchID"]));
            // The twentieth selected column, F22, takes the twentieth header name, "Update Date "
            // with its trailing space.
            Assert.Equal("Update Date ", table.Columns[19].ColumnName);
            Assert.Equal("3", table.Rows[1]["Update Date "]);

            table = SpreadSheets.RetrieveDataFromSpreadSheet(this.path, "DBPatchUpdate", string.Empty, columns, 0, string.Empty, false);
            // With no filter, the header row comes back as the first data row, so its DBPatchID
            // cell holds the header text.
            Assert.Equal(new[] { "DBPatchID", "1", "2", "3", "4" }, table.Rows.Cast<DataRow>().Select(r => r["DBPatchID"]));
        }

        [Fact]
        public void UpdateCellValue_WritesTheMatchingRow_WithQuotesUndoubled()
        {
            // The doubled quote in the SQL literal is stored as one quote, and only the DBPatchID
            // 3 row matches the WHERE.
            SpreadSheets.UpdateCellValue(this.path, "UPDATE [DBPatchUpdate$]  SET [Update Date ] = '1/2/2026 3:04:05 PM', [Status] = 'View: it''s done',[Update Status] = 1  WHERE [DBPatchID] = 3");
            var rows = ReadSheet(this.path);
            Assert.Equal("View: it's done", rows[2]["Status"]);
            Assert.Equal("1/2/2026 3:04:05 PM", rows[2]["Update Date "]);
            Assert.Equal("1", rows[2]["Update Status"]);
            // The row with DBPatchID 2 is left blank, showing the update touched one row only.
            Assert.Equal(string.Empty, rows[1]["Status"]);
        }
    }
}
