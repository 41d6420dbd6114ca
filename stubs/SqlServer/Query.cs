// Stand-in for SQL Server: SELECT, expressions and the catalog views the library reads.
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

/// <summary>The columns of one table source in a FROM, and where they start in a joined row.</summary>
sealed record Binding(string Alias, string Name, List<ResultColumn> Columns, int Offset);

/// <summary>One row while expressions are evaluated; Group holds the rows an aggregate sees.</summary>
sealed class Row
{
    public Scope Scope;
    public List<Binding> Bindings;
    public object[] Values;
    public List<object[]> Group;
    public Row(Scope scope, List<Binding> bindings = null, object[] values = null)
    { Scope = scope; Bindings = bindings ?? new List<Binding>(); Values = values ?? Array.Empty<object>(); }
}

sealed partial class Engine
{
    static List<ResultColumn> TableColumns(Table t) => t.Columns.Select(c =>
        new ResultColumn(c.Name, c.Type, c.Nullable) { Identity = c.Identity, Updatable = true }).ToList();

    void Select(SelectStatement s, Scope scope, Reply reply)
    {
        var spec = s.QueryExpression as QuerySpecification;
        if (spec != null && spec.SelectElements.All(e => e is SelectSetVariable))
        {
            Query(s.QueryExpression, scope, assign: true);
            return;
        }
        reply.Result(Query(s.QueryExpression, scope), ses.FmtOnly);
    }

    ResultSet Query(QueryExpression q, Scope scope, bool assign = false)
    {
        if (q is QueryParenthesisExpression p) return Query(p.QueryExpression, scope, assign);
        // Only a single query specification, optionally in parentheses, runs here. UNION, EXCEPT
        // and INTERSECT raise error 102, whereas SQL Server runs them.
        if (q is not QuerySpecification spec) throw new SqlError(102, "Incorrect syntax near 'UNION': the stand-in does not run this query.");

        var (bindings, rows) = From(spec.FromClause, scope);
        if (spec.WhereClause != null)
            rows = rows.Where(r => Test(spec.WhereClause.SearchCondition, new Row(scope, bindings, r)) == true).ToList();

        var result = new ResultSet();
        var exprs = new List<ScalarExpression>();
        foreach (var e in spec.SelectElements)
        {
            switch (e)
            {
                case SelectStarExpression star:
                    string qualifier = star.Qualifier?.Identifiers.Last().Value;
                    foreach (var b in bindings.Where(b => qualifier == null || b.Alias.Equals(qualifier, StringComparison.OrdinalIgnoreCase) || b.Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase)))
                        for (int i = 0; i < b.Columns.Count; i++)
                        {
                            var c = b.Columns[i];
                            result.Columns.Add(new ResultColumn(c.Name, c.Type, c.Nullable) { Identity = c.Identity, Updatable = c.Updatable });
                            exprs.Add(new ColumnReferenceExpression { MultiPartIdentifier = Identifiers(b.Alias, c.Name) });
                        }
                    break;
                case SelectScalarExpression sc:
                {
                    var (type, nullable, source) = Describe(sc.Expression, new Row(scope, bindings));
                    string name = sc.ColumnName?.Value ?? (sc.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "";
                    result.Columns.Add(new ResultColumn(name, type, nullable) { Identity = source?.Identity ?? false, Updatable = source?.Updatable ?? false });
                    exprs.Add(sc.Expression);
                    break;
                }
                case SelectSetVariable sv:
                    exprs.Add(sv.Expression);
                    result.Columns.Add(new ResultColumn(sv.Variable.Name, SqlType.Int));
                    break;
            }
        }

        // GROUP BY, HAVING and DISTINCT are never read. Any aggregate folds all filtered rows into
        // one row and takes plain columns from the first row, whereas SQL Server groups the rows
        // and rejects ungrouped columns with error 8120.
        bool aggregate = exprs.Any(IsAggregate);
        List<(object[] source, object[] values)> projected;
        if (aggregate)
        {
            var ctx = new Row(scope, bindings, rows.FirstOrDefault() ?? new object[bindings.Sum(b => b.Columns.Count)]) { Group = rows };
            projected = new() { (ctx.Values, exprs.Select(x => Eval(x, ctx)).ToArray()) };
        }
        else
            projected = rows.Select(r => (r, exprs.Select(x => Eval(x, new Row(scope, bindings, r))).ToArray())).ToList();

        if (spec.OrderByClause != null)
        {
            IOrderedEnumerable<(object[] source, object[] values)> ordered = null;
            foreach (var o in spec.OrderByClause.OrderByElements)
            {
                Func<(object[] source, object[] values), object> key = p => OrderKey(o.Expression, p.source, p.values, result, bindings, scope);
                var cmp = Comparer<object>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : SqlType.Compare(a, b));
                bool desc = o.SortOrder == SortOrder.Descending;
                ordered = ordered == null ? (desc ? projected.OrderByDescending(key, cmp) : projected.OrderBy(key, cmp))
                                          : (desc ? ordered.ThenByDescending(key, cmp) : ordered.ThenBy(key, cmp));
            }
            projected = ordered.ToList();
        }
        // TOP is taken as a plain row count and its PERCENT and WITH TIES options are ignored,
        // unlike SQL Server.
        if (spec.TopRowFilter != null)
            projected = projected.Take(Convert.ToInt32(Eval(spec.TopRowFilter.Expression, new Row(scope)))).ToList();

        if (assign)
        {
            var last = projected.LastOrDefault();
            if (last.values != null)
                for (int i = 0; i < exprs.Count; i++)
                {
                    var v = Var(scope, ((SelectSetVariable)spec.SelectElements[i]).Variable.Name);
                    v.Value = v.Type.Convert(last.values[i]);
                }
            return result;
        }
        result.Rows = projected.Select(p => p.values).ToList();
        return result;
    }

    object OrderKey(ScalarExpression e, object[] source, object[] values, ResultSet result, List<Binding> bindings, Scope scope)
    {
        if (e is IntegerLiteral l) return values[int.Parse(l.Value) - 1];
        if (e is ColumnReferenceExpression c && c.MultiPartIdentifier.Count == 1)
        {
            int i = result.Columns.FindIndex(x => x.Name.Equals(c.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && !bindings.Any(b => b.Columns.Any(x => x.Name.Equals(c.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase)))) return values[i];
        }
        return Eval(e, new Row(scope, bindings, source));
    }

    static MultiPartIdentifier Identifiers(params string[] parts)
    {
        var m = new MultiPartIdentifier();
        foreach (var p in parts) m.Identifiers.Add(new Identifier { Value = p });
        return m;
    }

    static bool IsAggregate(ScalarExpression e) => e switch
    {
        FunctionCall f => f.FunctionName.Value.ToUpperInvariant() is "COUNT" or "COUNT_BIG" or "SUM" or "MIN" or "MAX" or "AVG" || f.Parameters.Any(IsAggregate),
        ConvertCall c => IsAggregate(c.Parameter),
        CastCall c => IsAggregate(c.Parameter),
        BinaryExpression b => IsAggregate(b.FirstExpression) || IsAggregate(b.SecondExpression),
        ParenthesisExpression p => IsAggregate(p.Expression),
        _ => false
    };

    // ---------------------------------------------------------------- FROM

    (List<Binding>, List<object[]>) From(FromClause from, Scope scope)
    {
        var bindings = new List<Binding>();
        var rows = new List<object[]> { Array.Empty<object>() };
        if (from == null) return (bindings, rows);
        foreach (var tr in from.TableReferences)
        {
            var (b, r) = Source(tr, scope, bindings.Sum(x => x.Columns.Count));
            rows = rows.SelectMany(left => r.Select(right => left.Concat(right).ToArray())).ToList();
            bindings.AddRange(b);
        }
        return (bindings, rows);
    }

    (List<Binding>, List<object[]>) Source(TableReference tr, Scope scope, int offset)
    {
        switch (tr)
        {
            case NamedTableReference n:
            {
                var name = n.SchemaObject;
                string schema = name.SchemaIdentifier?.Value;
                string alias = n.Alias?.Value ?? name.BaseIdentifier.Value;
                var rs = schema != null && (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    ? SystemView(name.BaseIdentifier.Value, name.DatabaseIdentifier?.Value)
                    : null;
                if (rs != null) return (new() { new Binding(alias, name.BaseIdentifier.Value, rs.Columns, offset) }, rs.Rows);
                var (_, t) = Table(name);
                return (new() { new Binding(alias, t.Name, TableColumns(t), offset) }, t.Rows.ToList());
            }
            case SchemaObjectFunctionTableReference f:
            {
                var args = f.Parameters.Select(p => Eval(p, new Row(scope))).ToList();
                var rs = TableFunction(f.SchemaObject.BaseIdentifier.Value, args);
                return (new() { new Binding(f.Alias?.Value ?? f.SchemaObject.BaseIdentifier.Value, f.SchemaObject.BaseIdentifier.Value, rs.Columns, offset) }, rs.Rows);
            }
            // Only LEFT OUTER adds unmatched rows. RIGHT and FULL OUTER joins return only the
            // matched rows here, whereas SQL Server also keeps the unmatched right rows.
            case QualifiedJoin j:
            {
                var (lb, lr) = Source(j.FirstTableReference, scope, offset);
                var (rb, rr) = Source(j.SecondTableReference, scope, offset + lb.Sum(b => b.Columns.Count));
                var all = lb.Concat(rb).ToList();
                int rightWidth = rb.Sum(b => b.Columns.Count);
                var rows = new List<object[]>();
                foreach (var l in lr)
                {
                    bool matched = false;
                    foreach (var r in rr)
                    {
                        var row = l.Concat(r).ToArray();
                        if (Test(j.SearchCondition, new Row(scope, all, Pad(row, offset))) == true) { rows.Add(row); matched = true; }
                    }
                    if (!matched && j.QualifiedJoinType == QualifiedJoinType.LeftOuter) rows.Add(l.Concat(new object[rightWidth]).ToArray());
                }
                return (all, rows);
            }
            default:
                throw new SqlError(102, $"Incorrect syntax near '{tr.GetType().Name}': the stand-in does not read this source.");
        }
    }

    /// <summary>A joined row seen from the start of the FROM: the columns left of offset are empty here.</summary>
    static object[] Pad(object[] row, int offset) => offset == 0 ? row : new object[offset].Concat(row).ToArray();

    // ---------------------------------------------------------------- expressions

    (Binding, int) Resolve(ColumnReferenceExpression c, Row ctx)
    {
        var ids = c.MultiPartIdentifier.Identifiers;
        string column = ids.Last().Value;
        string qualifier = ids.Count > 1 ? ids[^2].Value : null;
        (Binding, int)? found = null;
        foreach (var b in ctx.Bindings)
        {
            if (qualifier != null && !b.Alias.Equals(qualifier, StringComparison.OrdinalIgnoreCase) && !b.Name.Equals(qualifier, StringComparison.OrdinalIgnoreCase)) continue;
            int i = b.Columns.FindIndex(x => x.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (i < 0) continue;
            if (found != null) throw new SqlError(209, $"Ambiguous column name '{column}'.");
            found = (b, i);
        }
        return found ?? throw new SqlError(207, $"Invalid column name '{column}'.");
    }

    /// <summary>The type, nullability and (for a plain column) the source column of an expression.</summary>
    (SqlType type, bool nullable, ResultColumn source) Describe(ScalarExpression e, Row ctx)
    {
        switch (e)
        {
            case ColumnReferenceExpression c when c.ColumnType == ColumnType.Wildcard: return (SqlType.Int, false, null);
            case ColumnReferenceExpression c:
            {
                var (b, i) = Resolve(c, ctx);
                var col = b.Columns[i];
                return (col.Type, col.Nullable, col);
            }
            case IntegerLiteral l: return (long.Parse(l.Value) is > int.MaxValue ? SqlType.BigInt : SqlType.Int, false, null);
            case NumericLiteral l: { var d = decimal.Parse(l.Value, System.Globalization.CultureInfo.InvariantCulture); return (SqlType.Of(d) is var t ? new SqlType("decimal", 0, (byte)Math.Max(t.Scale + 1, l.Value.Replace(".", "").TrimStart('-').Length), t.Scale) : null, false, null); }
            case RealLiteral: return (SqlType.Float, false, null);
            case StringLiteral s: return (s.IsNational ? SqlType.NVarChar(Math.Max(1, s.Value.Length)) : SqlType.VarChar(Math.Max(1, s.Value.Length)), false, null);
            case NullLiteral: return (SqlType.Int, true, null);
            case VariableReference v: return (Var(ctx.Scope, v.Name).Type, true, null);
            case GlobalVariableExpression g: return (g.Name.Equals("@@version", StringComparison.OrdinalIgnoreCase) ? SqlType.NVarChar(300) : SqlType.Int, false, null);
            case ConvertCall c: return (TypeOf(c.DataType), Describe(c.Parameter, ctx).nullable, null);
            case CastCall c: return (TypeOf(c.DataType), Describe(c.Parameter, ctx).nullable, null);
            case ParenthesisExpression p: return Describe(p.Expression, ctx);
            case UnaryExpression u: return Describe(u.Expression, ctx) with { source = null };
            case BinaryExpression b:
            {
                var l = Describe(b.FirstExpression, ctx); var r = Describe(b.SecondExpression, ctx);
                if (b.BinaryExpressionType == BinaryExpressionType.Add && (l.type.IsString || r.type.IsString))
                {
                    bool unicode = l.type.IsUnicode || r.type.IsUnicode;
                    int size = l.type.Size < 0 || r.type.Size < 0 ? -1 : Math.Min(unicode ? 4000 : 8000, Math.Max(1, l.type.Size) + Math.Max(1, r.type.Size));
                    return (new SqlType(unicode ? "nvarchar" : "varchar", size), l.nullable || r.nullable, null);
                }
                return (l.type.Precedence >= r.type.Precedence ? l.type : r.type, l.nullable || r.nullable, null);
            }
            case SearchedCaseExpression sc:
                return Highest(sc.WhenClauses.Select(w => w.ThenExpression).Append(sc.ElseExpression).Where(x => x != null).Select(x => Describe(x, ctx)), sc.ElseExpression == null);
            case SimpleCaseExpression sc:
                return Highest(sc.WhenClauses.Select(w => w.ThenExpression).Append(sc.ElseExpression).Where(x => x != null).Select(x => Describe(x, ctx)), sc.ElseExpression == null);
            case CoalesceExpression ce:
            {
                var parts = ce.Expressions.Select(x => Describe(x, ctx)).ToList();
                var h = Highest(parts, false);
                return (h.type, parts.All(p => p.nullable), null);
            }
            case FunctionCall f:
            {
                string name = f.FunctionName.Value.ToUpperInvariant();
                var args = f.Parameters;
                switch (name)
                {
                    case "COUNT": return (SqlType.Int, false, null);
                    case "COUNT_BIG": return (SqlType.BigInt, false, null);
                    case "SUM": case "MIN": case "MAX": case "AVG": return (Describe(args[0], ctx).type, true, null);
                    case "ISNULL": { var a = Describe(args[0], ctx); return (a.type, Describe(args[1], ctx).nullable, null); }
                    case "SUBSTRING":
                    {
                        var a = Describe(args[0], ctx);
                        var t = a.type.IsString ? new SqlType(a.type.IsUnicode ? "nvarchar" : "varchar", args[2] is IntegerLiteral n ? int.Parse(n.Value) : a.type.Size) : SqlType.VarChar(8000);
                        return (t, a.nullable, null);
                    }
                    case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": return (Describe(args[0], ctx).type, Describe(args[0], ctx).nullable, null);
                    case "LEN": case "DATALENGTH": case "OBJECT_ID": case "HAS_PERMS_BY_NAME": case "DB_ID": case "ABS": return (SqlType.Int, true, null);
                    case "OBJECT_NAME": case "OBJECT_SCHEMA_NAME": case "DB_NAME": case "USER_NAME": case "SUSER_SNAME": case "SCHEMA_NAME": return (SqlType.NVarChar(128), true, null);
                    case "GETDATE": case "GETUTCDATE": return (SqlType.DateTime, false, null);
                    case "SYSDATETIME": return (new SqlType("datetime2", 0, 1, 7), false, null);
                    case "NEWID": return (SqlType.Guid, false, null);
                    case "TRY_CONVERT": case "TRY_CAST": return (SqlType.Int, true, null);
                }
                throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
            }
            case ScalarSubquery q:
            {
                var rs = Query(q.QueryExpression, ctx.Scope);
                return (rs.Columns[0].Type, true, null);
            }
        }
        throw new SqlError(102, $"Incorrect syntax near '{e.GetType().Name}': the stand-in does not evaluate this expression.");
    }

    static (SqlType type, bool nullable, ResultColumn source) Highest(IEnumerable<(SqlType type, bool nullable, ResultColumn source)> parts, bool noElse)
    {
        var list = parts.ToList();
        var top = list.OrderByDescending(p => p.type.Precedence).First().type;
        if (top.IsString) top = new SqlType(top.Name, list.Where(p => p.type.IsString).Max(p => p.type.Size < 0 ? int.MaxValue : p.type.Size) is var m && m == int.MaxValue ? -1 : m);
        return (top, noElse || list.Any(p => p.nullable), null);
    }

    object Eval(ScalarExpression e, Row ctx)
    {
        switch (e)
        {
            case ColumnReferenceExpression c:
            {
                var (b, i) = Resolve(c, ctx);
                int at = b.Offset + i;
                return at < ctx.Values.Length ? ctx.Values[at] : null;
            }
            // Integer literals beyond the int range become long here, and Describe reports them as
            // bigint, whereas SQL Server types them as decimal.
            case IntegerLiteral l: { long v = long.Parse(l.Value); return v is >= int.MinValue and <= int.MaxValue ? (int)v : v; }
            case NumericLiteral l: return decimal.Parse(l.Value, System.Globalization.CultureInfo.InvariantCulture);
            case RealLiteral l: return double.Parse(l.Value, System.Globalization.CultureInfo.InvariantCulture);
            case StringLiteral s: return s.Value;
            case NullLiteral: return null;
            case BinaryLiteral b: return Convert.FromHexString(b.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? b.Value[2..] : b.Value);
            case VariableReference v: return Var(ctx.Scope, v.Name).Value;
            case GlobalVariableExpression g:
                // @@TRANCOUNT is at most 1 here, whereas SQL Server counts each nested BEGIN
                // TRANSACTION.
                return g.Name.ToLowerInvariant() switch
                {
                    "@@trancount" => ses.Tran != null ? 1 : 0,
                    "@@spid" => ses.Spid,
                    "@@version" => "Microsoft SQL Server stand-in 16.0",
                    _ => throw new SqlError(137, $"Must declare the scalar variable \"{g.Name}\".")
                };
            case ConvertCall c: return TypeOf(c.DataType).Convert(Eval(c.Parameter, ctx));
            case CastCall c: return TypeOf(c.DataType).Convert(Eval(c.Parameter, ctx));
            case ParenthesisExpression p: return Eval(p.Expression, ctx);
            case UnaryExpression u:
            {
                var v = Eval(u.Expression, ctx);
                // Only negation changes the value. Unary ~ returns its operand unchanged here,
                // whereas SQL Server applies a bitwise NOT.
                if (v == null || u.UnaryExpressionType != UnaryExpressionType.Negative) return v;
                return v switch { int i => -i, long l => -l, decimal d => -d, double d => -d, short s => -s, _ => -Convert.ToDecimal(v) };
            }
            case BinaryExpression b: return Arithmetic(b.BinaryExpressionType, Eval(b.FirstExpression, ctx), Eval(b.SecondExpression, ctx));
            case SearchedCaseExpression sc:
                foreach (var w in sc.WhenClauses) if (Test(w.WhenExpression, ctx) == true) return Eval(w.ThenExpression, ctx);
                return sc.ElseExpression == null ? null : Eval(sc.ElseExpression, ctx);
            case SimpleCaseExpression sc:
            {
                var v = Eval(sc.InputExpression, ctx);
                foreach (var w in sc.WhenClauses) { var x = Eval(w.WhenExpression, ctx); if (v != null && x != null && SqlType.Compare(v, x) == 0) return Eval(w.ThenExpression, ctx); }
                return sc.ElseExpression == null ? null : Eval(sc.ElseExpression, ctx);
            }
            case CoalesceExpression ce:
                foreach (var x in ce.Expressions) { var v = Eval(x, ctx); if (v != null) return v; }
                return null;
            case FunctionCall f: return Function(f, ctx);
            case ScalarSubquery q:
            {
                var rs = Query(q.QueryExpression, ctx.Scope);
                // A subquery that returns several rows yields its first value here, whereas SQL
                // Server raises error 512.
                return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
            }
        }
        throw new SqlError(102, $"Incorrect syntax near '{e.GetType().Name}': the stand-in does not evaluate this expression.");
    }

    static object Arithmetic(BinaryExpressionType op, object a, object b)
    {
        if (a == null || b == null) return null;
        // Any string operand makes + a concatenation, so 'a' + 1 gives 'a1' and '1' + 1 gives
        // '11'. SQL Server instead converts the string to int, failing on 'a' and giving 2 for
        // '1'.
        if (op == BinaryExpressionType.Add && (a is string || b is string)) return SqlType.ToText(a) + SqlType.ToText(b);
        if (a is bool ba) a = ba ? 1 : 0;
        if (b is bool bb) b = bb ? 1 : 0;
        // A float division by zero gives infinity or NaN here, whereas SQL Server raises error
        // 8134. In this stub that error is raised only on the decimal path below.
        if (a is double or float || b is double or float)
        {
            double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
            return op switch { BinaryExpressionType.Add => x + y, BinaryExpressionType.Subtract => x - y, BinaryExpressionType.Multiply => x * y, BinaryExpressionType.Divide => x / y, _ => x % y };
        }
        bool integral = a is byte or short or int or long && b is byte or short or int or long;
        decimal p = Convert.ToDecimal(a), q = Convert.ToDecimal(b);
        if (op is BinaryExpressionType.Divide or BinaryExpressionType.Modulo && q == 0) throw new SqlError(8134, "Divide by zero error encountered.");
        // Every operator other than the four listed falls through to modulo, so bitwise &, | and ^
        // compute a remainder here, unlike SQL Server.
        decimal r = op switch
        {
            BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
            BinaryExpressionType.Divide => integral ? decimal.Truncate(p / q) : p / q, _ => p % q
        };
        if (!integral) return r;
        return a is long || b is long ? (object)(long)r : (int)r;
    }

    object Function(FunctionCall f, Row ctx)
    {
        string name = f.FunctionName.Value.ToUpperInvariant();
        var args = f.Parameters;
        object Arg(int i) => Eval(args[i], ctx);
        switch (name)
        {
            case "COUNT":
            case "COUNT_BIG":
            {
                var group = ctx.Group ?? new List<object[]> { ctx.Values };
                // The distinct flag of the call is not read, so COUNT(DISTINCT x) counts
                // duplicates too, unlike SQL Server.
                int n = args[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? group.Count
                    : group.Count(r => Eval(args[0], new Row(ctx.Scope, ctx.Bindings, r)) != null);
                return name == "COUNT" ? n : (object)(long)n;
            }
            case "SUM": case "MIN": case "MAX": case "AVG":
            {
                var vals = (ctx.Group ?? new List<object[]> { ctx.Values }).Select(r => Eval(args[0], new Row(ctx.Scope, ctx.Bindings, r))).Where(v => v != null).ToList();
                if (vals.Count == 0) return null;
                if (name == "MIN") return vals.OrderBy(v => v, Comparer<object>.Create(SqlType.Compare)).First();
                if (name == "MAX") return vals.OrderByDescending(v => v, Comparer<object>.Create(SqlType.Compare)).First();
                // SUM and AVG always return decimal. AVG over the int values 1 and 2 gives 1.5
                // here, whereas SQL Server returns int 1, and SUM of an int column stays int
                // there.
                decimal sum = vals.Sum(Convert.ToDecimal);
                return name == "SUM" ? sum : sum / vals.Count;
            }
            case "ISNULL": return Arg(0) ?? Arg(1);
            case "SUBSTRING":
            {
                var s = SqlType.ToText(Arg(0));
                if (s == null) return null;
                int start = Convert.ToInt32(Arg(1)), len = Convert.ToInt32(Arg(2));
                if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                int from = Math.Max(1, start), to = Math.Min(s.Length + 1, start + len);
                return to <= from ? "" : s.Substring(from - 1, to - from);
            }
            case "UPPER": return SqlType.ToText(Arg(0))?.ToUpperInvariant();
            case "LOWER": return SqlType.ToText(Arg(0))?.ToLowerInvariant();
            // TrimStart, TrimEnd and Trim remove all whitespace, tabs and newlines included, and
            // LEN below counts after the same trim. SQL Server's LTRIM, RTRIM, TRIM and LEN drop
            // only spaces by default.
            case "LTRIM": return SqlType.ToText(Arg(0))?.TrimStart();
            case "RTRIM": return SqlType.ToText(Arg(0))?.TrimEnd();
            case "TRIM": return SqlType.ToText(Arg(0))?.Trim();
            case "LEN": return SqlType.ToText(Arg(0))?.TrimEnd().Length;
            case "ABS": { var v = Arg(0); return v == null ? null : v is int i ? Math.Abs(i) : (object)Math.Abs(Convert.ToDecimal(v)); }
            case "GETDATE": return DateTime.Now;
            case "GETUTCDATE": return DateTime.UtcNow;
            case "SYSDATETIME": return DateTime.Now;
            case "NEWID": return Guid.NewGuid();
            case "OBJECT_ID": return ObjectId(SqlType.ToText(Arg(0)));
            case "OBJECT_NAME": { var o = Arg(0); return o == null ? null : ObjectById(Convert.ToInt32(o))?.name; }
            case "OBJECT_SCHEMA_NAME": { var o = Arg(0); return o == null ? null : ObjectById(Convert.ToInt32(o))?.schema; }
            case "DB_ID": return args.Count == 0 ? Db.Id : srv.Databases.TryGetValue(SqlType.ToText(Arg(0)) ?? "", out var d) ? d.Id : null;
            case "DB_NAME": return args.Count == 0 ? Db.Name : srv.Databases.Values.FirstOrDefault(x => x.Id == Convert.ToInt32(Arg(0)))?.Name;
            // USER_NAME and SCHEMA_NAME give dbo for any argument, whereas SQL Server looks up the
            // id it is given.
            case "USER_NAME": case "SCHEMA_NAME": return "dbo";
            case "SUSER_SNAME": return ses.Login;
            case "HAS_PERMS_BY_NAME":
                // Every login holds every permission: 1 when the object resolves, NULL when not.
                return SqlType.ToText(Arg(1))?.ToUpperInvariant() == "OBJECT" ? (ObjectId(SqlType.ToText(Arg(0))) != null ? 1 : null) : 1;
        }
        // DATALENGTH is typed by Describe but not handled above, so calling it fails here with
        // error 195, whereas SQL Server returns the byte length.
        throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
    }

    /// <summary>Three-valued logic: null is unknown.</summary>
    bool? Test(BooleanExpression e, Row ctx)
    {
        switch (e)
        {
            case BooleanComparisonExpression c:
            {
                var a = Eval(c.FirstExpression, ctx); var b = Eval(c.SecondExpression, ctx);
                if (a == null || b == null) return null;
                int r = SqlType.Compare(a, b);
                return c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => r == 0,
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => r != 0,
                    BooleanComparisonType.GreaterThan => r > 0,
                    BooleanComparisonType.LessThan => r < 0,
                    BooleanComparisonType.GreaterThanOrEqualTo => r >= 0,
                    BooleanComparisonType.LessThanOrEqualTo => r <= 0,
                    _ => throw new SqlError(102, "Incorrect syntax near the comparison.")
                };
            }
            case BooleanBinaryExpression b:
            {
                var l = Test(b.FirstExpression, ctx);
                if (b.BinaryExpressionType == BooleanBinaryExpressionType.And)
                {
                    if (l == false) return false;
                    var r = Test(b.SecondExpression, ctx);
                    return r == false ? false : l == true && r == true ? true : null;
                }
                else
                {
                    if (l == true) return true;
                    var r = Test(b.SecondExpression, ctx);
                    return r == true ? true : l == false && r == false ? false : null;
                }
            }
            case BooleanNotExpression n: { var v = Test(n.Expression, ctx); return v == null ? null : !v; }
            case BooleanParenthesisExpression p: return Test(p.Expression, ctx);
            case BooleanIsNullExpression n: return (Eval(n.Expression, ctx) == null) != n.IsNot;
            case InPredicate i:
            {
                var v = Eval(i.Expression, ctx);
                if (v == null) return null;
                var list = i.Subquery != null ? Query(i.Subquery.QueryExpression, ctx.Scope).Rows.Select(r => r[0]) : i.Values.Select(x => Eval(x, ctx));
                bool found = list.Any(x => x != null && SqlType.Compare(v, x) == 0);
                return found != i.NotDefined;
            }
            case LikePredicate l:
            {
                var v = SqlType.ToText(Eval(l.FirstExpression, ctx)); var p = SqlType.ToText(Eval(l.SecondExpression, ctx));
                if (v == null || p == null) return null;
                // The ESCAPE clause is never read and matching always ignores case, whereas SQL
                // Server honours ESCAPE and follows the collation in use.
                string rx = "^" + Regex.Replace(p, @"%|_|\[[^\]]*\]|[^%_\[]+", m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value.StartsWith("[") ? m.Value : Regex.Escape(m.Value)) + "$";
                return Regex.IsMatch(v, rx, RegexOptions.IgnoreCase | RegexOptions.Singleline) != l.NotDefined;
            }
            case BooleanTernaryExpression t:
            {
                var v = Eval(t.FirstExpression, ctx); var lo = Eval(t.SecondExpression, ctx); var hi = Eval(t.ThirdExpression, ctx);
                if (v == null || lo == null || hi == null) return null;
                bool inside = SqlType.Compare(v, lo) >= 0 && SqlType.Compare(v, hi) <= 0;
                return t.TernaryExpressionType == BooleanTernaryExpressionType.Between ? inside : !inside;
            }
            case ExistsPredicate x: return Query(x.Subquery.QueryExpression, ctx.Scope).Rows.Count > 0;
        }
        throw new SqlError(102, $"Incorrect syntax near '{e.GetType().Name}': the stand-in does not evaluate this condition.");
    }
}
