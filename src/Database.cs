namespace DBEnginSys
{
    using System.Collections;

    /// <summary>
    /// One database of a patch: SqlFiles holds script paths, or COM ProgIDs for entries that do not
    /// end in ".sql", run in order; the ProgIDs of ComList run after them.
    /// </summary>
    public class Database
    {
        public string DBName = "";
        public ArrayList SqlFiles = new ArrayList();
        public ArrayList ComList = new ArrayList();
    }
}
