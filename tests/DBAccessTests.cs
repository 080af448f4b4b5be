[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DBEnginSys.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Xunit;

    [ProgId("DBEnginSysTests.Component")]
    public class Component
    {
        public static object Received;

        public void UpUfdate(object connection)
        {
            Received = connection;
        }
    }

    [ProgId("DBEnginSysTests.Failing")]
    public class FailingComponent
    {
        public void UpUfdate(object connection)
        {
            throw new InvalidOperationException("component failed");
        }
    }

    public class DBAccessTests
    {
        private const string Hotfix = "Config-0001-150715-HOTFIX.Xml";

        private static DBConfig Patch(string database, params string[] files)
        {
            DBConfig patch = new DBConfig();
            Database db = new Database { DBName = database };
            db.SqlFiles.AddRange(files);
            patch.DatabaseList.Add(db);
            patch.ConfigFiles.Add(Hotfix);
            patch.ConfigFiles.Add("Config-0002-160101-PATCH.xml");
            return patch;
        }

        private static List<string> Tables(Server server, string db)
        {
            return server.Query(db, "select name from sysobjects where xtype='U'").Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString().ToLower()).ToList();
        }

        private static List<string> Column(Server server, string db, string sql)
        {
            return server.Query(db, sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();
        }

        [Fact]
        public void UpgradeRunsMatchingScriptsAndRecordsThePatch()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                DBEnginSys.DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [ufsystem]");
                DBConfig patch = Patch(
                    "UFData_001_2015",
                    server.Script("a_cn.sql", "create table T1 (a int);\nGO\ninsert into T1 values (1);\n go \ninsert into T1 values (2);"),
                    server.Script("b_en.sql", "create table T2 (a int)"),
                    server.Script(@"ZZ\c_nl.sql", "create table T3 (a int)"),
                    server.Script(@"GL\d_nl__up.sql", "insert into T1 values (3)"));
                Database ufsystem = new Database { DBName = "ufsystem" };
                ufsystem.SqlFiles.Add(server.Script("s_en.sql", "create table S1 (a int)"));
                patch.DatabaseList.Add(ufsystem);
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLog.txt");
                long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
                List<string> events = new List<string>();
                DBAccess access = new DBAccess();
                access.ProcessMsg += (txt, file, i) => events.Add(file + ":" + i);

                access.ExcuteSqlFile(patch, server.Config("12.10"), false);

                Assert.Equal(new[] { "a_cn.sql:1", "d_nl__up.sql:2", "s_en.sql:3" }, events);
                Assert.Equal(new[] { "1", "2", "3" }, Column(server, "UFData_001_2015", "select a from T1 order by a"));
                Assert.DoesNotContain("t2", Tables(server, "UFData_001_2015"));
                Assert.DoesNotContain("t3", Tables(server, "UFData_001_2015"));
                Assert.Contains("s1", Tables(server, "ufsystem"));
                foreach (string db in new[] { "UFData_001_2015", "ufsystem" })
                {
                    Assert.Equal(new[] { "0001-150715-hotfix", "0002-160101-patch" }, Column(server, db, "select patchNumber from UA_PatchList order by iIndex"));
                }
                string written;
                using (FileStream stream = File.OpenRead(log))
                {
                    stream.Position = logStart;
                    written = new StreamReader(stream).ReadToEnd();
                }
                Assert.Contains("开始升级数据库 UFData_001_2015", written);
                Assert.Contains("a_cn.sql执行成功", written);
                Assert.Contains("结束升级数据库 ufsystem", written);
            }
        }

        [Fact]
        public void ComEntryGetsAnOpenAdoConnection()
        {
            using (Server server = new Server())
            {
                DBEnginSys.DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [ufsystem]");
                List<string> events = new List<string>();
                DBAccess access = new DBAccess();
                access.ProcessMsg += (txt, file, i) => events.Add(file + ":" + i);
                Component.Received = null;

                access.ExcuteSqlFile(Patch("ufsystem", "DBEnginSysTests.Component"), server.Config("12.10"), false);

                Assert.IsType<ADODB.Connection>(Component.Received);
                Assert.Equal(new[] { "DBEnginSysTests.Component:-1" }, events);
                Exception e = Assert.Throws<Exception>(() => access.ExcuteSqlFile(Patch("ufsystem", "DBEnginSysTests.Failing"), server.Config("12.10"), false));
                Assert.Contains("升级DBEnginSysTests.Failing错误", e.Message);
            }
        }
    }
}
