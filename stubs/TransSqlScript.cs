// Stand-in for the maker's script-translation component, which can't be had here: RetrieveBCP
// hands every batch back unchanged and reports success.
namespace UFSoft.U8.Framework
{
    public interface ITransSqlScript
    {
        bool RetrieveBCP(string path, ref string sql, ref string regSql, ref string errMsg);
    }

    public class TransSqlScript : ITransSqlScript
    {
        public bool RetrieveBCP(string path, ref string sql, ref string regSql, ref string errMsg)
        {
            regSql = sql;
            return true;
        }
    }
}
