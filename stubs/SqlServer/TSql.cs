// Stand-in for SQL Server: turns the program's T-SQL into PostgreSQL and runs it, keeping stored
// procedures (created from T-SQL) in a table of their own.
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>One result set, read in full.</summary>
    public class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<Type> Types = new List<Type>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class BatchResult
    {
        public List<ResultSet> Sets = new List<ResultSet>();
        public long RecordsAffected;
    }

    public class TSql
    {
        private const RegexOptions I = RegexOptions.IgnoreCase;
        private readonly string connectionString;

        public TSql(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>The textual rewrites that PostgreSQL needs to run the program's T-SQL.</summary>
        public static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\b(n?varchar|varbinary)\s*\(\s*max\s*\)", m => m.Groups[1].Value.ToLower() == "varbinary" ? "bytea" : "text", I);
            sql = Regex.Replace(sql, @"\bnvarchar\b", "varchar", I);
            if (Regex.IsMatch(sql, @"\bcreate\s+table\b", I))
                sql = Regex.Replace(sql, @"(\w+\s+)datetime\b", "$1timestamp", I);
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", " ", I);
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", " ", I);
            sql = Regex.Replace(sql, @"\[(\w+)\]\s*=\s*(case\b.*?\bend)\b", "$2 as $1", I | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "coalesce(", I);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "localtimestamp", I);
            sql = Regex.Replace(sql, @"\b0x([0-9A-Fa-f]+)\b", "decode('$1', 'hex')");
            return LowerParameters(sql);
        }

        /// <summary>Parameter names are matched without regard to case, as SQL Server does.</summary>
        private static string LowerParameters(string sql)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    quoted = !quoted;
                if (!quoted && c == '@' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    int j = i + 1;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_'))
                        j++;
                    sb.Append(sql.Substring(i, j - i).ToLowerInvariant());
                    i = j - 1;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Runs a batch with its parameters (name without @, value as text or null).</summary>
        public BatchResult Execute(string sql, Dictionary<string, string> parameters)
        {
            sql = Regex.Replace(sql, @"^\s*--.*$", "", RegexOptions.Multiline);
            Match proc = Regex.Match(sql, @"^\s*create\s+proc(?:edure)?\s+([\w\.\[\]]+)\s*(.*?)\bas\b\s*(.*)$", I | RegexOptions.Singleline);
            // Unlike SQL Server, which rejects a procedure with syntax errors when it is created,
            // this stores the body as text, and PostgreSQL parses it only when Call runs it.
            if (proc.Success)
            {
                string names = string.Join(",", Regex.Matches(proc.Groups[2].Value, @"@(\w+)").Select(m => m.Groups[1].Value.ToLowerInvariant()));
                // A procedure with the same name is replaced silently, whereas SQL Server raises
                // an error when CREATE PROCEDURE names one that already exists.
                return Run("insert into stub_procedures (name, params, body) values (@name, @params, @body) on conflict (name) do update set params = excluded.params, body = excluded.body",
                    new Dictionary<string, string> { ["name"] = ProcedureName(proc.Groups[1].Value), ["params"] = names, ["body"] = proc.Groups[3].Value });
            }
            return Run(Rewrite(sql), parameters);
        }

        /// <summary>Runs a stored procedure by name with its parameters.</summary>
        public BatchResult Call(string name, Dictionary<string, string> parameters)
        {
            var found = Run("select body from stub_procedures where name = @name", new Dictionary<string, string> { ["name"] = ProcedureName(name) });
            if (found.Sets[0].Rows.Count == 0)
                throw new PostgresException("Could not find stored procedure '" + name + "'.", "ERROR", "ERROR", "42883");
            string body = (string)found.Sets[0].Rows[0][0];
            body = Regex.Replace(body, @"^\s*begin\b(.*)\bend\s*;?\s*$", "$1", I | RegexOptions.Singleline);
            return Execute(body, parameters);
        }

        private static string ProcedureName(string name) =>
            Regex.Replace(name, @"[\[\]]|^dbo\.", "", I).ToLowerInvariant();

        private BatchResult Run(string sql, Dictionary<string, string> parameters)
        {
            var result = new BatchResult();
            using var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var p in parameters)
            {
                // Arguments whose names do not appear in the statement are dropped without error,
                // whereas SQL Server rejects a call that names a parameter the procedure lacks.
                // Each value is sent with PostgreSQL's Unknown type, not the type SQL Server would
                // take from the declaration.
                if (Regex.IsMatch(sql, "@" + Regex.Escape(p.Key.ToLowerInvariant()) + @"\b"))
                    cmd.Parameters.Add(new NpgsqlParameter(p.Key.ToLowerInvariant(), NpgsqlDbType.Unknown) { Value = (object)p.Value ?? DBNull.Value });
            }
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var set = new ResultSet();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    set.Names.Add(reader.GetName(i));
                    set.Types.Add(reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    set.Rows.Add(row);
                }
                result.Sets.Add(set);
            } while (reader.NextResult());
            result.RecordsAffected = Math.Max(reader.RecordsAffected, 0);
            return result;
        }

        /// <summary>
        /// What PostgreSQL needs before the T-SQL can run: string + and the procedure table.
        /// </summary>
        public void Setup()
        {
            Run(@"do $$ begin
                    create operator + (leftarg = text, rightarg = text, function = textcat);
                  exception when duplicate_function then null; end $$;
                  create table if not exists stub_procedures (name text primary key, params text, body text);",
                new Dictionary<string, string>());
        }

        /// <summary>Loads a T-SQL script: batches separated by GO lines, each run as sent.</summary>
        public void Load(string path)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | I))
            {
                if (batch.Trim().Length > 0)
                    Execute(batch, new Dictionary<string, string>());
            }
        }
    }
}
