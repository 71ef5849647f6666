using System.Linq;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

namespace PRIDALIN.DBPatch.Tests
{
    public class ScriptListPatchTests : FormDriver
    {
        private readonly TdsServer server;

        public ScriptListPatchTests()
        {
            this.server = Server("PayCheck_A", "PayCheck_B");
            // 81_update_contribution_tables.sql sits second in the list but only runs when
            // chkUpdateContriTables is ticked.
            Write("PayCheck/patchconfig.pridalin", "a.sql\n81_update_contribution_tables.sql\nb.sql\nc.sql\n");
            Write("PayCheck/a.sql", "INSERT INTO Item (Name) VALUES ('a')");
            Write("PayCheck/81_update_contribution_tables.sql", "INSERT INTO Item (Name) VALUES ('contribution')");
            // RAISERROR with severity 16 makes b.sql fail, so every later assertion depends on the
            // run continuing past it.
            Write("PayCheck/b.sql", "RAISERROR('b is broken', 16, 1)");
            // GO splits c.sql into two batches, which is why both 'c' and 'c2' appear.
            Write("PayCheck/c.sql", "INSERT INTO Item (Name) VALUES ('c')\nGO\nINSERT INTO Item (Name) VALUES ('c2')");
        }

        [Fact]
        public void Update_RunsTheListedScriptsInOrder_PastAFailingOne()
        {
            using (frmDatabasePatch form = Update(false))
            {
                // Only PayCheck_A is ticked, so 'contribution' is absent because the box is clear,
                // and b.sql inserts nothing.
                Assert.Equal(new object[] { "a", "c", "c2" }, Items("PayCheck_A"));
                Assert.Equal(new[] { "Connected to PayCheck_A", "executing tmpscript a.sql...Success", "executing tmpscript b.sql..." }, Status(form).Take(3));
                // The failed script's status line has no "Success" suffix, and the next line
                // starts with the server's error text.
                Assert.StartsWith("b is broken", Status(form)[3]);
                Assert.Equal("executing tmpscript c.sql...Success", Status(form)[4]);
                // The progress bar still reaches 100 when one script failed.
                Assert.Equal(100, Get<ProgressBar>(form, "progressBar1").Value);
            }
        }

        [Fact]
        public void Update_RunsTheContributionTablesScriptOnlyWhenTicked()
        {
            using (Update(true))
            {
                Assert.Equal(new object[] { "a", "contribution", "c", "c2" }, Items("PayCheck_A"));
            }
        }

        [Fact]
        public void SilentInstall_PatchesTheConfiguredDatabasesAndClosesItself()
        {
            DatabaseSetting.SilentInstall = true;
            DatabaseSetting.Databasename = "PayCheck_A|PayCheck_B";
            DatabaseSetting.ServerName = "127.0.0.1," + this.server.Port;
            DatabaseSetting.Password = "secret";
            frmDatabasePatch form = new frmDatabasePatch("PayCheck");
            form.Show();
            WaitFor(() => form.IsDisposed);
            Assert.True(form.IsDisposed);
            Assert.Equal(new object[] { "a", "c", "c2" }, Items("PayCheck_A"));
            Assert.Equal(new object[] { "a", "c", "c2" }, Items("PayCheck_B"));
            // The only message box shown is the completion notice.
            Assert.Equal(new[] { "Process completed." }, Boxes.Texts);
        }

        [Fact]
        public void Close_ClosesTheWindow()
        {
            frmDatabasePatch form = Open("PayCheck");
            Click(form, "btnClose");
            Assert.True(form.IsDisposed);
        }

        /// <summary>
        /// Connects, ticks the first database and clicks Update, answering Yes.
        /// </summary>
        private frmDatabasePatch Update(bool contributionTables)
        {
            frmDatabasePatch form = Open("PayCheck", this.server);
            Click(form, "btnConnect");
            // Index 0 is the first listed database, PayCheck_A.
            Get<CheckedListBox>(form, "lstDatabase").SetItemChecked(0, true);
            Get<CheckBox>(form, "chkUpdateContriTables").Checked = contributionTables;
            Click(form, "btnUpdate");
            return form;
        }

        private object[] Items(string database)
        {
            // Returns the Name column of every Item row, in row order, for comparison with the
            // expected inserts.
            return this.server.Engine.Rows(database, "Item").Select(r => r["Name"]).ToArray();
        }
    }
}
