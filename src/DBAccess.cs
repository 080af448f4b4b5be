/*
 * Upgrades SQL Server databases by running script files batch by batch and calling COM components,
 * then records in each database which config files were applied. The public ExcuteSqlFile copies
 * connection-string prefixes, install path and version from the SpusConfig into fields, and every
 * later helper reads those fields, so it has to run first. Each database goes through the same
 * order: version check, then its scripts and components, then the patch record. Each .sql file is
 * filtered by a language suffix and a plugin folder. Progress goes out through the ProcessMsg
 * event and an optional Progress window, and static helpers offer standalone queries, connection
 * tests and database listings.
 */
namespace DBEnginSys
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using Microsoft.VisualBasic;
    using Microsoft.Win32;

    public class DBAccess
    {
        /// <summary>
        /// Counts the SQL files started by this instance across all databases and is passed as the
        /// progress index. It is only ever incremented, so a second ExcuteSqlFile call keeps
        /// counting from where the first one stopped.
        /// </summary>
        private int _scriptIndex;
        /// <summary>
        /// Held as a prefix: ExcuteSqlFile appends the database name to it directly, so the
        /// database name has to be able to sit at the very end of the configured string.
        /// </summary>
        private string adoConnectionStr = "";
        private DBConfig _dbConfig;
        private SpusConfig _spusConfig;
        /// <summary>
        /// Also a prefix. ExcuteSqlFile appends each database name, SavePatchFlagToDB appends
        /// "master", and ClearTempData uses it with nothing appended.
        /// </summary>
        private string sqlClientConnectionStr = "";
        /// <summary>
        /// Set only while ExcuteSqlFile runs with showProgress true. ExecuteOneDBSql uses it as the
        /// owner of its message box when it is set.
        /// </summary>
        private Progress theProgress;
        /// <summary>
        /// Install root. GetExecSql appends the Admin\UFDBTMP\ folder to it when it translates
        /// batches.
        /// </summary>
        private string u8Path = "";
        /// <summary>
        /// Translator whose RetrieveBCP turns a batch into the text that is actually executed.
        /// GetExecSql uses it only when BeforVersion(8.7f) is false.
        /// </summary>
        private UFSoft.U8.Framework.ITransSqlScript u8trans = new UFSoft.U8.Framework.TransSqlScript();
        /// <summary>
        /// BeforVersion parses its first four characters as a float, so "12.10" is read as 12.1.
        /// MatchVersion compares those same four characters with the database version.
        /// </summary>
        private string u8Version = "";

        /// <summary>
        /// Raised once for each SQL file before it runs, carrying the running script index, and
        /// once for each component after it succeeds, carrying -1.
        /// </summary>
        public event ProcessEventHandler ProcessMsg;

        /// <summary>
        /// The fields have to be assigned before the private overload runs, because ClearTempData,
        /// the version checks and the filters all read them rather than taking parameters. The
        /// catch rethrows the same exception object.
        /// </summary>
        public void ExcuteSqlFile(DBConfig dbConfig, SpusConfig spusConfig, bool showProgress)
        {
            this._dbConfig = dbConfig;
            this._spusConfig = spusConfig;
            this.u8Version = spusConfig.U8Version;
            this.sqlClientConnectionStr = spusConfig.SqlClientConnectionStr;
            this.adoConnectionStr = spusConfig.AdoConnectionStr;
            this.u8Path = spusConfig.SetupPath;
            try
            {
                this.ExcuteSqlFile(dbConfig.DatabaseList, showProgress);
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Order per run: drop tempdb user tables, open the progress window, then for each database
        /// run its SQL files, then its component list, then write the patch record. The first
        /// exception ends the whole run, so databases after the failing one are not touched.
        /// </summary>
        private void ExcuteSqlFile(ArrayList databaseList, bool showProgress)
        {
            try
            {
                string strSqlCnn = "";
                string strAdoCnn = "";
                // ClearTempData swallows its own errors, so a failed tempdb cleanup never stops
                // the upgrade.
                this.ClearTempData();
                if (showProgress)
                {
                    // The progress total counts both SQL files and COM components of every
                    // database, which matches how the loop below walks them.
                    this.theProgress = new Progress(this, this.GetScriptCount(databaseList));
                    this.theProgress.Show();
                }
                foreach (Database database in databaseList)
                {
                    if ((database.SqlFiles.Count > 0) || (database.ComList.Count > 0))
                    {
                        Common.WriteServieLog("开始升级数据库 " + database.DBName);
                    }
                    // With a prefix ending in "initial catalog=" and DBName "UFDATA_001_2015",
                    // this gives a full connection string for that one database. ExecuteOneDBSql
                    // later reads the name back out of it.
                    strSqlCnn = this.sqlClientConnectionStr + database.DBName;
                    strAdoCnn = this.adoConnectionStr + database.DBName;
                    this.ExecuteOneDBSql(database.SqlFiles, strSqlCnn, strAdoCnn);
                    this.ExcuteCom(database.DBName, database.ComList, strAdoCnn);
                    // The patch flag is written only after every script and component of this
                    // database has run, because any failure in ExecuteOneDBSql or ExcuteCom escapes
                    // before this line. It runs even when the database had no scripts.
                    this.SavePatchFlagToDB(database);
                    if ((database.SqlFiles.Count > 0) || (database.ComList.Count > 0))
                    {
                        Common.WriteServieLog("结束升级数据库 " + database.DBName);
                    }
                }
                // The window is disposed here on success and again in finally. Only the finally
                // nulls the field, which stops a later run from using a disposed window as
                // message-box owner.
                if (this.theProgress != null)
                {
                    this.theProgress.Dispose();
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                if (this.theProgress != null)
                {
                    this.theProgress.Dispose();
                    this.theProgress = null;
                }
            }
        }

        /// <summary>
        /// Returns before opening any connection when the list is empty. Otherwise a single
        /// SqlConnection serves the language lookup, plugin lookup, version check and every script
        /// of this database, and it is closed in finally whatever happens.
        /// </summary>
        private void ExecuteOneDBSql(ArrayList sqlFiles, string conStr, string adoConStr)
        {
            if (sqlFiles.Count == 0)
            {
                return;
            }
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = conStr;
            conn.Open();
            SqlTransaction trans = null;
            try
            {
                // Only the connection string is passed in, so the catalog name is parsed back out
                // of it. Every name-prefix rule below depends on this value.
                string dbName = this.GetDBName(conStr);
                // Languages and plugins are read once, before the loop, so every file of this
                // database is filtered against the same two lists.
                ArrayList dbLanguages = this.GetDBLanguages(conn, dbName);
                ArrayList dbPlugins = this.GetDBPlugins(conn, dbName);
                string msg = "";
                // A failed check shows the message, owned by the progress window when one exists,
                // then throws. The outer catch wraps that throw, and the error ends the whole run.
                if (!this.ValidVersion(dbName, conn, ref msg))
                {
                    if (this.theProgress != null)
                    {
                        MessageBox.Show(this.theProgress, msg, "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        MessageBox.Show(msg, "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    throw new Exception("版本检查不通过," + msg);
                }
                foreach (string file in sqlFiles)
                {
                    // Any entry not ending in .sql is treated as a COM ProgID and run in list
                    // order between the scripts. It goes through ExcuteCom, which opens its own
                    // ADO connection.
                    if (!file.ToLower().EndsWith(".sql"))
                    {
                        this.ExcuteCom(dbName, file, adoConStr);
                    }
                    else if (this.LanguageMatch(dbName, file, dbLanguages) && this.PluginMatch(dbName, file, dbPlugins))
                    {
                        // ExcuteSingleSql begins its own transaction on conn, so each file commits
                        // or rolls back on its own while earlier files stay committed.
                        this.ExcuteSingleSql(file, conn, trans);
                    }
                }
            }
            catch (Exception exception)
            {
                // Callers get only the inner message text inside this wrapper, not the inner
                // exception object.
                throw new Exception("数据库升级出现错误！" + exception.Message + "\n数据库升级失败。");
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Puts the single name into a one-element list so that the list overload handles it with
        /// the same rules.
        /// </summary>
        private void ExcuteCom(string dbName, string comName, string strAdoCnn)
        {
            ArrayList comList = new ArrayList();
            comList.Add(comName);
            try
            {
                this.ExcuteCom(dbName, comList, strAdoCnn);
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Does nothing when dbName is empty or the list is empty, and skips blank names. Each
        /// component gets a new late-bound ADO connection, is created by ProgID and has UpUfdate
        /// called with that connection. The connection is closed even when UpUfdate throws. The
        /// first failure throws a message that names the component, so the components after it do
        /// not run.
        /// </summary>
        private void ExcuteCom(string dbName, ArrayList comList, string strAdoCnn)
        {
            if ((dbName != "") && (comList.Count != 0))
            {
                foreach (string comName in comList)
                {
                    if (comName.Trim() != "")
                    {
                        try
                        {
                            object adoConnection = Interaction.CreateObject("ADODB.Connection", "");
                            // Both ADO timeouts are set to 999 before Open, because ADO reads
                            // ConnectionTimeout when the connection opens.
                            Interaction.CallByName(adoConnection, "ConnectionTimeout", CallType.Let, 999);
                            Interaction.CallByName(adoConnection, "CommandTimeout", CallType.Let, 999);
                            // The Open arguments are the connection string, no user id, no
                            // password and options 0, so the credentials come from the connection
                            // string itself.
                            Interaction.CallByName(adoConnection, "Open", CallType.Method, strAdoCnn, null, null, 0);
                            try
                            {
                                object component = Interaction.CreateObject(comName, "");
                                Interaction.CallByName(component, "UpUfdate", CallType.Method, adoConnection);
                            }
                            finally
                            {
                                Interaction.CallByName(adoConnection, "Close", CallType.Method);
                            }
                            // The log line and event come only after Close has returned without
                            // error. The count -1 marks a component rather than a script index.
                            Common.WriteServieLog(comName + " 执行成功");
                            this.OnProcessEvent("  " + comName + "\r\n", comName, -1);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception(string.Format("升级{0}错误:{1}\n数据库升级已取消。", comName, exception.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the file into batches at lines that hold only GO, passes each batch through
        /// GetExecSql and runs them all inside one transaction per file. A failing batch therefore
        /// rolls back the earlier batches of the same file. The file is read with Encoding.Default,
        /// the system ANSI code page.
        /// </summary>
        private void ExcuteSingleSql(string filename, SqlConnection conn, SqlTransaction trans)
        {
            this._scriptIndex++;
            // Takes the text after the last backslash, so "C:\p\a.sql" gives "a.sql". Without a
            // backslash, LastIndexOf returns -1 and the whole string is kept.
            string text = filename.Substring(filename.LastIndexOf(@"\") + 1);
            // Raised before execution, so listeners show the file while it runs.
            this.OnProcessEvent("  " + text + "\r\n", text, this._scriptIndex);
            StringBuilder builder = new StringBuilder();
            string cmdText = "";
            SqlCommand command = null;
            try
            {
                using (StreamReader reader = new StreamReader(filename, Encoding.Default))
                {
                    trans = conn.BeginTransaction();
                    command = conn.CreateCommand();
                    // 0x1c20 is 7200 seconds per batch.
                    command.CommandTimeout = 0x1c20;
                    command.Transaction = trans;
                    string line = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A GO line ends the current batch and is not added to it. " go " and
                        // "G\tO" match, but "GO 2" or "GO -- note" do not and stay inside the
                        // batch text.
                        if (this.IsGo(line))
                        {
                            cmdText = this.GetExecSql(builder.ToString());
                            // Batches that are empty or turn empty after translation are skipped,
                            // for example the gap between two consecutive GO lines.
                            if (cmdText.Trim() != "")
                            {
                                command.CommandText = cmdText;
                                command.ExecuteNonQuery();
                            }
                            cmdText = "";
                            builder = new StringBuilder();
                        }
                        else
                        {
                            builder.Append(line + "\n");
                        }
                    }
                    // Text after the last GO, or the whole file when it has no GO, runs as the
                    // final batch.
                    cmdText = this.GetExecSql(builder.ToString());
                    if (cmdText.Trim() != "")
                    {
                        command.CommandText = cmdText;
                        command.ExecuteNonQuery();
                        cmdText = "";
                        builder = new StringBuilder();
                    }
                    command.Dispose();
                    // Commit comes only after every batch has succeeded.
                    trans.Commit();
                }
                Common.WriteServieLog(filename + "执行成功");
            }
            catch (Exception exception)
            {
                // Cleanup errors are swallowed so the rethrown message reflects the original
                // failure. The builder is reset only after a batch succeeds, so the message
                // carries the text of the batch that failed.
                try
                {
                    command.Dispose();
                    trans.Rollback();
                }
                catch
                {
                }
                throw new Exception("运行脚本" + filename + "时出错，出错语句：" + builder + "，错误信息：" + exception.Message);
            }
        }

        /// <summary>
        /// Raises ProcessMsg only when it has subscribers. Being protected virtual, a subclass can
        /// intercept the messages.
        /// </summary>
        protected virtual void OnProcessEvent(string txt, string fileName, int icount)
        {
            if (this.ProcessMsg != null)
            {
                this.ProcessMsg(txt, fileName, icount);
            }
        }

        /// <summary>
        /// Connects to master, switches to the target database with USE, creates UA_PatchList when
        /// it is missing and upserts one row for each entry in _dbConfig.ConfigFiles. A missing
        /// database is skipped. Errors are shown in a message box and not rethrown, so recording
        /// the patch never stops the upgrade.
        /// </summary>
        private void SavePatchFlagToDB(Database database)
        {
            SqlConnection connection = new SqlConnection();
            SqlCommand command = null;
            try
            {
                connection.ConnectionString = this.sqlClientConnectionStr + "master";
                connection.Open();
                command = connection.CreateCommand();
                command.CommandTimeout = 0x1c20;
            }
            catch (Exception exception)
            {
                MessageBox.Show("记录升级日志时出现错误:\n" + exception.Message + "\n 数据库:" + database.DBName, "DBEnginSys", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // After a connect failure nothing more is attempted for this database.
                return;
            }
            try
            {
                if (this.DBExists(connection, database.DBName))
                {
                    // Doubling ']' keeps the name a single bracketed identifier, for example a]b
                    // becomes [a]]b].
                    command.CommandText = " use [" + database.DBName.Replace("]", "]]") + "]";
                    command.ExecuteNonQuery();
                    command.CommandText = this.CreatePatchListTableSql();
                    command.ExecuteNonQuery();
                    // The same ConfigFiles list is recorded for every database of the run, whether
                    // or not that database had scripts.
                    for (int i = 0; i < this._dbConfig.ConfigFiles.Count; i++)
                    {
                        command.CommandText = this.UpdatePatchListSql(this._dbConfig.ConfigFiles[i].ToString());
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("记录升级日志时出现错误:\n" + exception.Message + "\n数据库:" + database.DBName, "DBEnginSys", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                connection.Dispose();
                command.Dispose();
            }
        }

        /// <summary>
        /// The table is created only when sysobjects has no user table of that name. patchNumber is
        /// the primary key, so there is at most one row per patch, and iIndex numbers the rows in
        /// insert order.
        /// </summary>
        private string CreatePatchListTableSql()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(" if not exists (select 1 from sysobjects where name='UA_PatchList' and xtype='u') \n");
            builder.Append(" create table UA_PatchList\t\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" (\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" \tiIndex int identity(1,1),\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" \tpatchNumber nvarchar(200) primary key,\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" \tfirstExecutionDate datetime,\t\t\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" \tlastExecutionDate datetime\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
            builder.Append(" )\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   ");
            return builder.ToString();
        }

        /// <summary>
        /// If the row exists, only lastExecutionDate is updated, so firstExecutionDate keeps the
        /// first run. Otherwise a row is inserted with both dates set to now. Single quotes are
        /// doubled so the value stays inside its N'' literal.
        /// </summary>
        private string UpdatePatchListSql(string configFile)
        {
            string patchNumber = this.GetPatchNumber(configFile).Replace("'", "''");
            StringBuilder builder = new StringBuilder();
            builder.Append(" if exists(select 1 from UA_PatchList where patchNumber=N'" + patchNumber + "')\t\t\t\t\t     \n");
            builder.Append(" \tupdate UA_PatchList set lastExecutionDate=getDate() where patchNumber=N'" + patchNumber + "'     \n");
            builder.Append(" else\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t         \n");
            builder.Append(" \tinsert into UA_PatchList (patchNumber,firstExecutionDate,lastExecutionDate) values(N'" + patchNumber + "',getDate(),getDate())  ");
            return builder.ToString();
        }

        /// <summary>
        /// Parameterized lookup in sysdatabases that returns true when at least one row matches.
        /// </summary>
        private bool DBExists(SqlConnection conn, string dbName)
        {
            string cmdText = "select 1 from master..sysdatabases with (nolock) where name=@dbName";
            SqlCommand command = new SqlCommand(cmdText, conn);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);
            DataSet dataSet = new DataSet();
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                return (dataSet.Tables[0].Rows.Count > 0);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                dataSet.Dispose();
                command.Dispose();
            }
        }

        /// <summary>
        /// Lowercases first, so both the prefix and the extension match in any case. ".xml" is
        /// removed wherever it appears. Example: "Config-0001-X.Xml" gives "0001-x".
        /// </summary>
        private string GetPatchNumber(string configFile)
        {
            string str = configFile.ToLower();
            if (str.StartsWith("config-"))
            {
                str = str.Remove(0, "config-".Length);
            }
            return str.Replace(".xml", "");
        }

        /// <summary>
        /// For version 8.7 and later with non-blank text, the batch goes to RetrieveBCP together
        /// with the temp-script folder, and regSql is what runs. A false result throws with errMsg.
        /// Older versions, or blank text, get the input back unchanged.
        /// </summary>
        private string GetExecSql(string sql)
        {
            if (!this.BeforVersion(8.7f) && (sql.Trim() != ""))
            {
                string regSql = "";
                string errMsg = "";
                if (!this.u8trans.RetrieveBCP(this.u8Path + @"\Admin\UFDBTMP\", ref sql, ref regSql, ref errMsg))
                {
                    throw new Exception("解析脚本策略时错误，" + errMsg);
                }
                return regSql;
            }
            return sql;
        }

        /// <summary>
        /// Applies only to ufdata_ databases on version 8.7 and later; every other file passes.
        /// ".sql" and "__up" are removed, and the last underscore-separated token is taken as the
        /// language code. Example: "c:\s\proc_cn__up.sql" gives "cn". The file runs when that code
        /// is in dbLanguages or is "nl".
        /// </summary>
        public bool LanguageMatch(string dbName, string fileName, ArrayList dbLanguages)
        {
            if (dbName.Trim().ToLower().StartsWith("ufdata_") && !this.BeforVersion(8.7f))
            {
                fileName = fileName.Trim().ToLower().Replace(".sql", "");
                fileName = fileName.Trim().ToLower().Replace("__up", "");
                string[] strArray = fileName.Split("_".ToCharArray());
                string item = strArray[strArray.Length - 1].Trim();
                if (!dbLanguages.Contains(item) && (item != "nl"))
                {
                    return false;
                }
            }
            return true;
        }

        public bool PluginMatch(string dbName, string fileName, ArrayList dbPlugins)
        {
            fileName = fileName.ToLower();
            if (fileName.LastIndexOf(@"\ufdbtmp\") > 0)
            {
                fileName = fileName.Substring(fileName.LastIndexOf(@"\ufdbtmp\") + @"\ufdbtmp\".Length);
                if (fileName.Substring(0, 1) == @"\")
                {
                    fileName = fileName.Substring(1);
                }
                if (fileName.Substring(0, 4) == @"sql\")
                {
                    fileName = fileName.Substring(4);
                }
                if (fileName.LastIndexOf(@"\") > 0)
                {
                    if ((dbName.Trim().ToLower().StartsWith("ufdata_") || dbName.Trim().ToLower().StartsWith("ufmeta_")) && !this.BeforVersion(8.9f))
                    {
                        string item = fileName.Substring(0, fileName.IndexOf(@"\"));
                        return dbPlugins.Contains(item);
                    }
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Databases not starting with ufdata_ always pass. For ufdata_, the &amp;&amp; stops at
        /// the first failure, so msg holds that check's text and ValidExpeVersion runs only when
        /// the version matches.
        /// </summary>
        private bool ValidVersion(string dbName, SqlConnection conn, ref string msg)
        {
            return (!dbName.Trim().ToLower().StartsWith("ufdata_") || (this.ValidU8Version(dbName, conn, ref msg) && this.ValidExpeVersion(dbName, conn, ref msg)));
        }

        /// <summary>
        /// Compares the installed version from the registry default value with the database
        /// version, after trimming and ignoring case.
        /// </summary>
        private bool ValidU8Version(string dbName, SqlConnection conn, ref string msg)
        {
            string setupVersion = "";
            string dbVersion = "";
            // A missing registry key, an empty or missing registry value or an unreadable database
            // version all count as a match.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ufsoft\WF\V8.700\Version");
            if (key != null)
            {
                // Convert.ToString turns a missing default value (null) into "", which then counts
                // as a match.
                setupVersion = Convert.ToString(key.GetValue(""));
                dbVersion = this.GetDBVersion(conn);
                if ((setupVersion == "") || (dbVersion == ""))
                {
                    return true;
                }
                if (setupVersion.Trim().ToLower() != dbVersion.Trim().ToLower())
                {
                    msg = "安装盘版本为" + setupVersion + "," + dbName + "库版本为" + dbVersion + ",版本不匹配,无法升级!";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the four listed u8Version values have a required hotfix config name; every other
        /// version passes. The database also passes when the AccInformation query returns no rows
        /// or fails. Otherwise that file name has to be in ConfigFiles, compared without case, or
        /// the check fails with a message.
        /// </summary>
        private bool ValidExpeVersion(string dbName, SqlConnection conn, ref string msg)
        {
            string str = "";
            switch (this.u8Version.Trim())
            {
                case "11.00":
                    str = "Config-0001-121220-HOTFIX.Xml";
                    break;

                case "11.10":
                    str = "Config-0001-130831-HOTFIX.Xml";
                    break;

                case "12.00":
                    str = "Config-0001-140915-HOTFIX.Xml";
                    break;

                case "12.10":
                    str = "Config-0001-150715-HOTFIX.Xml";
                    break;
            }
            if (str == "")
            {
                return true;
            }
            DataSet dataSet = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();
            try
            {
                // In LIKE, '_' matches any single character, so this finds any cName that starts
                // with "CustomizePortalCaption" and has at least one more character.
                SqlCommand command = new SqlCommand("SELECT 1 FROM AccInformation WHERE cName LIKE 'CustomizePortalCaption_%'", conn);
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                if (dataSet.Tables[0].Rows.Count == 0)
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
            finally
            {
                dataSet.Dispose();
                adapter.Dispose();
            }
            int num = 0;
            // Linear search of ConfigFiles that returns true on the first name equal, ignoring
            // case, to the required file.
            while (true)
            {
                if (num < this._dbConfig.ConfigFiles.Count)
                {
                    if (this._dbConfig.ConfigFiles[num].ToString().ToLower() != str.ToLower())
                    {
                        num++;
                        continue;
                    }
                    return true;
                }
                msg = dbName + "库为客户验证版账套,必须先升级客户验证大包,否则无法升级其他补丁!";
                return false;
            }
        }

        /// <summary>
        /// Returns the cValue of the first AA/99 row, or "" when there are no rows or any error
        /// occurs. ValidU8Version treats "" as a match.
        /// </summary>
        private string GetDBVersion(SqlConnection conn)
        {
            DataSet dataSet = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();
            try
            {
                SqlCommand command = new SqlCommand("SELECT cValue FROM AccInformation WHERE cSysID='AA' AND cID='99'", conn);
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                return ((dataSet.Tables[0].Rows.Count != 0) ? (dataSet.Tables[0].Rows[0][0].ToString()) : "");
            }
            catch
            {
                return "";
            }
            finally
            {
                dataSet.Dispose();
                adapter.Dispose();
            }
        }

        /// <summary>
        /// Only for ufdata_ databases on version 8.7 and later; others get an empty list, which
        /// LanguageMatch ignores for them. Each localeID is trimmed and lowercased and reduced to
        /// its last two characters, with "us" mapped to "en": "zh-CN" gives "cn", "en-US" gives
        /// "en". Duplicates are dropped. An empty table is an error.
        /// </summary>
        public ArrayList GetDBLanguages(SqlConnection cn, string dbName)
        {
            if (dbName.Trim().ToLower().StartsWith("ufdata_") && !this.BeforVersion(8.7f))
            {
                ArrayList list = new ArrayList();
                DataSet dataSet = new DataSet();
                SqlDataAdapter adapter = new SqlDataAdapter();
                string str = "";
                try
                {
                    SqlCommand command = new SqlCommand("select localeID from U8LangDefine", cn);
                    command.CommandType = CommandType.Text;
                    adapter.SelectCommand = command;
                    adapter.Fill(dataSet);
                    if (dataSet.Tables[0].Rows.Count == 0)
                    {
                        throw new Exception("语言信息为空");
                    }
                    foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                    {
                        str = row[0].ToString().Trim().ToLower();
                        str = str.Substring(str.Length - 2, 2);
                        if (str == "us")
                        {
                            str = "en";
                        }
                        if (!list.Contains(str))
                        {
                            list.Add(str);
                        }
                    }
                    return list;
                }
                catch (Exception exception)
                {
                    throw new Exception("获取年度账" + dbName + "语言信息出错，" + exception.Message);
                }
                finally
                {
                    dataSet.Dispose();
                    adapter.Dispose();
                }
            }
            return new ArrayList();
        }

        /// <summary>
        /// Only for ufdata_ or ufmeta_ databases on version 8.9 or later. A ufdata_ database reads
        /// its own AA_Plugins. A ufmeta_ database gathers plugins from every existing
        /// UFData_&lt;account&gt;_&lt;year&gt; database listed in UA_Period for its account. The
        /// result is the lowercased, distinct cPluginID values.
        /// </summary>
        public ArrayList GetDBPlugins(SqlConnection cn, string dbName)
        {
            if ((!dbName.Trim().ToLower().StartsWith("ufdata_") && !dbName.Trim().ToLower().StartsWith("ufmeta_")) || this.BeforVersion(8.9f))
            {
                return new ArrayList();
            }
            ArrayList list = new ArrayList();
            ArrayList dbNames = new ArrayList();
            DataSet dataSet = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();
            // Skips the 7-character prefix, so "UFMeta_001" gives account "001". It is used only
            // in the ufmeta_ branch.
            string accId = dbName.Substring(7, 3);
            string strSql = "";
            try
            {
                SqlCommand command;
                if (dbName.Trim().ToLower().StartsWith("ufdata_"))
                {
                    dbNames.Add(dbName);
                }
                else
                {
                    dataSet = new DataSet();
                    adapter = new SqlDataAdapter();
                    strSql = "SELECT name FROM master..sysdatabases WHERE name IN ";
                    strSql = strSql + "(SELECT DISTINCT 'UFData_'+cAcc_Id+'_'+CAST(iYear AS nvarchar(10)) FROM UFSystem..UA_Period WHERE cAcc_Id=@accId)";
                    command = new SqlCommand(strSql, cn);
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddWithValue("@accId", accId);
                    adapter.SelectCommand = command;
                    adapter.Fill(dataSet);
                    foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                    {
                        if (!dbNames.Contains(row[0].ToString().ToLower()))
                        {
                            dbNames.Add(row[0].ToString().ToLower());
                        }
                    }
                }
                // For ufdata_ this is just the one database. For ufmeta_ it is the yearly
                // databases found above, stored lowercased.
                foreach (string name in dbNames)
                {
                    dataSet = new DataSet();
                    adapter = new SqlDataAdapter();
                    string quotedName = "[" + name.Replace("]", "]]") + "]";
                    // Checking OBJECT_ID first means a database without AA_Plugins returns an
                    // empty result instead of an error. The bracketed name has its quotes doubled
                    // once more because it also sits inside an N'' literal.
                    command = new SqlCommand("IF OBJECT_ID(N'" + quotedName.Replace("'", "''") + "..AA_Plugins') IS NOT NULL SELECT cPluginID FROM " + quotedName + "..AA_Plugins ELSE SELECT 1 AS cPluginID WHERE 1=2 ", cn);
                    command.CommandType = CommandType.Text;
                    adapter.SelectCommand = command;
                    adapter.Fill(dataSet);
                    foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                    {
                        if (!list.Contains(row[0].ToString().ToLower()))
                        {
                            list.Add(row[0].ToString().ToLower());
                        }
                    }
                }
                return list;
            }
            catch (Exception exception)
            {
                throw new Exception("获取年度账" + dbName + "插件信息出错，" + exception.Message);
            }
            finally
            {
                dataSet.Dispose();
                adapter.Dispose();
            }
        }

        /// <summary>
        /// Compares the first four characters of the database version with those of u8Version,
        /// ignoring case. Example: "12.10.000" and "12.10" both give "12.1" and match. Non-ufdata_
        /// databases and versions before 8.7 always pass, and a missing version row throws.
        /// </summary>
        public bool MatchVersion(SqlConnection cn, string dbName, ref string strErr)
        {
            if (!dbName.Trim().ToLower().StartsWith("ufdata_") || this.BeforVersion(8.7f))
            {
                return true;
            }
            DataSet dataSet = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();
            try
            {
                SqlCommand command = new SqlCommand("select cValue from accinformation where cID = '99' and cSysID = 'AA'", cn);
                command.CommandType = CommandType.Text;
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                if (dataSet.Tables[0].Rows.Count == 0)
                {
                    throw new Exception(dbName + "版本信息为空");
                }
                string str = dataSet.Tables[0].Rows[0][0].ToString().Trim();
                if (this.u8Version.Substring(0, 4).ToLower() == str.Substring(0, 4).ToLower())
                {
                    return true;
                }
                strErr = "账套版本为：" + str.Substring(0, 4).ToLower() + "，程序版本为：" + this.u8Version.Substring(0, 4).ToLower();
                return false;
            }
            catch (Exception exception)
            {
                throw new Exception("获取年度账" + dbName + "版本信息出错，" + exception.Message);
            }
            finally
            {
                dataSet.Dispose();
                adapter.Dispose();
            }
        }

        /// <summary>
        /// Any u8Version that starts with neither "8." nor "1" counts as older. Otherwise the first
        /// four characters are parsed as a float: "8.90" gives 8.9, which is not before 8.9, and
        /// "12.10" gives 12.1.
        /// </summary>
        private bool BeforVersion(float bVer)
        {
            if (!this.u8Version.Trim().StartsWith("8.") && !this.u8Version.Trim().StartsWith("1"))
            {
                return true;
            }
            if (float.Parse(this.u8Version.Substring(0, 4)) < bVer)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sums SqlFiles and ComList over all databases, matching how the progress total is sized.
        /// </summary>
        private int GetScriptCount(ArrayList databaseList)
        {
            int num = 0;
            foreach (Database database in databaseList)
            {
                num += database.SqlFiles.Count;
                num += database.ComList.Count;
            }
            return num;
        }

        /// <summary>
        /// Uses sqlClientConnectionStr without a database name appended and runs a cursor that
        /// drops every user table in tempdb..sysobjects whose name is under 100 characters. Every
        /// error is ignored.
        /// </summary>
        private void ClearTempData()
        {
            SqlConnection connection = new SqlConnection();
            SqlCommand command = new SqlCommand();
            try
            {
                StringBuilder builder = new StringBuilder(" declare @chrsql  as varchar(200) \n ");
                builder.Append("  declare @chrName  as varchar(100) \n ");
                builder.Append(" Declare rec  Cursor \n ");
                builder.Append("  for  select  name from  tempdb..sysobjects  where xtype ='u' and len(name)<100 \n ");
                builder.Append("  open  rec \n ");
                builder.Append("  fetch next  from rec  into @chrname \n ");
                builder.Append("  while @@fetch_status = 0 \n ");
                builder.Append("  begin \n ");
                // The trimmed name is bracketed inside a 200-character dynamic DROP statement,
                // which the name limit of under 100 keeps within size.
                builder.Append("       set @chrsql = 'drop table tempdb..['+ ltrim(rtrim(@chrname))+']' \n ");
                builder.Append("       exec ( @chrsql   ) \n ");
                builder.Append("       fetch next  from rec  into @chrname \n ");
                builder.Append("  End \n ");
                builder.Append("  deallocate rec ");
                connection.ConnectionString = this.sqlClientConnectionStr;
                connection.Open();
                command.Connection = connection;
                command.CommandText = builder.ToString();
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            finally
            {
                command.Dispose();
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                connection.Dispose();
            }
        }

        /// <summary>
        /// Trims the line, removes all tabs, uppercases and compares with "GO". Because inner tabs
        /// are removed too, "G\tO" also counts.
        /// </summary>
        private bool IsGo(string line)
        {
            string str = line.Trim();
            str = str.Replace("\t", "");
            str = str.ToUpper();
            return str.Equals("GO");
        }

        /// <summary>
        /// Finds the segment that, once lowercased and stripped of spaces, starts with
        /// "initialcatalog" and returns the trimmed text after its '='. Example: "…;Initial Catalog
        /// = UFDATA_001_2015" gives "UFDATA_001_2015". Returns "" when there is no such segment.
        /// </summary>
        private string GetDBName(string cnnStr)
        {
            string[] strArray = cnnStr.Split(";".ToCharArray());
            for (int i = 0; i < strArray.Length; i++)
            {
                if (strArray[i].ToLower().Trim().Replace(" ", "").StartsWith("initialcatalog"))
                {
                    return strArray[i].Split("=".ToCharArray())[1].Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Fallback chain: first the ufdata_ databases whose names are exactly 15 characters, such
        /// as "UFDATA_001_2015". If there are none, ufsystem when it exists. If there is still
        /// none, the PDM database name prefixed with "[PDM]". sysdatabases is queried in whatever
        /// catalog cnStr opens.
        /// </summary>
        public ArrayList GetUFDataList(string cnStr)
        {
            DataSet dataSet = new DataSet();
            string strSql = "select name from sysdatabases where name like 'ufdata_%' and len(name)=15";
            ArrayList list = new ArrayList();
            try
            {
                dataSet = ExecuteDataSet(cnStr, strSql);
                foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                {
                    list.Add(row[0].ToString());
                }
                if (list.Count == 0)
                {
                    strSql = "select name from sysdatabases where name ='ufsystem'";
                    dataSet = ExecuteDataSet(cnStr, strSql);
                    foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                    {
                        list.Add(row[0].ToString());
                    }
                }
                if (list.Count == 0)
                {
                    string pdmDBName = GetPDMDBName(cnStr);
                    if (pdmDBName != "")
                    {
                        list.Add("[PDM]" + pdmDBName);
                    }
                }
                return list;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                dataSet.Dispose();
            }
        }

        /// <summary>
        /// Opens its own connection, fills a DataSet and closes the connection. The returned
        /// DataSet is disconnected, so it stays readable after the connection is disposed.
        /// </summary>
        public static DataSet ExecuteDataSet(string cnStr, string strSql)
        {
            SqlConnection selectConnection = new SqlConnection();
            SqlCommand selectCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            DataSet dataSet = new DataSet();
            try
            {
                selectConnection.ConnectionString = cnStr;
                selectConnection.Open();
                selectCommand = new SqlCommand(strSql, selectConnection);
                selectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand = selectCommand;
                adapter.Fill(dataSet);
                return dataSet;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                selectCommand.Dispose();
                if (selectConnection.State == ConnectionState.Open)
                {
                    selectConnection.Close();
                }
                selectConnection.Dispose();
                adapter.Dispose();
            }
        }

        /// <summary>
        /// Runs one non-query statement on a connection of its own that is closed and disposed
        /// before returning.
        /// </summary>
        public static void ExecuteSql(string cnStr, string strSql)
        {
            SqlConnection selectConnection = new SqlConnection();
            SqlCommand command = new SqlCommand();
            try
            {
                selectConnection.ConnectionString = cnStr;
                selectConnection.Open();
                command = new SqlCommand(strSql, selectConnection);
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                command.Dispose();
                if (selectConnection.State == ConnectionState.Open)
                {
                    selectConnection.Close();
                }
                selectConnection.Dispose();
            }
        }

        /// <summary>
        /// Failure is reported by an ApplicationException carrying the SqlException message rather
        /// than by the return value. Other exception types pass through unchanged.
        /// </summary>
        public static bool testConnString(string connstring)
        {
            bool flag;
            SqlConnection connection = new SqlConnection(connstring);
            try
            {
                connection.Open();
                flag = true;
            }
            catch (SqlException exception)
            {
                flag = false;
                throw new ApplicationException("连接不成功\n" + exception.Message);
            }
            finally
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
            return flag;
        }

        /// <summary>
        /// An empty UFDataList passes without any connection attempt. Otherwise ufsystem is tested
        /// first, then each listed database, and the first failure stops the loop. dbName is set
        /// before each test so msg names the failing database; it is still empty when the ufsystem
        /// test fails.
        /// </summary>
        public static bool CheckConfigData(SpusConfig config, out string msg)
        {
            string dbName = "";
            msg = "";
            bool result;
            if (config.UFDataList.Count == 0)
            {
                return true;
            }
            try
            {
                testConnString(GetConnectString(config, "ufsystem"));
                foreach (string name in config.UFDataList)
                {
                    dbName = name;
                    testConnString(GetConnectString(config, name));
                }
                result = true;
            }
            catch (Exception exception)
            {
                msg = "数据库 " + dbName + " " + exception.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Builds either an integrated-security string or one with user id and password. The
        /// password is wrapped in double quotes so that semicolons inside it stay part of the
        /// value.
        /// </summary>
        private static string GetConnectString(SpusConfig config, string dbName)
        {
            if (config.WindowsAuth)
            {
                return ("data source=" + config.ServerName + ";Current Language=Simplified Chinese;integrated security=SSPI;initial catalog=" + dbName);
            }
            return "data source=" + config.ServerName + ";Current Language=Simplified Chinese;user id=" + config.UserName + ";password=\"" + config.Password + "\";initial catalog=" + dbName;
        }

        /// <summary>
        /// Reads SERVERPROPERTY('ServerName') and treats an empty result as an error. Every failure
        /// is rethrown with a prefix message.
        /// </summary>
        public static string GetServerHostName(string cnStr)
        {
            DataSet dataSet = new DataSet();
            string str = "";
            try
            {
                string strSql = " select SERVERPROPERTY ('ServerName') ";
                dataSet = ExecuteDataSet(cnStr, strSql);
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    str = dataSet.Tables[0].Rows[0][0].ToString();
                    return str;
                }
                throw new Exception("SERVERPROPERTY ('ServerName')没有返回值");
            }
            catch (Exception exception)
            {
                throw new Exception("获取数据库服务器主机名称失败" + exception.Message);
            }
            finally
            {
                dataSet.Dispose();
            }
        }

        /// <summary>
        /// Returns cDatabase from AA_PDMDatabase in the catalog of cnStr when that table exists. It
        /// returns "" when the table is missing, has no rows or the query fails.
        /// </summary>
        public static string GetPDMDBName(string cnStr)
        {
            string strSql = "";
            string pdmDBName = "";
            DataSet dataSet = new DataSet();
            try
            {
                strSql = "IF EXISTS(SELECT 1 FROM SYSOBJECTS WHERE NAME ='AA_PDMDatabase' AND XTYPE='U') SELECT TOP 1 cDatabase FROM AA_PDMDatabase ELSE SELECT 1 WHERE 1=2";
                dataSet = ExecuteDataSet(cnStr, strSql);
                foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                {
                    pdmDBName = row[0].ToString();
                }
                return pdmDBName;
            }
            catch
            {
                return "";
            }
            finally
            {
                dataSet.Dispose();
            }
        }

        /// <summary>
        /// Signature of ProcessMsg: the text line to show, the bare file or component name, and the
        /// script index, or -1 for a component.
        /// </summary>
        public delegate void ProcessEventHandler(string txt, string fileName, int icount);
    }
}
