// Stand-in for SQL Server: catalog views, system procedures, EXEC and RPC.
using Microsoft.SqlServer.TransactSql.ScriptDom;

sealed partial class Engine
{
    static ResultSet Rows(string columns, IEnumerable<object[]> rows)
    {
        // columns: "name type[?]" pairs, comma separated; ? marks a nullable column
        var rs = new ResultSet();
        foreach (var c in columns.Split(','))
        {
            var p = c.Trim().Split(' ');
            bool nullable = p[1].EndsWith("?");
            string t = p[1].TrimEnd('?');
            int paren = t.IndexOf('(');
            var type = paren < 0 ? SqlType.Parse(t, new List<string>()) : SqlType.Parse(t[..paren], t[(paren + 1)..^1].Split(';').ToList());
            rs.Columns.Add(new ResultColumn(p[0], type, nullable));
        }
        rs.Rows = rows.ToList();
        return rs;
    }

    ResultSet SystemView(string name, string database)
    {
        var db = string.IsNullOrEmpty(database) ? Db : srv.Db(database);
        switch (name.ToLowerInvariant())
        {
            case "columns":
                return Rows("object_id int, name sysname, column_id int, system_type_id tinyint, max_length smallint, precision tinyint, scale tinyint, is_nullable bit, is_identity bit, is_computed bit",
                    db.Tables.Values.SelectMany(t => t.Columns.Select((c, i) => new object[] {
                        t.ObjectId, c.Name, i + 1, c.Type.SystemTypeId, c.Type.MaxLength, c.Type.Precision, c.Type.Scale, c.Nullable, c.Identity, false })));
            case "objects":
            case "tables":
                // Every row here gets schema_id 1, so a table outside dbo still shows 1, whereas
                // SQL Server gives each object the id of its own schema.
                return Rows("object_id int, name sysname, schema_id int, type char(2), type_desc nvarchar(60), is_ms_shipped bit",
                    db.Tables.Values.Select(t => new object[] { t.ObjectId, t.Name, 1, "U", "USER_TABLE", false })
                    .Concat(name.Equals("tables", StringComparison.OrdinalIgnoreCase) ? Array.Empty<object[]>() :
                        db.Procedures.Values.Select(p => new object[] { p.ObjectId, p.Name, 1, "P", "SQL_STORED_PROCEDURE", false })
                        .Concat(db.ForeignKeys.Select(f => new object[] { f.ObjectId, f.Name, 1, "F", "FOREIGN_KEY_CONSTRAINT", false }))));
            case "foreign_keys":
                return Rows("object_id int, name sysname, parent_object_id int, referenced_object_id int, is_disabled bit, type char(2)",
                    db.ForeignKeys.Select(f => new object[] { f.ObjectId, f.Name, f.Parent.ObjectId, f.Referenced.ObjectId, f.Disabled, "F" }));
            case "databases":
                return Rows("name sysname, database_id int", srv.Databases.Values.Select(d => new object[] { d.Name, d.Id }));
            case "dm_exec_sessions":
                return Rows("session_id smallint, login_name nvarchar(128), status nvarchar(30), database_id smallint",
                    srv.Sessions.Values.Select(s => new object[] { (short)s.Spid, s.Login, s == ses ? "running" : "sleeping", (short)(s.Db?.Id ?? 1) }));
            // Only OBJECT-level exclusive locks held by open transactions are listed. SQL Server
            // also lists the shared DATABASE lock that each connected session holds, along with
            // key, page and intent locks.
            case "dm_tran_locks":
                // An open transaction holds an exclusive lock on every table it has written.
                return Rows("resource_type nvarchar(60), resource_database_id int, resource_associated_entity_id bigint, request_mode nvarchar(60), request_status nvarchar(60), request_session_id int",
                    srv.Sessions.Values.Where(s => s.Tran != null).SelectMany(s => s.Tran.Locked.Select(l => new object[] {
                        "OBJECT", l.Item1.Id, (long)l.Item2.ObjectId, "X", "GRANT", s.Spid })));
        }
        throw new SqlError(208, $"Invalid object name 'sys.{name}'.");
    }

    static readonly string[] ServerPermissions = { "CONNECT SQL", "SHUTDOWN", "CREATE ANY DATABASE", "ALTER ANY LOGIN", "ALTER ANY CONNECTION", "VIEW SERVER STATE", "VIEW ANY DATABASE", "CONTROL SERVER" };
    static readonly string[] TablePermissions = { "SELECT", "INSERT", "UPDATE", "DELETE", "REFERENCES", "ALTER", "CONTROL", "VIEW DEFINITION" };
    static readonly string[] ProcedurePermissions = { "EXECUTE", "ALTER", "CONTROL", "VIEW DEFINITION" };

    ResultSet TableFunction(string name, List<object> args)
    {
        if (!name.Equals("fn_my_permissions", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(208, $"Invalid object name '{name}'.");
        string securable = SqlType.ToText(args[0]), cls = SqlType.ToText(args[1])?.ToUpperInvariant();
        IEnumerable<string> perms = Array.Empty<string>();
        // The permissions returned are a fixed set for each class, the same for every caller,
        // whereas SQL Server reports the caller's effective permissions. An unknown class or an
        // unknown object gives no rows here.
        if (cls == "SERVER") perms = ServerPermissions;
        else if (cls == "DATABASE") perms = new[] { "CONNECT", "CREATE TABLE", "CREATE PROCEDURE", "EXECUTE", "SELECT" };
        else if (cls == "OBJECT" && ObjectId(securable) is int id)
            perms = Db.Procedures.Values.Any(p => p.ObjectId == id) ? ProcedurePermissions : TablePermissions;
        return Rows("entity_name sysname?, subentity_name sysname?, permission_name nvarchar(60)",
            perms.Select(p => new object[] { securable, "", p }));
    }

    // ---------------------------------------------------------------- procedures

    /// <summary>EXEC inside a batch: a user procedure or one of the system procedures.</summary>
    void Exec(ExecuteStatement s, Scope scope, Reply reply)
    {
        if (s.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference pr || pr.ProcedureReference?.ProcedureReference == null)
            throw new SqlError(102, "Incorrect syntax near 'EXEC': the stand-in runs procedures by name only.");
        var name = pr.ProcedureReference.ProcedureReference.Name;
        var args = pr.Parameters.Select(p => (name: p.Variable?.Name, value: Eval(p.ParameterValue, new Row(scope)),
            output: p.IsOutput ? p.ParameterValue as VariableReference : null)).ToList();
        var outputs = new List<(string, SqlType, object)>();
        int status = Call(name.SchemaIdentifier?.Value, name.BaseIdentifier.Value, args.Select(a => (a.name, a.value, a.output != null)).ToList(), reply, outputs);
        foreach (var (n, t, v) in outputs)
        {
            var arg = args.FirstOrDefault(a => a.output != null && (a.name == null ? false : a.name.Equals(n, StringComparison.OrdinalIgnoreCase)));
            if (arg.output != null) { var target = Var(scope, arg.output.Name); target.Value = target.Type.Convert(v); }
        }
        if (s.ExecuteSpecification.Variable != null) Var(scope, s.ExecuteSpecification.Variable.Name).Value = status;
    }

    /// <summary>
    /// Calls a procedure with positional or named arguments; returns its status and fills the
    /// output parameters' final values.
    /// </summary>
    int Call(string schema, string name, List<(string name, object value, bool output)> args, Reply reply, List<(string, SqlType, object)> outputs)
    {
        switch (name.ToLowerInvariant())
        {
            case "sp_columns_managed": reply.Result(ColumnsManaged(Named(args, "@Catalog", "@Owner", "@Table", "@Column")), ses.FmtOnly); return 0;
            case "sp_indexes_managed": reply.Result(IndexesManaged(Named(args, "@Catalog", "@Owner", "@Table", "@Name"), false), ses.FmtOnly); return 0;
            case "sp_indexcolumns_managed": reply.Result(IndexesManaged(Named(args, "@Catalog", "@Owner", "@Table", "@ConstraintName", "@Column"), true), ses.FmtOnly); return 0;
            case "sp_tablecollations_100": reply.Result(TableCollations(SqlType.ToText(args[0].value)), ses.FmtOnly); return 0;
            case "sp_procedure_params_100_managed": reply.Result(ProcedureParams(Named(args, "@procedure_name", "@group_number", "@procedure_schema", "@parameter_name")), ses.FmtOnly); return 0;
            case "sp_executesql":
            {
                var scope = new Scope();
                string stmt = SqlType.ToText(args[0].value);
                if (args.Count > 1 && args[1].value is string decl && decl.Length > 0)
                {
                    var declared = DeclaredParameters(decl);
                    int i = 2;
                    foreach (var (pname, type, isOut) in declared)
                    {
                        var arg = args.Skip(2).FirstOrDefault(a => pname.Equals(a.name, StringComparison.OrdinalIgnoreCase));
                        if (arg.name == null && i < args.Count && args[i].name == null) arg = args[i];
                        i++;
                        scope.Vars[pname] = new Variable { Type = type, Value = arg.name != null || arg.value != null ? type.Convert(arg.value) : null, Output = isOut };
                    }
                }
                // SET options that the statement changes end with it, as they do in SQL Server.
                bool fmtOnly = ses.FmtOnly;
                try { Run(Parse(stmt), scope, reply); }
                finally { ses.FmtOnly = fmtOnly; }
                foreach (var v in scope.Vars.Where(v => v.Value.Output)) outputs.Add((v.Key, v.Value.Type, v.Value.Value));
                return 0;
            }
        }
        if (!Db.Procedures.TryGetValue((schema ?? "dbo") + "." + name, out var proc))
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var pscope = new Scope();
        for (int i = 0; i < proc.Parameters.Count; i++)
        {
            var p = proc.Parameters[i];
            var t = TypeOf(p.DataType);
            var arg = args.FirstOrDefault(a => p.VariableName.Value.Equals(a.name, StringComparison.OrdinalIgnoreCase));
            bool given = arg.name != null;
            if (!given && i < args.Count && args[i].name == null) { arg = args[i]; given = true; }
            if (!given && p.Value == null)
                throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            pscope.Vars[p.VariableName.Value] = new Variable { Type = t, Value = t.Convert(given ? arg.value : Eval(p.Value, new Row(pscope))), Output = p.Modifier == ParameterModifier.Output };
        }
        bool wasInProc = reply.InProc, wasFmtOnly = ses.FmtOnly;
        reply.InProc = true;
        try { Run(proc.Body.Statements, pscope, reply); }
        finally { reply.InProc = wasInProc; ses.FmtOnly = wasFmtOnly; }
        foreach (var v in pscope.Vars.Where(v => v.Value.Output)) outputs.Add((v.Key, v.Value.Type, v.Value.Value));
        return pscope.ReturnStatus ?? 0;
    }

    static List<object> Named(List<(string name, object value, bool output)> args, params string[] names) =>
        names.Select((n, i) => args.FirstOrDefault(a => n.Equals(a.name, StringComparison.OrdinalIgnoreCase)) is var a && a.name != null ? a.value
                              : i < args.Count && args[i].name == null ? args[i].value : null).ToList();

    /// <summary>Reads "@a int, @b nvarchar(10) OUTPUT" as sp_executesql's @params gives it.</summary>
    List<(string, SqlType, bool)> DeclaredParameters(string decl)
    {
        var st = (CreateProcedureStatement)Parse($"CREATE PROCEDURE p {decl} AS RETURN").Single();
        return st.Parameters.Select(p => (p.VariableName.Value, TypeOf(p.DataType), p.Modifier == ParameterModifier.Output)).ToList();
    }

    IEnumerable<(Table t, Column c, int ordinal)> Columns(string owner, string table, string column) =>
        Db.Tables.Values.Where(t => (owner == null || t.Schema.Equals(owner, StringComparison.OrdinalIgnoreCase)) && (table == null || t.Name.Equals(table, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(t => t.Columns.Select((c, i) => (t, c, i + 1)))
            .Where(x => column == null || x.c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>The "Columns" collection of SqlConnection.GetSchema.</summary>
    ResultSet ColumnsManaged(List<object> r) => Rows(
        "TABLE_CATALOG sysname, TABLE_SCHEMA sysname, TABLE_NAME sysname, COLUMN_NAME sysname, ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000)?, IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), " +
        "CHARACTER_MAXIMUM_LENGTH int?, CHARACTER_OCTET_LENGTH int?, NUMERIC_PRECISION tinyint?, NUMERIC_PRECISION_RADIX smallint?, NUMERIC_SCALE int?, DATETIME_PRECISION smallint?, " +
        "CHARACTER_SET_CATALOG sysname?, CHARACTER_SET_SCHEMA sysname?, CHARACTER_SET_NAME sysname?, COLLATION_CATALOG sysname?, IS_SPARSE int, IS_COLUMN_SET int, IS_FILESTREAM int",
        Columns((string)r[1], (string)r[2], (string)r[3]).Select(x =>
        {
            var t = x.c.Type;
            bool num = t.IsNumeric && t.Name != "bit";
            // COLUMN_DEFAULT is always null here, while SQL Server returns the text of the
            // column's default definition.
            return new object[] {
                Db.Name, x.t.Schema, x.t.Name, x.c.Name, x.ordinal, null, x.c.Nullable ? "YES" : "NO", t.Name,
                t.IsString || t.IsBinary ? t.Size : null, t.IsString || t.IsBinary ? (t.Size < 0 ? -1 : t.MaxLength) : null,
                num ? (byte)(t.Name switch { "int" => 10, "bigint" => 19, "smallint" => 5, "tinyint" => 3, "float" => 53, "real" => 24, "money" => 19, _ => t.Precision }) : null,
                num ? (short)(t.Name is "float" or "real" ? 2 : 10) : null, num ? (int)t.Scale : null,
                t.IsDate ? (short)(t.Name == "date" ? 0 : t.Name == "datetime" ? 3 : t.Scale) : null,
                null, null, t.IsString ? (t.IsUnicode ? "UNICODE" : "iso_1") : null, null, 0, 0, 0 };
        }));

    /// <summary>The "Indexes" and "IndexColumns" collections: each table's primary key, clustered.</summary>
    ResultSet IndexesManaged(List<object> r, bool columns)
    {
        string owner = (string)r[1], table = (string)r[2], index = (string)r[3], column = columns ? (string)r[4] : null;
        var tables = Db.Tables.Values.Where(t => t.PrimaryKeyName != null && (owner == null || t.Schema.Equals(owner, StringComparison.OrdinalIgnoreCase))
            && (table == null || t.Name.Equals(table, StringComparison.OrdinalIgnoreCase)) && (index == null || t.PrimaryKeyName.Equals(index, StringComparison.OrdinalIgnoreCase)));
        if (!columns)
            return Rows("constraint_catalog sysname, constraint_schema sysname, constraint_name sysname, table_catalog sysname, table_schema sysname, table_name sysname, index_name sysname, type_desc nvarchar(60)",
                tables.Select(t => new object[] { Db.Name, t.Schema, t.PrimaryKeyName, Db.Name, t.Schema, t.Name, t.PrimaryKeyName, "CLUSTERED" }));
        return Rows("constraint_catalog sysname, constraint_schema sysname, constraint_name sysname, table_catalog sysname, table_schema sysname, table_name sysname, column_name sysname, ordinal_position int, KeyType tinyint, index_name sysname",
            tables.SelectMany(t => t.PrimaryKey.Select((k, i) => (t, k, i)))
                .Where(x => column == null || x.t.Columns[x.k].Name.Equals(column, StringComparison.OrdinalIgnoreCase))
                .Select(x => new object[] { Db.Name, x.t.Schema, x.t.PrimaryKeyName, Db.Name, x.t.Schema, x.t.Name, x.t.Columns[x.k].Name, x.i + 1, (byte)x.t.Columns[x.k].Type.SystemTypeId, x.t.PrimaryKeyName }));
    }

    /// <summary>The collation of each column, which SqlBulkCopy asks for before it loads a table.</summary>
    ResultSet TableCollations(string table)
    {
        var (_, t) = ResolveTable(table);
        // Every string column reports this same collation, whereas SQL Server reports the
        // collation each column actually has.
        byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        return Rows("colid int, name sysname, tds_collation_100 binary(5)?, collation_name sysname?",
            t.Columns.Select((c, i) => new object[] { i + 1, c.Name, c.Type.IsString ? collation : null,
                c.Type.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null }));
    }

    /// <summary>The parameters of a procedure as SqlCommandBuilder.DeriveParameters reads them.</summary>
    ResultSet ProcedureParams(List<object> r)
    {
        string name = SqlType.ToText(r[0]), schema = SqlType.ToText(r[2]) ?? "dbo";
        if (!Db.Procedures.TryGetValue(schema + "." + name, out var proc)) proc = null;
        static short DbType(SqlType t) => t.Name switch
        {
            "bigint" => 0, "binary" => 1, "bit" => 2, "char" => 3, "datetime" => 4, "decimal" => 5, "float" => 6, "int" => 8, "money" => 9,
            "nchar" => 10, "nvarchar" => 12, "real" => 13, "uniqueidentifier" => 14, "smalldatetime" => 15, "smallint" => 16, "tinyint" => 20,
            "varbinary" => 21, "varchar" => 22, "date" => 31, "time" => 32, "datetime2" => 33, _ => 23
        };
        var rows = new List<object[]>();
        if (proc != null)
        {
            rows.Add(new object[] { "@RETURN_VALUE", (short)4, DbType(SqlType.Int), null, (short)10, (short)0, "int", null });
            foreach (var p in proc.Parameters)
            {
                var t = TypeOf(p.DataType);
                rows.Add(new object[] { p.VariableName.Value, (short)(p.Modifier == ParameterModifier.Output ? 2 : 1), DbType(t),
                    t.IsString || t.IsBinary ? (t.Size < 0 ? 0 : t.Size) : null, (short)t.Precision, (short)t.Scale, t.Name, t.Name is "datetime2" or "time" ? (short)t.Scale : null });
            }
        }
        var rs = Rows("PARAMETER_NAME sysname, PARAMETER_TYPE smallint, MANAGED_DATA_TYPE smallint, CHARACTER_MAXIMUM_LENGTH int?, NUMERIC_PRECISION smallint?, NUMERIC_SCALE smallint?, TYPE_NAME sysname?, SS_DATETIME_PRECISION smallint?", rows);
        foreach (var extra in new[] { "TYPE_CATALOG_NAME", "TYPE_SCHEMA_NAME", "XML_CATALOGNAME", "XML_SCHEMANAME", "XML_SCHEMACOLLECTIONNAME" })
        {
            rs.Columns.Add(new ResultColumn(extra, SqlType.NVarChar(128)));
            for (int i = 0; i < rs.Rows.Count; i++) rs.Rows[i] = rs.Rows[i].Append(null).ToArray();
        }
        return rs;
    }

    // ---------------------------------------------------------------- RPC

    /// <summary>One or more RPC requests: a procedure by name or sp_executesql by id.</summary>
    public void Rpc(TdsReader r, Reply reply)
    {
        while (r.More)
        {
            string schema = null, name;
            int len = r.UShort();
            if (len == 0xFFFF)
            {
                int id = r.UShort();
                // Only procedure id 10 is known here. SQL Server also accepts and runs the other
                // well-known ids, such as sp_prepare, sp_execute and sp_prepexec.
                name = id == 10 ? "sp_executesql" : throw new SqlError(2812, $"Could not find stored procedure with id {id}.");
            }
            else
            {
                var parts = NameParts(r.Chars(len));
                name = parts[^1];
                if (parts.Count > 1 && parts[^2].Length > 0) schema = parts[^2];
            }
            // The request's option flags, such as recompile and no-metadata, are read and ignored
            // here, whereas SQL Server acts on them.
            r.UShort();
            var args = new List<(string name, object value, bool output)>();
            var types = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            while (r.More && r.Peek() is not (0x80 or 0xFF or 0xFE))
            {
                string pname = r.BVarChar();
                byte status = r.Byte();
                var ti = TypeInfo.Read(r);
                object value = ti.ReadValue(r);
                // A parameter sent as "default" leaves the procedure's own default in force.
                if ((status & 2) == 0 || (status & 1) != 0) args.Add((pname.Length == 0 ? null : pname, value, (status & 1) != 0));
                if (pname.Length > 0) types[pname] = ti.ToSqlType();
            }
            bool last = !r.More;
            var outputs = new List<(string, SqlType, object)>();
            int statusCode = 0;
            bool failed = false;
            reply.InProc = true;
            try
            {
                statusCode = Call(schema, name, args, reply, outputs);
            }
            catch (SqlError e)
            {
                reply.W.Message(true, e.Number, e.Class, e.Message, name);
                failed = true;
            }
            finally { reply.InProc = false; }
            // Output parameters come back in the order the client sent them.
            var sent = args.Where(a => a.output && a.name != null).Select(a => a.name).ToList();
            var ordered = sent.Select(n => outputs.FirstOrDefault(o => o.Item1.Equals(n, StringComparison.OrdinalIgnoreCase)) is var o && o.Item1 != null ? o : (n, types[n], (object)null)).ToList();
            reply.EndProc(statusCode, ordered, last, failed);
            if (r.More) r.Byte();
        }
    }
}
