using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using PRIDALIN.DBPatch;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIDALIN.DBPatch.Tests
{
    /// <summary>
    /// Runs each test on fresh settings, with the program's files laid beside the executable
    /// (Application.StartupPath, the test host's folder here) and taken away again afterwards.
    /// </summary>
    public abstract class FormDriver : IDisposable
    {
        /// <summary>
        /// ReadSheet keys cells by this text, so names must match exactly, the trailing space in
        /// "Update Date " included.
        /// </summary>
        public static readonly string[] Header = { "DBPatchID", "Version", "MantisID", "Schema", "Create Table", "CreatePrimaryKey", "AddColumn", "AlterColumn", "DeleteColumn", "Function", "View", "Stored Procedure", "DeleteData", "InsertData", "ForeignKey", "Trigger", "Index", "TransferSchema", "Miscellaneous", "Update Date ", "Status", "Update Status" };
        /// <summary>
        /// Each name is removed both as a folder and as a file, before and after every test.
        /// </summary>
        private static readonly string[] files = { "GenerateScript", "Script", "PayCheck", "DBPatchUpdates.xls", "UpdateDataPatch.xls", "DBPatchLog.txt" };
        private readonly List<TdsServer> servers = new List<TdsServer>();

        protected FormDriver()
        {
            DatabaseSetting.Title = null;
            DatabaseSetting.ServerName = "localhost";
            DatabaseSetting.UserName = "sa";
            DatabaseSetting.Password = string.Empty;
            DatabaseSetting.SilentInstall = false;
            DatabaseSetting.Databasename = null;
            DatabaseSetting.Mode = "databasepatch";
            Database.IsTest = false;
            // Clearing first keeps leftovers from an earlier or aborted run from reaching this
            // test.
            RemoveFiles();
            // The folder is taken from the build output and placed under Application.StartupPath,
            // since the test host's folder need not be the base directory.
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GenerateScript"), Beside("GenerateScript"));
            this.Boxes = new MessageBoxes();
        }

        /// <summary>
        /// The texts of the message boxes shown, each answered Yes where it asks, else Cancel.
        /// </summary>
        protected MessageBoxes Boxes { get; private set; }

        public void Dispose()
        {
            this.Boxes?.Dispose();
            this.servers.ForEach(s => s.Stop());
            RemoveFiles();
        }

        private static void RemoveFiles()
        {
            foreach (string name in files)
            {
                if (Directory.Exists(Beside(name)))
                {
                    Directory.Delete(Beside(name), true);
                }
                // File.Delete does nothing when the file is missing, so names that were folders or
                // never written pass through.
                File.Delete(Beside(name));
            }
        }

        public static string Beside(string name)
        {
            return Path.Combine(Application.StartupPath, name);
        }

        public static void Write(string name, string text)
        {
            // Creating the parent directory lets a name carry a subfolder, such as a path under
            // Script.
            Directory.CreateDirectory(Path.GetDirectoryName(Beside(name)));
            File.WriteAllText(Beside(name), text);
        }

        /// <summary>
        /// A stand-in on a free port with login sa / secret.
        /// </summary>
        protected TdsServer Server(params string[] databases)
        {
            TdsServer server = new TdsServer("sa", "secret", databases);
            // Port 0 gives each server a free port, and leaving the browser off keeps several
            // servers from competing for UDP 1434; each is kept so Dispose can stop it.
            server.Start(0, false);
            this.servers.Add(server);
            return server;
        }

        /// <summary>
        /// The form as Program builds it, shown, with the login of the server typed in.
        /// </summary>
        protected static frmDatabasePatch Open(string dbName, TdsServer server = null)
        {
            frmDatabasePatch form = new frmDatabasePatch(dbName);
            form.Show();
            if (server != null)
            {
                // The "host,port" form makes SqlClient connect straight to that TCP port without
                // asking the browser service.
                Get<ComboBox>(form, "cmbServer").Text = "127.0.0.1," + server.Port;
                Get<TextBox>(form, "txtPassword").Text = "secret";
            }
            Application.DoEvents();
            return form;
        }

        protected static T Get<T>(object owner, string name)
        {
            // GetField gives null for an unknown name, so a misspelt control name ends in a
            // NullReferenceException here.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// Clicks the button as a user would, then pumps the window's messages until the work is done.
        /// </summary>
        protected static void Click(frmDatabasePatch form, string button)
        {
            // The click is posted rather than run here, so it happens while WaitFor pumps
            // messages.
            form.BeginInvoke(new Action(Get<Button>(form, button).PerformClick));
            // Pumping for a fixed 300 ms gives the click handler time to start the worker;
            // otherwise IsBusy could still be false and the next wait would end at once.
            WaitFor(() => false, 300);
            WaitFor(() => form.IsDisposed || !Get<System.ComponentModel.BackgroundWorker>(form, "backgroundWorker1").IsBusy);
        }

        protected static void WaitFor(Func<bool> condition, int milliseconds = 60000)
        {
            // On timeout this returns without failing, so callers assert on the state afterwards.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        protected static List<string> Status(frmDatabasePatch form)
        {
            return Get<ListBox>(form, "lstStatus").Items.Cast<object>().Select(i => i.ToString()).ToList();
        }

        /// <summary>
        /// Writes a patch sheet: the header row in the program's column order, then the rows.
        /// </summary>
        public static void Sheet(string path, params object[][] rows)
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("DBPatchUpdate");
            foreach (object[] cells in new[] { Header }.Concat(rows))
            {
                // PhysicalNumberOfRows is the next free index: the header goes to row 0 and each
                // given row follows in order.
                IRow row = sheet.CreateRow(sheet.PhysicalNumberOfRows);
                for (int c = 0; c < cells.Length; c++)
                {
                    // Ints become numeric cells and nulls leave the cell out; any other value is
                    // cast to string, so a double, for example, throws InvalidCastException.
                    if (cells[c] is int)
                    {
                        row.CreateCell(c).SetCellValue((int)cells[c]);
                    }
                    else if (cells[c] != null)
                    {
                        row.CreateCell(c).SetCellValue((string)cells[c]);
                    }
                }
            }
            using (FileStream stream = File.Create(path))
            {
                workbook.Write(stream);
            }
        }

        /// <summary>
        /// The cells of a sheet as the text they show, by row and header name.
        /// </summary>
        public static List<Dictionary<string, string>> ReadSheet(string path)
        {
            HSSFWorkbook workbook;
            using (FileStream stream = File.OpenRead(path))
            {
                workbook = new HSSFWorkbook(stream);
            }
            ISheet sheet = workbook.GetSheet("DBPatchUpdate");
            DataFormatter formatter = new DataFormatter();
            IRow header = sheet.GetRow(0);
            // Rows 1 through LastRowNum are read: a header and three rows give LastRowNum 3, so
            // rows 1, 2 and 3.
            return Enumerable.Range(1, sheet.LastRowNum).Select(r => header.Cells.ToDictionary(h => h.StringCellValue, h => formatter.FormatCellValue(sheet.GetRow(r).GetCell(h.ColumnIndex)))).ToList();
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Only the top-level files are copied; subfolders are not.
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }
    }

    /// <summary>
    /// Watches for Mono's message boxes (forms listed in Application.OpenForms) and answers each on
    /// its own thread: Yes where it asks Yes or No, else Cancel.
    /// </summary>
    public sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// The watcher thread adds to this list while the test thread reads it, so both lock it,
        /// and Texts hands out a copy.
        /// </summary>
        private readonly List<string> texts = new List<string>();
        /// <summary>
        /// Volatile, so the watcher sees Dispose's write from another thread and leaves its loop.
        /// </summary>
        private volatile bool running = true;

        public MessageBoxes()
        {
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public List<string> Texts
        {
            get
            {
                lock (this.texts)
                {
                    return this.texts.ToList();
                }
            }
        }

        public void Dispose()
        {
            this.running = false;
        }

        private void Watch()
        {
            HashSet<Form> answered = new HashSet<Form>();
            while (this.running)
            {
                try
                {
                    // A box stays in OpenForms until it closes, so the answered set keeps each one
                    // from being answered or recorded twice; a box is only taken once its handle
                    // exists, so BeginInvoke can reach it.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && !answered.Contains(f)).ToList())
                    {
                        MessageBoxButtons buttons = (MessageBoxButtons)box.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        DialogResult answer = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.Cancel;
                        // Setting DialogResult on a modal form closes it, and BeginInvoke makes
                        // that happen on the box's own UI thread.
                        box.BeginInvoke(new Action(() => box.DialogResult = answer));
                        answered.Add(box);
                        lock (this.texts)
                        {
                            this.texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // The list of open forms changed while it was read.
                }
                // Boxes are polled every 50 ms, which is how long a test may have to wait for a
                // text to appear.
                Thread.Sleep(50);
            }
        }
    }
}
