using System.Linq;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

namespace PRIDALIN.DBPatch.Tests
{
    public class ConnectTests : FormDriver
    {
        [Fact]
        public void ServerList_ShowsTheInstancesThatAnswerOnThisMachine()
        {
            using (frmDatabasePatch form = Open("HR"))
            {
                ComboBox servers = Get<ComboBox>(form, "cmbServer");
                Click(form, "btnRefreshServer");
                Assert.Empty(servers.Items);
                Assert.Empty(Boxes.Texts);

                // This server is not made through Server(), so Dispose would not stop it and the
                // test stops it itself; it also answers on UDP 1434 for the refresh.
                TdsServer server = new TdsServer("sa", "secret", new string[0]);
                server.Start(0, true);
                Click(form, "btnRefreshServer");
                Assert.Equal(new object[] { "localhost" }, servers.Items.Cast<object>());
                server.Stop();
            }
        }

        [Fact]
        public void Connect_ListsTheDatabasesThatBeginWithTheDbName_Once()
        {
            TdsServer server = Server("HR_A", "HR_B", "FIN_A");
            using (frmDatabasePatch form = Open("HR", server))
            {
                Click(form, "btnConnect");
                // The second click checks that connecting again leaves each database listed only
                // once.
                Click(form, "btnConnect");
                Assert.Equal(new object[] { "HR_A", "HR_B" }, Get<CheckedListBox>(form, "lstDatabase").Items.Cast<object>());
            }
        }

        [Fact]
        public void Connect_Refused_ShowsWhyAndListsNothing()
        {
            TdsServer server = Server("HR_A");
            using (frmDatabasePatch form = Open("HR", server))
            {
                Get<TextBox>(form, "txtPassword").Text = "wrong";
                Click(form, "btnConnect");
                Get<ComboBox>(form, "cmbServer").Text = string.Empty;
                Click(form, "btnConnect");
                // The watcher thread records box texts up to 50 ms after the click returns, so
                // this waits up to five seconds for both.
                WaitFor(() => Boxes.Texts.Count == 2, 5000);
                Assert.Empty(Get<CheckedListBox>(form, "lstDatabase").Items);
                Assert.StartsWith("Login failed for user 'sa'.", Boxes.Texts[0]);
                Assert.Equal("Database server cannot be blank!", Boxes.Texts[1]);
            }
        }
    }
}
