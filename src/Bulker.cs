/*
 * Copies rows from a SQL Server or OLE DB source into one or more SQL Server destinations through
 * SqlCommands.BulkTo, and reports each run into a message buffer and a key-value log. The
 * DataWorker methods call Prepare, load each destination's schema and column mappings, then either
 * stream a reader or hand over a DataTable. The parameter-driven Execute overloads build the
 * DataTable themselves with a data adapter and get mappings from checkSchemas. Runs clear the
 * spLog key-values before and after, and that log state is shared by every run on one instance.
 * Errors set a ref flag instead of being thrown, and at the end either one success line or the
 * buffered error text is appended.
 */
namespace IxveVel;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using static IxveVel.CLog;
using static IxveVel.extensions;

public class Bulker
{
    /// <summary>
    /// SqlCommands performs the bulk copies and schema checks; messages, spLog and htmlLog are read
    /// from it, so all four fields share one logger and one message buffer.
    /// </summary>
    public SqlCommands SqlCommands;
    public StringBuilder? messages;
    public htmlLog htmlLog;
    public CLog? spLog;

    /// <summary>
    /// When sqlCmds is given, sbMessages is ignored and every field comes from sqlCmds. Otherwise a
    /// new SqlCommands is built around sbMessages (or null), and its fields are then read back, so
    /// this.messages is whatever buffer SqlCommands exposes.
    /// </summary>
    public Bulker(CLog Log, bool IsHTML = true, SqlCommands? sqlCmds = null, StringBuilder? sbMessages = null)
    {
        if (sqlCmds != null)
        {
            this.SqlCommands = sqlCmds;
        }
        else
        {
            if (sbMessages != null)
            {
                this.messages = sbMessages;
            }

            this.SqlCommands = new SqlCommands(Log, IsHTML, this.messages);
        }
        this.messages = this.SqlCommands.messages;
        this.spLog = this.SqlCommands.spLog;
        this.htmlLog = this.SqlCommands.htmlLog;
    }

    /// <summary>
    /// Executes co only to read its result schema, adding one column per non-expression result
    /// column to dtResult. The connection is opened when it is not already open, and afterwards it
    /// is closed only when keepOpen is false, whatever its earlier state. Failures are logged under
    /// the step held in block and swallowed. The return is dtResult's total column count, including
    /// columns it already had, so a caller passing an empty table gets 0 when nothing was added.
    /// </summary>
    public static int getQrySchemaStatic(DataTable dtResult, SqlCommand co, bool keepOpen = true, CLog? spLog = null)
    {
        string block = "open";
        ConnectionState oldState = co.Connection.State;
        try
        {
            if (oldState != ConnectionState.Open)
            {
                co.Connection.Open();
            }
            block = "Exec";
            SqlDataReader? rs = co.ExecuteReader();
            if (rs != null)
            {
                Bulker.getQrySchemaStatic(rs, dtResult, spLog);
                rs.Close();
            }
            if (!keepOpen)
            {
                co.Connection.Close();
            }
        }
        catch (Exception ex)
        {
            spLog?.WriteException("getQrySchemaStatic", block, ex);
        }

        return (dtResult.Columns.Count);
    }
    /// <summary>
    /// Obsolete with the error flag set, so any call to this overload fails to compile; it only
    /// forwards to the static version without a logger.
    /// </summary>
    [Obsolete("This method has been deprecated. Use getQrySchemaStatic instead.", true)]
    public int getQrySchema(DataTable dtResult, SqlCommand co, bool keepOpen = true)
    {
        return (Bulker.getQrySchemaStatic(dtResult, co, keepOpen, null));
    }
    /// <summary>
    /// Builds DataColumns from the reader's schema table, taking each column's name, CLR type,
    /// nullability and identity flag. A null reader adds nothing and returns the current count. An
    /// exception part-way through leaves the columns added so far in dtResult.
    /// </summary>
    public static int getQrySchemaStatic(SqlDataReader rs, DataTable dtResult, CLog? spLog = null)
    {
        string block = "open";
        if (rs != null)
        {
            try
            {
                block = "GetSchemaTable";
                using (DataTable schemaTable = rs.GetSchemaTable())
                {
                    block = "parse";
                    foreach (DataRow dr in schemaTable.Rows)
                    {
                        // A null IsExpression counts as a plain column; only rows flagged true are
                        // left out.
                        if (dr.IsNull("IsExpression") || !((bool)dr["IsExpression"]))
                        {
                            DataColumn newDtCol = new DataColumn(dr["ColumnName"].ToString());

                            string? clColType = dr["DataType"].ToString();
                            // DataType holds a System.Type, so ToString yields its full name, e.g.
                            // "System.Int32", which Type.GetType resolves back to the type.
                            newDtCol.DataType = Type.GetType(clColType);
                            // Only strings carry a length: an nvarchar(50) column gets MaxLength
                            // 50, and every other type gets -1, DataColumn's value for no limit.
                            if (clColType == "System.String")
                            {
                                newDtCol.MaxLength = (int)dr["ColumnSize"];
                            }
                            else
                            {
                                newDtCol.MaxLength = -1;
                            }
                            newDtCol.AllowDBNull = (bool)dr["AllowDBNull"];
                            newDtCol.AutoIncrement = (bool)dr["IsIdentity"];
                            dtResult.Columns.Add(newDtCol);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                spLog?.WriteException("getQrySchemaStatic2", block, ex);
            }
        }

        return (dtResult.Columns.Count);
    }
    /// <summary>
    /// Obsolete with the error flag like the other instance overload; it forwards without a logger.
    /// </summary>
    [Obsolete("This method has been deprecated. Use getQrySchemaStatic instead.", true)]
    public int getQrySchema(SqlDataReader rs, DataTable dtResult)
    {
        return (Bulker.getQrySchemaStatic(rs, dtResult));
    }
    /// <summary>
    /// Streams each destination directly from a source reader without buffering rows. The return
    /// value and the success line report the rows that the last destination holds after its copy.
    /// </summary>
    public int ExecuteStream(DataWorker bp, ref bool error)
    {
        // Overwritten for each destination, so it ends as the last destination's RecordsRead.
        int recordsAffected = 0;
        // Collects only the fatal-error text; it reaches messages only when the run ends with
        // error set.
        StringBuilder? localMessages = new StringBuilder();
        string block;

        this.spLog?.SeverityReset();

        block = "bp-Prepare";
        this.spLog?.SetModuleStep(bp.TaskName, block);
        try
        {
            // An Error result ends the run at once with 0, without a message line and without
            // clearing the key-values.
            switch (bp.Prepare())
            {
                case DataWorker.eSourceType.Error:
                    error = true;
                    this.spLog?.WriteSplunkLog(bp.TaskName, block, iseverity.err, bp.GetErrormessage());
                    return (0);

            }
            // Persistent key-values from earlier runs are dropped before this run's source info is
            // added.
            spLog?.KvClear(andPersistent: true);
            bp.AddSourceInfoToLog(this.spLog, true);

            block = "Mapping";
            // MakeTableQuery turns a table source into a command; the table and its schema are
            // kept so that each destination gets its own query.
            string? sourceTable = bp.SourceType == DataWorker.eSourceType.Table ? bp.SourceTable : null;
            ELLATECQuerySchema tableSchema = bp.SourceSchema;
            // error is the caller's flag passed by ref; if it is already true, no destination is
            // copied, 0 is returned and no success line is written.
            if (!error)
            {
                for (int indx = 0; indx < bp.DestinationConnections.Length; indx++)
                {
                    ELLATECConnection ellatecCO = bp.DestinationConnections[indx];

                    // Each destination gets its own schema object, whose bcm holds the column
                    // mappings BulkTo uses for that destination.
                    ELLATECQuerySchema schema = new ELLATECQuerySchema(bp.Destinations[indx], spLog);
                    // Identity columns are skipped as DataWorker.Prepare skips them: only when
                    // BCOptions does not keep identity values.
                    bool skipIdentity = (bp.BCOptions & SqlBulkCopyOptions.KeepIdentity) != SqlBulkCopyOptions.KeepIdentity;
                    // A destination whose schema does not load is passed over without setting
                    // error or logging here.
                    if (schema.LoadSchema(ellatecCO.Connection, bp.Destinations[indx], bp.SchemaReaderBehaviour, skipIdentity))
                    {
                        // LoadSourceSchema refreshes bp.SourceSchema after the query is rebuilt,
                        // before the check below reads it.
                        if (sourceTable != null)
                        {
                            bp.SourceTable = sourceTable;
                            tableSchema.MakeTableQuery(bp, schema, ellatecCO, bp.Destinations[indx]);
                            bp.LoadSourceSchema(skipIdentity);
                        }

                        // A false result sets error and logs the destination table name; a true
                        // result also reports through sequentialNeeded whether SequentialAccess
                        // must be added.
                        if (schema.CheckAsDestinationOff(bp.SourceSchema, out bool sequentialNeeded))
                        {
                            this.spLog?.SeverityReset();
                            // SingleResult limits the reader to the first result set;
                            // SequentialAccess makes columns readable only in order, so large
                            // values are not buffered whole.
                            CommandBehavior behavior = CommandBehavior.SingleResult;
                            if (sequentialNeeded)
                            {
                                behavior |= CommandBehavior.SequentialAccess;
                            }
                            // A fresh reader is opened for each destination because one reader can
                            // be consumed only once; null sets error for this destination.
                            SqlDataReader? rs = bp.GetSourceDataReader(behavior);

                            if (rs != null)
                            {
                                // keepOpen: true leaves the destination connection open after the
                                // copy.
                                this.SqlCommands.BulkTo(ellatecCO.Connection, rs, bp.Destinations[indx], schema.bcm, ref error, keepOpen: true, bp, timeout: -1);
                                rs.Close();
                                recordsAffected = bp.RecordsRead;
                            }
                            else
                            {
                                error = true;
                            }
                        }
                        else
                        {
                            error = true;
                            this.spLog?.KvAdd(skeys.sqlTableName, bp.Destinations[indx]);
                            this.spLog?.WriteSplunkLog(nameof(ExecuteStream), block, iseverity.err);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, so destinations after the failing one are not attempted.
            this.spLog?.WriteException(bp.TaskName, nameof(ExecuteStream), ex);
            if (bp.AppendToMessages)
            {
                localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(bp.TaskName)}, fatal error {ex.Message}  ");
            }
            error = true;
        }
        // With AppendToMessages off or no buffer, nothing is reported here and only the spLog
        // entries remain.
        if (bp.AppendToMessages && this.messages != null)
        {
            if (!error)
            {
                this.messages.AppendLine($"{this.htmlLog.strSuccess}: {nameof(ExecuteStream)}={htmlLog.mdString(bp.TaskName)}, records={recordsAffected}  ");
            }
            else
            {
                this.messages.Append(localMessages);
            }
        }
        // Reached on every path except the Prepare error return, so the next run starts without
        // this run's source info.
        this.spLog?.KvClear(andPersistent: true);

        return (recordsAffected);
    }
    /// <summary>
    /// Like ExecuteStream, but also accepts an in-memory DataTable as the source. Prepare runs
    /// outside the try block, so an exception from it propagates to the caller. The return value is
    /// the row count of the last destination, as in ExecuteStream.
    /// </summary>
    public int ExecuteDataTable(DataWorker bp, ref bool error)
    {
        int recordsAffected = 0;
        StringBuilder? localMessages = new StringBuilder();
        string block;

        block = "\"bp-Prepare\"";
        // Clears the key-values before Prepare, unlike ExecuteStream, and no severity reset is
        // made at the start.
        this.spLog?.KvClear(andPersistent: true);
        switch (bp.Prepare())
        {
            case DataWorker.eSourceType.Error:
                error = true;
                this.spLog?.WriteSplunkLog(bp.TaskName, block, iseverity.err, bp.GetErrormessage());
                return (0);
        }

        try
        {
            block = "Mapping";
            bp.AddSourceInfoToLog(this.spLog, false);
            string? sourceTable = bp.SourceType == DataWorker.eSourceType.Table ? bp.SourceTable : null;
            ELLATECQuerySchema tableSchema = bp.SourceSchema;

            if (!error)
            {
                for (int indx = 0; indx < bp.DestinationConnections.Length; indx++)
                {
                    ELLATECConnection ellatecCO = bp.DestinationConnections[indx];

                    ELLATECQuerySchema schema = new ELLATECQuerySchema(bp.Destinations[indx], spLog);
                    bool skipIdentity = (bp.BCOptions & SqlBulkCopyOptions.KeepIdentity) != SqlBulkCopyOptions.KeepIdentity;
                    // The LoadSchema result is not checked here, so a destination whose schema did
                    // not load still reaches CheckAsDestinationOff.
                    schema.LoadSchema(ellatecCO.Connection, bp.Destinations[indx], bp.SchemaReaderBehaviour, skipIdentity);
                    if (sourceTable != null)
                    {
                        bp.SourceTable = sourceTable;
                        tableSchema.MakeTableQuery(bp, schema, ellatecCO, bp.Destinations[indx]);
                        bp.LoadSourceSchema(skipIdentity);
                    }
                    if (schema.CheckAsDestinationOff(bp.SourceSchema, out bool sequentialNeeded))
                    {
                        spLog?.SeverityReset();

                        // A DataTable source is copied straight from bp.SourceDataTable and needs
                        // no reader or CommandBehavior; other source types open a fresh reader per
                        // destination, as in ExecuteStream.
                        if (bp.SourceType != DataWorker.eSourceType.DataTable)
                        {
                            CommandBehavior behavior = CommandBehavior.SingleResult;
                            if (sequentialNeeded)
                            {
                                behavior |= CommandBehavior.SequentialAccess;
                            }

                            SqlDataReader? rs = bp.GetSourceDataReader(behavior);

                            if (rs != null)
                            {
                                this.SqlCommands.BulkTo(ellatecCO.Connection, rs, bp.Destinations[indx], schema.bcm, ref error, true, bp, -1);
                                rs.Close();
                            }
                            else
                            {
                                error = true;
                            }
                        }
                        else
                        {
                            this.SqlCommands.BulkTo(ellatecCO.Connection, bp.SourceDataTable, bp.Destinations[indx], schema.bcm, ref error, true, bp, -1);
                        }
                        // Set after each destination, whether or not its copy succeeded.
                        recordsAffected = bp.RecordsRead;

                    }
                    else
                    {
                        error = true;
                        this.spLog?.KvAdd(skeys.sqlTableName, bp.Destinations[indx]);
                        this.spLog?.WriteSplunkLog(nameof(ExecuteDataTable), block, iseverity.err);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.spLog?.WriteException(bp.TaskName, nameof(ExecuteDataTable), ex);
            if (bp.AppendToMessages)
            {
                localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(bp.TaskName)}, fatal error {ex.Message}  ");
            }
            error = true;
        }
        if (bp.AppendToMessages && this.messages != null)
        {
            if (!error)
            {
                this.messages.AppendLine($"{this.htmlLog.strSuccess}: {nameof(ExecuteDataTable)}={htmlLog.mdString(bp.TaskName)}, records={recordsAffected}  ");
            }
            else
            {
                this.messages.Append(localMessages);
            }
        }
        this.spLog?.KvClear(andPersistent: true);

        return (recordsAffected);
    }

    /// <summary>
    /// Buffers the whole source into one DataTable named after the first destination, checks
    /// MinRecords once, then copies that table to every destination with mappings from
    /// checkSchemas. The count reported is the table's row count, not bp.RecordsRead.
    /// </summary>
    [Obsolete]
    public int Execute(DataWorker bp, ref bool error)
    {
        int recordsAffected = 0;
        StringBuilder? localMessages = new StringBuilder();
        string? block = null;
        string? errString = string.Empty;

        this.spLog?.SeverityReset();

        block = "bp-prepare";
        // Prepare runs outside the try, so its exceptions reach the caller; an Error result
        // returns 0 without clearing the key-values.
        if (bp.Prepare() == DataWorker.eSourceType.Error)
        {
            error = true;
            this.spLog?.WriteSplunkLog(bp.TaskName, block, iseverity.err, bp.GetErrormessage());
            return (0);
        }

        try
        {
            this.spLog?.KvClear(true);
            using (DataTable sqlDt = new DataTable(bp.Destinations[0]))
            {
                bp.AddSourceInfoToLog(this.spLog, false);
                // Column definitions go into sqlDt before FillData loads the rows.
                bp.FillSchema(sqlDt);

                try
                {
                    block = "FillData";
                    bp.FillData(sqlDt);
                    // FillData catches its own errors; a failed fill is handed to the handler
                    // below.
                    if (bp.Error == DataWorker.eErrorType.FillDataError)
                    {
                        throw new DataException(bp.GetErrormessage());
                    }
                }
                catch (Exception ex)
                {
                    // Logs the failure, writes the table's row errors to the log and rethrows, so
                    // the outer handler logs the same exception again and adds the fatal message
                    // line.
                    this.spLog?.WriteException(bp.TaskName, block, ex);
                    error = true;
                    if (bp.AppendToMessages)
                    {
                        localMessages.AppendLine($"{this.htmlLog.strError},task={htmlLog.mdString(bp.TaskName)},Message={ex.Message}");
                    }
                    this.spLog?.TableErrorToLog(sqlDt);
                    throw;
                }

                // Checked once for all destinations: with MinRecords 10 and 7 rows, error is set,
                // "minrecords 7<10" is logged and no destination is copied.
                if (sqlDt.Rows.Count < bp.MinRecords)
                {
                    errString = $"minrecords {sqlDt.Rows.Count}<{bp.MinRecords}";
                    if (bp.AppendToMessages)
                    {
                        localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(bp.TaskName)}, records= {sqlDt.Rows.Count},minRecords={bp.MinRecords}  ");
                    }
                    error = true;
                    this.spLog?.WriteSplunkLog(bp.TaskName, block, iseverity.err, errString);
                }
                if (!error)
                {
                    // One mapping list is passed by ref to checkSchemas for each destination, so
                    // each call starts from whatever the previous call left in it.
                    List<SqlBulkCopyColumnMapping> columnMappings = new List<SqlBulkCopyColumnMapping>();

                    for (int indx = 0; indx < bp.DestinationConnections.Length; indx++)
                    {
                        ELLATECConnection ellatecCO = bp.DestinationConnections[indx];
                        block = "Check";
                        this.SqlCommands.checkSchemas(ellatecCO.Connection, sqlDt, bp.Destinations[indx], ref error, ref columnMappings, this.spLog);
                        // Set to the buffered row count before the copy, so a failed copy does not
                        // change it.
                        recordsAffected = sqlDt.Rows.Count;
                        if (bp.AppendToMessages)
                        {
                            localMessages.AppendLine($"Process:task=`{bp.TaskName}`, records= {sqlDt.Rows.Count}  ");
                        }

                        errString = string.Empty;
                        this.spLog?.SeverityReset();
                        block = "BCP";
                        this.SqlCommands.BulkTo(ellatecCO.Connection, sqlDt, bp.Destinations[indx], columnMappings, ref error, keepOpen: true, timeout: -1);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.spLog?.WriteException(bp.TaskName, block, ex);
            if (bp.AppendToMessages)
            {
                localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(bp.TaskName)}, fatal error {ex.Message}  ");
            }
            error = true;
        }
        if (bp.AppendToMessages && this.messages != null)
        {
            if (!error)
            {
                this.messages.AppendLine($"{this.htmlLog.strSuccess}: BulkLoad={htmlLog.mdString(bp.TaskName)}, records={recordsAffected}  ");
            }
            else
            {
                this.messages.Append(localMessages);
            }
        }
        this.spLog?.KvClear(andPersistent: true);

        return (recordsAffected);
    }
    /// <summary>
    /// Fills a DataTable from sourceQuery and copies it to each connection in conDests. Of options
    /// only alternatefill is evaluated; SqlPa are the command's parameters.
    /// </summary>
    public int Execute(string taskName, SqlConnection conSource, SqlConnection[] conDests, string sourceQuery, CommandType sourceType, string destinationObject, int minRecords, ref bool error, bBulkOptions options = bBulkOptions.none, SqlParameter[]? SqlPa = null)
    {
        string? block = null;
        int recordsAffected = 0;
        StringBuilder localMessages = new StringBuilder();
        string errString = string.Empty;
        this.spLog?.SeverityReset();
        try
        {
            this.spLog?.KvClear(andPersistent: true);
            List<SqlBulkCopyColumnMapping> columnMappings = new List<SqlBulkCopyColumnMapping>();
            using (DataTable sqlDt = new DataTable(destinationObject))
            {
                using (SqlCommand sqlCmd = new SqlCommand(sourceQuery, conSource) { CommandType = sourceType })
                {
                    if (SqlPa != null) { sqlCmd.Parameters.AddRange(SqlPa); }
                    // The log key joins server, database and query text with dots, e.g.
                    // "srv.db.select * from t".
                    this.spLog?.KvAdd(skeys.sqlFrom, conSource.DataSource + "." + conSource.Database + "." + sourceQuery, false);
                    using (SqlDataAdapter sqlAd = new SqlDataAdapter(sqlCmd))
                    {
                        block = "fill";
                        // When the alternatefill bit is clear, FillSchema builds the columns and
                        // their key and unique constraints are removed, so rows repeating a key
                        // value do not make Fill throw a ConstraintException. When the bit is set,
                        // getQrySchemaStatic executes the command once to read the schema and
                        // leaves the connection open.
                        if ((options & bBulkOptions.alternatefill) == 0)
                        {
                            block = "alternatefill fill";
                            sqlAd.FillSchema(sqlDt, SchemaType.Source);
                            sqlDt.PrimaryKey = null;
                            for (int indx = 0; indx < sqlDt.Columns.Count; indx++)
                            {
                                sqlDt.Columns[indx].Unique = false;
                            }
                        }
                        else
                        {
                            block = nameof(getQrySchemaStatic);
                            getQrySchemaStatic(sqlDt, sqlCmd, true, this.spLog);
                        }
                        try
                        {
                            sqlAd.Fill(sqlDt);
                        }
                        catch (Exception ex)
                        {
                            this.spLog?.WriteException(taskName, block, ex);
                            error = true;
                            localMessages.AppendLine($"{this.htmlLog.strError},task={htmlLog.mdString(taskName)},Message={ex.Message}");
                            errString = ex.Message;
                            // The partly filled table's row errors are logged before the exception
                            // goes on to the outer handler.
                            this.dispRowError(sqlDt);
                            throw;
                        }
                    }
                }

                block = "bcp";
                // Every destination is checked and copied from the same buffered table, and
                // minRecords is compared with the same count each time, so it passes or fails for
                // all destinations alike.
                foreach (SqlConnection conDest in conDests)
                {
                    this.SqlCommands.checkSchemas(conDest, sqlDt, destinationObject, ref error, ref columnMappings, this.spLog);
                    recordsAffected = sqlDt.Rows.Count;
                    localMessages.AppendLine($"Process:task=`{taskName}`, records= {sqlDt.Rows.Count}  ");
                    if (sqlDt.Rows.Count >= minRecords)
                    {
                        errString = string.Empty;
                        this.spLog?.SeverityReset();
                        this.SqlCommands.BulkTo(conDest, sqlDt, destinationObject, columnMappings, ref error, keepOpen: true, timeout: -1);
                        this.spLog?.WriteSplunkLog(taskName, block);
                    }
                    else
                    {
                        errString = $"minrecords {sqlDt.Rows.Count}<{minRecords}";
                        localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(taskName)}, records= {sqlDt.Rows.Count},minRecords={minRecords}  ");
                        error = true;
                        this.spLog?.WriteSplunkLog(taskName, block, iseverity.err, errString);
                    }
                    // Set after each copy or rejection, replacing the previous destination's
                    // value.
                    this.spLog?.KvSet(skeys.recordsAffected, recordsAffected.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            errString = ex.Message;
            localMessages.AppendLine($"{this.htmlLog.strError}:Query={htmlLog.mdString(taskName)}, fatal error {ex.Message}  ");
            error = true;
            this.spLog?.WriteException(taskName, block, ex);
        }
        // Reporting here does not depend on an AppendToMessages setting. localMessages holds a
        // Process line per destination, shown only when error is set.
        if (this.messages != null)
        {
            if (!error)
            {
                this.messages.AppendLine($"{this.htmlLog.strSuccess}: BulkLoad={htmlLog.mdString(taskName)}, records={recordsAffected}  ");
            }
            else
            {
                this.messages.Append(localMessages);
            }
        }
        this.spLog?.KvClear(andPersistent: true);
        return (recordsAffected);
    }

    /// <summary>
    /// Wraps the single destination in a one-element array and behaves as the array overload.
    /// </summary>
    public int Execute(string taskName, SqlConnection conSource, SqlConnection conDest, string sourceQuery, CommandType sourceType, string destinationObject, int minRecords, ref bool error, bBulkOptions options = bBulkOptions.none, SqlParameter[]? SqlPa = null)
    {
        return (this.Execute(taskName, conSource, new SqlConnection[1] { conDest }, sourceQuery, sourceType, destinationObject, minRecords, ref error, options, SqlPa));
    }
    /// <summary>
    /// Maps sqlRdr's columns by name and streams it into each destination, as ExecuteStream does;
    /// a load below minRecords is rolled back. A reader can be read once, so for two or more
    /// destinations its rows are loaded into a DataTable first and each destination is copied from
    /// there. Returns the count of the last load and reports into messagesGlobal.
    /// </summary>
    public int Execute(string taskName, SqlDataReader sqlRdr, SqlConnection[] conDests, string sourceQuery, CommandType sourceType, string destinationObject, int minRecords, ref bool error, ref StringBuilder? messagesGlobal, bool alternateFill = false)
    {
        string? block = "Execute";
        int recordsAffected = 0;
        StringBuilder localMessages = new StringBuilder();
        this.spLog?.SeverityReset();

        try
        {
            this.spLog?.KvClear(andPersistent: true);
            List<SqlBulkCopyColumnMapping> columnMappings = new List<SqlBulkCopyColumnMapping>();
            using (DataTable sqlDt = new DataTable(destinationObject))
            {
                block = "Schema";
                // Only the schema is read here; the reader's rows stay unread until Load or BulkTo
                // consumes them.
                getQrySchemaStatic(sqlRdr, sqlDt);
                sqlDt.PrimaryKey = null;
                // we need to untag this as the table already has a logical
                // primary key, which would be used for the destination
                // of the next bcp... Since we only need mapping here
                // it does not make a difference whether we have the
                // primary key information... This prevents the issue
                // with >duplicate key< errors
                for (int indx = 0; indx < sqlDt.Columns.Count; indx++)
                {
                    sqlDt.Columns[indx].Unique = false;
                }

                // The DataWorker is not prepared; it carries MinRecords into BulkTo and receives
                // RecordsRead back.
                DataWorker bp = new DataWorker(taskName, this) { MinRecords = minRecords };
                if (conDests.Length > 1)
                    sqlDt.Load(sqlRdr);
                foreach (SqlConnection conDest in conDests)
                {
                    this.SqlCommands.checkSchemas(conDest, sqlDt, destinationObject, ref error, ref columnMappings, this.spLog);
                    // BulkTo takes the mappings as a SortedList keyed by position, so the list
                    // from checkSchemas is copied with keys 0, 1, 2 in its own order.
                    SortedList<int, SqlBulkCopyColumnMapping> bcm = new SortedList<int, SqlBulkCopyColumnMapping>();
                    for (int indx = 0; indx < columnMappings.Count; indx++)
                    {
                        bcm.Add(indx, columnMappings[indx]);
                    }
                    if (conDests.Length > 1)
                        this.SqlCommands.BulkTo(conDest, sqlDt, destinationObject, bcm, ref error, true, bp, -1);
                    else
                        this.SqlCommands.BulkTo(conDest, sqlRdr, destinationObject, bcm, ref error, keepOpen: true, bp, timeout: -1);
                    recordsAffected = bp.RecordsRead;
                    localMessages.AppendLine($"Process:task={taskName}, records= {recordsAffected}");
                    // error accumulates across destinations: once one load sets it, every later
                    // destination also appends an error line with bp's message.
                    if (error)
                    {
                        localMessages.AppendLine($"{this.htmlLog.strError}:Query={taskName}, {bp.GetErrormessage()}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            error = true;
            localMessages.AppendLine($"{this.htmlLog.strError}:Query={taskName}, fatal error {ex.Message}");
            this.spLog?.WriteException(taskName, block, ex);
        }
        if (messagesGlobal != null)
        {
            if (!error)
            {
                messagesGlobal.AppendLine($"{this.htmlLog.strSuccess}: BulkLoad={htmlLog.mdString(taskName)}, records={recordsAffected}");
            }
            else
            {
                messagesGlobal.Append(localMessages);
            }
        }
        this.spLog?.KvClear(andPersistent: true);
        return (recordsAffected);
    }

    /// <summary>
    /// Follows the flow of the SqlConnection array overload, with an OLE DB adapter, without
    /// command parameters and always through FillSchema, and reports into messagesGlobal instead of
    /// this.messages.
    /// </summary>
    public int Execute(string taskName, System.Data.OleDb.OleDbConnection conSource, SqlConnection[] conDests, string sourceQuery, CommandType sourceType, string destinationObject, int minRecords, ref bool error, ref StringBuilder? messagesGlobal)
    {
        string? block = null;
        int recordsAffected = 0;
        StringBuilder localMessages = new StringBuilder();
        string errString = string.Empty;
        this.spLog?.SeverityReset();
        try
        {
            this.spLog?.KvClear(true);
            List<SqlBulkCopyColumnMapping> columnMappings = new List<SqlBulkCopyColumnMapping>();
            using (DataTable sqlDt = new DataTable(destinationObject))
            {
                using (System.Data.OleDb.OleDbCommand sqlCmd = new System.Data.OleDb.OleDbCommand(sourceQuery, conSource) { CommandType = sourceType })
                {
                    this.spLog?.KvAdd(skeys.sqlFrom, conSource.DataSource + "." + conSource.Database + "." + sourceQuery, false);
                    using (System.Data.OleDb.OleDbDataAdapter sqlAd = new System.Data.OleDb.OleDbDataAdapter(sqlCmd))
                    {
                        block = "FillSchema";
                        sqlAd.FillSchema(sqlDt, SchemaType.Source);
                        // Constraints are removed for the same reason as above, so duplicate key
                        // values in the source do not make Fill throw.
                        sqlDt.PrimaryKey = null;
                        for (int indx = 0; indx < sqlDt.Columns.Count; indx++)
                        {
                            sqlDt.Columns[indx].Unique = false;
                        }

                        try
                        {
                            block = "FillTable";
                            sqlAd.Fill(sqlDt);
                        }
                        catch (Exception ex)
                        {
                            errString = ex.Message;
                            this.dispRowError(sqlDt);
                            this.spLog?.WriteException(taskName, block, ex);
                            error = true;
                            throw;
                        }
                    }
                }
                block = "Bulkcopy";
                foreach (SqlConnection conDest in conDests)
                {
                    this.SqlCommands.checkSchemas(conDest, sqlDt, destinationObject, ref error, ref columnMappings, this.spLog);
                    recordsAffected = sqlDt.Rows.Count;
                    this.spLog?.KvSet(skeys.recordsAffected, recordsAffected.ToString());

                    localMessages.AppendLine($"Process:task={taskName}, records= {sqlDt.Rows.Count}");
                    if (sqlDt.Rows.Count >= minRecords)
                    {
                        // errorOld makes the severity describe this copy alone: err only when this
                        // BulkTo call first set the flag, and info otherwise. For example, a
                        // second destination after a failed first one logs info.
                        bool errorOld = error;
                        this.SqlCommands.BulkTo(conDest, sqlDt, destinationObject, columnMappings, ref error, keepOpen: true, timeout: -1);

                        iseverity sev;

                        if (error && !errorOld)
                        {
                            sev = iseverity.err;
                        }
                        else
                        {
                            errString = string.Empty;
                            sev = iseverity.info;
                        }

                        this.spLog?.WriteSplunkLog(taskName, block, sev);
                    }
                    else
                    {
                        errString = $"minrecords {sqlDt.Rows.Count}<{minRecords}";
                        localMessages.AppendLine($"{this.htmlLog.strError}:Query={taskName}, records= {sqlDt.Rows.Count},minRecords={minRecords}");
                        error = true;
                        this.spLog?.WriteSplunkLog(taskName, block, iseverity.err, errString);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            error = true;
            errString = ex.Message;
            if (localMessages != null)
            {
                localMessages.AppendLine($"{this.htmlLog.strError}:Query={taskName}, fatal error {ex.Message}");
            }
            this.spLog?.WriteException(taskName, block, ex);
        }

        if (messagesGlobal != null)
        {
            if (!error)
            {
                messagesGlobal.AppendLine($"{this.htmlLog.strSuccess}: BulkLoad={htmlLog.mdString(taskName)}, records={recordsAffected}");
            }
            else
            {
                messagesGlobal.Append(localMessages);
            }
        }

        this.spLog?.KvClear(true);

        return (recordsAffected);
    }
    /// <summary>
    /// Hands the table to the logger so that rows carrying errors after a failed Fill are recorded.
    /// </summary>
    private void dispRowError(DataTable tSrc)
    {
        this.spLog?.TableErrorToLog(tSrc);
    }
    /// <summary>
    /// Each value is its own bit, so options combine with |; for example, truncatedest |
    /// alternatefill is 0x3.
    /// </summary>
    [Flags]
    public enum bBulkOptions : byte
    {
        none = 0x0,
        truncatedest = 0x1,
        alternatefill = 0x2,
        noSchemaOnly=0x4
    }
}
