/*
 * Carries the server name and SQL login that GetDatabaseList builds its connection from.
 */
namespace PRIDALIN.DBPatch
{
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
