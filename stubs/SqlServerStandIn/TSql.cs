// Stand-in for Microsoft SQL Server: rewrites the T-SQL forms that the project's statements use and SQLite
// lacks (TOP n, CONVERT, CAST, DATEADD, ISNULL, '+' joining strings, @@identity, @@rowcount, dbo.,
// [names], IDENTITY and (max) in the schema, GO) and expands the schema's inline table-valued functions.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public enum K { Word, Ident, Str, Num, Param, Global, Op }

public record Tok(K Kind, string Text)
{
    public bool Is(string word) => (Kind == K.Word || Kind == K.Op) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public override string ToString() => Text;
}

public class Routine
{
    public string Name;
    public bool IsFunction;
    public List<string> Params = new();
    public List<Tok> Body = new();
}

public static class TSql
{
    static readonly string[] MultiOps = { "<>", ">=", "<=", "!=", "||" };
    static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}$");

    public static List<Tok> Lex(string s)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
            if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
            {
                if (c != '\'') i++;
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        break;
                    }
                    sb.Append(s[i++]);
                }
                i++;
                toks.Add(new Tok(K.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                int e = s.IndexOf(close, i + 1);
                toks.Add(new Tok(K.Ident, s.Substring(i + 1, e - i - 1)));
                i = e + 1;
                continue;
            }
            if (c == '@')
            {
                int st = i;
                i++;
                bool global = i < s.Length && s[i] == '@';
                if (global) i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                toks.Add(new Tok(global ? K.Global : K.Param, s.Substring(st, i - st)));
                continue;
            }
            if (char.IsDigit(c))
            {
                int st = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                toks.Add(new Tok(K.Num, s.Substring(st, i - st)));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#')
            {
                int st = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                toks.Add(new Tok(K.Word, s.Substring(st, i - st)));
                continue;
            }
            string op = MultiOps.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, 2) == 0) ?? c.ToString();
            toks.Add(new Tok(K.Op, op));
            i += op.Length;
        }
        return toks;
    }

    public static IEnumerable<string> SplitGo(string script) =>
        Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim() != "");

    public static string Join(IEnumerable<Tok> toks) => string.Join(" ", toks.Select(Render));

    static string Render(Tok t) => t.Kind switch
    {
        K.Str => "'" + t.Text.Replace("'", "''") + "'",
        K.Ident => "\"" + t.Text + "\"",
        _ => t.Text
    };

    public static List<List<Tok>> SplitStatements(List<Tok> toks)
    {
        var list = new List<List<Tok>> { new() };
        int depth = 0;
        foreach (var t in toks)
        {
            if (t.Is("(")) depth++;
            if (t.Is(")")) depth--;
            if (t.Is(";") && depth == 0) { list.Add(new()); continue; }
            list[^1].Add(t);
        }
        return list.Where(l => l.Count > 0).ToList();
    }

    // A CREATE FUNCTION or CREATE PROCEDURE batch of the schema script, kept to expand or run later.
    public static Routine ParseRoutine(List<Tok> t)
    {
        if (t.Count < 3 || !t[0].Is("CREATE") || !(t[1].Is("FUNCTION") || t[1].Is("PROCEDURE") || t[1].Is("PROC"))) return null;
        var r = new Routine { IsFunction = t[1].Is("FUNCTION") };
        int i = 2;
        if (t[i].Is("dbo") && t[i + 1].Is(".")) i += 2;
        r.Name = t[i].Text;
        int asAt = i + 1, depth = 0;
        for (; asAt < t.Count; asAt++)
        {
            if (t[asAt].Is("(")) depth++;
            if (t[asAt].Is(")")) depth--;
            if (t[asAt].Kind == K.Param) r.Params.Add(t[asAt].Text.ToLowerInvariant());
            if (depth == 0 && t[asAt].Is("AS")) break;
        }
        var body = t.Skip(asAt + 1).ToList();
        if (r.IsFunction)
        {
            if (body[0].Is("RETURN")) body.RemoveAt(0);
            if (body[0].Is("(") && body[^1].Is(")")) body = body.Skip(1).Take(body.Count - 2).ToList();
        }
        else if (body.Count > 0 && body[0].Is("BEGIN") && body[^1].Is("END"))
            body = body.Skip(1).Take(body.Count - 2).ToList();
        r.Body = body;
        return r;
    }

    public static List<string> Translate(string sql, IDictionary<string, Routine> functions)
    {
        var result = new List<string>();
        foreach (var st in SplitStatements(Lex(sql)))
        {
            // SET NOCOUNT statements are dropped here rather than obeyed, so row counts are still
            // reported after each statement, where in SQL Server SET NOCOUNT ON stops them.
            if (st[0].Is("SET") && st.Count > 1 && st[1].Is("NOCOUNT")) continue;
            var toks = st[0].Is("CREATE") && st[1].Is("TABLE") ? CreateTable(st) : st;
            result.Add(Join(Rewrite(toks, functions)));
        }
        return result;
    }

    static int Close(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            if (t[i].Is(")") && --depth == 0) return i;
        }
        return t.Count - 1;
    }

    static List<List<Tok>> TopLevel(List<Tok> t, string sep)
    {
        var parts = new List<List<Tok>> { new() };
        int depth = 0;
        foreach (var x in t)
        {
            if (x.Is("(")) depth++;
            if (x.Is(")")) depth--;
            if (depth == 0 && x.Is(sep)) { parts.Add(new()); continue; }
            parts[^1].Add(x);
        }
        return parts;
    }

    static List<Tok> CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.Is("("));
        var head = t.Take(open).Where(x => !x.Is("dbo") && !x.Is(".")).ToList();
        var defs = TopLevel(t.GetRange(open + 1, Close(t, open) - open - 1), ",");
        var output = new List<Tok>(head) { new(K.Op, "(") };
        foreach (var d in defs)
        {
            if (output.Count > head.Count + 1) output.Add(new Tok(K.Op, ","));
            var def = d.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
            if (def.Any(x => x.Is("IDENTITY")))
            {
                output.AddRange(Lex(def[0].Text + " INTEGER PRIMARY KEY AUTOINCREMENT"));
                continue;
            }
            for (int i = def.Count - 3; i >= 0; i--)
                if (def[i].Is("(") && def[i + 1].Is("MAX") && def[i + 2].Is(")")) def.RemoveRange(i, 3);
            if (def.Count > 1 && Regex.IsMatch(def[1].Text, "^N?(VAR)?CHAR$|^N?TEXT$", RegexOptions.IgnoreCase))
                def.InsertRange(def.Count > 2 && def[2].Is("(") ? 5 : 2, Lex("COLLATE NOCASE"));
            output.AddRange(def);
        }
        output.Add(new Tok(K.Op, ")"));
        return output;
    }

    static List<Tok> Rewrite(List<Tok> src, IDictionary<string, Routine> functions)
    {
        var t = new List<Tok>(src);
        var o = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            bool call = i + 1 < t.Count && t[i + 1].Is("(");
            if ((x.Is("dbo") || x.Kind == K.Ident && x.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && i + 1 < t.Count && t[i + 1].Is(".")) { i++; continue; }
            switch (x.Kind)
            {
                case K.Str when x.Text.Equals("true", StringComparison.OrdinalIgnoreCase): o.Add(new Tok(K.Num, "1")); continue;
                case K.Str when x.Text.Equals("false", StringComparison.OrdinalIgnoreCase): o.Add(new Tok(K.Num, "0")); continue;
                case K.Str when IsoDate.IsMatch(x.Text): o.Add(new Tok(K.Str, x.Text + " 00:00:00.000")); continue;
                case K.Global when x.Text.Equals("@@identity", StringComparison.OrdinalIgnoreCase): o.AddRange(Lex("last_insert_rowid()")); continue;
                case K.Global when x.Text.Equals("@@rowcount", StringComparison.OrdinalIgnoreCase): o.AddRange(Lex("changes()")); continue;
                case K.Param: o.Add(new Tok(K.Param, x.Text.ToLowerInvariant())); continue;
            }
            if (x.Is("ISNULL") && call) { o.Add(new Tok(K.Word, "IFNULL")); continue; }
            if (x.Is("CONVERT") && call)
            {
                int end = Close(t, i + 1);
                var args = TopLevel(t.GetRange(i + 2, end - i - 2), ",");
                o.AddRange(Lex("tsql_convert("));
                o.Add(new Tok(K.Str, Join(args[0])));
                foreach (var a in args.Skip(1)) { o.Add(new Tok(K.Op, ",")); o.AddRange(Rewrite(a, functions)); }
                o.Add(new Tok(K.Op, ")"));
                i = end;
                continue;
            }
            if (x.Is("CAST") && call)
            {
                int end = Close(t, i + 1);
                var inner = t.GetRange(i + 2, end - i - 2);
                var parts = TopLevel(inner, "AS");
                o.AddRange(Lex("tsql_cast("));
                o.AddRange(Rewrite(parts[0], functions));
                o.Add(new Tok(K.Op, ","));
                o.Add(new Tok(K.Str, Join(parts[1])));
                o.Add(new Tok(K.Op, ")"));
                i = end;
                continue;
            }
            if ((x.Is("DATEADD") || x.Is("DATEDIFF")) && call)
            {
                o.AddRange(Lex("tsql_" + x.Text.ToLowerInvariant() + "("));
                o.Add(new Tok(K.Str, t[i + 2].Text));
                i += 2;
                continue;
            }
            if (x.Is("TOP") && i + 1 < t.Count)
            {
                bool paren = t[i + 1].Is("(");
                var n = t[paren ? i + 2 : i + 1];
                t.RemoveRange(i, paren ? 4 : 2);
                int depth = 0, end = i;
                for (; end < t.Count; end++)
                {
                    if (t[end].Is("(")) depth++;
                    if (t[end].Is(")") && --depth < 0) break;
                }
                t.InsertRange(end, new[] { new Tok(K.Word, "LIMIT"), n });
                i--;
                continue;
            }
            if (x.Is("+") && ((o.Count > 0 && o[^1].Kind == K.Str) || (i + 1 < t.Count && t[i + 1].Kind == K.Str)))
            {
                o.Add(new Tok(K.Op, "||"));
                continue;
            }
            if (x.Kind == K.Word && call && functions.TryGetValue(x.Text, out var f) && f.IsFunction)
            {
                int end = Close(t, i + 1);
                var args = TopLevel(t.GetRange(i + 2, end - i - 2), ",");
                var body = new List<Tok>();
                foreach (var b in f.Body)
                {
                    int p = b.Kind == K.Param ? f.Params.IndexOf(b.Text.ToLowerInvariant()) : -1;
                    if (p < 0) { body.Add(b); continue; }
                    body.Add(new Tok(K.Op, "("));
                    body.AddRange(args[p]);
                    body.Add(new Tok(K.Op, ")"));
                }
                o.Add(new Tok(K.Op, "("));
                o.AddRange(Rewrite(body, functions));
                o.Add(new Tok(K.Op, ")"));
                i = end;
                continue;
            }
            o.Add(x);
        }
        return o;
    }

    // ---- the T-SQL functions that SQLite lacks, registered on each connection ----

    public const string StoreFormat = "yyyy-MM-dd HH:mm:ss.fff";
    public static readonly Regex StoredDate = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d{1,3})?)?$");
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Store(DateTime d) => d.ToString(StoreFormat, Inv);

    public static DateTime? ToDate(object v, int style = 0)
    {
        switch (v)
        {
            case null: return null;
            case DateTime d: return d;
            case long l: return new DateTime(1900, 1, 1).AddDays(l);
            case double f: return new DateTime(1900, 1, 1).AddDays(f);
            case string s:
                s = s.Trim();
                if (DateTime.TryParseExact(s, new[] { StoreFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.ff", "yyyy-MM-dd HH:mm:ss.f", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff" }, Inv, DateTimeStyles.None, out var iso)) return iso;
                bool dmy = style == 103 || style == 104 || style == 105;
                var m = Regex.Match(s, @"^(\d{1,2})[/.-](\d{1,2})[/.-](\d{4})(.*)$");
                if (m.Success)
                {
                    int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), y = int.Parse(m.Groups[3].Value);
                    var day = dmy ? new DateTime(y, b, a) : new DateTime(y, a, b);
                    return m.Groups[4].Value.Trim() == "" ? day : day + DateTime.Parse(m.Groups[4].Value, Inv).TimeOfDay;
                }
                if (double.TryParse(s, NumberStyles.Float, Inv, out var n)) return new DateTime(1900, 1, 1).AddDays(n);
                return DateTime.Parse(s, Inv);
            default: return Convert.ToDateTime(v, Inv);
        }
    }

    static string BaseType(string type) => Regex.Replace(type, @"\s*\(.*$", "").Trim().ToUpperInvariant();

    public static object Cast(object v, string type)
    {
        if (v == null) return null;
        switch (BaseType(type))
        {
            case "DATETIME": case "DATE": case "SMALLDATETIME": case "DATETIME2":
                return Store(ToDate(v).Value);
            case "INT": case "BIGINT": case "SMALLINT": case "TINYINT":
                switch (v)
                {
                    case long l: return l;
                    case double d: return (long)Math.Truncate(d);
                    case string s when StoredDate.IsMatch(s.Trim()):
                        return (long)Math.Round((ToDate(s).Value - new DateTime(1900, 1, 1)).TotalDays, MidpointRounding.AwayFromZero);
                    case string s when s.Trim() == "": return 0L; // SQL Server casts an empty string to 0
                    case string s: return (long)Math.Truncate(double.Parse(s, Inv));
                    default: return Convert.ToInt64(v, Inv);
                }
            // DECIMAL, NUMERIC and MONEY become a double here, where SQL Server keeps an exact
            // fixed-point value.
            case "FLOAT": case "REAL": case "DECIMAL": case "NUMERIC": case "MONEY":
                return v is string fs ? double.Parse(fs, Inv) : Convert.ToDouble(v, Inv);
            case "BIT":
                // Any string other than "true" or "1" gives 0 here, where SQL Server gives 0 only
                // for "false" or a zero value and raises a conversion error for other text such as
                // "abc".
                return v is string bs ? (bs.Equals("true", StringComparison.OrdinalIgnoreCase) || bs == "1" ? 1L : 0L) : Convert.ToDouble(v, Inv) != 0 ? 1L : 0L;
            default:
                return v is double dd ? dd.ToString(Inv) : v is byte[] ? v : Convert.ToString(v, Inv);
        }
    }

    public static object ConvertTo(string type, object v, long style)
    {
        if (v == null) return null;
        string bt = BaseType(type);
        if (bt.StartsWith("DATE") || bt == "SMALLDATETIME") return Store(ToDate(v, (int)style).Value);
        if (!bt.Contains("CHAR")) return Cast(v, type);
        if (v is string s)
        {
            // a date in the default month/day/year order, split by '/', '.' or '-', becomes the date it names,
            // as SQL Server reads it where it meets a datetime column
            if (Regex.IsMatch(s.Trim(), @"^\d{1,2}([/.-])\d{1,2}\1\d{4}$")) return Store(ToDate(s).Value);
            if (!StoredDate.IsMatch(s.Trim())) return s;
            var d = ToDate(s).Value;
            string f = style switch
            {
                101 => "MM/dd/yyyy", 102 => "yyyy.MM.dd", 103 => "dd/MM/yyyy", 104 => "dd.MM.yyyy", 105 => "dd-MM-yyyy",
                106 => "dd MMM yyyy", 107 => "MMM dd, yyyy", 110 => "MM-dd-yyyy", 111 => "yyyy/MM/dd", 112 => "yyyyMMdd",
                120 => "yyyy-MM-dd HH:mm:ss", 121 => StoreFormat, 126 => "yyyy-MM-ddTHH:mm:ss.fff", _ => "MMM d yyyy h:mmtt"
            };
            return d.ToString(f, Inv);
        }
        return Cast(v, type);
    }

    public static string DateAdd(string part, long n, object date)
    {
        var d = ToDate(date);
        if (d == null) return null;
        // Quarter, millisecond and any other part not listed fall to adding days here, where SQL
        // Server adds three months per quarter or milliseconds; for example DATEADD(quarter, 1, d)
        // gives d plus one day.
        return Store(part.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => d.Value.AddYears((int)n),
            "month" or "mm" or "m" => d.Value.AddMonths((int)n),
            "week" or "wk" or "ww" => d.Value.AddDays(7 * n),
            "hour" or "hh" => d.Value.AddHours(n),
            "minute" or "mi" or "n" => d.Value.AddMinutes(n),
            "second" or "ss" or "s" => d.Value.AddSeconds(n),
            _ => d.Value.AddDays(n)
        });
    }

    public static long? DateDiff(string part, object a, object b)
    {
        var x = ToDate(a);
        var y = ToDate(b);
        if (x == null || y == null) return null;
        // Hours, minutes and seconds count whole elapsed units here, where SQL Server counts the
        // unit boundaries crossed: from 10:59 to 11:01 this gives 0 hours and SQL Server gives 1.
        // Week and quarter fall to the day count, which SQL Server does not use for them.
        return part.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => y.Value.Year - x.Value.Year,
            "month" or "mm" or "m" => (y.Value.Year - x.Value.Year) * 12 + y.Value.Month - x.Value.Month,
            "hour" or "hh" => (long)(y.Value - x.Value).TotalHours,
            "minute" or "mi" or "n" => (long)(y.Value - x.Value).TotalMinutes,
            "second" or "ss" or "s" => (long)(y.Value - x.Value).TotalSeconds,
            _ => (long)(y.Value.Date - x.Value.Date).TotalDays
        };
    }
}
