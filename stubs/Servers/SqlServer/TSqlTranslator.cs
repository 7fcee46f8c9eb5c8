// Part of the SQL Server stand-in: turns the T-SQL that the project's statements use into SQLite.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Servers.SqlServer
{
    internal static class TSqlTranslator
    {
        private enum Kind
        {
            Space,
            Word,
            Quoted,
            Text,
            Number,
            Symbol
        }

        private sealed class Token
        {
            public Kind Kind;
            public string Text;

            public Token(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }
        }

        private static readonly ConcurrentDictionary<string, string> Cache = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, bool> CharColumns = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS",
            "AS", "WHEN", "THEN", "ELSE", "CASE", "END", "IN", "IS", "LIKE", "BETWEEN", "EXISTS", "BY", "GROUP", "ORDER",
            "HAVING", "UNION", "ALL", "DISTINCT", "TOP", "SET", "VALUES", "INTO", "INSERT", "UPDATE", "DELETE", "COLLATE",
            "WITH", "EXCEPT", "INTERSECT", "OPTION", "LIMIT", "ASC", "DESC"
        };

        private static readonly HashSet<string> JoinWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER"
        };

        private static readonly HashSet<string> ClauseEnds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "LIMIT", "SELECT", "SET", "VALUES"
        };

        private static readonly HashSet<string> CharTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname"
        };

        private static readonly HashSet<string> DateTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "datetime", "date", "smalldatetime", "datetime2"
        };

        private static readonly HashSet<string> IntegerTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "int", "bigint", "smallint", "tinyint", "bit"
        };

        private static readonly HashSet<string> RealTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "decimal", "numeric", "money", "smallmoney", "float", "real"
        };

        private static readonly HashSet<string> TextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "left", "right", "substring", "replace", "upper", "lower", "ltrim", "rtrim", "trim", "str", "replicate",
            "concat", "char", "nchar", "space", "reverse", "stuff", "format"
        };

        /// <summary>
        /// ISNULL becomes IFNULL, which returns the fallback value unchanged, whereas SQL Server's
        /// ISNULL converts the result to the first argument's type: on a varchar(2) column holding
        /// NULL, ISNULL(c, 'abcd') gives 'ab' in SQL Server but 'abcd' here. SCOPE_IDENTITY becomes
        /// last_insert_rowid, which gives 0 rather than SQL Server's NULL when nothing has been
        /// inserted, and it reports the connection's last insert rather than only the current
        /// scope's.
        /// </summary>
        private static readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "IFNULL" }, { "LEFT", "tsql_left" }, { "RIGHT", "tsql_right" }, { "LEN", "tsql_len" },
            { "GETDATE", "tsql_getdate" }, { "YEAR", "tsql_year" }, { "MONTH", "tsql_month" }, { "DAY", "tsql_day" },
            { "ISNUMERIC", "tsql_isnumeric" }, { "SCOPE_IDENTITY", "last_insert_rowid" }
        };

        private static readonly Regex GoLine = new Regex(@"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex IdentityInsert = new Regex(@"\bSET\s+IDENTITY_INSERT\s+[\w.\[\]]+\s+(ON|OFF)\b\s*;?", RegexOptions.IgnoreCase);
        // COL_LENGTH('table', 'column'): not NULL (1) when the column exists, as the callers test it, else NULL.
        private static readonly Regex ColLength = new Regex(@"\bCOL_LENGTH\s*\(\s*'(?:dbo\.)?([\w]+)'\s*,\s*'([\w]+)'\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex CompactDate = new Regex(@"^'(\d{4})(\d{2})(\d{2})'$");
        private static readonly Regex IsoDate = new Regex(@"^'(\d{4})-(\d{2})-(\d{2})'$");

        private static readonly ConcurrentDictionary<string, HashSet<string>> TableColumns = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public static void DeclareColumn(string database, string table, string column, bool isChar)
        {
            CharColumns.AddOrUpdate(column, isChar, (key, old) => old && isChar);
            HashSet<string> columns = TableColumns.GetOrAdd(database + "." + table, key => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            lock (columns)
            {
                columns.Add(column);
            }
        }

        // The columns of a table named in a FROM clause (unqualified: the connection's database first), or null.
        private static HashSet<string> ColumnsOf(string database, string schema, string table)
        {
            HashSet<string> columns;
            if (schema != null)
            {
                return TableColumns.TryGetValue((schema.Equals("main", StringComparison.OrdinalIgnoreCase) ? database : schema) + "." + table, out columns) ? columns : null;
            }
            if (TableColumns.TryGetValue(database + "." + table, out columns))
            {
                return columns;
            }
            return TableColumns.Where(x => x.Key.EndsWith("." + table, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).FirstOrDefault();
        }

        public static string Translate(string sql, string database)
        {
            return Cache.GetOrAdd((database ?? "") + "\n" + sql, key => Rewrite(sql, database ?? ""));
        }

        private static string Rewrite(string sql, string database)
        {
            // COL_LENGTH answers 1 for any existing column, unlike SQL Server, which gives the
            // column's defined length in bytes (for example 100 for nvarchar(50)).
            sql = ColLength.Replace(sql, m => "(SELECT CASE WHEN COUNT(*) = 0 THEN NULL ELSE 1 END FROM pragma_table_info('" + m.Groups[1].Value
                + "') WHERE lower(name) = lower('" + m.Groups[2].Value + "'))");
            // GO lines become ';', although SQL Server itself rejects GO sent in a command. SET
            // IDENTITY_INSERT statements are deleted, so explicit values for an identity column
            // are always accepted; SQL Server refuses them unless IDENTITY_INSERT is ON for that
            // table.
            List<Token> t = Tokenize(IdentityInsert.Replace(GoLine.Replace(sql, ";"), ""));
            CreateTables(t);
            ThreePartNames(t, database);
            DropCollations(t);
            TableValues(t);
            Concatenations(t);
            Functions(t);
            Tops(t);
            NestedJoins(t, database);
            DateLiterals(t);
            Separators(t);
            StringBuilder text = new StringBuilder();
            foreach (Token tok in t)
            {
                text.Append(tok.Text);
            }
            return text.ToString();
        }

        // ---- tokens ----

        private static List<Token> Tokenize(string sql)
        {
            List<Token> t = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                    {
                        i++;
                    }
                    t.Add(new Token(Kind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '-' && Peek(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    t.Add(new Token(Kind.Space, " "));
                }
                else if (c == '/' && Peek(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    t.Add(new Token(Kind.Space, " "));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && Peek(sql, i + 1) == '\''))
                {
                    if (c != '\'')
                    {
                        i++;
                        start = i;
                    }
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'' && Peek(sql, i + 1) == '\'')
                        {
                            i += 2;
                        }
                        else if (sql[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    t.Add(new Token(Kind.Text, sql.Substring(start, i - start)));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    int end = sql.IndexOf(close, i + 1);
                    i = end < 0 ? sql.Length : end + 1;
                    t.Add(new Token(Kind.Quoted, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                    {
                        i++;
                    }
                    t.Add(new Token(Kind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }
                    t.Add(new Token(Kind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    i += two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||" ? 2 : 1;
                    t.Add(new Token(Kind.Symbol, sql.Substring(start, i - start)));
                }
            }
            return t;
        }

        private static char Peek(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        private static int Next(List<Token> t, int i)
        {
            for (int j = i + 1; j < t.Count; j++)
            {
                if (t[j].Kind != Kind.Space)
                {
                    return j;
                }
            }
            return t.Count;
        }

        private static int Prev(List<Token> t, int i)
        {
            for (int j = i - 1; j >= 0; j--)
            {
                if (t[j].Kind != Kind.Space)
                {
                    return j;
                }
            }
            return -1;
        }

        private static bool Is(List<Token> t, int i, string text)
        {
            return i >= 0 && i < t.Count && (t[i].Kind == Kind.Word || t[i].Kind == Kind.Symbol)
                && string.Equals(t[i].Text, text, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsName(List<Token> t, int i)
        {
            return i >= 0 && i < t.Count && ((t[i].Kind == Kind.Word && !Keywords.Contains(t[i].Text)) || t[i].Kind == Kind.Quoted);
        }

        private static string Bare(string name)
        {
            return name.Trim('[', ']', '"');
        }

        private static int Match(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                {
                    depth++;
                }
                else if (Is(t, i, ")") && --depth == 0)
                {
                    return i;
                }
            }
            return t.Count - 1;
        }

        private static int MatchBack(List<Token> t, int close)
        {
            int depth = 0;
            for (int i = close; i >= 0; i--)
            {
                if (Is(t, i, ")"))
                {
                    depth++;
                }
                else if (Is(t, i, "(") && --depth == 0)
                {
                    return i;
                }
            }
            return 0;
        }

        private static int MatchEnd(List<Token> t, int caseIndex)
        {
            int depth = 0;
            for (int i = caseIndex; i < t.Count; i++)
            {
                if (Is(t, i, "CASE"))
                {
                    depth++;
                }
                else if (Is(t, i, "END") && --depth == 0)
                {
                    return i;
                }
            }
            return t.Count - 1;
        }

        private static int MatchCase(List<Token> t, int endIndex)
        {
            int depth = 0;
            for (int i = endIndex; i >= 0; i--)
            {
                if (Is(t, i, "END"))
                {
                    depth++;
                }
                else if (Is(t, i, "CASE") && --depth == 0)
                {
                    return i;
                }
            }
            return 0;
        }

        // Indexes of the commas at the top level of the parentheses that open at `open`.
        private static List<int> Commas(List<Token> t, int open, int close)
        {
            List<int> commas = new List<int>();
            int depth = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (Is(t, i, "("))
                {
                    depth++;
                }
                else if (Is(t, i, ")"))
                {
                    depth--;
                }
                else if (depth == 0 && Is(t, i, ","))
                {
                    commas.Add(i);
                }
            }
            return commas;
        }

        private static void Replace(List<Token> t, int from, int to, List<Token> with)
        {
            t.RemoveRange(from, to - from + 1);
            t.InsertRange(from, with);
        }

        private static List<Token> Slice(List<Token> t, int from, int to)
        {
            return t.GetRange(from, Math.Max(0, to - from + 1));
        }

        private static Token Word(string text)
        {
            return new Token(Kind.Word, text);
        }

        private static Token Symbol(string text)
        {
            return new Token(Kind.Symbol, text);
        }

        // ---- (VALUES (a, b), (c, d)) alias(x, y): the rows as SELECTs joined by UNION ALL (SQLite names no VALUES columns) ----

        private static void TableValues(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "(") || !Is(t, Next(t, i), "VALUES"))
                {
                    continue;
                }
                int close = Match(t, i);
                int alias = Next(t, close);
                int open = Next(t, alias);
                if (!IsName(t, alias) || !Is(t, open, "("))
                {
                    continue;
                }
                int end = Match(t, open);
                List<string> columns = Slice(t, open + 1, end - 1).Where(x => x.Kind == Kind.Word || x.Kind == Kind.Quoted).Select(x => x.Text).ToList();
                List<Token> result = new List<Token> { Symbol("(") };
                int row = Next(t, Next(t, i));
                while (row < close && Is(t, row, "("))
                {
                    int rowEnd = Match(t, row);
                    if (result.Count > 1)
                    {
                        result.Add(Word(" UNION ALL "));
                    }
                    result.Add(Word("SELECT "));
                    int from = row + 1;
                    List<int> commas = Commas(t, row, rowEnd);
                    commas.Add(rowEnd);
                    for (int c = 0; c < commas.Count; c++)
                    {
                        result.AddRange(Slice(t, from, commas[c] - 1));
                        result.Add(Word(" AS " + (c < columns.Count ? columns[c] : "column" + (c + 1))));
                        if (c < commas.Count - 1)
                        {
                            result.Add(Symbol(", "));
                        }
                        from = commas[c] + 1;
                    }
                    row = Next(t, rowEnd);
                    if (Is(t, row, ","))
                    {
                        row = Next(t, row);
                    }
                }
                result.Add(Symbol(") "));
                result.Add(t[alias]);
                Replace(t, i, end, result);
            }
        }

        // ---- CREATE TABLE: SQL Server column types to SQLite ----

        private static void CreateTables(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "CREATE") || !Is(t, Next(t, i), "TABLE"))
                {
                    continue;
                }
                int open = Next(t, Next(t, i));
                while (open < t.Count && !Is(t, open, "("))
                {
                    open++;
                }
                if (open >= t.Count)
                {
                    return;
                }
                int close = Match(t, open);
                int after = Next(t, close);
                if (Is(t, after, "ON") || Is(t, after, "TEXTIMAGE_ON"))
                {
                    int end = after;
                    while (Is(t, end, "ON") || Is(t, end, "TEXTIMAGE_ON"))
                    {
                        end = Next(t, Next(t, end));
                    }
                    t.RemoveRange(close + 1, end - close - 1);
                }
                List<int> commas = Commas(t, open, close);
                commas.Add(close);
                List<Token> body = new List<Token>();
                int from = open + 1;
                foreach (int comma in commas)
                {
                    body.AddRange(ColumnDefinition(Slice(t, from, comma - 1)));
                    body.Add(t[comma]);
                    from = comma + 1;
                }
                body.RemoveAt(body.Count - 1);
                Replace(t, open + 1, close - 1, body);
            }
            // ALTER TABLE T ADD column definition (one column a statement): the same column types.
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "ALTER") || !Is(t, Next(t, i), "TABLE"))
                {
                    continue;
                }
                int add = Next(t, Next(t, Next(t, i)));
                if (!Is(t, add, "ADD"))
                {
                    continue;
                }
                int end = add + 1;
                while (end < t.Count && !Is(t, end, ";"))
                {
                    end++;
                }
                Replace(t, add + 1, end - 1, ColumnDefinition(Slice(t, add + 1, end - 1)));
            }
        }

        private static List<Token> ColumnDefinition(List<Token> d)
        {
            d.RemoveAll(x => Is(x, "CLUSTERED") || Is(x, "NONCLUSTERED"));
            int name = Next(d, -1);
            if (name >= d.Count || Is(d, name, "CONSTRAINT") || Is(d, name, "PRIMARY") || Is(d, name, "UNIQUE")
                || Is(d, name, "FOREIGN") || Is(d, name, "CHECK"))
            {
                return d;
            }
            int type = Next(d, name);
            if (type >= d.Count)
            {
                return d;
            }
            string typeName = d[type].Text.ToLowerInvariant();
            int typeEnd = type;
            int open = Next(d, type);
            string arguments = "";
            if (Is(d, open, "("))
            {
                typeEnd = Match(d, open);
                arguments = string.Concat(Slice(d, open, typeEnd).Select(x => x.Text));
                if (arguments.IndexOf("max", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    arguments = "";
                }
            }
            List<Token> rest = Slice(d, typeEnd + 1, d.Count - 1);
            int identity = rest.FindIndex(x => Is(x, "IDENTITY"));
            string suffix = CharTypes.Contains(typeName) ? " COLLATE NOCASE" : DateTypes.Contains(typeName) ? " text" : "";
            if (identity >= 0)
            {
                // The IDENTITY(seed, increment) arguments are dropped, and SQLite's AUTOINCREMENT
                // numbers rows 1, 2, 3 and so on. A column declared IDENTITY(100, 10) therefore
                // starts at 1 here, where SQL Server would give 100, 110, 120.
                int identityEnd = Is(rest, Next(rest, identity), "(") ? Match(rest, Next(rest, identity)) : identity;
                rest.RemoveRange(identity, identityEnd - identity + 1);
                typeName = "integer";
                arguments = "";
                int key = rest.FindIndex(x => Is(x, "KEY"));
                if (key >= 0)
                {
                    rest.Insert(key + 1, Word(" AUTOINCREMENT"));
                }
                else
                {
                    suffix = " PRIMARY KEY AUTOINCREMENT";
                }
            }
            List<Token> result = Slice(d, 0, type - 1);
            result.Add(Word(typeName + arguments + suffix));
            result.AddRange(rest);
            return result;
        }

        private static bool Is(Token tok, string text)
        {
            return tok.Kind == Kind.Word && string.Equals(tok.Text, text, StringComparison.OrdinalIgnoreCase);
        }

        // ---- Db.dbo.T -> Db.T (main for the connection's own database), dbo.T -> T ----

        private static void ThreePartNames(List<Token> t, string database)
        {
            for (int i = 0; i + 2 < t.Count; i++)
            {
                if (!Is(t, i, "dbo") && !(t[i].Kind == Kind.Quoted && Bare(t[i].Text).Equals("dbo", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (!Is(t, i + 1, ".") || Is(t, i - 1, "."))
                {
                    if (Is(t, i + 1, ".") && i >= 2 && (t[i - 2].Kind == Kind.Word || t[i - 2].Kind == Kind.Quoted))
                    {
                        if (Bare(t[i - 2].Text).Equals(database, StringComparison.OrdinalIgnoreCase))
                        {
                            t[i - 2] = Word("main");
                        }
                        t.RemoveRange(i, 2);
                        i--;
                    }
                    continue;
                }
                t.RemoveRange(i, 2);
                i--;
            }
        }

        private static void DropCollations(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                int name = Next(t, i);
                // Any named collation other than NOCASE, BINARY or RTRIM is removed, so the
                // comparison falls back to the column's own collation (NOCASE for character
                // columns created through CreateTables) or SQLite's binary one. SQL Server would
                // apply the named collation, so a case-sensitive _CS_ collation compares
                // case-insensitively here.
                if (Is(t, i, "COLLATE") && name < t.Count && !Is(t, name, "NOCASE") && !Is(t, name, "BINARY") && !Is(t, name, "RTRIM"))
                {
                    t.RemoveRange(i, name - i + 1);
                }
            }
        }

        // ---- string + -> || ----

        private static bool IsArithmetic(List<Token> t, int i)
        {
            return i >= 0 && i < t.Count && t[i].Kind == Kind.Symbol && (t[i].Text == "+" || t[i].Text == "-" || t[i].Text == "*" || t[i].Text == "/" || t[i].Text == "%");
        }

        private static int OperandStart(List<Token> t, int end)
        {
            if (end < 0 || end >= t.Count)
            {
                return -1;
            }
            int start;
            if (Is(t, end, ")"))
            {
                start = MatchBack(t, end);
                int p = Prev(t, start);
                if (p >= 0 && t[p].Kind == Kind.Word && !Keywords.Contains(t[p].Text))
                {
                    start = p;
                }
                return start;
            }
            if (Is(t, end, "END"))
            {
                return MatchCase(t, end);
            }
            if (t[end].Kind == Kind.Text || t[end].Kind == Kind.Number || IsName(t, end) || Is(t, end, "NULL"))
            {
                start = end;
                while (Is(t, start - 1, ".") && IsName(t, start - 2))
                {
                    start -= 2;
                }
                return start;
            }
            return -1;
        }

        private static int OperandEnd(List<Token> t, int start)
        {
            if (start < 0 || start >= t.Count)
            {
                return -1;
            }
            if (Is(t, start, "-") || Is(t, start, "+"))
            {
                return OperandEnd(t, Next(t, start));
            }
            if (Is(t, start, "("))
            {
                return Match(t, start);
            }
            if (Is(t, start, "CASE"))
            {
                return MatchEnd(t, start);
            }
            if (t[start].Kind == Kind.Text || t[start].Kind == Kind.Number || Is(t, start, "NULL"))
            {
                return start;
            }
            if (IsName(t, start))
            {
                int end = start;
                if (t[start].Kind == Kind.Word && Is(t, Next(t, start), "("))
                {
                    return Match(t, Next(t, start));
                }
                while (Is(t, end + 1, ".") && IsName(t, end + 2))
                {
                    end += 2;
                }
                return end;
            }
            return -1;
        }

        private static void Concatenations(List<Token> t)
        {
            HashSet<int> done = new HashSet<int>();
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "+") || done.Contains(i))
                {
                    continue;
                }
                int leftEnd = Prev(t, i);
                int leftStart = OperandStart(t, leftEnd);
                if (leftStart < 0)
                {
                    continue;
                }
                List<int> operators = new List<int> { i };
                List<Tuple<int, int>> operands = new List<Tuple<int, int>> { Tuple.Create(leftStart, leftEnd) };
                int p = Prev(t, leftStart);
                while (IsArithmetic(t, p))
                {
                    int end = Prev(t, p);
                    int start = OperandStart(t, end);
                    if (start < 0)
                    {
                        break;
                    }
                    operators.Add(p);
                    operands.Add(Tuple.Create(start, end));
                    p = Prev(t, start);
                }
                int op = i;
                while (true)
                {
                    int start = Next(t, op);
                    int end = OperandEnd(t, start);
                    if (end < 0)
                    {
                        break;
                    }
                    operands.Add(Tuple.Create(start, end));
                    op = Next(t, end);
                    if (!IsArithmetic(t, op))
                    {
                        break;
                    }
                    operators.Add(op);
                }
                bool text = operands.Any(o => IsText(t, o.Item1, o.Item2));
                foreach (int o in operators)
                {
                    done.Add(o);
                    // Once any operand counts as text, every '+' in the chain becomes
                    // concatenation. SQL Server instead converts the text to the number's type, so
                    // '1' + 1 gives 2 there and '11' here, and 'a' + 1 is a conversion error there
                    // but 'a1' here.
                    if (text && t[o].Text == "+")
                    {
                        t[o] = Symbol("||");
                    }
                }
            }
        }

        // Whether the expression between from and to (inclusive) gives text.
        private static bool IsTextExpression(List<Token> t, int from, int to)
        {
            int start = from < t.Count && t[from].Kind == Kind.Space ? Next(t, from) : from;
            while (start <= to)
            {
                int end = OperandEnd(t, start);
                if (end < 0 || end > to)
                {
                    return false;
                }
                if (IsText(t, start, end))
                {
                    return true;
                }
                int op = Next(t, end);
                if (op > to || !IsArithmetic(t, op))
                {
                    return false;
                }
                start = Next(t, op);
            }
            return false;
        }

        private static bool IsText(List<Token> t, int start, int end)
        {
            if (Is(t, start, "-") || Is(t, start, "+"))
            {
                return false;
            }
            if (start == end)
            {
                if (t[start].Kind == Kind.Text)
                {
                    return true;
                }
                bool isChar;
                return IsName(t, start) && CharColumns.TryGetValue(Bare(t[start].Text), out isChar) && isChar;
            }
            if (Is(t, start, "("))
            {
                return IsTextExpression(t, start + 1, end - 1);
            }
            if (Is(t, start, "CASE"))
            {
                return CaseResults(t, start, end).Any(r => IsTextExpression(t, r.Item1, r.Item2));
            }
            if (Is(t, end, ")") && t[start].Kind == Kind.Word)
            {
                string name = t[start].Text;
                int open = Next(t, start);
                List<int> commas = Commas(t, open, end);
                if (name.Equals("CAST", StringComparison.OrdinalIgnoreCase))
                {
                    int asIndex = LastTopLevel(t, open, end, "AS");
                    return asIndex >= 0 && CharTypes.Contains(t[Next(t, asIndex)].Text);
                }
                if (name.Equals("CONVERT", StringComparison.OrdinalIgnoreCase))
                {
                    return CharTypes.Contains(t[Next(t, open)].Text);
                }
                if (name.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) || name.Equals("IFNULL", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("COALESCE", StringComparison.OrdinalIgnoreCase) || name.Equals("NULLIF", StringComparison.OrdinalIgnoreCase))
                {
                    int from = open + 1;
                    commas.Add(end);
                    foreach (int comma in commas)
                    {
                        if (IsTextExpression(t, from, comma - 1))
                        {
                            return true;
                        }
                        from = comma + 1;
                    }
                    return false;
                }
                return TextFunctions.Contains(name);
            }
            if (IsName(t, end))
            {
                bool isChar;
                return CharColumns.TryGetValue(Bare(t[end].Text), out isChar) && isChar;
            }
            return false;
        }

        // The THEN and ELSE result expressions of the CASE between start and end.
        private static List<Tuple<int, int>> CaseResults(List<Token> t, int start, int end)
        {
            List<Tuple<int, int>> results = new List<Tuple<int, int>>();
            int depth = 0;
            int resultStart = -1;
            for (int i = start + 1; i <= end; i++)
            {
                if (Is(t, i, "(") || (Is(t, i, "CASE")))
                {
                    depth++;
                }
                else if ((Is(t, i, ")") || Is(t, i, "END")) && depth > 0)
                {
                    depth--;
                }
                else if (depth == 0 && (Is(t, i, "WHEN") || Is(t, i, "ELSE") || Is(t, i, "THEN") || Is(t, i, "END")))
                {
                    if (resultStart >= 0)
                    {
                        results.Add(Tuple.Create(resultStart, i - 1));
                        resultStart = -1;
                    }
                    if (Is(t, i, "THEN") || Is(t, i, "ELSE"))
                    {
                        resultStart = i + 1;
                    }
                }
            }
            return results;
        }

        private static int LastTopLevel(List<Token> t, int open, int close, string word)
        {
            int depth = 0;
            int found = -1;
            for (int i = open + 1; i < close; i++)
            {
                if (Is(t, i, "("))
                {
                    depth++;
                }
                else if (Is(t, i, ")"))
                {
                    depth--;
                }
                else if (depth == 0 && Is(t, i, word))
                {
                    found = i;
                }
            }
            return found;
        }

        // ---- functions ----

        private static void Functions(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind == Kind.Word && t[i].Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                {
                    // After an INSERT whose trigger inserts into another table, SQL Server's
                    // @@IDENTITY reports the trigger's row, while SQLite's last_insert_rowid
                    // reverts to the outer statement's row once the trigger ends.
                    Replace(t, i, i, new List<Token> { Word("last_insert_rowid"), Symbol("("), Symbol(")") });
                    continue;
                }
                if (t[i].Kind != Kind.Word || Is(t, i - 1, ".") || !Is(t, Next(t, i), "("))
                {
                    continue;
                }
                string name = t[i].Text;
                int open = Next(t, i);
                int close = Match(t, open);
                string rename;
                if (Renames.TryGetValue(name, out rename))
                {
                    t[i] = Word(rename);
                }
                else if (name.Equals("CONVERT", StringComparison.OrdinalIgnoreCase))
                {
                    List<int> commas = Commas(t, open, close);
                    if (commas.Count == 0)
                    {
                        continue;
                    }
                    string type = t[Next(t, open)].Text;
                    // A third CONVERT argument, the style, is dropped with its comma, so
                    // CONVERT(varchar(10), d, 103) produces the same text as CONVERT(varchar(10),
                    // d). SQL Server would format the value according to that style.
                    int exprEnd = commas.Count > 1 ? commas[1] - 1 : close - 1;
                    Replace(t, i, close, Converted(type, Slice(t, commas[0] + 1, exprEnd)));
                }
                else if (name.Equals("CAST", StringComparison.OrdinalIgnoreCase))
                {
                    int asIndex = LastTopLevel(t, open, close, "AS");
                    if (asIndex < 0)
                    {
                        continue;
                    }
                    string type = t[Next(t, asIndex)].Text;
                    Replace(t, i, close, Converted(type, Slice(t, open + 1, asIndex - 1)));
                }
            }
        }

        private static List<Token> Converted(string type, List<Token> expression)
        {
            List<Token> result = new List<Token>();
            string bare = Bare(type);
            if (DateTypes.Contains(bare))
            {
                result.Add(Word("tsql_datetime"));
                result.Add(Symbol("("));
                result.AddRange(expression);
                result.Add(Symbol(")"));
                return result;
            }
            // Only the bare type name is used, so lengths, precision and scale are lost.
            // CAST('abcdef' AS varchar(3)) stays 'abcdef', where SQL Server gives 'abc'.
            // CAST(1.005 AS decimal(10, 2)) stays 1.005 as a floating-point REAL, where SQL Server
            // rounds it to 1.01.
            string target = CharTypes.Contains(bare) ? "TEXT" : IntegerTypes.Contains(bare) ? "INTEGER" : RealTypes.Contains(bare) ? "REAL" : "TEXT";
            result.Add(Word("CAST"));
            result.Add(Symbol("("));
            result.AddRange(expression);
            result.Add(Word(" AS " + target));
            result.Add(Symbol(")"));
            return result;
        }

        // ---- TOP n -> LIMIT n ----

        private static void Tops(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!Is(t, i, "TOP") || !(Is(t, Prev(t, i), "SELECT") || Is(t, Prev(t, i), "DISTINCT") || Is(t, Prev(t, i), "ALL")))
                {
                    continue;
                }
                int count = Next(t, i);
                int last = count;
                if (Is(t, count, "("))
                {
                    last = Match(t, count);
                    count = Next(t, count);
                }
                string limit = t[count].Text;
                t.RemoveRange(i, last - i + 1);
                int depth = 0;
                int at = i;
                for (; at < t.Count; at++)
                {
                    if (Is(t, at, "("))
                    {
                        depth++;
                    }
                    else if (Is(t, at, ")") && --depth < 0)
                    {
                        break;
                    }
                    else if (depth == 0 && (Is(t, at, ";") || Is(t, at, "UNION") || Is(t, at, "EXCEPT") || Is(t, at, "INTERSECT")))
                    {
                        break;
                    }
                }
                t.Insert(at, Word(" LIMIT " + limit + " "));
            }
        }

        // ---- A JOIN B JOIN C ON c1 ON c2 -> A JOIN (B JOIN C ON c1) ON c2; unqualified columns of ON conditions qualified ----
        // SQLite looks an ON condition's unqualified column up in every table of the FROM clause, T-SQL only in the tables
        // joined so far: such a column gets the name of the one table joined so far that has it.

        private sealed class JoinParser
        {
            private readonly List<Token> t;
            private readonly string database;
            private readonly List<Tuple<int, string>> inserts;
            private readonly List<Tuple<string, HashSet<string>>> sources = new List<Tuple<string, HashSet<string>>>();
            private int pos;

            public JoinParser(List<Token> t, int pos, string database, List<Tuple<int, string>> inserts)
            {
                this.t = t;
                this.pos = pos;
                this.database = database;
                this.inserts = inserts;
            }

            private bool AtEnd()
            {
                return pos >= t.Count || Is(t, pos, ")") || Is(t, pos, ";") || (t[pos].Kind == Kind.Word && ClauseEnds.Contains(t[pos].Text));
            }

            private bool AtJoin()
            {
                return !AtEnd() && (Is(t, pos, ",") || (t[pos].Kind == Kind.Word && JoinWords.Contains(t[pos].Text)));
            }

            private void Step()
            {
                pos = Next(t, pos);
            }

            // Returns whether more than one table source was read.
            public bool ParseJoin()
            {
                TableSource();
                bool joined = false;
                while (AtJoin())
                {
                    joined = true;
                    if (Is(t, pos, ","))
                    {
                        Step();
                    }
                    else
                    {
                        while (pos < t.Count && t[pos].Kind == Kind.Word && JoinWords.Contains(t[pos].Text))
                        {
                            bool join = Is(t, pos, "JOIN");
                            Step();
                            if (join)
                            {
                                break;
                            }
                        }
                    }
                    int rightStart = pos;
                    bool nested = ParseJoin();
                    if (Is(t, pos, "ON"))
                    {
                        if (nested)
                        {
                            inserts.Add(Tuple.Create(rightStart, "("));
                            inserts.Add(Tuple.Create(pos, ") "));
                        }
                        Step();
                        while (!AtEnd() && !AtJoin() && !Is(t, pos, "ON"))
                        {
                            if (Is(t, pos, "(") && Is(t, Next(t, pos), "SELECT"))
                            {
                                pos = Match(t, pos);
                            }
                            else
                            {
                                Qualify(pos);
                            }
                            Step();
                        }
                    }
                }
                return joined;
            }

            private void Qualify(int i)
            {
                if (t[i].Kind != Kind.Word || Keywords.Contains(t[i].Text) || Is(t, i, "NULL") || Is(t, i - 1, ".") || Is(t, i + 1, ".")
                    || Is(t, Next(t, i), "(") || t[i].Text.StartsWith("@", StringComparison.Ordinal))
                {
                    return;
                }
                List<Tuple<string, HashSet<string>>> owners = sources.Where(x => x.Item2 != null && x.Item2.Contains(t[i].Text)).ToList();
                if (owners.Count == 1)
                {
                    inserts.Add(Tuple.Create(i, owners[0].Item1 + "."));
                }
            }

            private void TableSource()
            {
                string name = null;
                HashSet<string> columns = null;
                if (Is(t, pos, "("))
                {
                    int close = Match(t, pos);
                    columns = SelectedColumns(pos, close);
                    pos = close;
                    Step();
                }
                else
                {
                    List<string> parts = new List<string>();
                    if (pos < t.Count)
                    {
                        parts.Add(Bare(t[pos].Text));
                    }
                    Step();
                    while (Is(t, pos, "."))
                    {
                        Step();
                        if (pos < t.Count)
                        {
                            parts.Add(Bare(t[pos].Text));
                        }
                        Step();
                    }
                    name = parts.LastOrDefault();
                    if (name != null)
                    {
                        columns = ColumnsOf(database, parts.Count > 1 ? parts[parts.Count - 2] : null, name);
                    }
                }
                if (Is(t, pos, "AS"))
                {
                    Step();
                    name = pos < t.Count ? t[pos].Text : name;
                    Step();
                }
                else if (pos < t.Count && (t[pos].Kind == Kind.Quoted || t[pos].Kind == Kind.Text
                    || (t[pos].Kind == Kind.Word && !Keywords.Contains(t[pos].Text) && !ClauseEnds.Contains(t[pos].Text))))
                {
                    name = t[pos].Text;
                    Step();
                }
                if (name != null)
                {
                    sources.Add(Tuple.Create(name, columns));
                }
            }

            // The names of the columns that the SELECT between open and close gives.
            private HashSet<string> SelectedColumns(int open, int close)
            {
                int select = Next(t, open);
                if (!Is(t, select, "SELECT"))
                {
                    return null;
                }
                int from = LastTopLevel(t, open, close, "FROM");
                int first = Next(t, select);
                while (Is(t, first, "DISTINCT") || Is(t, first, "ALL"))
                {
                    first = Next(t, first);
                }
                if (Is(t, first, "*") && from >= 0)
                {
                    int table = Next(t, from);
                    string schema = Is(t, table + 1, ".") ? Bare(t[table].Text) : null;
                    return ColumnsOf(database, schema, Bare(t[schema == null ? table : table + 2].Text));
                }
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<int> commas = Commas(t, open, from < 0 ? close : from).Where(c => c > first).ToList();
                commas.Add(from < 0 ? close : from);
                int start = first;
                foreach (int comma in commas)
                {
                    int last = Prev(t, comma);
                    if (last >= start && (t[last].Kind == Kind.Word || t[last].Kind == Kind.Quoted || t[last].Kind == Kind.Text))
                    {
                        names.Add(Bare(t[last].Text.Trim('\'')));
                    }
                    start = Next(t, comma);
                }
                return names;
            }
        }

        private static void NestedJoins(List<Token> t, string database)
        {
            List<Tuple<int, string>> inserts = new List<Tuple<int, string>>();
            for (int i = 0; i < t.Count; i++)
            {
                if (Is(t, i, "FROM"))
                {
                    new JoinParser(t, Next(t, i), database, inserts).ParseJoin();
                }
            }
            foreach (Tuple<int, string> insert in inserts.OrderByDescending(x => x.Item1))
            {
                t.Insert(insert.Item1, new Token(Kind.Symbol, insert.Item2));
            }
        }

        // ---- 'yyyyMMdd' compared with a date -> the stored text ----

        private static bool IsComparison(List<Token> t, int i)
        {
            return i >= 0 && i < t.Count && t[i].Kind == Kind.Symbol && (t[i].Text == "=" || t[i].Text == "<" || t[i].Text == ">"
                || t[i].Text == "<=" || t[i].Text == ">=" || t[i].Text == "<>" || t[i].Text == "!=");
        }

        private static void DateLiterals(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != Kind.Text)
                {
                    continue;
                }
                Match m = CompactDate.Match(t[i].Text);
                if (!m.Success)
                {
                    m = IsoDate.Match(t[i].Text);
                }
                if (!m.Success)
                {
                    continue;
                }
                int p = Prev(t, i);
                bool compared = IsComparison(t, p) || IsComparison(t, Next(t, i)) || Is(t, p, "BETWEEN")
                    || (Is(t, p, "AND") && Is(t, Prev(t, Prev(t, p)), "BETWEEN"));
                // an item of an IN list
                while (Is(t, p, ","))
                {
                    p = Prev(t, Prev(t, p));
                }
                compared = compared || (Is(t, p, "(") && Is(t, Prev(t, p), "IN"));
                DateTime date;
                if (compared && DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    t[i] = new Token(Kind.Text, "'" + SqlValues.FormatDateTime(date) + "'");
                }
            }
        }

        // ---- statements that T-SQL runs one after the other without ';' ----

        private static void Separators(List<Token> t)
        {
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                if (Is(t, i, "("))
                {
                    depth++;
                }
                else if (Is(t, i, ")"))
                {
                    depth--;
                }
                else if (depth == 0 && (Is(t, i, "INSERT") || Is(t, i, "UPDATE") || Is(t, i, "DELETE") || Is(t, i, "CREATE")))
                {
                    int p = Prev(t, i);
                    if (p >= 0 && !Is(t, p, ";") && !Is(t, p, "ON"))
                    {
                        t.Insert(i, Symbol(";"));
                        i++;
                    }
                }
            }
        }
    }
}
