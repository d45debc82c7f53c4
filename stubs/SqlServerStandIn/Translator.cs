// A stand-in for SQL Server that hands statements to PostgreSQL.
// This file: splits a T-SQL batch into statements and rewrites each one for PostgreSQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn;

enum Kind { Query, Modify, Ddl, CreateDatabase, Use, Set, BulkInsert, Exec }

// One statement rewritten for PostgreSQL.
sealed class PgStatement
{
  public Kind Kind;
  public string Sql = "";
  public List<string> Params = new();   // T-SQL parameter names (lower case, no @) for $1, $2, ...
  public List<string> After = new();    // run after Sql: comments keeping original names and types
  public ushort Command;                              // current-command code reported in DONE
  public string Name = "", Value = "";                // database, SET option and value, bulk table, procedure
}

// A T-SQL error raised by the stand-in itself, with the number SQL Server gives it.
sealed class TsqlException : Exception
{
  public readonly int Number;
  public TsqlException(int number, string message) : base(message) { Number = number; }
}

sealed class Token
{
  public char K;      // w word, q [quoted] name, s string, n number, x hex, p @param, v @@variable, o operator
  public string T;
  public Token(char k, string t) { K = k; T = t; }
  public string L => T.ToLowerInvariant();
  public bool Is(string text) => (K == 'w' || K == 'o') && string.Equals(T, text, StringComparison.OrdinalIgnoreCase);
  public bool IsName => K == 'w' || K == 'q';
}

sealed class Translator
{
  static readonly HashSet<string> Starters = new() {
    "select", "insert", "update", "delete", "create", "alter", "drop", "truncate", "set", "use", "exec", "execute",
    "declare", "if", "while", "begin", "commit", "rollback", "print", "return" };

  static readonly Dictionary<string, string> Units = new() {
    ["yy"] = "year", ["yyyy"] = "year", ["qq"] = "quarter", ["q"] = "quarter", ["mm"] = "month", ["m"] = "month",
    ["dy"] = "doy", ["y"] = "doy", ["dd"] = "day", ["d"] = "day", ["wk"] = "week", ["ww"] = "week", ["dw"] = "dow",
    ["hh"] = "hour", ["mi"] = "minute", ["n"] = "minute", ["ss"] = "second", ["s"] = "second", ["ms"] = "millisecond" };

  readonly List<string> _params = new();

  public readonly List<PgStatement> Statements = new();

  public Translator(string tsql)
  {
    foreach (var s in Split(Tokenize(tsql)))
    {
      _params.Clear();
      var st = Statement(s);
      st.Params.AddRange(_params);
      Statements.Add(st);
    }
  }

  public static List<Token> Tokenize(string s)
  {
    var r = new List<Token>();
    int i = 0;
    char At(int k) => k < s.Length ? s[k] : '\0';
    while (i < s.Length)
    {
      char c = s[i];
      int start = i;
      if (char.IsWhiteSpace(c)) i++;
      else if (c == '-' && At(i + 1) == '-')
        while (i < s.Length && s[i] != '\n') i++;
      else if (c == '/' && At(i + 1) == '*')
        i = s.IndexOf("*/", i + 2, StringComparison.Ordinal) is int e && e >= 0 ? e + 2 : s.Length;
      else if (c == '[' || c == '"' || c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
      {
        // The N prefix is dropped, so N'...' and '...' give the same string token and the same
        // PostgreSQL literal, where SQL Server types the first as nvarchar and the second as
        // varchar.
        if (c == 'N' || c == 'n') c = s[++i];
        char end = c == '[' ? ']' : c;
        var sb = new StringBuilder();
        for (i++; ; )
        {
          if (i >= s.Length) throw new TsqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.");
          if (s[i] == end && At(i + 1) == end) { sb.Append(end); i += 2; }
          else if (s[i] == end) { i++; break; }
          else sb.Append(s[i++]);
        }
        r.Add(new Token(c == '\'' ? 's' : 'q', sb.ToString()));
      }
      else if (c == '0' && (At(i + 1) == 'x' || At(i + 1) == 'X'))
      {
        for (i += 2; Uri.IsHexDigit(At(i)); ) i++;
        r.Add(new Token('x', s.Substring(start + 2, i - start - 2)));
      }
      else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(i + 1))))
      {
        while (char.IsDigit(At(i)) || At(i) == '.') i++;
        if ((At(i) == 'e' || At(i) == 'E') && (char.IsDigit(At(i + 1)) || ("+-".Contains(At(i + 1)) && char.IsDigit(At(i + 2)))))
          for (i += 2; char.IsDigit(At(i)); ) i++;
        r.Add(new Token('n', s.Substring(start, i - start)));
      }
      else if (c == '@' || c == '#' || c == '_' || char.IsLetter(c))
      {
        char kind = c != '@' ? 'w' : At(i + 1) == '@' ? 'v' : 'p';
        for (i += kind == 'v' ? 2 : 1; char.IsLetterOrDigit(At(i)) || "_#$@".Contains(At(i)); ) i++;
        r.Add(new Token(kind, s.Substring(start, i - start).TrimStart('@')));
      }
      else
      {
        string two = s.Substring(i, Math.Min(2, s.Length - i));
        bool pair = two == "<=" || two == ">=" || two == "<>" || two == "!=";
        r.Add(new Token('o', pair ? two : c.ToString()));
        i += pair ? 2 : 1;
      }
    }
    return r;
  }

  // Statements end at a semicolon or where a statement keyword begins the next one.
  static List<List<Token>> Split(List<Token> t)
  {
    var all = new List<List<Token>>();
    var cur = new List<Token>();
    for (int i = 0, depth = 0; i < t.Count; i++)
    {
      bool semicolon = depth == 0 && t[i].Is(";");
      if (cur.Count > 0 && (semicolon || (depth == 0 && t[i].K == 'w' && Starters.Contains(t[i].L) && !Continues(cur, t, i))))
      {
        all.Add(cur);
        cur = new List<Token>();
      }
      if (semicolon) continue;
      depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
      cur.Add(t[i]);
    }
    if (cur.Count > 0) all.Add(cur);
    return all;
  }

  static bool Continues(List<Token> cur, List<Token> t, int i)
  {
    string first = cur[0].L, word = t[i].L, prev = cur[^1].L;
    if (prev == "union" || prev == "all" || prev == "except" || prev == "intersect" || prev == "as" || prev == "(") return true;
    if (prev == "on") return word == "delete" || word == "update";
    if (word == "select" && first == "insert") return !cur.Any(x => x.Is("select") || x.Is("values"));
    if (word == "set" && first == "update") return !cur.Any(x => x.Is("set"));
    return first == "alter" && (word == "drop" || word == "set");
  }

  PgStatement Statement(List<Token> s)
  {
    string w0 = s[0].L, w1 = s.Count > 1 ? s[1].L : "";
    var st = new PgStatement { Kind = Kind.Ddl };
    switch (w0)
    {
      case "select":
        st.Kind = Kind.Query;
        st.Command = 0xC1;
        st.Sql = Expr(s, 0, s.Count);
        break;
      case "insert" when w1 == "bulk":
        st.Kind = Kind.BulkInsert;
        st.Name = Expr(s, 2, Find(s, 2, "("));
        break;
      case "insert":
      case "delete":
        // INSERT t(...) and DELETE t WHERE ...: PostgreSQL wants INTO and FROM.
        st.Kind = Kind.Modify;
        st.Command = w0 == "insert" ? (ushort)0xC3 : (ushort)0xC4;
        string word = w0 == "insert" ? "into" : "from";
        st.Sql = w1 == word ? Expr(s, 0, s.Count) : w0 + " " + word + " " + Expr(s, 1, s.Count);
        break;
      case "update":
        st.Kind = Kind.Modify;
        st.Command = 0xC5;
        st.Sql = Expr(s, 0, s.Count);
        break;
      case "create" when w1 == "database":
        st.Kind = Kind.CreateDatabase;
        st.Name = s[2].T;
        break;
      case "create" when w1 == "table":
        CreateTable(s, st);
        break;
      case "create" when s.FindIndex(x => x.Is("index")) is int ix && ix > 0 && s.Take(ix).All(x => x.K == 'w'):
        // CREATE [UNIQUE] [CLUSTERED] INDEX name ON table (columns): PostgreSQL has no clustered indexes.
        int open = Find(s, ix, "(");
        // Tokens after the closing parenthesis of the column list, such as INCLUDE, WHERE or WITH
        // options, are dropped, so such an index is built without them.
        st.Sql = "create " + (s.Take(ix).Any(x => x.Is("unique")) ? "unique " : "") + "index " + Atom(s[ix + 1]) + " on "
          + Expr(s, ix + 3, open) + " (" + Expr(s, open + 1, Match(s, open)) + ")";
        break;
      case "alter" when w1 == "table":
        AlterTable(s, st);
        break;
      case "create":
      case "alter":
      case "drop":
      case "truncate":
        st.Sql = Expr(s, 0, s.Count);
        break;
      case "use":
        st.Kind = Kind.Use;
        st.Name = s[1].T;
        break;
      case "set":
        st.Kind = Kind.Set;
        st.Name = w1;
        st.Value = string.Join(" ", s.Skip(2).Select(x => x.L));
        break;
      case "exec":
      case "execute":
        st.Kind = Kind.Exec;
        int k = 1;
        while (k < s.Count && (s[k].IsName || s[k].Is("."))) k++;
        st.Name = s.Take(k).Last(x => x.IsName).L;
        st.Value = s.Skip(k).FirstOrDefault(x => x.K == 's')?.T ?? "";
        break;
      default:
        // Statements SQL Server runs but that have no case here end with error 40000: DECLARE, IF,
        // WHILE, BEGIN, COMMIT, ROLLBACK, PRINT and RETURN among them, though Starters still
        // splits a batch at them.
        throw new TsqlException(40000, "The stand-in for SQL Server does not carry the statement '" + s[0].T.ToUpperInvariant() + "'.");
    }
    return st;
  }

  // ---- DDL: the original names and T-SQL types go into comments, read back for result sets and GetSchema ----

  void CreateTable(List<Token> s, PgStatement st)
  {
    int open = Find(s, 2, "(");
    if (open < 0) throw Syntax(s[^1]);
    string table = Expr(s, 2, open);
    st.After.Add("comment on table " + table + " is " + Literal(s[open - 1].T));
    st.Sql = "create table " + table + " (" + string.Join(", ", Definitions(s, open + 1, Match(s, open), table, st, "", "")) + ")";
  }

  // ALTER TABLE t ADD column type [, ...] and ALTER TABLE t DROP COLUMN c [, ...]; others as written.
  void AlterTable(List<Token> s, PgStatement st)
  {
    int k = 2;
    while (k < s.Count && (s[k].K == 'q' || s[k].Is(".") || (s[k].K == 'w' && !s[k].Is("add") && !s[k].Is("drop")))) k++;
    string table = Expr(s, 2, k), action;
    if (k < s.Count && s[k].Is("add"))
      action = string.Join(", ", Definitions(s, k + 1, s.Count, table, st, "add column ", "add "));
    else if (k + 1 < s.Count && s[k].Is("drop") && s[k + 1].Is("column"))
      action = string.Join(", ", Args(s, k + 2, s.Count).Select(x => "drop column " + Expr(s, x.a, x.b)));
    else
      action = Expr(s, k, s.Count);
    st.Sql = "alter table " + table + " " + action;
  }

  // Column definitions and table constraints, comma-separated between a and b.
  IEnumerable<string> Definitions(List<Token> s, int a, int b, string table, PgStatement st, string column, string constraint)
  {
    foreach (var (x, y) in Args(s, a, b))
    {
      if (IsConstraint(s[x])) { yield return constraint + Constraint(s, x, y); continue; }
      yield return column + Column(s, x, y, table, st, out string key);
      if (key != null) yield return constraint + key;
    }
  }

  static bool IsConstraint(Token t) => t.Is("constraint") || t.Is("primary") || t.Is("unique") || t.Is("foreign") || t.Is("check");

  // A table constraint without CLUSTERED, ASC/DESC, WITH (...) and ON [filegroup].
  string Constraint(List<Token> s, int a, int b)
  {
    var kept = new List<Token>();
    for (int i = a; i < b; i++)
    {
      if (s[i].Is("clustered") || s[i].Is("nonclustered") || s[i].Is("asc") || s[i].Is("desc")) continue;
      if (s[i].Is("with") && i + 1 < b && s[i + 1].Is("(")) { i = Match(s, i + 1); continue; }
      if (s[i].Is("on") && !(i + 1 < b && (s[i + 1].Is("delete") || s[i + 1].Is("update")))) break;
      kept.Add(s[i]);
    }
    return Expr(kept, 0, kept.Count);
  }

  // A column definition, its original name and T-SQL type kept in a comment. A key with a column
  // list written after the column without a comma comes back apart, as a table constraint.
  string Column(List<Token> s, int a, int b, string table, PgStatement st, out string constraint)
  {
    constraint = null;
    for (int i = a + 1; i < b; i++)
      if (IsConstraint(s[i]) && !s[i].Is("check") && Find(s, i, "(") is int open && open >= 0 && open < b
        && !s.Skip(i).Take(open - i).Any(x => x.Is("check") || x.Is("references")))
      {
        constraint = Constraint(s, i, b);
        b = i;
        break;
      }
    string column = Atom(s[a]);
    var (name, args, next) = TypeAt(s, a + 1);
    st.After.Add("comment on column " + table + "." + column + " is " + Literal(s[a].T + "|" + name + (args == null ? "" : "(" + args + ")")));
    var kept = s.Skip(next).Take(b - next).Where(x => !x.Is("clustered") && !x.Is("nonclustered")).ToList();
    return (column + " " + PgType(name, args) + " " + Expr(kept, 0, kept.Count)).TrimEnd();
  }

  // Reads a type name and its optional (arguments) at position i.
  static (string name, string args, int next) TypeAt(List<Token> s, int i)
  {
    if (i >= s.Count || !s[i].IsName) throw Syntax(s[Math.Min(i, s.Count - 1)]);
    if (i + 1 >= s.Count || !s[i + 1].Is("(")) return (s[i].L, null, i + 1);
    int close = Match(s, i + 1);
    return (s[i].L, string.Concat(s.Skip(i + 2).Take(close - i - 2).Select(x => x.L)), close + 1);
  }

  static string PgType(string name, string args) => name switch
  {
    "bit" or "tinyint" => "smallint",
    "float" => args != null && int.TryParse(args, out int n) && n <= 24 ? "real" : "double precision",
    "datetime" => "timestamp(3)",
    "smalldatetime" => "timestamp(0)",
    "char" or "nchar" => "char(" + (args ?? "1") + ")",
    "varchar" or "nvarchar" => args == "max" ? "text" : args == null ? "varchar" : "varchar(" + args + ")",
    "money" => "numeric(19,4)",
    "uniqueidentifier" => "uuid",
    "varbinary" or "binary" or "image" => "bytea",
    _ => args == null ? name : name + "(" + args + ")"
  };

  // ---- expressions ----

  // Rewrites tokens a..b-1: names fold to lower case, T-SQL functions become PostgreSQL ones.
  string Expr(List<Token> s, int a, int b)
  {
    var parts = new List<string>();
    for (int i = a; i < b; i++)
    {
      if (s[i].K == 'w' && i + 1 < b && s[i + 1].Is("("))
      {
        int close = Match(s, i + 1);
        string f = Function(s[i].L, s, i + 2, close);
        if (f != null) { parts.Add(f); i = close; continue; }
      }
      if (s[i].IsName && i + 2 < b && s[i + 1].Is(".") && s[i + 2].Is("."))
      {
        parts.Add("dbo");   // database..name: the default schema of the current database
        i++;
        continue;
      }
      parts.Add(Atom(s[i]));
    }
    var sb = new StringBuilder();
    for (int i = 0; i < parts.Count; i++)
    {
      if (i > 0 && parts[i] != "," && parts[i] != ")" && parts[i] != "." && parts[i - 1] != "(" && parts[i - 1] != ".") sb.Append(' ');
      sb.Append(parts[i]);
    }
    return sb.ToString();
  }

  string Atom(Token t)
  {
    switch (t.K)
    {
      case 'w': return t.L;
      case 'q': return "\"" + t.L.Replace("\"", "\"\"") + "\"";
      case 's': return Literal(t.T);
      case 'x':
        if (t.T.Length > 15) return "'\\x" + t.T + "'::bytea";
        return t.T.Length == 0 ? "0" : long.Parse(t.T, NumberStyles.HexNumber, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
      case 'p':
        if (!_params.Contains(t.L)) _params.Add(t.L);
        return "$" + (_params.IndexOf(t.L) + 1).ToString(CultureInfo.InvariantCulture);
      case 'v':
        // @@TRANCOUNT is always 0 here, however many transactions are open, where SQL Server
        // counts them; every other @@ variable fails.
        if (t.L == "trancount") return "0";
        throw new TsqlException(40000, "The stand-in for SQL Server does not carry @@" + t.T + ".");
      default:
        return t.T == "^" ? "#" : t.T;
    }
  }

  public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

  string Function(string name, List<Token> s, int a, int close)
  {
    var args = Args(s, a, close);
    string Arg(int i) => i < args.Count ? Expr(s, args[i].a, args[i].b) : throw Syntax(s[close]);
    switch (name)
    {
      case "dateadd":
        string unit = Unit(s[args[0].a]);
        string step = unit == "quarter" ? "3 months" : unit == "week" ? "7 days" : unit == "doy" || unit == "dow" ? "1 day" : "1 " + unit;
        return "(" + Arg(2) + " + (" + Arg(1) + ") * interval '" + step + "')";
      case "datepart":
        return DatePart(Unit(s[args[0].a]), Arg(1));
      case "year":
      case "month":
      case "day":
        return DatePart(name, Arg(0));
      case "isnull":
        return "coalesce(" + Arg(0) + ", " + Arg(1) + ")";
      case "str":
        return "tsql.str(" + string.Join(", ", args.Select((x, i) => Arg(i))) + ")";
      case "getdate":
        return "localtimestamp(3)";
      case "count":
        return "cast(count(" + Expr(s, a, close) + ") as int)";
      case "cast":
        int asAt = -1;
        for (int i = a, depth = 0; i < close; i++)
        {
          depth += s[i].Is("(") ? 1 : s[i].Is(")") ? -1 : 0;
          if (depth == 0 && s[i].Is("as")) asAt = i;
        }
        if (asAt < 0) throw Syntax(s[close]);
        var (type, typeArgs, _) = TypeAt(s, asAt + 1);
        // CAST(STR(n) AS datetime): a string of four digits is 1 January of that year.
        if (type == "datetime" && s[a].Is("str") && s[a + 1].Is("(") && Match(s, a + 1) == asAt - 1 && Args(s, a + 2, asAt - 1).Count == 1)
          return "make_timestamp((" + Expr(s, a + 2, asAt - 1) + ")::int, 1, 1, 0, 0, 0)";
        string value = Expr(s, a, asAt);
        if (type == "datetime" || type == "smalldatetime") return "tsql.todatetime(" + value + ")";
        return type == "bit" ? "tsql.tobit(" + value + ")" : "cast(" + value + " as " + PgType(type, typeArgs) + ")";
      default:
        return null;
    }
  }

  static string Unit(Token t) =>
    Units.TryGetValue(t.L, out string u) ? u
    : Units.ContainsValue(t.L) ? t.L
    : t.L == "dayofyear" ? "doy" : t.L == "weekday" ? "dow"
    : throw new TsqlException(155, "'" + t.T + "' is not a recognized datepart option.");

  /// <summary>
  /// The week unit goes to PostgreSQL's ISO week, which SQL Server's week datepart does not follow,
  /// and dow always counts Sunday as 1 because SET DATEFIRST has no effect here.
  /// </summary>
  static string DatePart(string unit, string x) => unit switch
  {
    "millisecond" => "(floor(date_part('milliseconds', " + x + "))::int % 1000)",
    "second" => "(floor(date_part('second', " + x + "))::int)",
    "dow" => "(date_part('dow', " + x + ")::int + 1)",
    _ => "(date_part('" + unit + "', " + x + ")::int)"
  };

  // ---- helpers ----

  static int Find(List<Token> s, int from, string text)
  {
    for (int i = from; i < s.Count; i++) if (s[i].Is(text)) return i;
    return -1;
  }

  static int Match(List<Token> s, int open)
  {
    for (int i = open, depth = 0; i < s.Count; i++)
    {
      depth += s[i].Is("(") ? 1 : s[i].Is(")") ? -1 : 0;
      if (depth == 0) return i;
    }
    throw new TsqlException(102, "Incorrect syntax near '('.");
  }

  // Ranges of the comma-separated items between a and b at the top level.
  static List<(int a, int b)> Args(List<Token> s, int a, int b)
  {
    var r = new List<(int, int)>();
    int start = a;
    for (int i = a, depth = 0; i < b; i++)
    {
      depth += s[i].Is("(") ? 1 : s[i].Is(")") ? -1 : 0;
      if (depth == 0 && s[i].Is(",")) { r.Add((start, i)); start = i + 1; }
    }
    if (b > start) r.Add((start, b));
    return r;
  }

  static TsqlException Syntax(Token t) => new TsqlException(102, "Incorrect syntax near '" + t.T + "'.");
}
