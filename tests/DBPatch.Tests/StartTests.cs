/*
 * Checks the form's starting state, read from DatabaseSetting and Database.IsTest. The title falls
 * back to "<name> Database Patch" unless Title is set, and the server and user boxes are filled in
 * from settings. Outside test mode the start and contribution boxes stay hidden, and a configured
 * password disables its box.
 */
using System.Windows.Forms;
using Xunit;

namespace PRIDALIN.DBPatch.Tests
{
    public class StartTests : FormDriver
    {
        [Fact]
        public void Start_ShowsTitleAndLoginFromSettings()
        {
            DatabaseSetting.ServerName = "dbhost";
            DatabaseSetting.UserName = "patcher";
            using (frmDatabasePatch form = Open("HR"))
            {
                Assert.Equal("HR Database Patch", form.Text);
                Assert.Equal("dbhost", Get<ComboBox>(form, "cmbServer").Text);
                Assert.Equal("patcher", Get<TextBox>(form, "txtUserName").Text);
            }
            // A configured Title replaces the default caption.
            DatabaseSetting.Title = "Payroll Patch";
            using (frmDatabasePatch form = Open("HR"))
            {
                Assert.Equal("Payroll Patch", form.Text);
            }
        }

        [Fact]
        public void Start_ShowsStartNumberInTestModeAndContributionBoxForPayCheck()
        {
            DatabaseSetting.Password = "configured";
            using (frmDatabasePatch form = Open("HR"))
            {
                Assert.False(Get<TextBox>(form, "txtStart").Visible);
                Assert.False(Get<CheckBox>(form, "chkUpdateContriTables").Visible);
                Assert.False(Get<TextBox>(form, "txtPassword").Enabled);
            }
            // In test mode the password box is enabled even though a password is still configured.
            Database.IsTest = true;
            using (frmDatabasePatch form = Open("PayCheck"))
            {
                Assert.True(Get<TextBox>(form, "txtStart").Visible);
                Assert.True(Get<CheckBox>(form, "chkUpdateContriTables").Visible);
                Assert.True(Get<TextBox>(form, "txtPassword").Enabled);
            }
        }
    }
}
