/*
 * Gives each test its own SQL server process on a loopback port with a throwaway data folder. It
 * also builds connection strings, account databases, a SpusConfig and script files inside that
 * folder. Cn is set only after the process has written its first output line, so members should be
 * used only once the constructor returns. Dispose kills the process and deletes the folder, so
 * tests wrap Server in using.
 */
namespace DBEnginSys.Tests
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>Starts the SQL Server stand-in on a free port with a fresh data folder, and stops it.</summary>
    public sealed class Server : IDisposable
    {
        public readonly string Cn;
        /// <summary>
        /// A new GUID per instance keeps concurrent or leftover folders from colliding.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dbenginsys-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Server()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped so the
            // server process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            this.process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + this.Folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the server process writes its first line, before any test connects.
            this.process.StandardOutput.ReadLine();
            // Ends with "initial catalog=" so callers append a database name; used bare, it
            // connects to the default catalog.
            this.Cn = "data source=127.0.0.1," + port + ";user id=sa;password=sa;initial catalog=";
        }

        public DataTable Query(string db, string sql)
        {
            return DBAccess.ExecuteDataSet(this.Cn + db, sql).Tables[0];
        }

        /// <summary>A database with a version row, the zh-CN language and the GL plugin.</summary>
        public void Account(string db, string version)
        {
            DBAccess.ExecuteSql(this.Cn, "CREATE DATABASE [" + db + "]");
            DBAccess.ExecuteSql(this.Cn + db, "create table AccInformation (cSysID nvarchar(10), cID nvarchar(10), cName nvarchar(100), cValue nvarchar(100));"
                + "insert into AccInformation values ('AA', '99', 'cVersion', '" + version + "');"
                + "create table U8LangDefine (localeID nvarchar(10)); insert into U8LangDefine values ('zh-CN');"
                + "create table AA_Plugins (cPluginID nvarchar(20)); insert into AA_Plugins values ('GL')");
        }

        public SpusConfig Config(string version)
        {
            return new SpusConfig
            {
                U8Version = version,
                SqlClientConnectionStr = this.Cn,
                AdoConnectionStr = "Provider=SQLOLEDB;" + this.Cn,
                SetupPath = this.Folder.Replace('/', '\\'),
                UserName = "sa",
                Password = "sa",
                ServerName = this.Cn.Split(';')[0].Substring("data source=".Length),
            };
        }

        /// <summary>Writes a script under Admin\UFDBTMP\sql and gives its Windows path.</summary>
        public string Script(string name, string text)
        {
            // Backslashes in names such as @"GL\a.sql" become folder separators, so the subfolder
            // exists on disk.
            string path = Path.Combine(this.Folder, "Admin/UFDBTMP/sql", name.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Returned with backslashes, matching the Windows-style SetupPath that Config hands to
            // DBAccess.
            return path.Replace('/', '\\');
        }

        public void Dispose()
        {
            // Killing before deleting the folder frees the data files the process holds.
            this.process.Kill();
            this.process.WaitForExit();
            Directory.Delete(this.Folder, true);
        }
    }
}
