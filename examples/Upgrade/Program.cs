// The one short example of a caller: Upgrade.exe SERVER USER PASSWORD VERSION SCRIPTFOLDER [DATABASE ...]
// upgrades the databases (all account databases when none are named) with the folder's *.sql files.
namespace Upgrade
{
    using System;
    using System.IO;
    using System.Linq;
    using DBEnginSys;

    public static class Program
    {
        /// <summary>
        /// Returns 0 once ExcuteSqlFile finishes without throwing, and 1 when CheckConfigData
        /// rejects the settings or the upgrade throws; with fewer than five arguments the indexing
        /// throws before either check.
        /// </summary>
        public static int Main(string[] args)
        {
            string cn = "data source=" + args[0] + ";user id=" + args[1] + ";password=" + args[2] + ";initial catalog=";
            SpusConfig config = new SpusConfig
            {
                ServerName = args[0],
                UserName = args[1],
                Password = args[2],
                U8Version = args[3],
                SetupPath = args[4].Replace('/', '\\'),
                SqlClientConnectionStr = cn,
                AdoConnectionStr = "Provider=SQLOLEDB;" + cn,
            };
            DBAccess access = new DBAccess();
            // With arguments SRV sa pw V8 C:\scripts UFDATA_001 UFDATA_002, Skip(5) yields those
            // two names and GetUFDataList is never called.
            config.UFDataList.AddRange(args.Length > 5 ? args.Skip(5).ToArray() : access.GetUFDataList(cn).ToArray());
            string msg;
            if (!DBAccess.CheckConfigData(config, out msg))
            {
                Console.WriteLine(msg);
                return 1;
            }
            Console.WriteLine("数据库服务器：" + DBAccess.GetServerHostName(cn));
            DBConfig dbConfig = new DBConfig();
            // Sorting the paths sets the run order, so 01_a.sql runs before 02_b.sql, and every
            // database below gets this same list.
            string[] scripts = Directory.GetFiles(args[4], "*.sql").OrderBy(f => f).Select(f => f.Replace('/', '\\')).ToArray();
            foreach (string name in config.UFDataList)
            {
                Database database = new Database { DBName = name };
                database.SqlFiles.AddRange(scripts);
                dbConfig.DatabaseList.Add(database);
            }
            // Only the bare names of the folder's Config-*.xml files are kept, without their
            // folder.
            dbConfig.ConfigFiles.AddRange(Directory.GetFiles(args[4], "Config-*.xml").Select(Path.GetFileName).ToArray());
            // The handler prints only the text; fileName and icount are ignored here.
            access.ProcessMsg += (txt, fileName, icount) => Console.Write(txt);
            try
            {
                access.ExcuteSqlFile(dbConfig, config, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
