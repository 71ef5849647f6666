/*
 * Applies database patches to one or more SQL Server databases, chosen in the list or named in the
 * settings. The user picks a server, connects to load the list of databases, checks some and
 * clicks Update, and a BackgroundWorker then opens one connection per database. If the name given
 * to the constructor starts with "PAYCHECK", the worker runs the script files listed in a
 * patchconfig.pridalin file. Otherwise it runs the GenerateScript folder, an optional version
 * script and then the spreadsheet-driven patch, which runs each row's scripts in one transaction,
 * records the new version and writes back status cells and a detail log. Status lines are
 * marshalled to the list box and gathered in messagelog for DBPatchLog.txt, and bWithError decides
 * the final message. In silent-install mode the constructor starts the worker itself, and the form
 * closes when the worker finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PRIDALIN.DBPatch.Properties;
using Dapper;

namespace PRIDALIN.DBPatch
{
    public partial class frmDatabasePatch : Form
    {
        private SqlConnection con;
        private bool alreadyRunning = false;
        /// <summary>
        /// The name given to the constructor. It chooses the branch in RunDatabasePatch, names the
        /// script folder for the PAYCHECK branch, and is passed to Database.GetDatabaseList when
        /// the list is loaded.
        /// </summary>
        private string dbName = string.Empty;
        /// <summary>
        /// Every status passed to AddToListBox is appended here after a CRLF. It is reset once per
        /// run in UpdateDatabase, so across several databases it keeps growing until the next run.
        /// </summary>
        private string messagelog = string.Empty;
        /// <summary>
        /// Set on any failure during a run. ExecuteDBPatchQuery clears it for each database and
        /// merges the earlier value back, and DoWork reads the final value to choose between the
        /// error dialog and the completion message.
        /// </summary>
        private bool bWithError = false;
        /// <summary>
        /// Passed as the sheet password when rows are read with a version filter.
        /// </summary>
        private string sheetpassword = string.Empty;
        /// <summary>
        /// Recreated in the finally block of ExecuteDBPatchQuery on every call, and opened from
        /// DoWork when the run ends with an error.
        /// </summary>
        private string logfile = Application.StartupPath + "\\DBPatchLog.txt";
        /// <summary>
        /// Replaced for each database by ExecuteDBPatchQuery, which adds one entry for every script
        /// cell it attempts and bulk-inserts them into admin.DBPatchLog.
        /// </summary>
        List<DBPatchLog> dBPatchDetailLogList = new List<DBPatchLog>();

        /// <summary>
        /// Fills the credentials and server from DatabaseSetting, sets the title, and shows or
        /// hides options by mode. In silent-install mode it also loads the database list and starts
        /// the patch run before the form is shown.
        /// </summary>
        public frmDatabasePatch(string DBName)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(DatabaseSetting.Title))
            {
                this.Text = DatabaseSetting.Title;
            }
            else
            {
                this.Text = DBName + " Database Patch";
            }
            txtPassword.Text = DatabaseSetting.Password;
            txtUserName.Text = DatabaseSetting.UserName;
            cmbServer.Text = DatabaseSetting.ServerName;
            dbName = DBName;
            // The production checkbox is hidden in both branches below as well, so it stays hidden
            // once the constructor ends.
            chkProduction.Visible = false;
            if (Database.IsTest)
            {
                txtStart.Visible = true;
                lblStart.Visible = true;
                // The list is shortened by the text box's height so that the start-number row fits
                // below it.
                lstDatabase.Height = lstDatabase.Height - txtStart.Height;
            }
            else
            {
                txtStart.Visible = false;
                lblStart.Visible = false;
            }
            // For targets other than "paycheck", the contribution-tables option is hidden and the
            // password box can be edited only when the settings supply no password.
            if (DBName.ToLower() != "paycheck")
            {
                chkUpdateContriTables.Visible = false;
                txtPassword.Enabled = string.IsNullOrEmpty(DatabaseSetting.Password);
            }
            else
            {
                txtPassword.Enabled = true;
                chkProduction.Visible = false;
            }
            if (DatabaseSetting.SilentInstall)
            {
                this.WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                // Runs the Connect handler at once, before any worker is started.
                btnConnect.PerformClick();
                DatabaseInfo databaseInfo = new DatabaseInfo();
                databaseInfo.ServerName = cmbServer.Text;
                databaseInfo.UserName = txtUserName.Text;
                databaseInfo.Password = txtPassword.Text;
                // A run already in progress is left alone, and no second run is queued.
                if (backgroundWorker1.IsBusy)
                {
                    return;
                }
                else
                {
                    // The worker's first Invoke needs the window's handle, which Show would
                    // create only after the constructor returns.
                    this.CreateHandle();
                    // The DatabaseInfo becomes e.Argument, and RunDatabasePatch reads the
                    // credentials back from it for each database.
                    backgroundWorker1.RunWorkerAsync(databaseInfo);
                    DatabaseSetting.RunProduction = true;
                }
            }
        }

        #region "Events"
        /// <summary>
        /// Runs on the worker thread. UpdateDatabase patches each database in turn, and only after
        /// all of them does the flag choose the dialog. An exception that RunDatabasePatch rethrows
        /// ends the remaining databases, is only listed, and skips both dialogs.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                UpdateDatabase(e);
                if (bWithError)
                {
                    DialogResult result = MessageBox.Show("Update process completed with error!\nPlease contact Melvira Information Systems.\n\n\tView logs for details.", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.OK)
                    {
                        // Opens the log text file with the program associated with its type.
                        Process.Start(logfile);
                    }
                }
                else
                {
                    MessageBox.Show("Process completed.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                AddToListBox(ex.Message);
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Runs on the UI thread. The bar's Maximum is left at its default of 100, so the
        /// recomputed percentage equals the reported value: a report of 45 sets Value to 45 and
        /// draws "45%".
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
            int progressPercentage = (int)(((double)progressBar1.Value / progressBar1.Maximum)
            * 100);
            // The text is painted straight onto the control once per report, so a later repaint of
            // the bar can erase it.
            using (Graphics graphics = progressBar1.CreateGraphics())
            using (Font font = new Font("Arial", 8.25F, FontStyle.Regular))
            {
                // The offsets of 10 and 7 pixels roughly centre a short "NN%" string in the
                // 8.25-point font.
                graphics.DrawString(progressPercentage.ToString() + "%", font, Brushes.White, new
                PointF(progressBar1.Width / 2 - 10, progressBar1.Height / 2 - 7));
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            if (backgroundWorker1.IsBusy)
            {
                // CancelAsync only raises the worker's CancellationPending flag, and the form
                // closes straight after.
                backgroundWorker1.CancelAsync();
            }
            this.Close();
        }

        /// <summary>
        /// A blank server is refused. Otherwise the list is cleared before it is refilled, so
        /// connecting twice does not duplicate the names.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (cmbServer.Text == String.Empty)
            {
                MessageBox.Show("Database server cannot be blank!", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbServer.Focus();
            }
            else
            {
                lstDatabase.Items.Clear();
                OpenConnection();
            }
        }

        /// <summary>
        /// Shows the wait cursor while Database.LoadServers runs, then drops the combo open so the
        /// servers it found are visible.
        /// </summary>
        private void btnRefreshServer_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // Each click replaces the servers found before.
            cmbServer.Items.Clear();
            cmbServer.Items.AddRange(Database.LoadServers().ToArray());
            cmbServer.DroppedDown = true;
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Resets the error flag, asks for confirmation unless in silent mode, and starts the
        /// worker with a snapshot of the credentials. The snapshot is taken here on the UI thread
        /// because the worker reads them only from its argument.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            this.bWithError = false;
            if (!DatabaseSetting.SilentInstall)
            {
                // A custom prompt in DatabaseSetting.PromptMsg replaces the default question when
                // it is not blank.
                if (MessageBox.Show(this, string.IsNullOrWhiteSpace(DatabaseSetting.PromptMsg) ? "Update the selected database(s)?" : DatabaseSetting.PromptMsg, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;
                }
            }
            DatabaseSetting.RunProduction = chkProduction.Checked;
            // The status list is cleared before the busy check, so a click during a run still
            // empties it.
            lstStatus.Items.Clear();
            DatabaseInfo databaseInfo = new DatabaseInfo();
            databaseInfo.ServerName = cmbServer.Text;
            databaseInfo.UserName = txtUserName.Text;
            databaseInfo.Password = txtPassword.Text;
            if (backgroundWorker1.IsBusy)
            {
                return;
            }
            else
            {
                backgroundWorker1.RunWorkerAsync(databaseInfo);
            }
        }

        /// <summary>
        /// Only silent mode closes the form when the run ends. In interactive mode the window stays
        /// open for the next run.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (DatabaseSetting.SilentInstall)
            {
                this.Close();
            }
        }


        private void frmDatabasePatch_Load(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Shows the error text in a modal box. OpenConnection uses it to report a failed attempt
        /// to list the databases.
        /// </summary>
        public void ErrorHandler(string ErrorMessage)
        {
            MessageBox.Show(ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #region "Methods"
        /// <summary>
        /// Called from the worker thread. Invoke runs the add on the UI thread and waits for it,
        /// and selecting the last item keeps the newest line in view. The log text is appended on
        /// the calling thread.
        /// </summary>
        private void AddToListBox(string status)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                lstStatus.Items.Add(status);
                lstStatus.SelectedIndex = lstStatus.Items.Count - 1;
            }
            ));
            messagelog += "\r\n" + status;
        }

        /// <summary>
        /// Patches each database in order. In silent mode the names come from
        /// DatabaseSetting.Databasename, and otherwise from the items checked in the list.
        /// </summary>
        private void UpdateDatabase(System.ComponentModel.DoWorkEventArgs e)
        {
            // Clears the log text so the log file holds only this run's messages.
            this.messagelog = string.Empty;
            if (DatabaseSetting.SilentInstall)
            {
                if (string.IsNullOrWhiteSpace(DatabaseSetting.Databasename))
                {
                    MessageBox.Show("No database(s) to be updated!. Please check database setting.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                }
                // Names are separated by '|', so "A|B" patches A and then B, each with its own
                // connection.
                string[] items = DatabaseSetting.Databasename.Split(new char[] { '|' });
                foreach (string item in items)
                {
                    RunDatabasePatch(e, item);
                }
            }
            else
            {
                if (lstDatabase.CheckedItems.Count == 0)
                {
                    MessageBox.Show("No selected database(s) to update!. Please select atleast one.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    foreach (string item in lstDatabase.CheckedItems)
                    {
                        RunDatabasePatch(e, item);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a SQL Server login connection to the named database from the worker's argument
        /// and chooses the patch path by dbName, not by the database name. Any exception is
        /// rethrown after the connection is closed.
        /// </summary>
        private void RunDatabasePatch(DoWorkEventArgs e, string databasename)
        {
            DatabaseInfo databaseInfo = (DatabaseInfo)e.Argument;
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.DataSource = databaseInfo.ServerName;
            connectionBuilder.UserID = databaseInfo.UserName;
            connectionBuilder.Password = databaseInfo.Password;
            connectionBuilder.InitialCatalog = databasename;
            using (SqlConnection sqlconnect = new SqlConnection(connectionBuilder.ConnectionString))
            {
                try
                {
                    sqlconnect.Open();
                    AddToListBox("Connected to " + databasename);
                    if (!this.dbName.ToUpper().StartsWith("PAYCHECK"))
                    {
                        string directorypath = Application.StartupPath + "\\GenerateScript";
                        // Passing false runs every script in the folder without listing each one.
                        RunScript(sqlconnect, directorypath, false);

                        string sqlfilepath = Application.StartupPath + "\\DBVersionUdate.sql";
                        if (File.Exists(sqlfilepath))
                        {
                            string sqlquery = File.ReadAllText(sqlfilepath);
                            // The version script, if present, runs before the spreadsheet patch.
                            Database.ExecuteSQLQuery(sqlconnect, sqlquery);
                        }
                        ExecuteDBPatchQuery(e, sqlconnect);
                    }
                    else
                    {
                        // Scripts are looked up in a folder named after dbName under the startup
                        // path. If the folder or its config file is missing, nothing runs and no
                        // message is added.
                        string directorypath = Application.StartupPath + "\\" + dbName;
                        if (System.IO.Directory.Exists(directorypath))
                        {
                            string patchconfigfile = directorypath + "\\patchconfig.pridalin";
                            if (System.IO.File.Exists(patchconfigfile))
                            {
                                // patchconfig.pridalin lists one script file per line, and the
                                // scripts run in that order.
                                string[] scriptlist = System.IO.File.ReadAllLines(patchconfigfile);
                                int progressValue = 1;
                                foreach (string scriptname in scriptlist)
                                {
                                    string tmpscript = scriptname;
                                    // The contribution-tables script is blanked unless its
                                    // checkbox is checked, so it is skipped but the progress bar
                                    // still advances for it.
                                    if (tmpscript.StartsWith("81_update_contribution_tables"))
                                    {
                                        if (!chkUpdateContriTables.Checked)
                                        {
                                            tmpscript = string.Empty;
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(tmpscript))
                                    {
                                        AddToListBox("executing tmpscript " + tmpscript + "...");
                                        // A "SUCCESS" result, in any case, is appended to the last
                                        // line, which is the "executing..." line just added. Any
                                        // other non-blank result gets a line of its own.
                                        string status = Database.ExecuteScriptFile(directorypath + "\\" + tmpscript, sqlconnect);
                                        if (status.ToUpper() == "SUCCESS")
                                        {
                                            this.Invoke(new MethodInvoker(() =>
                                            {
                                                lstStatus.SelectedIndex = lstStatus.Items.Count - 1;
                                                // This appended text changes only the list item and
                                                // is not added to messagelog.
                                                lstStatus.Items[lstStatus.Items.Count - 1] += status;
                                            }));
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrWhiteSpace(status)) AddToListBox(status);
                                        }
                                    }
                                    // Progress is a percentage of the lines in the config file.
                                    // For example, the third of 12 lines reports 3 * 100 / 12 =
                                    // 25.
                                    backgroundWorker1.ReportProgress(progressValue * 100 / scriptlist.Count());
                                    progressValue++;

                                }
                            }
                        }
                    }

                }
                catch (Exception)
                {

                    throw;
                }
                finally
                {
                    sqlconnect.Close();
                    sqlconnect.Dispose();
                }
            }
        }

        delegate void RunScriptInvoker(SqlConnection sqlconnect, string directorypath);
        /// <summary>
        /// Runs each file in the folder, in the order Directory.GetFiles returns, and sends each
        /// file's whole text to Database.ExecuteSQLQuery. The last path segment labels the status
        /// lines, so a file in ...\GenerateScript is shown as "GenerateScript\name".
        /// </summary>
        protected void RunScript(SqlConnection sqlconnect, string directorypath, bool bshowStatus = true)
        {
            try
            {
                string[] sqlfiles = System.IO.Directory.GetFiles(directorypath);
                string scriptype = directorypath.Split("\\".ToCharArray()).LastOrDefault();
                foreach (string sqlfile in sqlfiles)
                {
                    if (System.IO.File.Exists(sqlfile))
                    {
                        string filename = Path.GetFileName(sqlfile);
                        if (bshowStatus)
                        {
                            AddToListBox("running script " + scriptype + "\\" + filename + "...");
                        }
                        string sqlquery = System.IO.File.ReadAllText(sqlfile);
                        string status = Database.ExecuteSQLQuery(sqlconnect, sqlquery);
                        // Both sides are bool, so & evaluates both. A status line is added only
                        // when the status is not blank and showing is on.
                        if (!String.IsNullOrWhiteSpace(status) & bshowStatus)
                            AddToListBox("\t\t-" + status);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #region "Class"
        /// <summary>
        /// The spreadsheet columns in order, from 0 to 18. GetObjectName switches on these values
        /// cast to int.
        /// </summary>
        public enum DBObject { DBPATCHID = 0, VERSION, MANTISID, SCHEMA, TABLE, PRIMARYKEY, ADDCOLUMN, ALTERCOLUMN, DELETECOLUMN, FUNCTION, VIEW, STOREDPROC, DELETEDATA, INSERTUPDATEDATA, FOREIGNKEY, TRIGGER, INDEX, TRANSFERSCHEMA, MISCELLANEOUS };
        /// <summary>
        /// The same column indices as integer constants, plus UPDATEDATE, STATUS and UPDATESTATUS
        /// at 19 to 21. Column F22 in the production reads is the 22nd column, index 21.
        /// </summary>
        static class DBObjectCol
        {
            public const int DBPATCHID = 0, VERSION = 1, MANTISID = 2, SCHEMA = 3, TABLE = 4, PRIMARYKEY = 5, ADDCOLUMN = 6, ALTERCOLUMN = 7, DELETECOLUMN = 8, FUNCTION = 9, VIEW = 10, STOREDPROC = 11, DELETEDATA = 12, INSERTUPDATEDATA = 13, FOREIGNKEY = 14, TRIGGER = 15, INDEX = 16, TRANSFERSCHEMA = 17, MISCELLANEOUS = 18, UPDATEDATE = 19, STATUS = 20, UPDATESTATUS = 21;
        }

        /// <summary>
        /// Carries one script cell and its row's metadata into GetScriptFromTemplate and
        /// AddLogToDatabase. One instance is reused for every cell of a row.
        /// </summary>
        class DatabaseObject
        {
            public string CommandQuery { get; set; }
            public string ObjectName { get; set; }
            public string ObjectType { get; set; }
            public string Schema { get; set; }
            public string DBVersion { get; set; }
            public decimal Duration { get; set; }
        }

        #endregion "Class"
        /// <summary>
        /// Runs the spreadsheet patch for one database and always returns 0. With a start number of
        /// 0, it reads the rows whose version is at least the last recorded version plus one. With
        /// a start number, it reads all rows and skips that many. Every script cell of every row
        /// runs in one transaction, so any failure rolls back the whole database. After a commit it
        /// records the version, writes the sheet status cells and saves the detail log, and the
        /// text log is rewritten in every case.
        /// </summary>
        private int ExecuteDBPatchQuery(DoWorkEventArgs e, SqlConnection sqlconnect)
        {
            int spreadsheetrowcount = 0;
            // The flag is kept for this database alone, and an earlier database's error is added
            // back at the end.
            bool bearliererror = this.bWithError;
            this.bWithError = false;
            try
            {
                SqlCommand cmd = new SqlCommand();
                // This path stays in use when Mode is neither "databasepatch" nor "updatedata".
                string sheetpath = Application.StartupPath + "\\DBPatchUpdates.xls";//excel sheet path
                int row = 1;
                int startdbpatchid = 0;
                int versionno = 0;
                string version = string.Empty;
                var dataRead = new DataTable();
                // Text that is not a number leaves 0, because TryParse sets its out value to 0 on
                // failure, and this takes the version-filtered path.
                int.TryParse(this.txtStart.Text, out startdbpatchid);
                // In update-data mode the Schema column is not read and no schemas are created.
                bool bisUpdateData = DatabaseSetting.Mode == "updatedata";
                if (DatabaseSetting.Mode == "databasepatch")
                {
                    sheetpath = Application.StartupPath + "\\DBPatchUpdates.xls";
                }
                else if (bisUpdateData)
                {
                    sheetpath = Application.StartupPath + "\\UpdateDataPatch.xls";
                }
                if (startdbpatchid == 0)
                {
                    // versionno becomes the highest VersionNo recorded for this mode plus one, or
                    // 1 if none is recorded.
                    GetDatabaseVersion(sqlconnect, ref cmd, ref versionno);//get the last version upadated
                    if (chkProduction.Checked)
                    {
                        string[] columns = { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F13", "F14", "F15", "F16", "F17", "F18", "F19", "F22" };
                        // Production reads columns by position. The version test uses column F2,
                        // the Version column, and non-numeric cells count as 0. Rows whose F22 is
                        // '3' are always included, whatever their version.
                        dataRead = SpreadSheets.RetrieveDataFromSpreadSheet(sheetpath, "DBPatchUpdate", " CInt(IIF( ISNUMERIC(F2),F2, 0)) >= " + versionno + " or F22 = '3'", columns, 0, sheetpassword, false);
                    }
                    else
                    {
                        // Non-production reads columns by their header names, and a blank Version
                        // counts as 0. For example, if 41 was last recorded, the filter is ">=
                        // 42".
                        string strfilter = " CDBL(IIF(ISNULL([Version]),0,[Version])) >= " + versionno;
                        dataRead = SpreadSheets.RetrieveDataFromSpreadSheet(sheetpath, "DBPatchUpdate", strfilter, null, 0, sheetpassword, true);
                    }
                    // A null table means the sheet could not be read. The run is cancelled without
                    // writing a version record, and reported as an error.
                    if (dataRead == null)
                    {
                        this.bWithError = true;
                        e.Cancel = true;
                        return 0;
                    }

                    // Nothing newer than the recorded version means the run is cancelled and
                    // reported as up to date, without the error flag and without a new version
                    // record.
                    if (dataRead.Rows.Count == 0)
                    {

                        e.Cancel = true;
                        AddToListBox("Database is already updated!");
                        return 0;
                    }
                    spreadsheetrowcount = dataRead.Rows.Count;
                }
                else
                {
                    // With a start number, every row is read without a version filter or sheet
                    // password, and the loop skips rows numbered up to the start value. For
                    // example, a start of 5 runs rows 6 onward.
                    dataRead = SpreadSheets.RetrieveDataFromSpreadSheet(sheetpath, "DBPatchUpdate", String.Empty, new string[] { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F13", "F14", "F15", "F16", "F17", "F18", "F19", "F22" }, 0, String.Empty, false);
                    spreadsheetrowcount = dataRead.Rows.Count;
                }
                // A fresh log list for each database, so each database's bulk insert holds only
                // its own entries.
                dBPatchDetailLogList = new List<DBPatchLog>();
                List<string> sheetupdates = new List<string>();
                // One transaction covers the schema creation and every script of every row read,
                // at ReadUncommitted isolation.
                SqlTransaction sqltransact = sqlconnect.BeginTransaction(IsolationLevel.ReadUncommitted);
                try
                {
                    foreach (DataRow dr in dataRead.Rows)
                    {
                        // row counts the rows read from 1, so a start of 0 processes every row.
                        if (row > startdbpatchid)
                        {
                            DatabaseObject databaseobject = new DatabaseObject();
                            version = dr["Version"].ToString();
                            // Rows with a blank Version are skipped, still counted and advancing
                            // the progress bar, and version keeps the last non-blank value, which
                            // is what gets recorded after the commit.
                            if (string.IsNullOrWhiteSpace(version))//if version is blank
                            {
                                backgroundWorker1.ReportProgress(row * 100 / spreadsheetrowcount);
                                row++;
                                continue;
                            }

                            if (!bisUpdateData)
                            {
                                databaseobject.Schema = dr["Schema"].ToString();
                                // Schemas are created inside the transaction before the row's
                                // scripts, so a rollback undoes them too.
                                CreateSchemaIfNotExists(sqlconnect, sqltransact, databaseobject.Schema);
                            }

                            string dbpatchid = dr["DBPatchID"].ToString();//database patch id current
                            string cmdupdatestatus = string.Empty;
                            string path = Application.StartupPath + "\\Script\\";//scriptpath
                            // The row's Update Status (F22), the last column of either read.
                            string status = dr[dr.Table.Columns.Count - 1].ToString();
                            // The header must match "Update Date " exactly, with its trailing
                            // space. If it is missing, IndexOf returns -1 and no script columns
                            // run.
                            int updatedateIndex = dr.Table.Columns.IndexOf("Update Date ");
                            // Script columns lie strictly between Schema and Update Date. For
                            // example, with Schema at index 3 and Update Date at index 19, columns
                            // 4 to 18 are run.
                            int schemaIndex = dr.Table.Columns.IndexOf("Schema") + 1;
                            for (int col = schemaIndex; col < updatedateIndex; col++)
                            {
                                databaseobject.CommandQuery = dr[col].ToString();
                                databaseobject.DBVersion = dr["Version"].ToString();
                                // The column header becomes ObjectName, and that name chooses how
                                // GetScriptFromTemplate builds the SQL.
                                databaseobject.ObjectName = dr.Table.Columns[col].ColumnName;
                                if (!String.IsNullOrWhiteSpace(databaseobject.CommandQuery))
                                {
                                    string execstatus = string.Empty;
                                    try
                                    {
                                        AddToListBox(string.Format("Executing {0} script at DBPatch ID {1}...", databaseobject.ObjectName, dbpatchid));
                                        string scriptexc = GetScriptFromTemplate(databaseobject, path, col);
                                        System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                                        stopWatch.Start();
                                        // Runs inside the shared transaction, and the stopwatch
                                        // records the time in seconds for the log entry.
                                        execstatus = Database.ExecuteSQLQuery(sqlconnect,scriptexc,sqltransact);
                                        stopWatch.Stop();
                                        databaseobject.Duration = (decimal)stopWatch.Elapsed.TotalSeconds;
                                        // Collects "Name: status" lines for each script column
                                        // this row runs, and the text becomes the row's Status
                                        // cell.
                                        cmdupdatestatus += databaseobject.ObjectName + ": " + execstatus + "\n";
                                    }
                                    catch (Exception ex)
                                    {
                                        // The format arguments are swapped on purpose, so the
                                        // object name comes first, as in "[Error executing View on
                                        // DBPatchId 12]: message".
                                        AddToListBox(string.Format("[Error executing {1} on DBPatchId {0}]: ", dbpatchid,databaseobject.ObjectName) + ex.Message);
                                        this.bWithError = true;
                                        execstatus = ex.Message;
                                        // Rethrowing leaves the row loop, and the catch below
                                        // rolls back every row processed so far.
                                        throw ex;
                                    }
                                    finally
                                    {
                                        // A log entry is added whether the script succeeded or
                                        // failed, and a failed entry carries the exception message
                                        // as its status.
                                        dBPatchDetailLogList.Add(AddLogToDatabase(databaseobject, dbpatchid, col, execstatus));
                                    }
                                }
                            }
                            string commandquery = string.Empty;
                            // Rows whose Update Status is "3" also have it set to 1 and keep line
                            // breaks in Status. Other rows have their line breaks removed.
                            if (status == "3")
                            {
                                // The update time is written as month/day/year with 12-hour time,
                                // and WrapQuote escapes the status text for the sheet query.
                                commandquery = "UPDATE [DBPatchUpdate$] " +
                                            " SET [Update Date ] = " + WrapQuote(System.DateTime.Now.ToString("M/d/yyyy h:mm:ss tt")) +
                                            ", [Status] = " + WrapQuote(cmdupdatestatus) +
                                            ",[Update Status] = 1 " +
                                            " WHERE [DBPatchID] = " + dbpatchid.ToLower();
                            }
                            else
                            {
                                commandquery = "UPDATE [DBPatchUpdate$] " +
                                            " SET [Update Date ] = " + WrapQuote(System.DateTime.Now.ToString("M/d/yyyy h:mm:ss tt")) +
                                            ", [Status] = " + WrapQuote(cmdupdatestatus.Replace("\n", String.Empty)) +
                                            " WHERE [DBPatchID] = " + dbpatchid.ToLower();
                            }
                            // The sheet rows are written only once the transaction is committed
                            // and the version recorded, so a rolled-back run leaves them as they
                            // were.
                            sheetupdates.Add(commandquery);
                        }
                        // Progress is a percentage of all rows read, including skipped ones. For
                        // example, row 7 of 20 reports 35.
                        backgroundWorker1.ReportProgress(row * 100 / spreadsheetrowcount);
                        row++;
                    }
                    // Reached only when every script of every row succeeded.
                    sqltransact.Commit();

                    // The version recorded is the last non-blank Version that was processed. A
                    // value that is not a whole number, or an empty one when no row ran, becomes 0
                    // because TryParse sets its out value to 0 on failure.
                    Int32.TryParse(version, out versionno);
                }
                catch
                {
                    // Any failure in the loop or the commit rolls back all of this database's
                    // changes. The exception is not rethrown, so the finally block still runs.
                    this.bWithError = true;
                    sqltransact.Rollback();
                }
                finally
                {
                    sqltransact.Dispose();

                    // If the loop stopped early, the bar is forced to 100.
                    if (!(row > spreadsheetrowcount))
                    {
                        backgroundWorker1.ReportProgress(100);
                    }

                    // The version record and the sheet write-back happen only when this database
                    // had no error, and they run outside the committed transaction.
                    if (!bWithError)//create a new command query if no error
                    {
                        cmd = new SqlCommand("INSERT INTO admin.DBVersionUpdate(VersionNo, UpdateDate, SystemVersion,Mode) VALUES(@versionno,@updatedate,@systemversion,@mode)", sqlconnect);
                        cmd.Parameters.AddWithValue("@versionno", versionno);
                        // The date is sent as a string in the current culture's format.
                        cmd.Parameters.AddWithValue("@updatedate", DateTime.Now.ToString());
                        cmd.Parameters.AddWithValue("@systemversion", DatabaseSetting.SystemVersion ?? string.Empty);
                        cmd.Parameters.AddWithValue("@mode", DatabaseSetting.Mode ?? string.Empty);
                        cmd.ExecuteNonQuery();
                        foreach (string sheetupdate in sheetupdates)
                        {
                            SpreadSheets.UpdateCellValue(sheetpath, sheetupdate);
                        }
                    }
                    // The detail log is saved even after a rollback, so failed attempts are kept
                    // in admin.DBPatchLog.
                    if (dBPatchDetailLogList.Count > 0)
                    {
                        Database.BulkInsertData<DBPatchLog>(dBPatchDetailLogList, "admin.DBPatchLog", sqlconnect);
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Failures outside the transaction, such as reading the sheet, querying the
                // version or inserting the records, end up here and are flagged.
                AddToListBox(ex.Message);
                this.bWithError = true;
                return 0;
            }
            finally
            {
                // An error from an earlier database in the same run is kept.
                this.bWithError = this.bWithError || bearliererror;

                // The file is overwritten on each call with all the messages gathered since the
                // run began, including those from earlier databases.
                StreamWriter sw = File.CreateText(logfile);
                sw.Write("\nDBPatch Log Message :" + DateTime.Now.ToString() + this.messagelog);
                sw.Close();
            }
        }

        /// <summary>
        /// Builds one detail-log record for a script cell. TypeCode is the column header without
        /// spaces in upper case, so "Stored Procedure" becomes "STOREDPROCEDURE", and ScriptName
        /// holds the cell text.
        /// </summary>
        private DBPatchLog AddLogToDatabase(DatabaseObject databaseobject, string dbpatchid, int col, string statusmessage)
        {
            DBPatchLog dBPatchLog = new DBPatchLog();
            dBPatchLog.DBPatchId = Convert.ToInt32(dbpatchid);
            dBPatchLog.TypeCode = databaseobject.ObjectName.Replace(" ", String.Empty).ToUpper();
            dBPatchLog.ScriptName = databaseobject.CommandQuery;
            dBPatchLog.Status = statusmessage;
            dBPatchLog.DateRun = DateTime.Now;
            dBPatchLog.DBVersionNo = databaseobject.DBVersion;
            dBPatchLog.Duration = databaseobject.Duration;
            return dBPatchLog;
        }

        /// <summary>
        /// Turns a script cell into SQL according to its column header. Parameter types quote the
        /// '|'-separated values as arguments to a stored procedure, and any other header returns an
        /// empty string.
        /// </summary>
        private string GetScriptFromTemplate(DatabaseObject databaseobject, string scriptPath, int col)
        {
            string scriptexc = string.Empty;
            switch (databaseobject.ObjectName)
            {
                case "Create Table":
                    // File-based types read <Script>\<folder>\<cell value>.pridalin, so the cell
                    // holds a file name without its extension.
                    scriptexc = File.ReadAllText(scriptPath + "Table\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "Function":
                    scriptexc = File.ReadAllText(scriptPath + "Function\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "View":
                    scriptexc = File.ReadAllText(scriptPath + "View\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "Stored Procedure":
                    scriptexc = File.ReadAllText(scriptPath + "StoredProcedure\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "Trigger":
                    scriptexc = File.ReadAllText(scriptPath + "Trigger\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "DeleteData":
                    scriptexc = File.ReadAllText(scriptPath + "DeleteData\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "InsertData":
                    scriptexc = File.ReadAllText(scriptPath + "InsertData\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "UpdateData":
                    scriptexc = File.ReadAllText(scriptPath + "UpdateData\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "Miscellaneous":
                    scriptexc = File.ReadAllText(scriptPath + "Miscellaneous\\" + databaseobject.CommandQuery + ".pridalin");
                    break;
                case "AddColumn":
                    // For example, the cell "Emp|Rate|decimal(9,2)" with schema hr gives EXEC
                    // DBO.ADDCOLUMN 'Emp','Rate','decimal(9,2)','hr'. Here the schema is the last
                    // argument.
                    scriptexc = "EXEC DBO.ADDCOLUMN '" + databaseobject.CommandQuery.Replace("|", "','") + "'," + WrapQuote(databaseobject.Schema);
                    break;
                case "AlterColumn":
                    // Here the schema is the first argument, as for Index and ForeignKey.
                    scriptexc = "EXEC DBO.ALTERCOLUMN " + WrapQuote(databaseobject.Schema) + ",'" + databaseobject.CommandQuery.Replace("|", "','") + "';";
                    break;
                case "DeleteColumn":
                    scriptexc = "EXEC DBO.DELETECOLUMN '" + databaseobject.CommandQuery.Replace("|", "','") + "'," + WrapQuote(databaseobject.Schema);
                    break;
                case "CreatePrimaryKey":
                    scriptexc = "EXEC DBO.spSetTableIdentity '" + databaseobject.CommandQuery.Replace("|", "','") + "'," + WrapQuote(databaseobject.Schema);
                    break;
                case "Index":
                    scriptexc = "EXEC DBO.CREATEINDEX " + WrapQuote(databaseobject.Schema) + ",'" + databaseobject.CommandQuery.Replace("|", "','") + "';";
                    break;
                case "ForeignKey":
                    scriptexc = "EXEC DBO.CREATEFOREIGNKEY " + WrapQuote(databaseobject.Schema) + ",'" + databaseobject.CommandQuery.Replace("|", "','") + "';";
                    break;
                case "TransferSchema":
                    // The cell must have at least three parts. "new|old|Obj" gives "ALTER SCHEMA
                    // new TRANSFER  old.Obj;".
                    string[] transferschemaval = databaseobject.CommandQuery.Split("|".ToCharArray());
                    scriptexc = "ALTER SCHEMA " + transferschemaval[0] + " TRANSFER  " + transferschemaval[1] + "." + transferschemaval[2] + ";";
                    break;
                default:
                    break;
            }
            return scriptexc;
        }
        #region "Operations"
        /// <summary>
        /// Reads the highest VersionNo recorded for the current mode and returns one more than it.
        /// For example, 41 gives 42, and no row or a NULL value gives 1, because versionno is 0
        /// from the caller or set to 0 by a failed TryParse. Read errors are swallowed, and the
        /// caller's command is replaced through ref.
        /// </summary>
        static void GetDatabaseVersion(SqlConnection sqlconnect, ref SqlCommand cmd, ref int versionno)
        {
            string sqlquery = "SELECT TOP 1 VersionNo = VersionNo FROM admin.DBVersionUpdate WHERE Mode = @mode ORDER BY VersionNo DESC";
            cmd = new SqlCommand(sqlquery, sqlconnect);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@mode", DatabaseSetting.Mode ?? string.Empty);
            SqlDataReader dr = cmd.ExecuteReader();
            try
            {
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        object val = dr.GetValue(0);
                        if (val != null)
                            int.TryParse(val.ToString(), out versionno);
                    }
                }
                else
                {
                }
            }
            catch
            {

            }
            finally
            {
                if (!dr.IsClosed)
                {
                    dr.Close();
                    dr.Dispose();
                }
            }
            versionno = versionno + 1;//increment by 1
        }
        /// <summary>
        /// Creates the schema within the patch transaction when it is missing, with QUOTENAME
        /// bracketing the name. Errors are swallowed here, so a problem shows up only when a later
        /// script in that schema fails.
        /// </summary>
        static void CreateSchemaIfNotExists(SqlConnection sqlconnect, SqlTransaction sqltransact, string schema)
        {
            try
            {
                string sqlquery = "IF (NOT EXISTS (SELECT * FROM sys.schemas WHERE name = @schema))\r\n" +
                                    "BEGIN\r\n" +
                                        "DECLARE @createschema nvarchar(max) = N'CREATE SCHEMA ' + QUOTENAME(@schema) + N' AUTHORIZATION [dbo]';\r\n" +
                                        "EXEC (@createschema)\r\n" +
                                    "END;";
                SqlCommand cmd = new SqlCommand(sqlquery, sqlconnect, sqltransact);
                cmd.Parameters.AddWithValue("@schema", schema ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Adds the databases that Database.GetDatabaseList returns for the entered server and
        /// login, filtered by dbName, to the list. Any exception is shown in a message box and
        /// gives false.
        /// </summary>
        private bool OpenConnection()
        {
            try
            {
                lstDatabase.Items.AddRange(Database.GetDatabaseList(new DatabaseInfo() { ServerName = cmbServer.Text, UserName = txtUserName.Text, Password = txtPassword.Text }, dbName).ToArray());
                return true;

            }
            catch (Exception e)
            {
                ErrorHandler(e.Message);
                return false;
            }
        }

        private string WrapQuote(string expression)
        {
            // Doubles embedded single quotes and wraps the text as a SQL literal, so it's becomes
            // 'it''s'.
            return "'" + expression.Replace("'", "''") + "'";
        }

        delegate void UpdateStatusInvoker(string status);
        /// <summary>
        /// Re-invokes itself on the UI thread when called from another thread, then adds the
        /// status. Unlike AddToListBox, it does not add to messagelog.
        /// </summary>
        private void UpdateStatus(string status)
        {
            if (this.InvokeRequired)
                this.Invoke(new UpdateStatusInvoker(UpdateStatus), new object[] { status });
            else
            {
                lstStatus.Items.Add(status);
            }
        }
        #endregion "Operations"

        /// <summary>
        /// Maps a spreadsheet column index to a display name. DBPATCHID, VERSION, UPDATEDATE,
        /// MANTISID and any other index give an empty string.
        /// </summary>
        private string GetObjectName(int objectid)
        {
            switch (objectid)
            {
                case (int)DBObject.DBPATCHID:
                    return "";
                case (int)DBObject.VERSION:
                    return "";
                case (int)DBObject.SCHEMA:
                    return "Schema";
                case (int)DBObject.TABLE:
                    return "Table";
                case (int)DBObject.PRIMARYKEY:
                    return "Primary Key";
                case (int)DBObject.ADDCOLUMN:
                    return "Add Column";
                case (int)DBObject.ALTERCOLUMN:
                    return "Alter Column";
                case (int)DBObject.DELETECOLUMN:
                    return "Delete Column";
                case (int)DBObject.FUNCTION:
                    return "Function";
                case (int)DBObject.VIEW:
                    return "View";
                case (int)DBObject.STOREDPROC:
                    return "Stored Procedure";
                case (int)DBObject.INSERTUPDATEDATA:
                    return "Inser or Update data";
                case (int)DBObject.DELETEDATA:
                    return "Delete Data";
                case (int)DBObject.FOREIGNKEY:
                    return "Foreign Key";
                case (int)DBObject.TRIGGER:
                    return "Trigger";
                case (int)DBObject.INDEX:
                    return "Index";
                case (int)DBObject.TRANSFERSCHEMA:
                    return "Transfer Schema";
                case (int)DBObject.MISCELLANEOUS:
                    return "Miscellaneous";
                case DBObjectCol.UPDATEDATE:
                    return "";
                default:
                    return "";
            }
        }
        #endregion
    }
}
