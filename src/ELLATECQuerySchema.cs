/*
 * Describes the columns of a SQL Server table or result set, and matches a source description
 * against a destination one for bulk copy. Columns are loaded from a reader's schema table, from
 * DataTable columns or from the connection's Columns schema collection. Each column is stored
 * twice: in columns under its upper-cased name, and in columnsOrdinal as ordinal to that name. On
 * the destination schema, CheckAsDestinationOff checks each writable column against the source
 * schema and fills bcm with mappings keyed by source ordinal. On the source schema, MakeTableQuery
 * writes a SELECT that converts or truncates source columns to the destination's types, ordered by
 * the destination's clustered index, and hands it to a DataWorker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace IxveVel 
{
    public class ELLATECQuerySchema
    {
        /// <summary>
        /// Optional; every log call goes through ?., so a null log means nothing is logged.
        /// </summary>
        CLog spllog = null;
        string _Name = null;
        /// <summary>
        /// Keyed by upper-cased column name, so lookups between two schemas match names regardless
        /// of case.
        /// </summary>
        public SortedList<string, ELLATECQuerySchemaColumn> columns = null;
        /// <summary>
        /// Maps each column's ordinal to its key in columns; MakeTableQuery walks it so the SELECT
        /// lists columns in destination order.
        /// </summary>
        SortedList<int, string> columnsOrdinal = null;
        /// <summary>
        /// Bulk copy mappings built by CheckAsDestinationOff, keyed by the source column's ordinal,
        /// so ShowMapping lists them in source order.
        /// </summary>
        public SortedList<int, SqlBulkCopyColumnMapping> bcm = null;
        /// <summary>
        /// CLR type to SQL Server type name, read only by the DataColumn constructor; a DataColumn
        /// of a type not listed gets no fields set.
        /// </summary>
        static readonly Dictionary<Type, string> ToSqlType = new Dictionary<Type, string>
        {
            { typeof(byte), "tinyint" },
            { typeof(sbyte), "tinyint" },
            { typeof(short), "smallint" },
            { typeof(int), "int" },
            { typeof(long), "bigint" },
            { typeof(float), "real" },
            { typeof(double), "float" },
            { typeof(bool), "bit" },
            { typeof(decimal), "decimal" },
            { typeof(DateTime), "datetime" },
            { typeof(object), "sql_variant" },
            { typeof(string), "nvarchar" },
            { typeof(byte[]), "varbinary" },
            { typeof(Guid), "uniqueidentifier" },
            { typeof(TimeSpan), "time" },
        };
        /// <summary>
        /// Called on the destination schema with the source schema. Skipped destination columns are
        /// ignored. Every other destination column must either find a source column under the same
        /// upper-cased name that passes CheckAsSource, or not be marked AllowNull false. Each
        /// failure is logged and the loop carries on, so all problems are reported before false is
        /// returned. Perfectmap stays true only if every mapped source column has the same ordinal
        /// as its destination; for example, source Id at 0 and destination Id at 1 make it false.
        /// </summary>
        internal bool CheckAsDestinationOff(ELLATECQuerySchema SourceSchema, out bool Perfectmap)
        {
            string method = null;
            Perfectmap = true;
            // Cleared first so a repeated check does not add a second mapping under an ordinal,
            // which SortedList.Add would reject.
            bcm.Clear();
            bool hasOK = true;
            spllog?.KvClear();
            foreach (var dc in columns)
            {
                if (dc.Value.SkipColumn == false)
                {
                    if (SourceSchema.columns.ContainsKey(dc.Key))
                    {
                        ELLATECQuerySchemaColumn sc = SourceSchema.columns[dc.Key];
                        // A source column without an ordinal cannot be keyed in bcm, so it fails
                        // here; when CheckAsSource fails, it leaves the reason in sc.ErrorMessage,
                        // which is logged.
                        if (!sc.Ordinal.HasValue || !sc.CheckAsSource(dc.Value))
                        {
                            hasOK = false;
                            spllog?.WriteSplunkLog("CheckAsDestinationOff", method, CLog.iseverity.err, sc.ErrorMessage);
                        }
                        else
                        {
                            if (sc.Ordinal != dc.Value.Ordinal)
                                Perfectmap = false;
                            // Maps by name from source to destination, under the source ordinal.
                            bcm.Add(sc.Ordinal.Value, new SqlBulkCopyColumnMapping(sc.ColumnName, dc.Value.ColumnName));
                        }
                    }
                    else
                    {
                        if (dc.Value.AllowNull == false)
                        {
                            hasOK = false;
                            spllog?.WriteSplunkLog("CheckAsDestinationOff", method, CLog.iseverity.err, $"Source for {dc.Value.ColumnName} not found");
                        }
                    }
                }
            }
            return hasOK;
        }
        /// <summary>
        /// The name is used in log entries, and LoadSchema(ELLATECConnection) parses it as the
        /// table whose columns are read.
        /// </summary>
        public ELLATECQuerySchema(string name, CLog _log = null)
        {
            spllog = _log;
            _Name = name;
            columns = new SortedList<string, ELLATECQuerySchemaColumn>();
            columnsOrdinal = new SortedList<int, string>();
            bcm = new SortedList<int, SqlBulkCopyColumnMapping>();
        }
        public void Add(ELLATECQuerySchemaColumn c)
        {
            // Upper-casing here is what makes every lookup by name case-blind. A null ColumnName
            // throws before anything is stored, and a duplicate name makes columns.Add throw
            // before either list changes. A null or duplicate Ordinal throws only after the column
            // is already in columns.
            string cname = c.ColumnName.ToUpper();
            columns.Add(cname, c);
            columnsOrdinal.Add(c.Ordinal.Value, cname);
        }
        public void ShowColumns()
        {
            
            foreach (var c in columns)
            {
                spllog?.WriteSplunkLog("ShowColumns", _Name, CLog.iseverity.info, c.Value.ToString());
            }
        }
        public void AddSchema(DataTable schemaDT, bool skipIdentity)
        {
            // Each row of a schema table describes one column; the row constructor accepts both
            // the reader's and the information schema's column names.
            for (int i = 0; i < schemaDT.Rows.Count; i++)
            {
                Add(new ELLATECQuerySchemaColumn(schemaDT.Rows[i], skipIdentity));
            }
        }
        /// <summary>
        /// Takes the column layout from the reader's schema table, then closes the reader; a null
        /// reader leaves the schema unchanged.
        /// </summary>
        public void LoadSchema(SqlDataReader rd, bool skipIdentity)
        {
            if (rd != null)
            {
                using (DataTable schemaDT = rd.GetSchemaTable())
                {
                    AddSchema(schemaDT, skipIdentity);
                }
                rd.Close();
            }
        }
        /// <summary>
        /// Returns true in every case, including a null table.
        /// </summary>
        public bool LoadSchema(DataTable sourcedataTable)
        {
            if (sourcedataTable != null)
            {
                foreach (DataColumn dataColumn in sourcedataTable.Columns)
                {
                    Add(new ELLATECQuerySchemaColumn(dataColumn));
                }
            }
            return true;
        }
        /// <summary>
        /// Runs SELECT * against the quoted table name with the caller's CommandBehavior and takes
        /// the columns from the reader's schema. The connection is opened only if it was closed,
        /// and only then closed again, so the caller's connection state is kept. A connection in
        /// any other state that is not open gives false with nothing loaded.
        /// </summary>
        public bool LoadSchema(SqlConnection DestinationConnection, string Destination, CommandBehavior CmdBehav, bool skipIdentity)
        {
            bool ok = true;
            using (SqlCommand cmd = new SqlCommand())
            {
                // QuoteTableName brackets each part, e.g. sales.Orders becomes [sales].[Orders].
                cmd.CommandText = "select * from " + QuoteTableName(Destination);
                cmd.Connection = DestinationConnection;
                cmd.CommandType = CommandType.Text;
                ConnectionState ss = cmd.Connection.State;
                if (ss == ConnectionState.Closed)
                {
                    cmd.Connection.Open();
                }
                if (cmd.Connection.State == ConnectionState.Open)
                {
                    SqlDataReader dataReader = cmd.ExecuteReader(CmdBehav);
                    LoadSchema(dataReader, skipIdentity);
                    dataReader.Close();
                    if (ss == ConnectionState.Closed)
                    {
                        cmd.Connection.Close();
                    }
                }
                else
                   ok = false;
            }
            return ok;

        }
        /// <summary>
        /// Reads the table named by _Name from the connection's Columns schema collection, whose
        /// rows carry the upper-case names the row constructor handles. The restrictions are
        /// catalog, schema, table and column, so the null catalog and column mean any. Existing
        /// columns are cleared first so a reload replaces them; bcm is left as it is.
        /// </summary>
        public bool LoadSchema(ELLATECConnection Connection, bool skipIdentity)
        {
            bool ok = true;
            SQLObjectName quotedName = new SQLObjectName(_Name);
            string[] restrictions = new string[4] { null, quotedName.Schema, quotedName.ObjectName, null };
            columns.Clear();
            columnsOrdinal.Clear();

            // Same open-if-closed, close-if-opened pattern as the other overload; a connection
            // that cannot be brought to open gives false.
            ConnectionState ss = Connection.Connection.State;
            if (ss == ConnectionState.Closed)
            {
                Connection.Connection.Open();
            }
            if (Connection.Connection.State == ConnectionState.Open)
            {
                DataTable schemaDT = Connection.Connection.GetSchema("Columns", restrictions);
                AddSchema(schemaDT, skipIdentity);
                if (ss == ConnectionState.Closed)
                {
                    Connection.Connection.Close();
                }
            }
            else
                ok = false;
            return ok;

        }

        /// <summary>
        /// Builds " ORDER BY [c1],[c2] " from the clustered index's key columns, or returns an
        /// empty string when there is no clustered index or the connection cannot be opened.
        /// </summary>
        public string LoadDestinationOrder(ELLATECConnection DestinationConnection, string DestinationTable)
        {
            SQLObjectName quotedName = new SQLObjectName(DestinationTable);
            string orderby = string.Empty;
            string[] restrictions = new string[4] { null, quotedName.Schema, quotedName.ObjectName, null };
            ConnectionState ss = DestinationConnection.State;
            if (ss != ConnectionState.Open)
            {
                DestinationConnection.Open();
                if (DestinationConnection.State != ConnectionState.Open)
                    return string.Empty;
            }
            // The Indexes collection takes the same catalog, schema and table restrictions. The
            // loop takes the first row whose type_desc is CLUSTERED and stores its index name as
            // the fourth restriction for IndexColumns.
            DataTable dataTable = DestinationConnection.Connection.GetSchema("Indexes", restrictions);
            int typeOrdinal = dataTable.Columns.IndexOf("type_desc");
            if (typeOrdinal >= 0)
            {
                for (int i = 0; i < dataTable.Rows.Count; i++)
                { 
                    if (dataTable.Rows[i][typeOrdinal].Equals("CLUSTERED"))
                    {
                        restrictions[3] = (string)dataTable.Rows[i]["index_name"];
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(restrictions[3]))
            {
                DataTable indexDT = DestinationConnection.Connection.GetSchema("IndexColumns", restrictions);
                // Keyed by ordinal_position so key columns come out in index order; a repeated
                // position would make Add throw.
                SortedList<int, string> ixList = new SortedList<int, string>();
                foreach (DataRow item in indexDT.Rows)
                {
                    ixList.Add((int)item["ordinal_position"], (string)item["column_name"]);
                }
                if (ixList.Count > 0)
                {
                    StringBuilder sb = new StringBuilder(" ORDER BY ");
                    foreach (var item in ixList)
                    {
                        sb.Append($"[{item.Value}],");
                    }
                    // Turns the trailing comma into the trailing space shown in the summary.
                    sb[sb.Length - 1] = ' ';
                    orderby = sb.ToString();
                }
            }
            // Closes only a connection this method opened.
            if (ss != ConnectionState.Open)
            {
                DestinationConnection.Close();
            }
            return orderby;
        }
        public void ShowMapping()
        {
            // Logs each mapping as source=destination, in source ordinal order.
            foreach (var c in bcm)
            {
                spllog?.WriteSplunkLog("ShowMapping", _Name, CLog.iseverity.info, $"{c.Value.SourceColumn}={c.Value.DestinationColumn}");
            }
        }
        /// <summary>
        /// SqlCommandBuilder.QuoteIdentifier wraps each part in brackets and doubles any closing
        /// bracket, e.g. My]T becomes [My]]T]. The schema part is left off when it is empty.
        /// </summary>
        private static string QuoteTableName(string name)
        {
            SQLObjectName objectName = new SQLObjectName(name);
            using (SqlCommandBuilder builder = new SqlCommandBuilder())
            {
                string quotedObject = builder.QuoteIdentifier(objectName.ObjectName);
                return string.IsNullOrEmpty(objectName.Schema) ? quotedObject : builder.QuoteIdentifier(objectName.Schema) + "." + quotedObject;
            }
        }
        /// <summary>
        /// Called on the source schema with the destination schema. Walks destination columns in
        /// ordinal order and leaves out those with no source column of the same name. Returns true
        /// when some pair of types differs and has no rule below; dw is then marked
        /// eSourceType.Error and no command is built. False means dw.SourceSqlCommand now holds the
        /// query on the source connection.
        /// </summary>
        public bool MakeTableQuery(DataWorker dw, ELLATECQuerySchema dest, ELLATECConnection DestinationConnection, string DestinationTable)
        {
            string method = null;
            bool convert, casttotable, badtable; 
            badtable = false;
            string skiptext;
            StringBuilder sb = new StringBuilder("SELECT ");
            foreach (KeyValuePair<int, string> column in dest.columnsOrdinal)
            {
                string name = column.Value;
                ELLATECQuerySchemaColumn dC = dest.columns[column.Value];
                if (columns.ContainsKey(name))
                {
                    ELLATECQuerySchemaColumn sC = columns[name];
                    convert = casttotable = false;
                    skiptext = $"[{sC.ColumnName}]";
                    if (dC.DataType.Contains("char") && sC.DataType.Contains("char"))
                    {
                        // Truncates text that is longer than the destination. For example, a
                        // varchar(50) source into varchar(20) gives SUBSTRING([c],1,20). A max
                        // destination (size -1 in the information schema, int.MaxValue in a
                        // reader's) takes the text whole.
                        bool max = dC.ColumnSize < 0 || dC.ColumnSize == int.MaxValue;
                        if (!max && dC.ColumnSize < sC.ColumnSize)
                        {
                            skiptext = $"SUBSTRING({skiptext},1,{dC.ColumnSize})";
                            casttotable = true;
                        }
                        // A different text type is also wrapped in convert with the destination
                        // size, e.g. varchar(50) into nvarchar(20) gives
                        // convert(nvarchar(20),SUBSTRING([c],1,20)).
                        if (!dC.DataType.Equals(sC.DataType))
                        {
                            skiptext = $"convert({dC.DataType}({(max ? "max" : dC.ColumnSize.ToString())}),{skiptext})";
                            casttotable = true;
                        }
                    }
                    else if (dC.DataType.Contains("int") && sC.DataType.Contains("int"))
                    {
                        // Any two integer types such as tinyint, smallint, int and bigint pass;
                        // differing ones are converted, e.g. smallint into int gives
                        // [Dest]=convert(int, [c]).
                        convert = !dC.DataType.Equals(sC.DataType);
                    }
                    else if (dC.DataType.Contains("date") && sC.DataType.Contains("date"))
                    {
                        // Any two types whose names contain date, such as date and datetime,
                        // follow the same rule as integers.
                        convert = !dC.DataType.Equals(sC.DataType);
                    }
                    else if (dC.DataType.Contains("bit") && sC.DataType.Contains("int"))
                    {
                        // An integer source into bit always converts. A nullable source into a
                        // non-null bit maps null and 0 to 0 and every other value to 1. Otherwise
                        // positive values give 1, and other values, including null, pass through
                        // unchanged into the convert.
                        convert = true;
                        if (dC.AllowNull == false && sC.AllowNull == true)
                            skiptext = "CASE WHEN ISNULL(" + skiptext + ",0)<>0 THEN 1 ELSE 0 END";
                        else
                            skiptext = $"CASE WHEN {skiptext} >0 THEN 1 ELSE {skiptext} END";
                    }
                    else
                    {
                        // Types with no rule above must match exactly. Any difference, such as
                        // decimal into float, marks the whole query bad rather than only this
                        // column, and the loop carries on.
                        if (!dC.DataType.Equals(sC.DataType))
                        {
                            badtable = true;
                        }
                    }
                    if (convert)
                    {
                        skiptext = $"convert({dC.DataType}, {skiptext})";
                    }
                    // When a column is converted or shortened, the result is aliased with the
                    // destination name so bulk copy can match it by name.
                    if (convert || casttotable)
                    {
                        skiptext = $"[{dC.ColumnName}]=" + skiptext;
                    }
                    sb.Append(skiptext);
                    sb.Append(",");
                }
            }
            // Drops the last comma; if no destination column has a source, this removes the space
            // after SELECT instead.
            sb.Remove(sb.Length - 1, 1);
            if (!badtable)
            {
                // The ORDER BY comes from the destination table's clustered index, read on the
                // destination connection, while FROM names the source table.
                string orderby = LoadDestinationOrder(DestinationConnection, DestinationTable);
                sb.Append($" FROM {QuoteTableName(dw.SourceTable)} {orderby};");
                dw.SourceSqlCommand = new SqlCommand(sb.ToString());
                dw.SourceType = DataWorker.eSourceType.Command;
                dw.SourceSqlCommand.Connection = dw.SourceConnection.Connection;
                // The query text is added to the log's key-values before the info entry is
                // written.
                spllog?.KvAdd(CLog.skeys.sqlQuery, dw.SourceSqlCommand.CommandText, false);
                spllog?.WriteSplunkLog("MakeTableQuery", method, CLog.iseverity.info);
            }
            else
            {
                dw.SourceType = DataWorker.eSourceType.Error;
            }

            return badtable;
        }
        /// <summary>
        /// One column's description as read from a schema source. Fields stay null when the source
        /// gives no value, and SkipColumn true marks a column that cannot be written.
        /// </summary>
        public class ELLATECQuerySchemaColumn
        {
            public string ColumnName;
            public int? ColumnSize, numPrec, numScale;
            public bool? AllowNull, IsIdentity, SkipColumn;
            public string DataType, ErrorMessage;
            public int? Ordinal;

            public ELLATECQuerySchemaColumn()
            {
                ColumnName = DataType = string.Empty;
                ColumnSize = numPrec = numScale = Ordinal = null;
                AllowNull = IsIdentity = SkipColumn = null;
            }
            /// <summary>
            /// Only a DataType listed in ToSqlType sets any field, so a column of another type
            /// keeps ColumnName null. ColumnSize is the DataColumn's MaxLength, which is -1 when no
            /// limit is set, and the size checks treat that like max.
            /// </summary>
            public ELLATECQuerySchemaColumn(DataColumn dc)
            {
                if (ToSqlType.ContainsKey(dc.DataType))
                {
                    ColumnName = dc.ColumnName;
                    ColumnSize = dc.MaxLength;
                    AllowNull = dc.AllowDBNull;
                    Ordinal = dc.Ordinal;
                    IsIdentity = dc.AutoIncrement;
                    SkipColumn = false;
                    DataType = ToSqlType[dc.DataType];
                    if (DataType.Contains("{0}"))
                    {
                        DataType = DataType.Replace("{0}", ColumnSize.ToString());
                    }
                }
            }
            /// <summary>
            /// Takes each known field under either its reader schema-table name or its
            /// information-schema name, so both AddSchema callers share this constructor. The names
            /// in the first group are read by neither and are passed over. Values go through
            /// as-casts, so DBNull or a value of another boxed type gives null rather than
            /// throwing.
            /// </summary>
            public ELLATECQuerySchemaColumn(DataRow dr, bool skipIdentity)
            {
                SkipColumn = false;
                for (int i = 0; i < dr.Table.Columns.Count; i++)
                {
                    switch (dr.Table.Columns[i].ColumnName)
                    {
                        case "BaseTableName":
                        case "DataType":
                        case "IsUnique":
                        case "IsKey":
                        case "BaseServerName":
                        case "BaseColumnName":
                        case "BaseSchemaName":
                        case "BaseCatalogName":
                            break;
                        case "ColumnName":
                        case "COLUMN_NAME":
                            ColumnName = dr[i] as string;
                            break;
                        case "ColumnSize":
                        case "CHARACTER_MAXIMUM_LENGTH":
                            ColumnSize = dr[i] as int?;
                            break;
                        case "AllowDBNull":
                            AllowNull = dr[i] as bool?;
                            break;
                        case "IS_NULLABLE":
                            // The information-schema text YES means nullable; any other text means
                            // not nullable.
                            AllowNull = (((string)dr[i]).Equals("YES"));
                            break;
                        case "DataTypeName":
                        case "DATA_TYPE":
                            DataType = dr[i] as string;
                            break;
                        case "NumericPrecision":
                            numPrec = dr[i] as int?;
                            break;
                        case "NUMERIC_PRECISION":
                            numPrec = dr[i] as byte?;
                            break;
                        case "NumericScale":
                        case "NUMERIC_SCALE":
                            numScale = dr[i] as int?;
                            break;
                        case "IsIdentity":
                            IsIdentity = dr[i] as bool?;
                            break;
                        case "ORDINAL_POSITION":
                        case "ColumnOrdinal":
                            Ordinal = dr[i] as int?;
                            break;
                        case "IsReadOnly":
                        case "IsExpression":
                        case "IsRowVersion":
                            // Read-only, computed or rowversion columns cannot be written, so any
                            // of these flags being true marks the column skipped.
                            if ((dr[i] as bool?) == true)
                                SkipColumn = true;
                            break;
                        default:
                            break;
                    }
                }
                // Undoes the skip for an identity column when skipIdentity is false, so it stays a
                // bulk copy target; a skipped non-identity column stays skipped.
                if (SkipColumn == true && IsIdentity == true && !skipIdentity)
                {
                    SkipColumn = false;
                }
            }
            /// <summary>
            /// Returns true when the two type names are equal or form one of these directed pairs:
            /// nvarchar to varchar, varchar to nvarchar, varchar to char, char to varchar, nchar to
            /// char, char to nchar, smallint to int, tinyint to int, datetime to date, date to
            /// datetime. An empty or null name gives false. Sizes are not checked and ErrorMessage
            /// is not set; e.g. smallint to int is true, but int to smallint is false.
            /// </summary>
            public bool DataTypeConverts(string SourceType, string DestinationType)
            {
                if (string.IsNullOrEmpty(SourceType) || string.IsNullOrEmpty(DestinationType))
                    return false;
                if (!SourceType.Equals(DestinationType))
                {
                    if (!SourceType.Equals("nvarchar") || !DestinationType.Equals("varchar"))
                    {
                        if (!SourceType.Equals("varchar") || !DestinationType.Equals("nvarchar"))
                        {
                            if (!SourceType.Equals("varchar") || !DestinationType.Equals("char"))
                            {
                                if (!SourceType.Equals("char") || !DestinationType.Equals("varchar"))
                                {
                                    if (!SourceType.Equals("nchar") || !DestinationType.Equals("char"))
                                    {
                                        if (!SourceType.Equals("char") || !DestinationType.Equals("nchar"))
                                        {
                                            if (!SourceType.Equals("smallint") || !DestinationType.Equals("int"))
                                            {
                                                if (!SourceType.Equals("tinyint") || !DestinationType.Equals("int"))
                                                {
                                                    if (!SourceType.Equals("datetime") || !DestinationType.Equals("date"))
                                                    {
                                                        return SourceType.Equals("date") && DestinationType.Equals("datetime");
                                                    }
                                                    return true;
                                                }
                                                return true;
                                            }
                                            return true;
                                        }
                                        return true;
                                    }
                                    return true;
                                }
                                return true;
                            }
                            return true;
                        }
                        return true;
                    }
                    return true;
                }
                return true;
            }
            /// <summary>
            /// Like the check above, but also allows nvarchar to char. For every pair except the
            /// integer and date pairs, the destination size must be known and at least as large as
            /// the source size, unless the destination is max or has no character length.
            /// </summary>
            protected bool DataTypeConverts(string ColumnName, string SourceType, string DestinationType, int? SourceSize, int? DestinationSize)
            {
                if (string.IsNullOrEmpty(SourceType) || string.IsNullOrEmpty(DestinationType))
                    return false;
                // These integer and date pairs pass with no size check.
                if (SourceType.Equals("smallint") && DestinationType.Equals("int") ||
                    SourceType.Equals("tinyint") && DestinationType.Equals("int") ||
                    SourceType.Equals("datetime") && DestinationType.Equals("date") ||
                    SourceType.Equals("date") && DestinationType.Equals("datetime")
                    )
                    return true;
                bool typeOk = true;
                if (!SourceType.Equals(DestinationType))
                {
                    if (!SourceType.Equals("nvarchar") || !DestinationType.Equals("varchar"))
                    {
                        if (!SourceType.Equals("nvarchar") || !DestinationType.Equals("char"))
                        {
                            if (!SourceType.Equals("varchar") || !DestinationType.Equals("nvarchar"))
                            {
                                if (!SourceType.Equals("varchar") || !DestinationType.Equals("char"))
                                {
                                    if (!SourceType.Equals("char") || !DestinationType.Equals("varchar"))
                                    {
                                        if (!SourceType.Equals("nchar") || !DestinationType.Equals("char"))
                                        {
                                            typeOk = SourceType.Equals("char") && DestinationType.Equals("nchar");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //Kell a méret is.
                if (!typeOk)
                {
                    // The message is kept on this column, where CheckAsDestinationOff reads it for
                    // its log entry.
                    ErrorMessage = $"Destination {ColumnName} wrong type source={SourceType} dest={DestinationType}";
                    return false;
                }
                // The information schema gives no size for a type without a character length, such
                // as int, and -1 for max; both take the source whole. Otherwise a null size on
                // either side fails. The error message spells "to small" as it stands.
                if (DestinationSize == null && !DestinationType.Contains("char") || DestinationSize < 0 ||
                    SourceSize != null && DestinationSize != null && DestinationSize >= SourceSize)
                {
                    // For example, varchar size 10 into varchar size 20 returns true here, while
                    // size 50 into size 20 falls through to the message below.
                    return true;
                }
                ErrorMessage = $"Destination {ColumnName} to small source={SourceSize} dest={DestinationSize}";
                return false;
            }
            /// <summary>
            /// Called on the source column with its destination. A destination marked SkipColumn
            /// fails at once; otherwise the protected check compares types and sizes. ErrorMessage
            /// is reset first, so it is empty after true and holds the reason after false.
            /// </summary>
            internal bool CheckAsSource(ELLATECQuerySchemaColumn destinationColumn)
            {
                bool ok = true;
                ErrorMessage = string.Empty;
                if (destinationColumn.SkipColumn == true)
                {
                    ok = false;
                    ErrorMessage = $"Destination {destinationColumn.ColumnName} not writeable";
                }
                else
                {
                    ok = DataTypeConverts(destinationColumn.ColumnName, this.DataType, destinationColumn.DataType, this.ColumnSize, destinationColumn.ColumnSize);
                }
                return ok;
            }
            public override string ToString()
            {
                // Gives e.g. "Name nvarchar(50) " with a trailing space; a null size prints as
                // empty parentheses.
                return $"{ColumnName} {DataType}({ColumnSize}) ";
            }
        }
    }
}
