using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

namespace PRIDALIN.DBPatch.Tests
{
    public class SpreadsheetPatchTests : FormDriver
    {
        private readonly TdsServer server;
        /// <summary>
        /// Typed into txtStart before connecting; tests change it to "2" only together with
        /// Database.IsTest.
        /// </summary>
        private string start = "0";

        public SpreadsheetPatchTests()
        {
            this.server = Server("HR_A", "HR_B");
            Write("Script/Table/Emp.pridalin", "CREATE TABLE dbo.Emp (Id int)");
            Write("Script/StoredProcedure/spEmp.pridalin", "CREATE PROCEDURE dbo.spEmp AS SELECT 1");
            // Row 1 (version 1) names table Emp, row 2 (version 1, schema hr) holds "Emp|Age|int",
            // which becomes EXEC DBO.ADDCOLUMN 'Emp','Age','int','hr', and row 3 (version 2) names
            // spEmp.
            Sheet(Beside("DBPatchUpdates.xls"),
                new object[] { 1, 1, null, "dbo", "Emp" },
                new object[] { 2, 1, null, "hr", null, null, "Emp|Age|int" },
                new object[] { 3, 2, null, "dbo", null, null, null, null, null, null, null, "spEmp" });
        }

        [Fact]
        public void Update_RunsGenerateScriptThenTheSheetInOneTransaction_OnEachTickedDatabase()
        {
            using (frmDatabasePatch form = Update("HR_A", "HR_B"))
            {
                foreach (string database in new[] { "HR_A", "HR_B" })
                {
                    List<string> log = Log(database);
                    // Each fragment maps to the index of its first log line; the array must
                    // already be ascending, so the version table exists before BEGIN TRANSACTION
                    // and COMMIT follows all three scripts.
                    int[] order = new[] { "CREATE TABLE admin.DBVersionUpdate", "BEGIN TRANSACTION", "QUOTENAME(@schema)", "CREATE TABLE dbo.Emp", "EXEC DBO.ADDCOLUMN 'Emp','Age','int','hr'", "CREATE PROCEDURE dbo.spEmp", "COMMIT" }.Select(text => log.FindIndex(l => l.Contains(text))).ToArray();
                    Assert.Equal(order.OrderBy(i => i), order);
                    // An index of -1 means the fragment never ran.
                    Assert.DoesNotContain(-1, order);
                    // One version row per database carrying 2, the highest version in the sheet.
                    Dictionary<string, object> version = Assert.Single(this.server.Engine.Rows(database, "admin.DBVersionUpdate"));
                    Assert.Equal(2, version["VersionNo"]);
                    Assert.Equal("databasepatch", version["Mode"]);
                    // Three patch log rows, one per sheet row.
                    Assert.Equal(3, this.server.Engine.Rows(database, "admin.DBPatchLog").Count);
                }
                // Both databases share the one sheet, so it ends with one status per row in sheet
                // order.
                Assert.Equal(new[] { "Create Table: Success", "AddColumn: Success", "Stored Procedure: Success" }, ReadSheet(Beside("DBPatchUpdates.xls")).Select(r => r["Status"]));
                Assert.All(ReadSheet(Beside("DBPatchUpdates.xls")), r => Assert.NotEmpty(r["Update Date "]));
                Assert.Equal(100, Get<ProgressBar>(form, "progressBar1").Value);
                Assert.Contains("Executing AddColumn script at DBPatch ID 2...", Status(form));
                Assert.Contains("Connected to HR_B", File.ReadAllText(Beside("DBPatchLog.txt")));
                // Boxes collects message box texts: the Yes-answered confirmation, then the
                // completion notice.
                Assert.Equal(new[] { "Update the selected database(s)?", "Process completed." }, Boxes.Texts);
            }
        }

        [Fact]
        public void Update_SkipsTheVersionsRecorded()
        {
            // HR_A at version 1 skips both version-1 rows but still runs spEmp, while HR_B at
            // version 2 has nothing to do and opens no transaction.
            Record("HR_A", 1);
            Record("HR_B", 2);
            using (frmDatabasePatch form = Update("HR_A", "HR_B"))
            {
                Assert.DoesNotContain(Log("HR_A"), l => l.Contains("dbo.Emp (Id int)"));
                Assert.Contains(Log("HR_A"), l => l.Contains("spEmp"));
                Assert.DoesNotContain(Log("HR_B"), l => l.Contains("BEGIN TRANSACTION"));
                // The last two status lines show HR_B was reached and reported as current.
                Assert.Equal(new[] { "Connected to HR_B", "Database is already updated!" }, Status(form).Skip(Status(form).Count - 2));
            }
        }

        [Fact]
        public void Update_AFailingScriptRollsBackAndRecordsNoVersion()
        {
            Write("Script/Table/Emp.pridalin", "RAISERROR('Emp is broken', 16, 1)");
            // HR_B is recorded at version 1, so only spEmp runs there.
            Record("HR_B", 1);
            using (frmDatabasePatch form = Update("HR_A", "HR_B"))
            {
                Assert.Contains("[HR_A] ROLLBACK", Log("HR_A"));
                Assert.Empty(this.server.Engine.Rows("HR_A", "admin.DBVersionUpdate"));
                // The failure's patch log row survives the rollback and holds the server's error
                // text.
                Assert.StartsWith("Emp is broken", (string)this.server.Engine.Rows("HR_A", "admin.DBPatchLog").Last()["Status"]);
                Assert.Contains(Status(form), l => l.StartsWith("[Error executing Create Table on DBPatchId 1]: Emp is broken"));
                // The later database still gets its patch, and the earlier failure is still reported.
                Assert.Equal(2, this.server.Engine.Rows("HR_B", "admin.DBVersionUpdate").Last()["VersionNo"]);
                // The final box still reports the earlier failure once HR_B has completed.
                Assert.StartsWith("Update process completed with error!", Boxes.Texts.Last());
            }
        }

        [Fact]
        public void Update_ReportsASheetThatCannotBeReadAsAnError()
        {
            // Without the sheet the read fails, which ends as an error box rather than an
            // exception.
            File.Delete(Beside("DBPatchUpdates.xls"));
            using (Update("HR_A"))
            {
                Assert.StartsWith("Update process completed with error!", Boxes.Texts.Last());
            }
            // A second pass in test mode from start 2 still fails on the missing sheet and records
            // no version on HR_B.
            Database.IsTest = true;
            this.start = "2";
            using (Update("HR_B"))
            {
                Assert.Equal(2, Boxes.Texts.Count(t => t.StartsWith("Update process completed with error!")));
                Assert.Empty(this.server.Engine.Rows("HR_B", "admin.DBVersionUpdate"));
            }
        }

        [Fact]
        public void Update_InTestModeRunsTheWholeSheetFromTheStartNumber()
        {
            // With version 2 recorded, a normal run would skip every row, yet here rows 2 and 3
            // run from the start number, including row 2 with its version 1, while row 1 does not.
            Record("HR_A", 2);
            Database.IsTest = true;
            this.start = "2";
            using (Update("HR_A"))
            {
                Assert.DoesNotContain(Log("HR_A"), l => l.Contains("dbo.Emp (Id int)"));
                Assert.Contains(Log("HR_A"), l => l.Contains("DBO.ADDCOLUMN"));
                Assert.Contains(Log("HR_A"), l => l.Contains("spEmp"));
            }
        }

        [Fact]
        public void Update_InUpdateDataModeReadsItsOwnSheetAndTouchesNoSchema()
        {
            // In updatedata mode the form reads UpdateDataPatch.xls instead, so the default sheet
            // is deleted to prove it is not needed.
            DatabaseSetting.Mode = "updatedata";
            File.Delete(Beside("DBPatchUpdates.xls"));
            Sheet(Beside("UpdateDataPatch.xls"), new object[] { 1, 1, null, null, "Emp" }, new object[] { 2, 2, null, null, null, null, null, null, null, null, null, "spEmp" });
            using (Update("HR_A"))
            {
                // No schema statement runs, and the version row is tagged with the mode.
                Assert.DoesNotContain(Log("HR_A"), l => l.Contains("QUOTENAME(@schema)"));
                Assert.Equal("updatedata", Assert.Single(this.server.Engine.Rows("HR_A", "admin.DBVersionUpdate"))["Mode"]);
                Assert.Equal("Create Table: Success", ReadSheet(Beside("UpdateDataPatch.xls"))[0]["Status"]);
            }
        }

        [Fact]
        public void Update_WithNothingTickedWarns()
        {
            using (Update())
            {
                Assert.Contains("No selected database(s) to update!. Please select atleast one.", Boxes.Texts);
                // Checked across the whole engine log, so no database was touched.
                Assert.DoesNotContain(this.server.Engine.Log, l => l.Contains("BEGIN TRANSACTION"));
            }
        }

        /// <summary>
        /// Connects, ticks the databases and clicks Update, answering Yes.
        /// </summary>
        private frmDatabasePatch Update(params string[] databases)
        {
            frmDatabasePatch form = Open("HR", this.server);
            // Set before connecting, so the form sees the start number from the first step.
            Get<TextBox>(form, "txtStart").Text = this.start;
            Click(form, "btnConnect");
            CheckedListBox list = Get<CheckedListBox>(form, "lstDatabase");
            foreach (string database in databases)
            {
                // The checked index comes from the list's own order; a name not listed gives -1.
                list.SetItemChecked(list.Items.IndexOf(database), true);
            }
            Click(form, "btnUpdate");
            return form;
        }

        private void Record(string database, int version)
        {
            // Seeds a version row as if that database were already patched to the given number.
            this.server.Engine.Execute(this.server.Engine.Open(database), "INSERT INTO admin.DBVersionUpdate (VersionNo, Mode) VALUES (" + version + ", 'databasepatch')", new Dictionary<string, object>());
        }

        private List<string> Log(string database)
        {
            // The engine prefixes each logged statement with its database in brackets, so
            // filtering on that prefix isolates one database.
            return this.server.Engine.Log.Where(l => l.StartsWith("[" + database + "]")).ToList();
        }
    }
}
