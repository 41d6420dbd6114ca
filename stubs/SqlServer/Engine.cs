// Stand-in for SQL Server: runs the T-SQL that the library and its callers send, parsed by
// ScriptDom, against the in-memory catalog.
using Microsoft.SqlServer.TransactSql.ScriptDom;

/// <summary>A variable or parameter of a batch or procedure.</summary>
sealed class Variable { public SqlType Type; public object Value; public bool Output; }

/// <summary>Where names resolve while a statement runs: variables, and the rows of a FROM.</summary>
sealed class Scope
{
    public Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
    public int? ReturnStatus;
}

sealed partial class Engine
{
    readonly Server srv;
    readonly Session ses;
    List<Action> stmtUndo;
    HashSet<(Database, Table)> stmtTables;

    public Engine(Server server, Session session) { srv = server; ses = session; }

    Database Db => ses.Db;

    static IList<TSqlStatement> Parse(string sql)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(sql), out IList<ParseError> errors) as TSqlScript;
        if (errors.Count > 0)
            throw new SqlError(102, errors[0].Message);
        // The statements of every batch the parser finds are run as one list, so a script with GO
        // separators is accepted here, while SQL Server itself rejects GO as a client-tool
        // command.
        return script.Batches.SelectMany(b => b.Statements).ToList();
    }

    public void Batch(string sql, Reply reply, Scope scope = null)
    {
        Run(Parse(sql), scope ?? new Scope(), reply);
    }

    /// <summary>Runs statements in order; the first error ends the batch.</summary>
    void Run(IList<TSqlStatement> statements, Scope scope, Reply reply)
    {
        foreach (var st in statements)
        {
            if (scope.ReturnStatus.HasValue) return;
            stmtUndo = new List<Action>();
            stmtTables = new HashSet<(Database, Table)>();
            var undo = stmtUndo;
            var tables = stmtTables;
            try
            {
                // Any SqlError ends the whole batch here, whereas SQL Server goes on with the next
                // statement after statement-level errors such as a key violation unless XACT_ABORT
                // is on.
                Execute(st, scope, reply);
            }
            catch (SqlError)
            {
                for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
                throw;
            }
            Commit(undo, tables);
        }
    }

    /// <summary>Keeps a statement's writes: in the open transaction, or for good without one.</summary>
    public void Commit(List<Action> undo, Database db, Table table) => Commit(undo, new HashSet<(Database, Table)> { (db, table) });

    void Commit(List<Action> undo, HashSet<(Database, Table)> tables)
    {
        if (ses.Tran == null || undo.Count == 0 && tables.Count == 0) return;
        ses.Tran.Undo.AddRange(undo);
        ses.Tran.Locked.UnionWith(tables);
    }

    public void Rollback()
    {
        if (ses.Tran == null) return;
        for (int i = ses.Tran.Undo.Count - 1; i >= 0; i--) ses.Tran.Undo[i]();
        ses.Tran = null;
    }

    void Execute(TSqlStatement st, Scope scope, Reply reply)
    {
        switch (st)
        {
            case SelectStatement s: Select(s, scope, reply); break;
            case InsertStatement s: Insert(s, scope, reply); break;
            case DeleteStatement s: Delete(s, scope, reply); break;
            case UpdateStatement s: Update(s, scope, reply); break;
            case TruncateTableStatement s: Truncate(s); break;
            case CreateTableStatement s: CreateTable(s); break;
            case AlterTableConstraintModificationStatement s: AlterConstraints(s); break;
            case CreateProcedureStatement s: CreateProcedure(s); break;
            case ExecuteStatement s: Exec(s, scope, reply); break;
            case PrintStatement s: reply.Info(SqlType.ToText(Eval(s.Expression, new Row(scope))) ?? ""); break;
            case PredicateSetStatement s:
                // Only FMTONLY has an effect; NOCOUNT, XACT_ABORT and the other ON/OFF options are
                // accepted and ignored, so row counts are still sent with NOCOUNT on.
                if (s.Options.HasFlag(SetOptions.FmtOnly)) ses.FmtOnly = s.IsOn;
                break;
            case SetCommandStatement:
            case SetTransactionIsolationLevelStatement:
                break;
            case KillStatement s: Kill(Convert.ToInt32(Eval(s.Parameter, new Row(scope)))); break;
            case DeclareVariableStatement s:
                foreach (var d in s.Declarations)
                {
                    var t = TypeOf(d.DataType);
                    scope.Vars[d.VariableName.Value] = new Variable { Type = t, Value = d.Value == null ? null : t.Convert(Eval(d.Value, new Row(scope))) };
                }
                break;
            case SetVariableStatement s:
            {
                var v = Var(scope, s.Variable.Name);
                v.Value = v.Type.Convert(Eval(s.Expression, new Row(scope)));
                break;
            }
            case ReturnStatement s:
                scope.ReturnStatus = s.Expression == null ? 0 : Convert.ToInt32(Eval(s.Expression, new Row(scope)));
                break;
            case BeginEndBlockStatement s: Run(s.StatementList.Statements, scope, reply); break;
            case BeginTransactionStatement:
                // A second BEGIN TRANSACTION keeps the open transaction and one COMMIT ends it,
                // with no nesting count like the @@TRANCOUNT of SQL Server.
                ses.Tran ??= new Transaction { Id = srv.NewTransactionId() };
                break;
            case CommitTransactionStatement:
                if (ses.Tran == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                Commit(stmtUndo, stmtTables); stmtUndo.Clear(); stmtTables.Clear();
                ses.Tran = null;
                break;
            case RollbackTransactionStatement:
                if (ses.Tran == null) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                Rollback();
                break;
            case DropTableStatement s:
                foreach (var o in s.Objects)
                {
                    var (db, t) = Table(o);
                    if (db.ForeignKeys.Any(f => f.Referenced == t && f.Parent != t))
                        throw new SqlError(3726, $"Could not drop object '{t.Schema}.{t.Name}' because it is referenced by a FOREIGN KEY constraint.");
                    db.ForeignKeys.RemoveAll(f => f.Parent == t);
                    // DROP TABLE, CREATE TABLE and CREATE PROCEDURE record no undo, so a rollback
                    // leaves them done, unlike SQL Server, where this DDL rolls back with its
                    // transaction.
                    db.Tables.Remove(t.Schema + "." + t.Name);
                }
                break;
            default:
                throw new SqlError(102, $"Incorrect syntax near '{st.GetType().Name.Replace("Statement", "")}': the stand-in does not run this statement.");
        }
    }

    Variable Var(Scope scope, string name) =>
        scope.Vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");

    // ---------------------------------------------------------------- names and catalog

    /// <summary>Splits "db.schema.name", "[schema].[name]" or "name" into its parts, unquoted.</summary>
    static List<string> NameParts(string name)
    {
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (quoted) { if (c == ']' && i + 1 < name.Length && name[i + 1] == ']') { cur.Append(']'); i++; } else if (c == ']') quoted = false; else cur.Append(c); }
            else if (c == '[') quoted = true;
            else if (c == '.') { parts.Add(cur.ToString().Trim()); cur.Clear(); }
            else if (c != '"') cur.Append(c);
        }
        parts.Add(cur.ToString().Trim());
        return parts;
    }

    public (Database, Table) ResolveTable(string name)
    {
        var p = NameParts(name);
        return FindTable(p.Count > 2 ? p[^3] : null, p.Count > 1 ? p[^2] : null, p[^1]) ?? throw new SqlError(208, $"Invalid object name '{name}'.");
    }

    (Database, Table)? FindTable(string db, string schema, string name)
    {
        var d = string.IsNullOrEmpty(db) ? Db : srv.Db(db);
        // A name without a schema always resolves to dbo, not to the login's default schema as in
        // SQL Server.
        return d.Tables.TryGetValue((string.IsNullOrEmpty(schema) ? "dbo" : schema) + "." + name, out var t) ? (d, t) : null;
    }

    (Database db, Table t) Table(SchemaObjectName n) =>
        FindTable(n.DatabaseIdentifier?.Value, n.SchemaIdentifier?.Value, n.BaseIdentifier.Value)
        ?? throw new SqlError(208, $"Invalid object name '{string.Join(".", n.Identifiers.Select(i => i.Value))}'.");

    /// <summary>OBJECT_ID: a table, procedure or foreign key of the current database.</summary>
    int? ObjectId(string name)
    {
        if (name == null) return null;
        var p = NameParts(name);
        var db = p.Count > 2 && p[^3].Length > 0 ? srv.Db(p[^3]) : Db;
        string key = (p.Count > 1 && p[^2].Length > 0 ? p[^2] : "dbo") + "." + p[^1];
        if (db.Tables.TryGetValue(key, out var t)) return t.ObjectId;
        if (db.Procedures.TryGetValue(key, out var pr)) return pr.ObjectId;
        return db.ForeignKeys.FirstOrDefault(f => f.Name.Equals(p[^1], StringComparison.OrdinalIgnoreCase))?.ObjectId;
    }

    (string schema, string name)? ObjectById(int id)
    {
        foreach (var t in Db.Tables.Values) if (t.ObjectId == id) return (t.Schema, t.Name);
        foreach (var p in Db.Procedures.Values) if (p.ObjectId == id) return (p.Schema, p.Name);
        foreach (var f in Db.ForeignKeys) if (f.ObjectId == id) return (f.Parent.Schema, f.Name);
        return null;
    }

    static SqlType TypeOf(DataTypeReference t)
    {
        var args = t is ParameterizedDataTypeReference p ? p.Parameters.Select(l => l is MaxLiteral ? "max" : l.Value).ToList() : new List<string>();
        return SqlType.Parse(t.Name.BaseIdentifier.Value, args);
    }

    // ---------------------------------------------------------------- DDL

    void CreateTable(CreateTableStatement s)
    {
        var db = string.IsNullOrEmpty(s.SchemaObjectName.DatabaseIdentifier?.Value) ? Db : srv.Db(s.SchemaObjectName.DatabaseIdentifier.Value);
        string schema = s.SchemaObjectName.SchemaIdentifier?.Value ?? "dbo", name = s.SchemaObjectName.BaseIdentifier.Value;
        if (db.Tables.ContainsKey(schema + "." + name))
            throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        var t = new Table { Schema = schema, Name = name, ObjectId = srv.NewObjectId() };
        var fks = new List<(ForeignKeyConstraintDefinition fk, string column)>();
        foreach (var c in s.Definition.ColumnDefinitions)
        {
            var col = new Column { Name = c.ColumnIdentifier.Value, Type = TypeOf(c.DataType), Default = c.DefaultConstraint?.Expression };
            if (c.IdentityOptions != null)
            {
                col.Identity = true; col.Nullable = false;
                if (c.IdentityOptions.IdentitySeed != null) col.IdentitySeed = long.Parse(((Literal)c.IdentityOptions.IdentitySeed).Value);
                if (c.IdentityOptions.IdentityIncrement != null) col.IdentityStep = long.Parse(((Literal)c.IdentityOptions.IdentityIncrement).Value);
            }
            foreach (var k in c.Constraints)
            {
                if (k is NullableConstraintDefinition n) col.Nullable = n.Nullable;
                if (k is UniqueConstraintDefinition u && u.IsPrimaryKey)
                {
                    // This made-up name has no generated suffix, unlike the name SQL Server gives
                    // an unnamed key.
                    t.PrimaryKeyName = u.ConstraintIdentifier?.Value ?? $"PK__{name}";
                    t.PrimaryKey = new[] { t.Columns.Count };
                    col.Nullable = false;
                }
                if (k is ForeignKeyConstraintDefinition f) fks.Add((f, col.Name));
            }
            t.Columns.Add(col);
        }
        foreach (var k in s.Definition.TableConstraints)
        {
            if (k is UniqueConstraintDefinition u && u.IsPrimaryKey)
            {
                t.PrimaryKeyName = u.ConstraintIdentifier?.Value ?? $"PK__{name}";
                t.PrimaryKey = u.Columns.Select(c => Ordinal(t, c.Column.MultiPartIdentifier.Identifiers.Last().Value)).ToArray();
                foreach (int i in t.PrimaryKey) t.Columns[i].Nullable = false;
            }
            if (k is ForeignKeyConstraintDefinition f) fks.Add((f, null));
        }
        t.IdentityNext = t.Columns.FirstOrDefault(c => c.Identity)?.IdentitySeed ?? 1;
        db.Tables[schema + "." + name] = t;
        foreach (var (f, column) in fks)
        {
            var (_, target) = f.ReferenceTableName.BaseIdentifier.Value.Equals(name, StringComparison.OrdinalIgnoreCase) ? (db, t) : Table(f.ReferenceTableName);
            var cols = column != null ? new[] { Ordinal(t, column) } : f.Columns.Select(c => Ordinal(t, c.Value)).ToArray();
            var refCols = f.ReferencedTableColumns.Count > 0 ? f.ReferencedTableColumns.Select(c => Ordinal(target, c.Value)).ToArray() : target.PrimaryKey;
            db.ForeignKeys.Add(new ForeignKey
            {
                Name = f.ConstraintIdentifier?.Value ?? $"FK__{name}__{target.Name}", ObjectId = srv.NewObjectId(),
                Parent = t, Referenced = target, Columns = cols, ReferencedColumns = refCols
            });
        }
    }

    static int Ordinal(Table t, string column)
    {
        int i = t.Ordinal(column);
        return i >= 0 ? i : throw new SqlError(207, $"Invalid column name '{column}'.");
    }

    void AlterConstraints(AlterTableConstraintModificationStatement s)
    {
        if (ses.FmtOnly) return;
        var (db, t) = Table(s.SchemaObjectName);
        foreach (var fk in db.ForeignKeys.Where(f => f.Parent == t && (s.All || s.ConstraintNames.Any(n => n.Value.Equals(f.Name, StringComparison.OrdinalIgnoreCase)))))
        {
            bool was = fk.Disabled;
            // Turning a key back on never checks the rows already in the table, even for WITH
            // CHECK, which SQL Server uses to validate them.
            fk.Disabled = s.ConstraintEnforcement == ConstraintEnforcement.NoCheck;
            stmtUndo.Add(() => fk.Disabled = was);
        }
        if (!s.All)
            foreach (var n in s.ConstraintNames)
                if (!db.ForeignKeys.Any(f => f.Parent == t && f.Name.Equals(n.Value, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(4917, $"Constraint '{n.Value}' does not exist.");
    }

    void CreateProcedure(CreateProcedureStatement s)
    {
        var n = s.ProcedureReference.Name;
        string schema = n.SchemaIdentifier?.Value ?? "dbo";
        if (Db.Procedures.ContainsKey(schema + "." + n.BaseIdentifier.Value))
            throw new SqlError(2714, $"There is already an object named '{n.BaseIdentifier.Value}' in the database.");
        Db.Procedures[schema + "." + n.BaseIdentifier.Value] = new Procedure
        {
            Schema = schema, Name = n.BaseIdentifier.Value, ObjectId = srv.NewObjectId(), Parameters = s.Parameters, Body = s.StatementList
        };
    }

    // ---------------------------------------------------------------- DML

    /// <summary>
    /// Adds one row: identity, NOT NULL, length, primary key and (unless bulk loading) foreign
    /// keys are enforced as SQL Server does.
    /// </summary>
    public void InsertRow(Database db, Table t, object[] values, bool[] given, bool keepIdentity, bool checkForeignKeys, List<Action> undo)
    {
        var row = new object[t.Columns.Count];
        long nextBefore = t.IdentityNext;
        for (int i = 0; i < row.Length; i++)
        {
            var c = t.Columns[i];
            object v = !given[i] && c.Default != null ? Eval(c.Default, new Row(new Scope())) : values[i];
            if (c.Identity && !(keepIdentity && given[i] && v != null))
            {
                v = t.IdentityNext;
                t.IdentityNext += c.IdentityStep;
            }
            else if (c.Identity)
            {
                long id = Convert.ToInt64(v);
                if (id >= t.IdentityNext) t.IdentityNext = id + c.IdentityStep;
            }
            if (v is string s && c.Type.IsString && c.Type.Size > 0 && s.TrimEnd().Length > c.Type.Size ||
                v is byte[] b && c.Type.IsBinary && c.Type.Size > 0 && b.Length > c.Type.Size)
                throw new SqlError(8152, $"String or binary data would be truncated in table '{db.Name}.{t.Schema}.{t.Name}', column '{c.Name}'.");
            v = c.Type.Convert(v);
            if (v == null && !c.Nullable)
                throw new SqlError(515, $"Cannot insert the value NULL into column '{c.Name}', table '{db.Name}.{t.Schema}.{t.Name}'; column does not allow nulls. INSERT fails.");
            row[i] = v;
        }
        if (t.PrimaryKey.Length > 0 && t.Rows.Any(r => t.PrimaryKey.All(k => SqlType.Compare(r[k], row[k]) == 0)))
            throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{t.PrimaryKeyName}'. Cannot insert duplicate key in object '{t.Schema}.{t.Name}'. The duplicate key value is ({string.Join(", ", t.PrimaryKey.Select(k => SqlType.ToText(row[k])))}).", 14);
        if (checkForeignKeys)
            foreach (var fk in db.ForeignKeys.Where(f => f.Parent == t && !f.Disabled))
                if (fk.Columns.All(c => row[c] != null) && !fk.Referenced.Rows.Any(r => fk.Columns.Select((c, i) => SqlType.Compare(row[c], r[fk.ReferencedColumns[i]]) == 0).All(x => x)))
                    throw new SqlError(547, $"The INSERT statement conflicted with the FOREIGN KEY constraint \"{fk.Name}\". The conflict occurred in database \"{db.Name}\", table \"{fk.Referenced.Schema}.{fk.Referenced.Name}\".");
        t.Rows.Add(row);
        // Undo also moves IdentityNext back, whereas SQL Server keeps the identity values that a
        // rolled-back insert used up.
        undo.Add(() => { t.Rows.Remove(row); t.IdentityNext = nextBefore; });
    }

    void Insert(InsertStatement s, Scope scope, Reply reply)
    {
        var spec = s.InsertSpecification;
        var (db, t) = Table(((NamedTableReference)spec.Target).SchemaObject);
        var ordinals = spec.Columns.Count > 0
            ? spec.Columns.Select(c => Ordinal(t, c.MultiPartIdentifier.Identifiers.Last().Value)).ToList()
            : Enumerable.Range(0, t.Columns.Count).Where(i => !t.Columns[i].Identity).ToList();
        if (ses.FmtOnly) { return; }
        List<object[]> rows;
        if (spec.InsertSource is ValuesInsertSource vs)
            rows = vs.RowValues.Select(rv => rv.ColumnValues.Select(e => Eval(e, new Row(scope))).ToArray()).ToList();
        else if (spec.InsertSource is SelectInsertSource ss)
            rows = Query(ss.Select, scope).Rows;
        else throw new SqlError(102, "Incorrect syntax near 'INSERT': this source is not run by the stand-in.");
        bool identityGiven = ordinals.Any(o => t.Columns[o].Identity);
        // Any listed identity column fails, as there is no IDENTITY_INSERT state here that could
        // allow it.
        if (identityGiven)
            throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
        foreach (var values in rows)
        {
            if (values.Length != ordinals.Count)
                throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            var full = new object[t.Columns.Count];
            var given = new bool[full.Length];
            for (int i = 0; i < ordinals.Count; i++) { full[ordinals[i]] = values[i]; given[ordinals[i]] = true; }
            InsertRow(db, t, full, given, false, true, stmtUndo);
        }
        stmtTables.Add((db, t));
        reply.Done(rows.Count, true, 0xC3);
    }

    List<object[]> Matching(Table t, string alias, WhereClause where, Scope scope)
    {
        var binding = new Binding(alias ?? t.Name, t.Name, TableColumns(t), 0);
        return t.Rows.Where(r => where == null || Test(where.SearchCondition, new Row(scope, new List<Binding> { binding }, r)) == true).ToList();
    }

    void Delete(DeleteStatement s, Scope scope, Reply reply)
    {
        var target = (NamedTableReference)s.DeleteSpecification.Target;
        var (db, t) = Table(target.SchemaObject);
        var victims = Matching(t, target.Alias?.Value, s.DeleteSpecification.WhereClause, scope);
        if (ses.FmtOnly) return;
        // ON DELETE actions are never read when a key is made, so a referencing row always blocks
        // the delete, with no CASCADE or SET NULL as SQL Server offers.
        foreach (var fk in db.ForeignKeys.Where(f => f.Referenced == t && !f.Disabled))
            foreach (var v in victims)
                if (fk.Parent.Rows.Any(r => !(fk.Parent == t && victims.Contains(r)) && fk.Columns.Select((c, i) => r[c] != null && SqlType.Compare(r[c], v[fk.ReferencedColumns[i]]) == 0).All(x => x)))
                    throw new SqlError(547, $"The DELETE statement conflicted with the REFERENCE constraint \"{fk.Name}\". The conflict occurred in database \"{db.Name}\", table \"{fk.Parent.Schema}.{fk.Parent.Name}\".");
        var removed = victims.Select(v => (index: t.Rows.IndexOf(v), row: v)).ToList();
        t.Rows.RemoveAll(victims.Contains);
        stmtUndo.Add(() => { foreach (var (index, row) in removed) t.Rows.Insert(Math.Min(index, t.Rows.Count), row); });
        stmtTables.Add((db, t));
        reply.Done(victims.Count, true, 0xC4);
    }

    void Update(UpdateStatement s, Scope scope, Reply reply)
    {
        var target = (NamedTableReference)s.UpdateSpecification.Target;
        var (db, t) = Table(target.SchemaObject);
        var rows = Matching(t, target.Alias?.Value, s.UpdateSpecification.WhereClause, scope);
        if (ses.FmtOnly) return;
        var binding = new Binding(target.Alias?.Value ?? t.Name, t.Name, TableColumns(t), 0);
        foreach (var row in rows)
        {
            var old = (object[])row.Clone();
            foreach (AssignmentSetClause a in s.UpdateSpecification.SetClauses)
            {
                int o = Ordinal(t, a.Column.MultiPartIdentifier.Identifiers.Last().Value);
                // Updated values are only converted and checked for NULL; no length, primary key
                // or foreign key check runs, unlike SQL Server.
                object v = t.Columns[o].Type.Convert(Eval(a.NewValue, new Row(scope, new List<Binding> { binding }, old)));
                if (v == null && !t.Columns[o].Nullable)
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{t.Columns[o].Name}', table '{db.Name}.{t.Schema}.{t.Name}'; column does not allow nulls. UPDATE fails.");
                row[o] = v;
            }
            stmtUndo.Add(() => Array.Copy(old, row, old.Length));
        }
        stmtTables.Add((db, t));
        reply.Done(rows.Count, true, 0xC5);
    }

    void Truncate(TruncateTableStatement s)
    {
        var (db, t) = Table(s.TableName);
        if (ses.FmtOnly) return;
        var fk = db.ForeignKeys.FirstOrDefault(f => f.Referenced == t && f.Parent != t);
        if (fk != null)
            throw new SqlError(4712, $"Cannot truncate table '{t.Schema}.{t.Name}' because it is being referenced by a FOREIGN KEY constraint.");
        var old = t.Rows.ToList();
        long next = t.IdentityNext;
        t.Rows.Clear();
        t.IdentityNext = t.Columns.FirstOrDefault(c => c.Identity)?.IdentitySeed ?? 1;
        stmtUndo.Add(() => { t.Rows.Clear(); t.Rows.AddRange(old); t.IdentityNext = next; });
        stmtTables.Add((db, t));
    }

    void Kill(int spid)
    {
        if (spid == ses.Spid) throw new SqlError(6104, "Cannot use KILL to kill your own process.");
        if (!srv.Sessions.TryGetValue(spid, out var victim)) throw new SqlError(6106, $"Process ID {spid} is not an active process ID.");
        if (victim.Tran != null)
        {
            for (int i = victim.Tran.Undo.Count - 1; i >= 0; i--) victim.Tran.Undo[i]();
            victim.Tran = null;
        }
        srv.Sessions.Remove(spid);
        victim.Kill();
    }
}
