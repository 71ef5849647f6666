using System;
using System.Windows.Forms;

namespace PRIDALIN.DBPatch
{
    static class Program
    {
        /// <summary>
        /// Starts the patch form for the DB name given as the first argument, PayCheck by default.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmDatabasePatch(args.Length > 0 ? args[0] : "PayCheck"));
        }
    }
}
