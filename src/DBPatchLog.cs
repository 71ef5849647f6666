using System;

namespace PRIDALIN.DBPatch
{
    /// <summary>
    /// One script run on a database, saved to admin.DBPatchLog.
    /// </summary>
    public class DBPatchLog
    {
        public int DBPatchId { get; set; }
        public string TypeCode { get; set; }
        public string ScriptName { get; set; }
        public string Status { get; set; }
        public DateTime DateRun { get; set; }
        public string DBVersionNo { get; set; }
        public decimal Duration { get; set; }
    }
}
