/*
 * Holds one database's connection settings and its built connection string; fields stay empty
 * strings and SqlServer2000 until a loader fills them.
 */
using DatabaseTypes = MainLibrary.Utility.DatabaseTypes;

namespace WebLibrary
{
    public class DbProfile
    {
        public DatabaseTypes dbType = MainLibrary.Utility.DatabaseTypes.SqlServer2000;
        public string database_txt = "";
        public string server_txt = "";
        public string username_txt = "";
        public string password_txt = "";
        public string instance_txt = "";
        public string connStr = "";
    }
}
