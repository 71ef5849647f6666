// Stand-in for Microsoft SQL Server (see TdsServer.cs): in-memory tables, one set per database,
// and the few statements that the patch program sends. Every other batch is only recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class SqlEngine
    {
        private static readonly Regex raise = new Regex(@"\bRAISERROR\s*\(\s*N?'(?<m>(?:[^']|'')*)'|\bTHROW\s+(?<n>\d+)\s*,\s*N?'(?<m>(?:[^']|'')*)'", RegexOptions.IgnoreCase);
        private static readonly Regex insert = new Regex(@"^INSERT\s+(?:INTO\s+)?(?<t>[\w\.\[\]]+)\s*\((?<c>[^)]*)\)\s*VALUES\s*\((?<v>.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex select = new Regex(@"^SELECT\s+(?:TOP\s*\(?(?<top>\d+)\)?\s+)?(?<items>.+?)\s+FROM\s+(?<t>[\w\.\[\]]+)(?:\s+WHERE\s+(?<wc>[\w\[\]]+)\s*(?<op>=|LIKE)\s*(?<wv>@\w+|N?'(?:[^']|'')*'|[-\d\.]+))?(?:\s+ORDER\s+BY\s+(?<oc>[\w\[\]]+)(?:\s+(?<dir>ASC|DESC))?)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly Dictionary<string, Dictionary<string, Table>> databases = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine(IEnumerable<string> names)
        {
            // Only master and the named databases exist; SQL Server always also has tempdb, model
            // and msdb, which sys.databases would list.
            foreach (string name in new[] { "master" }.Concat(names))
            {
                this.databases[name] = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            }
            this.Log = new List<string>();
        }

        /// <summary>
        /// Every batch, commit and rollback, as "[database] text".
        /// </summary>
        public List<string> Log { get; private set; }

        public Session Open(string database)
        {
            return this.databases.ContainsKey(database) ? new Session { Database = this.databases.Keys.First(k => string.Equals(k, database, StringComparison.OrdinalIgnoreCase)) } : null;
        }

        /// <summary>
        /// The rows of a table, empty when it has none yet.
        /// </summary>
        public List<Dictionary<string, object>> Rows(string database, string table)
        {
            lock (this)
            {
                Table found = GetTable(database, table, false);
                return found == null ? new List<Dictionary<string, object>>() : found.Rows.ToList();
            }
        }

        #region "Transactions"
        public void Begin(Session session)
        {
            lock (this)
            {
                session.Undo = new List<Action>();
                Record(session, "BEGIN TRANSACTION");
            }
        }

        /// <summary>
        /// Commits, or rolls back: the rows inserted since Begin are taken out again.
        /// </summary>
        public void End(Session session, bool commit)
        {
            lock (this)
            {
                for (int i = commit || session.Undo == null ? -1 : session.Undo.Count - 1; i >= 0; i--)
                {
                    session.Undo[i]();
                }
                session.Undo = null;
                Record(session, commit ? "COMMIT" : "ROLLBACK");
            }
        }
        #endregion

        #region "Statements"
        public Result Execute(Session session, string sql, Dictionary<string, object> parameters)
        {
            lock (this)
            {
                Record(session, sql);
                // Any batch whose text holds RAISERROR or THROW with a quoted message fails at
                // once, even inside an untaken branch or a comment, with class 16 and number 50000
                // or the THROW number; SQL Server raises only when the statement runs, and it
                // treats RAISERROR with severity 10 or lower as a message.
                Match match = raise.Match(sql);
                if (match.Success)
                {
                    throw new SqlError(match.Groups["n"].Success ? int.Parse(match.Groups["n"].Value) : 50000, 16, match.Groups["m"].Value.Replace("''", "'"));
                }
                string text = sql.Trim().TrimEnd(';').Trim();
                match = insert.Match(text);
                if (match.Success)
                {
                    return Insert(session, match, parameters);
                }
                match = select.Match(text);
                if (match.Success)
                {
                    return Select(session, match, parameters);
                }
                // Any other statement, such as CREATE TABLE or UPDATE, changes nothing and
                // succeeds, where SQL Server would run it or report an error.
                return new Result();
            }
        }

        private Result Insert(Session session, Match match, Dictionary<string, object> parameters)
        {
            // INSERT creates a missing table and adds unknown columns, where SQL Server fails with
            // error 208 or 207.
            Table table = GetTable(session.Database, match.Groups["t"].Value, true);
            List<string> columns = Split(match.Groups["c"].Value);
            List<string> values = Split(match.Groups["v"].Value);
            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Count; i++)
            {
                string column = Unquote(columns[i]);
                if (!table.Columns.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase)))
                {
                    table.Columns.Add(column);
                }
                row[column] = Value(values[i], parameters);
            }
            table.Rows.Add(row);
            if (session.Undo != null)
            {
                session.Undo.Add(() => table.Rows.Remove(row));
            }
            return new Result { Count = 1 };
        }

        private Result Select(Session session, Match match, Dictionary<string, object> parameters)
        {
            List<string> columns;
            IEnumerable<Dictionary<string, object>> rows;
            if (string.Equals(Unquote(match.Groups["t"].Value), "sys.databases", StringComparison.OrdinalIgnoreCase))
            {
                columns = new List<string> { "name" };
                rows = this.databases.Keys.Select(name => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "name", name } });
            }
            else
            {
                // A SELECT from a missing table gives no rows instead of SQL Server's error 208.
                Table table = GetTable(session.Database, match.Groups["t"].Value, false) ?? new Table();
                columns = table.Columns;
                rows = table.Rows;
            }
            // Each item is a column, "alias = column", "column AS alias" or *.
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            foreach (string item in Split(match.Groups["items"].Value))
            {
                Match alias = Regex.Match(item, @"^(?:(?<a>[\w\[\]]+)\s*=\s*(?<c>[\w\[\]]+)|(?<c>[\w\[\]]+)(?:\s+AS\s+(?<a>[\w\[\]]+))?)$", RegexOptions.IgnoreCase);
                if (item == "*")
                {
                    items.AddRange(columns.Select(c => new KeyValuePair<string, string>(c, c)));
                }
                else
                {
                    string column = Unquote(alias.Groups["c"].Value);
                    items.Add(new KeyValuePair<string, string>(alias.Groups["a"].Success ? Unquote(alias.Groups["a"].Value) : column, column));
                }
            }
            if (match.Groups["wc"].Success)
            {
                string column = Unquote(match.Groups["wc"].Value);
                string value = Text(Value(match.Groups["wv"].Value, parameters));
                bool like = match.Groups["op"].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase);
                // LIKE knows only % and _; brackets match as plain characters, unlike SQL Server's
                // character ranges.
                Regex pattern = new Regex("^" + Regex.Escape(value ?? string.Empty).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                rows = rows.Where(r => Get(r, column) != null && value != null && (like ? pattern.IsMatch(Text(Get(r, column))) : Compare(Get(r, column), value) == 0));
            }
            if (match.Groups["oc"].Success)
            {
                string column = Unquote(match.Groups["oc"].Value);
                List<Dictionary<string, object>> sorted = rows.ToList();
                sorted.Sort((a, b) => Compare(Get(a, column), Get(b, column)));
                if (match.Groups["dir"].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    sorted.Reverse();
                }
                rows = sorted;
            }
            if (match.Groups["top"].Success)
            {
                rows = rows.Take(int.Parse(match.Groups["top"].Value));
            }
            Result result = new Result { Columns = items.Select(i => i.Key).ToList() };
            result.Rows.AddRange(rows.Select(r => items.Select(i => Text(Get(r, i.Value))).ToArray()));
            result.Count = result.Rows.Count;
            return result.Columns.Count == 0 ? new Result() : result;
        }
        #endregion

        #region "Values"
        private Table GetTable(string database, string name, bool create)
        {
            Dictionary<string, Table> tables = this.databases[database];
            // A table is named without its schema and brackets.
            string key = Unquote(name).Split('.').Last();
            Table table;
            if (!tables.TryGetValue(key, out table) && create)
            {
                table = new Table();
                tables[key] = table;
            }
            return table;
        }

        private void Record(Session session, string text)
        {
            string line = "[" + session.Database + "] " + text;
            this.Log.Add(line);
            Console.WriteLine(line);
        }

        private static object Get(Dictionary<string, object> row, string column)
        {
            object value;
            return row.TryGetValue(column, out value) ? value : null;
        }

        private static object Value(string token, Dictionary<string, object> parameters)
        {
            token = token.Trim();
            if (token.StartsWith("@"))
            {
                object value;
                if (!parameters.TryGetValue(token, out value))
                {
                    throw new SqlError(137, 15, "Must declare the scalar variable \"" + token + "\".");
                }
                return value;
            }
            if (token.EndsWith("'"))
            {
                return token.Substring(token.IndexOf('\'') + 1, token.Length - token.IndexOf('\'') - 2).Replace("''", "'");
            }
            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return decimal.Parse(token, CultureInfo.InvariantCulture);
        }

        private static string Text(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value == null ? null : value.ToString();
        }

        /// <summary>
        /// Numbers compare as numbers, text without case; NULL comes first.
        /// </summary>
        private static int Compare(object left, object right)
        {
            string a = Text(left);
            string b = Text(right);
            decimal x, y;
            if (a == null || b == null)
            {
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            if (decimal.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out x) && decimal.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Unquote(string name)
        {
            return name.Replace("[", string.Empty).Replace("]", string.Empty).Trim();
        }

        /// <summary>
        /// Splits a list on the commas outside quotes and parentheses.
        /// </summary>
        private static List<string> Split(string list)
        {
            List<string> items = new List<string>();
            int depth = 0;
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == '(' || c == ')'))
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (!quoted && depth == 0 && c == ',')
                {
                    items.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            items.Add(list.Substring(start).Trim());
            return items;
        }
        #endregion

        #region "Types"
        public class Session
        {
            public string Database { get; set; }
            public byte[] Transaction { get; set; }
            public List<Action> Undo { get; set; }
        }

        public class Result
        {
            public Result()
            {
                this.Rows = new List<string[]>();
                this.Count = -1;
            }

            /// <summary>
            /// Null when the batch gives no result set.
            /// </summary>
            public List<string> Columns { get; set; }
            public List<string[]> Rows { get; private set; }
            /// <summary>
            /// The rows affected or returned; -1 for none.
            /// </summary>
            public int Count { get; set; }
        }

        public class SqlError : Exception
        {
            public SqlError(int number, byte errorclass, string message) : base(message)
            {
                this.Number = number;
                this.Class = errorclass;
            }

            public int Number { get; private set; }
            public byte Class { get; private set; }
        }

        private class Table
        {
            public List<string> Columns = new List<string>();
            public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        }
        #endregion
    }
}
