/*
 * Exercises DBAccess end to end against a SQL server process that Server starts for each test. A
 * test builds a DBConfig with Patch, runs ExcuteSqlFile with a SpusConfig from Server.Config, then
 * checks the outcome through Tables and Column, the ProcessMsg events, the log file or open
 * windows. Component and FailingComponent carry ProgIds, so a patch can list one in place of a
 * script path. Parallel runs are off because tests share Component.Received, ServiceLog.txt in the
 * base directory and Application.OpenForms.
 */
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
        /// <summary>
        /// Static so a test can read what the instance created by ProgId was handed; tests reset it
        /// to null before each run.
        /// </summary>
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
            // Lets tests check that a failing component stops the run with an error naming its
            // ProgId.
            throw new InvalidOperationException("component failed");
        }
    }

    public class DBAccessTests
    {
        private const string Hotfix = "Config-0001-150715-HOTFIX.Xml";

        /// <summary>
        /// Builds one database entry with the given files and two config files. The config file
        /// names are what end up in UA_PatchList.
        /// </summary>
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
            // Returns lower-cased names of user tables (xtype 'U'), so assertions compare against
            // names such as "t1" whatever case the script used.
            return server.Query(db, "select name from sysobjects where xtype='U'").Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString().ToLower()).ToList();
        }

        private static List<string> Column(Server server, string db, string sql)
        {
            // Returns the first column of each row as a string; for example, T1 holding 1, 2 and 3
            // gives "1", "2", "3".
            return server.Query(db, sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();
        }

        [Fact]
        public void UpgradeRunsMatchingScriptsAndRecordsThePatch()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                // The run also patches ufsystem, so that database must exist before ExcuteSqlFile.
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [ufsystem]");
                // a_cn.sql splits on GO lines, including " go " with spaces and lower case, into
                // three batches. Account gives this database only the zh-CN language and the GL
                // plugin, and the assertions expect b_en.sql and ZZ\c_nl.sql not to run.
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
                // Only log text written after this offset is checked, so lines left by earlier
                // runs cannot satisfy the assertions.
                long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
                List<string> events = new List<string>();
                DBAccess access = new DBAccess();
                access.ProcessMsg += (txt, file, i) => events.Add(file + ":" + i);

                access.ExcuteSqlFile(patch, server.Config("12.10"), false);

                // The index counts scripts across both databases: 1 and 2 in UFData_001_2015, then
                // 3 in ufsystem. Skipped scripts raise no event.
                Assert.Equal(new[] { "a_cn.sql:1", "d_nl__up.sql:2", "s_en.sql:3" }, events);
                Assert.Equal(new[] { "1", "2", "3" }, Column(server, "UFData_001_2015", "select a from T1 order by a"));
                Assert.DoesNotContain("t2", Tables(server, "UFData_001_2015"));
                Assert.DoesNotContain("t3", Tables(server, "UFData_001_2015"));
                Assert.Contains("s1", Tables(server, "ufsystem"));
                foreach (string db in new[] { "UFData_001_2015", "ufsystem" })
                {
                    // Each config file name is stored lower-cased, without its "Config-" prefix
                    // and extension: "Config-0001-150715-HOTFIX.Xml" becomes "0001-150715-hotfix".
                    // iIndex keeps them in config order.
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
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [ufsystem]");
                List<string> events = new List<string>();
                DBAccess access = new DBAccess();
                access.ProcessMsg += (txt, file, i) => events.Add(file + ":" + i);
                Component.Received = null;

                // The "sql file" here is a ProgId, and the expected event index for such an entry
                // is -1 rather than a script count.
                access.ExcuteSqlFile(Patch("ufsystem", "DBEnginSysTests.Component"), server.Config("12.10"), false);

                Assert.IsType<ADODB.Connection>(Component.Received);
                Assert.Equal(new[] { "DBEnginSysTests.Component:-1" }, events);
                // The component's exception surfaces as a plain Exception whose message names the
                // ProgId.
                Exception e = Assert.Throws<Exception>(() => access.ExcuteSqlFile(Patch("ufsystem", "DBEnginSysTests.Failing"), server.Config("12.10"), false));
                Assert.Contains("升级DBEnginSysTests.Failing错误", e.Message);

                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [pdm]");
                // pdm gets no script files, only ComList entries, which run in list order.
                DBConfig listed = Patch("pdm");
                ((Database)listed.DatabaseList[0]).ComList.AddRange(new[] { "DBEnginSysTests.Component", "DBEnginSysTests.Failing" });
                Component.Received = null;
                e = Assert.Throws<Exception>(() => access.ExcuteSqlFile(listed, server.Config("12.10"), false));
                Assert.Contains("升级DBEnginSysTests.Failing错误", e.Message);
                // Component ran before Failing threw, so a connection was still received.
                Assert.IsType<ADODB.Connection>(Component.Received);
                // A failing component leaves no patch record in the database.
                Assert.DoesNotContain("ua_patchlist", Tables(server, "pdm"));
            }
        }

        [Fact]
        public void ProgressWindowIsShownWhileScriptsRun()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                List<string> shown = new List<string>();
                DBAccess access = new DBAccess();
                access.ProcessMsg += (txt, file, i) =>
                {
                    // This handler runs before the window's own, so it sees the previous step.
                    Form window = Application.OpenForms.OfType<Progress>().Single(f => f.Visible);
                    shown.Add(window.Controls.OfType<Label>().Single().Text + "|" + window.Controls.OfType<ProgressBar>().Single().Value);
                };

                access.ExcuteSqlFile(Patch("UFData_001_2015", server.Script("a_cn.sql", "create table T1 (a int)"), server.Script("b_nl.sql", "create table T2 (a int)")), server.Config("12.10"), true);

                // Each entry shows the window before its own update: first the starting label at
                // 0, then the first script's label at 1.
                Assert.Equal(new[] { "正在升级数据库...|0", "正在执行：a_cn.sql|1" }, shown);
                // The progress window is closed once the run ends.
                Assert.Empty(Application.OpenForms.OfType<Progress>());
            }
        }

        [Fact]
        public void FailingScriptIsRolledBackAndNamed()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                // The second of three batches fails, so T2 from the first batch must be undone and
                // T3 is never reached.
                string bad = server.Script("b_cn.sql", "create table T2 (a int)\nGO\ninsert into Missing values (1)\nGO\ncreate table T3 (a int)");

                Exception e = Assert.Throws<Exception>(() => new DBAccess().ExcuteSqlFile(Patch("UFData_001_2015", server.Script("a_cn.sql", "create table T1 (a int)"), bad), server.Config("12.10"), false));

                // The message carries the script path and the exact batch that failed.
                Assert.Contains("运行脚本" + bad + "时出错，出错语句：insert into Missing values (1)", e.Message);
                List<string> tables = Tables(server, "UFData_001_2015");
                // T1 comes from the earlier script, which is expected to stay committed; only the
                // failing script is rolled back, and no patch row is written.
                Assert.Contains("t1", tables);
                Assert.DoesNotContain("t2", tables);
                Assert.DoesNotContain("ua_patchlist", tables);
            }
        }

        [Fact]
        public void CustomerValidationAccountNeedsItsPackage()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                // This row marks the account as a customer validation account, which the run is
                // expected to reject.
                DBAccess.ExecuteSql(server.Cn + "UFData_001_2015", "insert into AccInformation values ('AA', '1', 'CustomizePortalCaption_1', 'x')");
                DBConfig patch = Patch("UFData_001_2015", server.Script("a_cn.sql", "create table T1 (a int)"));
                patch.ConfigFiles.Remove(Hotfix);
                string caption = null;
                // A WinForms timer ticks only while a message loop runs, so it can close the modal
                // window and record its caption; otherwise the test would hang.
                Timer timer = new Timer { Interval = 200 };
                timer.Tick += (sender, args) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "版本检查不通过").ToList())
                    {
                        caption = box.Text;
                        box.Close();
                    }
                };
                timer.Start();

                DBAccess access = new DBAccess();
                // An empty DBConfig with the UI flag on; the assertions expect a window captioned
                // 版本检查不通过 to appear during the two calls.
                access.ExcuteSqlFile(new DBConfig(), server.Config("12.10"), true);
                Exception e = Assert.Throws<Exception>(() => access.ExcuteSqlFile(patch, server.Config("12.10"), false));

                timer.Dispose();
                Assert.Equal("版本检查不通过", caption);
                Assert.Contains("UFData_001_2015库为客户验证版账套", e.Message);
                // The rejection happens before any script runs.
                Assert.DoesNotContain("t1", Tables(server, "UFData_001_2015"));
            }
        }

        [Fact]
        public void AccountListFallsBackToUfsystemThenPdm()
        {
            using (Server server = new Server())
            {
                DBAccess access = new DBAccess();
                // Cn has an empty catalog, so these helpers work against the server's default
                // database.
                Assert.Empty(access.GetUFDataList(server.Cn));
                DBAccess.ExecuteSql(server.Cn, "create table AA_PDMDatabase (cDatabase nvarchar(100)); insert into AA_PDMDatabase values ('PDMData')");
                // With no UFSystem database, the list falls back to the PDM table, with each entry
                // prefixed "[PDM]".
                Assert.Equal(new[] { "[PDM]PDMData" }, access.GetUFDataList(server.Cn).ToArray());
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [UFSystem]");
                Assert.Equal(new[] { "UFSystem" }, access.GetUFDataList(server.Cn).ToArray());
                server.Account("UFData_001_2015", "12.10");
                server.Account("UFData_001_20150", "12.10");
                // Once UFSystem exists, only names of the form UFData_nnn_yyyy are expected;
                // UFData_001_20150, with a five-digit year, is left out.
                Assert.Equal(new[] { "UFData_001_2015" }, access.GetUFDataList(server.Cn).ToArray());
            }
        }

        [Fact]
        public void ConnectionsAndHostNameAreChecked()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [ufsystem]");
                SpusConfig config = server.Config("12.10");
                config.UFDataList.Add("UFData_001_2015");
                string msg;
                Assert.True(DBAccess.CheckConfigData(config, out msg));
                config.UFDataList.Add("UFData_001_2016");
                // Adding a database that does not exist makes the check fail, and the message
                // names the first one that could not connect.
                Assert.False(DBAccess.CheckConfigData(config, out msg));
                Assert.StartsWith("数据库 UFData_001_2016 连接不成功", msg);
                // The server process runs on this machine, so its host name is the local machine
                // name.
                Assert.Equal(Environment.MachineName, DBAccess.GetServerHostName(server.Cn));
            }
        }

        [Fact]
        public void AccountVersionIsMatchedAgainstTheProgram()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                server.Account("UFData_001_2016", "11.00");
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [UFData_001_2017]");
                DBAccess access = new DBAccess();
                // The empty run with program version "12.1x" comes before MatchVersion. It is the
                // only point where this test passes that version to access.
                access.ExcuteSqlFile(new DBConfig(), server.Config("12.1x"), false);
                string err = "";
                using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(server.Cn + "UFData_001_2015"))
                {
                    cn.Open();
                    Assert.True(access.MatchVersion(cn, "UFData_001_2015", ref err));
                    cn.ChangeDatabase("UFData_001_2016");
                    Assert.False(access.MatchVersion(cn, "UFData_001_2016", ref err));
                    // Both versions appear cut to four characters: "11.00" becomes "11.0" and
                    // "12.1x" becomes "12.1". By the same cut, "12.10" matches "12.1x".
                    Assert.Equal("账套版本为：11.0，程序版本为：12.1", err);
                    cn.ChangeDatabase("UFData_001_2017");
                    // UFData_001_2017 has no AccInformation table, so reading its version throws
                    // instead of returning false.
                    Assert.Contains("获取年度账UFData_001_2017版本信息出错", Assert.Throws<Exception>(() => access.MatchVersion(cn, "UFData_001_2017", ref err)).Message);
                }
            }
        }

        [Fact]
        public void MetaDatabaseTakesThePluginsOfItsAccountYears()
        {
            using (Server server = new Server())
            {
                server.Account("UFData_001_2015", "12.10");
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [UFSystem]");
                DBAccess.ExecuteSql(server.Cn, "CREATE DATABASE [UFMeta_001]");
                // UA_Period links account 001 (which has the GL plugin through UFData_001_2015) to
                // UFMeta_001. Account 002 has no year database.
                DBAccess.ExecuteSql(server.Cn + "UFSystem", "create table UA_Period (cAcc_Id nvarchar(3), iYear int); insert into UA_Period values ('001', 2015); insert into UA_Period values ('002', 2015)");
                DBAccess access = new DBAccess();

                // Scripts are filtered by the plugins of account 001's year databases: GL\a.sql
                // runs and ZZ\b.sql does not.
                access.ExcuteSqlFile(Patch("UFMeta_001", server.Script(@"GL\a.sql", "create table T1 (a int)"), server.Script(@"ZZ\b.sql", "create table T2 (a int)")), server.Config("12.10"), false);

                List<string> tables = Tables(server, "UFMeta_001");
                Assert.Contains("t1", tables);
                Assert.DoesNotContain("t2", tables);
            }
        }
    }
}
