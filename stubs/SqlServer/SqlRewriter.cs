// Part of a small stand-in for Microsoft SQL Server, used only on machines without it: it speaks TDS
// to SqlClient and runs the SQL on SQLite. This file splits a T-SQL batch into statements and rewrites
// each one into SQLite's dialect with a small tokenizer that respects string literals.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public enum StatementKind
    {
        Run,
        Skip,
        Declare,
        Assign,
    }

    public sealed class Statement
    {
        public StatementKind Kind;
        public string Sql;
        public string Variable;
        public List<string> Parameters = new List<string>();
    }

    public static class SqlRewriter
    {
        private enum TokenKind
        {
            Space,
            Word,
            Variable,
            Number,
            Text,
            Name,
            Symbol,
        }

        private readonly record struct Token(TokenKind Kind, string Text)
        {
            public bool Is(string text)
            {
                return (Kind == TokenKind.Word || Kind == TokenKind.Symbol) && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase);
            }
        }

        // insertColumns gives the column list an INSERT without one gets (a table's columns less its identity).
        public static List<Statement> Translate(string sql, Func<string, string> insertColumns)
        {
            var statements = new List<Statement>();
            var current = new List<Token>();
            foreach (Token token in StripDbo(Tokenize(sql)).Append(new Token(TokenKind.Symbol, ";")))
            {
                // Statements are split only at semicolons. SQL Server needs none, so two
                // statements separated only by a line break reach SQLite as one.
                if (token.Is(";"))
                {
                    if (current.Any(t => t.Kind != TokenKind.Space))
                    {
                        statements.Add(TranslateOne(current, insertColumns));
                    }
                    current = new List<Token>();
                }
                else
                {
                    current.Add(token);
                }
            }
            return statements;
        }

        private static Statement TranslateOne(List<Token> tokens, Func<string, string> insertColumns)
        {
            List<Token> words = tokens.Where(t => t.Kind != TokenKind.Space).ToList();
            var statement = new Statement { Kind = StatementKind.Run };
            if (words[0].Is("DECLARE"))
            {
                statement.Kind = StatementKind.Declare;
                statement.Parameters = words.Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text).ToList();
                return statement;
            }
            if (words[0].Is("SET"))
            {
                if (words.Count < 3 || words[1].Kind != TokenKind.Variable || !words[2].Is("="))
                {
                    // Any other SET, such as SET NOCOUNT ON, is dropped without effect, while SQL
                    // Server applies it.
                    statement.Kind = StatementKind.Skip;
                    return statement;
                }
                statement.Kind = StatementKind.Assign;
                statement.Variable = words[1].Text;
                tokens = tokens.Skip(tokens.IndexOf(words[2]) + 1).Prepend(new Token(TokenKind.Word, "SELECT ")).ToList();
            }
            int valuesIndex = -1;
            string columns = null;
            if (words[0].Is("INSERT"))
            {
                int name = words.Count > 2 && words[1].Is("INTO") ? 2 : 1;
                if (words.Count > name + 1 && words[name + 1].Is("VALUES"))
                {
                    columns = insertColumns(words[name].Text.Trim('"'));
                    valuesIndex = tokens.IndexOf(words[name + 1]);
                }
            }
            statement.Sql = Rewrite(tokens, valuesIndex, columns);
            statement.Parameters = tokens.Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text).Distinct().ToList();
            return statement;
        }

        private static string Rewrite(List<Token> tokens, int valuesIndex, string columns)
        {
            var output = new List<string>();
            var limits = new Dictionary<int, string>();
            int depth = 0;
            int lastWord = -1;
            bool identity = false;
            string previous = "";
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                string text = token.Text;
                string upper = text.ToUpperInvariant();
                if (token.Kind == TokenKind.Word)
                {
                    int next = NextWord(tokens, i);
                    if (upper == "TOP" && (previous == "SELECT" || previous == "DISTINCT") && next < tokens.Count)
                    {
                        // TOP n or TOP (n): becomes LIMIT n at the end of this SELECT.
                        if (tokens[next].Kind == TokenKind.Number)
                        {
                            // Only a literal count, bare or in parentheses, becomes LIMIT. SQL
                            // Server also takes a variable or expression, PERCENT and WITH TIES,
                            // and these forms pass through here unchanged.
                            limits[depth] = tokens[next].Text;
                            i = next;
                            continue;
                        }
                        int number = NextWord(tokens, next), close = NextWord(tokens, number);
                        if (tokens[next].Is("(") && close < tokens.Count && tokens[number].Kind == TokenKind.Number && tokens[close].Is(")"))
                        {
                            limits[depth] = tokens[number].Text;
                            i = close;
                            continue;
                        }
                    }
                    if ((upper == "NVARCHAR" || upper == "VARCHAR" || upper == "VARBINARY") && next < tokens.Count && tokens[next].Is("("))
                    {
                        int max = NextWord(tokens, next), close = NextWord(tokens, max);
                        if (close < tokens.Count && tokens[max].Is("MAX") && tokens[close].Is(")"))
                        {
                            output.Add(upper == "VARBINARY" ? "BLOB" : "TEXT");
                            i = close;
                            previous = ")";
                            continue;
                        }
                    }
                    if (upper == "IDENTITY" && next < tokens.Count && tokens[next].Is("("))
                    {
                        // INT IDENTITY(1,1) PRIMARY KEY becomes INTEGER PRIMARY KEY AUTOINCREMENT.
                        while (i < tokens.Count && !tokens[i].Is(")"))
                        {
                            i++;
                        }
                        if (lastWord >= 0)
                        {
                            // The seed and increment inside IDENTITY(...) are discarded, so
                            // IDENTITY(100,5) numbers rows 1, 2, 3… here, where SQL Server would
                            // give 100, 105, 110….
                            output[lastWord] = "INTEGER";
                        }
                        identity = true;
                        continue;
                    }
                    if (upper == "CLUSTERED" || upper == "NONCLUSTERED")
                    {
                        continue;
                    }
                    text = upper switch
                    {
                        "ISNULL" => "IFNULL",
                        "SCOPE_IDENTITY" => "last_insert_rowid",
                        "KEY" when identity && previous == "PRIMARY" => "KEY AUTOINCREMENT",
                        "VALUES" when i == valuesIndex && !string.IsNullOrEmpty(columns) => "(" + columns + ") VALUES",
                        _ => text,
                    };
                    lastWord = output.Count;
                }
                else if (token.Is("("))
                {
                    depth++;
                }
                else if (token.Is(")"))
                {
                    if (limits.Remove(depth, out string limit))
                    {
                        output.Add(" LIMIT " + limit);
                    }
                    depth--;
                }
                else if (token.Is(","))
                {
                    identity = false;
                }
                output.Add(text);
                if (token.Kind != TokenKind.Space)
                {
                    previous = upper;
                }
            }
            if (limits.TryGetValue(0, out string outer))
            {
                output.Add(" LIMIT " + outer);
            }
            return string.Concat(output);
        }

        private static int NextWord(List<Token> tokens, int index)
        {
            do
            {
                index++;
            }
            while (index < tokens.Count && tokens[index].Kind == TokenKind.Space);
            return index;
        }

        private static IEnumerable<Token> StripDbo(List<Token> tokens)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                bool dbo = tokens[i].Is("dbo") || (tokens[i].Kind == TokenKind.Name && tokens[i].Text.Equals("\"dbo\"", StringComparison.OrdinalIgnoreCase));
                if (dbo && i + 1 < tokens.Count && tokens[i + 1].Is("."))
                {
                    i++;
                    continue;
                }
                yield return tokens[i];
            }
        }

        // Comments count as spaces; N'...' loses its N (SQLite has no such prefix); [name] becomes "name".
        private static readonly Regex TokenPattern = new Regex(
            @"(?<space>\s+|--[^\n]*|/\*.*?(?:\*/|$))|(?<text>[Nn]?'(?:[^']|'')*'?)|(?<bracket>\[(?:[^\]]|\]\])*\]?)|(?<name>""[^""]*""?)" +
            @"|(?<variable>@[\w@#$]+)|(?<word>[\p{L}_#][\w@#$]*)|(?<number>\d[\w.]*)|(?<symbol>.)",
            RegexOptions.Singleline | RegexOptions.Compiled);

        private static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            foreach (Match match in TokenPattern.Matches(sql))
            {
                string text = match.Value;
                if (match.Groups["space"].Success)
                {
                    tokens.Add(new Token(TokenKind.Space, text.StartsWith("--") || text.StartsWith("/*") ? " " : text));
                }
                else if (match.Groups["text"].Success)
                {
                    tokens.Add(new Token(TokenKind.Text, text[0] == '\'' ? text : text.Substring(1)));
                }
                else if (match.Groups["bracket"].Success)
                {
                    string name = text.Substring(1).TrimEnd(']').Replace("]]", "]");
                    tokens.Add(new Token(TokenKind.Name, "\"" + name.Replace("\"", "\"\"") + "\""));
                }
                else
                {
                    TokenKind kind = match.Groups["name"].Success ? TokenKind.Name
                        : match.Groups["variable"].Success ? TokenKind.Variable
                        : match.Groups["word"].Success ? TokenKind.Word
                        : match.Groups["number"].Success ? TokenKind.Number
                        : TokenKind.Symbol;
                    tokens.Add(new Token(kind, text));
                }
            }
            return tokens;
        }
    }
}
