// Stand-in for SQL Server, which can't run here: one session's SQL work. Each database is one
// SQLite file in the data folder; the T-SQL that DBEnginSys sends is rewritten for SQLite here.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public class SqlError : Exception
    {
        public int Number;

        public SqlError(int number, string message) : base(message)
        {
            this.Number = number;
        }
    }

    public class Result
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        public int Affected;
    }

    public class SqlEngine : IDisposable
    {
        /// <summary>
        /// This sysobjects lists only SQLite tables, each with xtype 'U', unlike SQL Server's
        /// sysobjects, which also lists views, procedures and other objects.
        /// </summary>
        private const string SysObjectsView = "CREATE VIEW IF NOT EXISTS sysobjects AS SELECT name COLLATE NOCASE AS name, 'U' COLLATE NOCASE AS xtype FROM sqlite_master WHERE type='table'";
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex UseRx = new Regex(@"^\s*use\s+(\[[^\]]+\]|\w+)\s*$", I);
        private static readonly Regex CreateDbRx = new Regex(@"^\s*create\s+database\s+(\[[^\]]+\]|\w+)\s*$", I);
        private static readonly Regex IfRx = new Regex(@"^\s*if\b", I);
        private static readonly Regex StatementRx = new Regex(@"\G(select|insert|update|delete|create|drop|alter|exec|execute|print|set|declare|begin|truncate)\b", I);
        private static readonly Regex ElseRx = new Regex(@"\Gelse\b", I);
        private static readonly Regex SemicolonRx = new Regex(@"\G;");
        private static readonly Regex TopRx = new Regex(@"\bselect\s+top\s+(\d+)\b", I);
        private static readonly Regex IdentityRx = new Regex(@"^\s*create\s+table\s+(\[[^\]]+\]|\w+)\s*\(.*?(\[[^\]]+\]|\w+)\s+\w+\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", I);
        private static readonly Regex ObjectIdRx = new Regex(@"\bobject_id\s*\(\s*N?'((?:[^']|'')*)'\s*\)", I);
        private static readonly Regex ServerNameRx = new Regex(@"\bserverproperty\s*\(\s*'servername'\s*\)", I);
        private static readonly Regex SysDatabasesRx = new Regex(@"(?<![\.\w])sysdatabases\b", I);
        private static readonly Regex OtherDbRx = new Regex(@"(\[[^\]]+\]|\b[A-Za-z_]\w*)\s*\.\.", I);

        private readonly string folder;
        private readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private SqliteConnection conn;

        public string Database;

        public SqlEngine(string folder, string database)
        {
            this.folder = folder;
            this.Use(database);
        }

        /// <summary>Makes the master database, which lists every database in sysdatabases.</summary>
        public static void CreateMaster(string folder)
        {
            Directory.CreateDirectory(folder);
            using (SqliteConnection master = Open(Path.Combine(folder, "master.db")))
            {
                Exec(master, "CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar(128) COLLATE NOCASE PRIMARY KEY)");
                Exec(master, "INSERT OR IGNORE INTO sysdatabases VALUES ('master')");
                Exec(master, SysObjectsView);
            }
        }

        public void Use(string name)
        {
            string real = this.Lookup(name);
            if (real == null)
            {
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            if (this.conn != null)
            {
                this.conn.Dispose();
            }
            this.conn = Open(this.FileOf(real));
            this.attached.Clear();
            this.Database = real;
        }

        public void Begin()
        {
            Exec(this.conn, "BEGIN");
        }

        public void Commit()
        {
            Exec(this.conn, "COMMIT");
        }

        public void Rollback()
        {
            Exec(this.conn, "ROLLBACK");
        }

        /// <summary>
        /// Statements are cut only at semicolons outside parentheses, literals and comments that do
        /// not directly follow a letter, digit, _ or @, so "select 1; select 2" is two statements
        /// but "select 1;select 2", or two statements split only by a line break, stays one piece,
        /// which SQL Server would run as two.
        /// </summary>
        public List<Result> Execute(string batch, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            int start = 0;
            for (int end; start < batch.Length; start = end + 1)
            {
                end = FindTop(batch, SemicolonRx, start);
                end = end < 0 ? batch.Length : end;
                if (batch.Substring(start, end - start).Trim() != "")
                {
                    this.Run(batch.Substring(start, end - start), parameters, results);
                }
            }
            return results;
        }

        public void Dispose()
        {
            this.conn.Dispose();
        }

        private void Run(string stmt, Dictionary<string, object> parameters, List<Result> results)
        {
            Match m;
            if ((m = UseRx.Match(stmt)).Success)
            {
                this.Use(Unquote(m.Groups[1].Value));
            }
            else if ((m = CreateDbRx.Match(stmt)).Success)
            {
                this.CreateDatabase(Unquote(m.Groups[1].Value));
            }
            else if (IfRx.IsMatch(stmt))
            {
                // IF <condition> <statement> [ELSE <statement>]: the condition ends where the first
                // statement keyword stands outside parentheses.
                int condStart = IfRx.Match(stmt).Length;
                int thenStart = FindTop(stmt, StatementRx, condStart);
                if (thenStart < 0)
                {
                    throw new SqlError(102, "Incorrect syntax near '" + stmt.Trim() + "'.");
                }
                int elseStart = FindTop(stmt, ElseRx, thenStart);
                Result test = this.Query("SELECT " + stmt.Substring(condStart, thenStart - condStart), parameters);
                if (Convert.ToInt64(test.Rows[0][0]) != 0)
                {
                    this.Run(elseStart < 0 ? stmt.Substring(thenStart) : stmt.Substring(thenStart, elseStart - thenStart), parameters, results);
                }
                else if (elseStart >= 0)
                {
                    this.Run(stmt.Substring(elseStart + 4), parameters, results);
                }
            }
            else
            {
                results.Add(this.Query(stmt, parameters));
                if ((m = IdentityRx.Match(stmt)).Success)
                {
                    // identity(1,1): a trigger numbers each new row by its rowid.
                    string table = m.Groups[1].Value;
                    string column = m.Groups[2].Value;
                    // Identity numbers come from rowid, not from the declared seed and increment:
                    // a column declared identity(100,5) still gets 1, 2, 3 on its first inserts,
                    // since Translate drops the identity clause.
                    Exec(this.conn, "CREATE TRIGGER [" + Unquote(table) + "_identity] AFTER INSERT ON " + table + " WHEN new." + column + " IS NULL BEGIN UPDATE " + table + " SET " + column + " = new.rowid WHERE rowid = new.rowid; END");
                }
            }
        }

        private Result Query(string stmt, Dictionary<string, object> parameters)
        {
            Result result = new Result();
            using (SqliteCommand command = new SqliteCommand(this.Translate(stmt), this.conn))
            {
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    if (command.CommandText.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        command.Parameters.Add(new SqliteParameter(p.Key, p.Value));
                    }
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        result.Columns.Add(reader.GetName(i));
                    }
                    while (reader.FieldCount > 0 && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        result.Rows.Add(row);
                    }
                    result.Affected = reader.FieldCount > 0 ? result.Rows.Count : reader.RecordsAffected;
                }
            }
            return result;
        }

        /// <summary>Rewrites T-SQL for SQLite outside the string literals.</summary>
        private string Translate(string sql)
        {
            sql = ServerNameRx.Replace(sql, "'" + Environment.MachineName.Replace("'", "''") + "'");
            // OBJECT_ID gives 1 when sqlite_master holds any entry of that name, whether a table,
            // view, index or trigger, and NULL otherwise, never an object id number as in SQL
            // Server.
            sql = ObjectIdRx.Replace(sql, m => this.ObjectId(m.Groups[1].Value.Replace("''", "'")));
            Match top = TopRx.Match(sql);
            if (top.Success)
            {
                // Only the first SELECT TOP n is rewritten, and its LIMIT goes at the end of the
                // whole statement, whereas SQL Server applies each TOP to its own query.
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "select") + " LIMIT " + top.Groups[1].Value;
            }
            StringBuilder builder = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                // A quote inside a comment starts no literal.
                int literal = i;
                while (literal < sql.Length && sql[literal] != '\'')
                {
                    int next = Skip(sql, literal);
                    literal = next == literal ? literal + 1 : next;
                }
                int end = Skip(sql, literal);
                string code = sql.Substring(i, literal - i);
                code = Regex.Replace(code, @"\bwith\s*\(\s*nolock\s*\)", "", I);
                // GETDATE becomes SQLite's local time as text, without milliseconds.
                code = Regex.Replace(code, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", I);
                // SQLite's length counts trailing spaces, unlike LEN in SQL Server.
                code = Regex.Replace(code, @"\blen\s*\(", "length(", I);
                code = Regex.Replace(code, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "", I);
                code = SysDatabasesRx.Replace(code, "master..sysdatabases");
                code = OtherDbRx.Replace(code, m => this.Schema(Unquote(m.Groups[1].Value)) + ".");
                if (i > 0)
                {
                    // Only a + right next to a string literal becomes ||; a + between two string
                    // columns stays numeric addition in SQLite, where SQL Server would join the
                    // strings.
                    code = Regex.Replace(code, @"^\s*\+", " ||");
                }
                if (literal < sql.Length)
                {
                    code = Regex.Replace(code, @"(?<![\w@])N$", "");
                    code = Regex.Replace(code, @"\+\s*$", "|| ");
                }
                builder.Append(code).Append(sql, literal, end - literal);
                i = end;
            }
            return builder.ToString();
        }

        /// <summary>OBJECT_ID(N'[db]..name') as a subquery that gives NULL when there is no such table.</summary>
        private string ObjectId(string name)
        {
            int dots = name.LastIndexOf("..", StringComparison.Ordinal);
            string schema = dots < 0 ? "main" : this.Schema(Unquote(name.Substring(0, dots)));
            string table = Unquote(dots < 0 ? name : name.Substring(dots + 2));
            return "(SELECT 1 FROM " + schema + ".sqlite_master WHERE name = '" + table.Replace("'", "''") + "' COLLATE NOCASE)";
        }

        /// <summary>The SQLite schema of a database named in "X..Y", attached on first use.</summary>
        private string Schema(string name)
        {
            if (string.Equals(name, this.Database, StringComparison.OrdinalIgnoreCase))
            {
                return "main";
            }
            if (!this.attached.Contains(name))
            {
                string real = this.Lookup(name);
                if (real == null)
                {
                    throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                }
                using (SqliteCommand command = new SqliteCommand("ATTACH DATABASE @file AS [" + name + "]", this.conn))
                {
                    command.Parameters.Add(new SqliteParameter("@file", this.FileOf(real)));
                    command.ExecuteNonQuery();
                }
                this.attached.Add(name);
            }
            return "[" + name + "]";
        }

        private void CreateDatabase(string name)
        {
            if (this.Lookup(name) != null)
            {
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            }
            using (SqliteConnection db = Open(this.FileOf(name)))
            {
                Exec(db, SysObjectsView);
            }
            using (SqliteConnection master = Open(this.FileOf("master")))
            using (SqliteCommand command = new SqliteCommand("INSERT INTO sysdatabases (name) VALUES (@name)", master))
            {
                command.Parameters.Add(new SqliteParameter("@name", name));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The name as sysdatabases holds it, or null when there is no such database.</summary>
        private string Lookup(string name)
        {
            using (SqliteConnection master = Open(this.FileOf("master")))
            using (SqliteCommand command = new SqliteCommand("SELECT name FROM sysdatabases WHERE name = @name", master))
            {
                command.Parameters.Add(new SqliteParameter("@name", name == "" ? "master" : name));
                return (string)command.ExecuteScalar();
            }
        }

        private string FileOf(string name)
        {
            return Path.Combine(this.folder, name.ToLowerInvariant() + ".db");
        }

        private static SqliteConnection Open(string file)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
            connection.Open();
            return connection;
        }

        private static void Exec(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string Unquote(string name)
        {
            return name.Trim().TrimStart('[').TrimEnd(']');
        }

        /// <summary>The index after a string literal or comment that starts at i, else i.</summary>
        private static int Skip(string s, int i)
        {
            if (i < s.Length && s[i] == '\'')
            {
                for (int j = i + 1; j < s.Length; j++)
                {
                    if (s[j] == '\'')
                    {
                        if (j + 1 == s.Length || s[j + 1] != '\'')
                        {
                            return j + 1;
                        }
                        j++;
                    }
                }
                return s.Length;
            }
            if (string.CompareOrdinal(s, i, "--", 0, 2) == 0)
            {
                int end = s.IndexOf('\n', i);
                return end < 0 ? s.Length : end;
            }
            if (string.CompareOrdinal(s, i, "/*", 0, 2) == 0)
            {
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                return end < 0 ? s.Length : end + 2;
            }
            return i;
        }

        /// <summary>Where rx first matches outside parentheses, literals and comments, or -1.</summary>
        private static int FindTop(string s, Regex rx, int start)
        {
            int depth = 0;
            for (int i = start; i < s.Length; i++)
            {
                int next = Skip(s, i);
                if (next != i)
                {
                    i = next - 1;
                    continue;
                }
                depth += s[i] == '(' ? 1 : (s[i] == ')' ? -1 : 0);
                bool wordStart = i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_' || s[i - 1] == '@');
                if (depth == 0 && wordStart && rx.Match(s, i).Success)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
