/*
 * Wraps SQL Server work around caller-supplied SqlClient connections: opening with retries,
 * emptying a table and bulk loading it in one transaction, running procedures while counting their
 * rows, building column mappings from a schema comparison, listing or killing lock-holding
 * sessions, and permission checks. Most methods taking ref bool error do nothing when it is
 * already true and set it on failure, so steps can be chained. Results go to the shared messages
 * builder, prefixed via htmlLog, and to spLog's key/value context, which most methods clear on
 * entry and exit. Each BulkTo calls CheckConnection and DeleteBeforeBulk inside its transaction;
 * the DataWorker overloads then call RecordCount.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;

namespace IxveVel
{
    /// <summary>
    /// An instance keeps no connection of its own; each method works on the connection it is given.
    /// What calls on one instance share is the messages builder, the spLog key/value context and
    /// the cached sqlCheckExecPerm command, so the order of calls shows up in the log context and
    /// in the report.
    /// </summary>
    public class SqlCommands
    {
        private readonly bool isHTML;
        /// <summary>
        /// Supplies the strSuccess, strError and strWarning prefixes that open the status lines
        /// written to messages. The constructor builds it from the same builder that ends up in
        /// messages, so both write to one place, or to none when messages is null.
        /// </summary>
        public htmlLog? htmlLog;
        /// <summary>
        /// Optional log. Every use goes through ?., so a null log only silences logging. Its
        /// key/value context persists between calls, which is why most methods begin and end with
        /// KvClear(true); a method that skipped that would log keys left over from the previous
        /// call.
        /// </summary>
        public CLog? spLog;
        /// <summary>
        /// Report builder, or null when the instance was built with AppendToMessages false; every
        /// write uses ?.AppendLine, so null turns the whole report off. When the caller passed its
        /// own builder, this is that same object and the caller sees every line.
        /// </summary>
        public StringBuilder? messages;
        public bool _AppendToMessages;
        /// <summary>
        /// Row total that BulkCopy_SqlRowsCopied adds to; the two DataWorker overloads of BulkTo
        /// set it back to 0 before each copy.
        /// </summary>
        private long TotalCopied;

        /// <summary>
        /// sbmessages is kept by reference, not copied. AppendToMessages false discards it and
        /// leaves messages null; true with a null sbmessages gives a fresh builder owned by this
        /// instance. IsHTML and the chosen builder are then handed to htmlLog.
        /// </summary>
        public SqlCommands(CLog? Log, bool IsHTML, StringBuilder sbmessages, bool AppendToMessages = true)
        {
            this.isHTML = IsHTML;
            this.spLog = Log;
            if (AppendToMessages)
            {
                if (sbmessages == null)
                {
                    this.messages = new StringBuilder();
                }
                else
                {
                    this.messages = sbmessages;
                }
            }
            else
            {
                this.messages = null;
            }
            htmlLog = new(IsHTML, messages, AppendToMessages);
        }

        /// <summary>
        /// Makes up to 11 attempts to bring co to Open and returns whether it is open at the end.
        /// retries is output only: it is reset to 0 and ends as the number of attempts made. Trace
        /// for a server that stays down: attempts 1 to 10 each fail, wait 10 seconds and loop
        /// because retries &lt;= 10; attempt 11 fails, waits, and the loop ends, about 110 seconds
        /// in all. A connection already Open leaves after one pass with retries = 1 and nothing
        /// logged.
        /// </summary>
        public bool CheckConnection(SqlConnection co, ref int retries)
        {
            retries = 0;
            int maxRetries = 10;
            this.spLog?.KvClear(true);
            do
            {
                retries++;
                // Logs the attempt number under the Trie key so an exception written in this pass
                // carries it.
                spLog?.KvSet(CLog.skeys.Trie, retries);
                try
                {
                    // Only Closed and Broken are acted on. A state such as Connecting gets no call
                    // in this pass, just the 10-second wait below, and is looked at again on the
                    // next attempt.
                    switch (co.State)
                    {
                        case ConnectionState.Closed:
                            co.Open();
                            break;

                        case ConnectionState.Broken:
                            // A Broken connection is closed first, because SqlConnection.Open
                            // throws InvalidOperationException on a connection that is not Closed.
                            co.Close();
                            co.Open();
                            break;
                    }
                }
                catch (SqlException sqlex)
                {
                    // Failures are logged and swallowed so the loop can try again; the caller
                    // learns the outcome only from the return value.
                    this.spLog?.WriteException("CheckConnection", null, sqlex);
                }
                catch (Exception ex)
                {
                    this.spLog?.WriteException("CheckConnection", null, ex);
                }

                if (co.State != System.Data.ConnectionState.Open)
                {
                    // Waits only after a failed attempt, so an immediate success returns without
                    // delay.
                    Thread.Sleep(10 * 1000);
                }
            }
            while (retries <= maxRetries && co.State != System.Data.ConnectionState.Open);
            // Reports at error severity, with the connection's details, both when the connection
            // never opened and when it opened only after retrying; success on attempt 3, for
            // example, is still logged. A first-try success writes nothing.
            if (retries > 1 || co.State != System.Data.ConnectionState.Open)
            {
                this.spLog?.KvClear(true);
                this.spLog?.KvAdd(co);
                this.spLog?.WriteSplunkLogM(string.Empty, CLog.iseverity.err);
            }
            return co.State == ConnectionState.Open;
        }

        /// <summary>
        /// Empties TableName inside the caller's transaction before a bulk load and returns the
        /// resulting error flag, which is also written back through ref. Nothing runs when error is
        /// already true. TableName is placed into the statement text as it is, so it must already
        /// be a valid name for the table, such as [dbo].[Orders]. With truncatedest the table is
        /// truncated unless another table's foreign key references it; without it a DELETE is
        /// always used.
        /// </summary>
        public bool DeleteBeforeBulk(SqlConnection sqlCon, string TableName, ref bool error, SqlTransaction transaction, bool truncatedest = false)
        {
            string whereFrom = string.Empty;
            DataTable? FKs = null;
            SqlCommand? getFK = null;
            SqlConnection? cnFK = null;
            this.spLog?.KvClear(true);
            if (!error)
            {
                // Remembers whether the caller had the connection open so the finally block closes
                // it only if this method opened it. With a live transaction the connection is
                // already open.
                bool alreadyopen = sqlCon.State == ConnectionState.Open;
                string commandText;
                if (truncatedest)
                {
                    whereFrom = "GetFK";
                    // The foreign-key lookup uses a separate connection. A command on sqlCon
                    // without the pending transaction attached would be rejected. A clone keeps
                    // the credentials that ConnectionString drops after Open.
                    cnFK = (SqlConnection)((ICloneable)sqlCon).Clone();
                    cnFK.Open();
                    // Returns one row per foreign key that points at TableName: the referencing
                    // table as [schema].[table] and the constraint name. For example, a key
                    // FK_Lines_Orders on dbo.Lines that references the target gives
                    // ('[dbo].[Lines]', 'FK_Lines_Orders').
                    commandText = $"SELECT refTable='['+OBJECT_SCHEMA_NAME([parent_object_id])+'].['+ OBJECT_NAME([parent_object_id])+']'" +
                        $",FKname=name " +
                        $"FROM sys.[foreign_keys] WHERE [referenced_object_id]=object_id(@tableName)";
                    getFK = new SqlCommand(commandText, cnFK)
                    {
                        CommandType = CommandType.Text,
                        CommandTimeout = 60
                    };
                    // The name is resolved by object_id on the server. A name it cannot resolve,
                    // or a null TableName sent as empty, matches no rows, so the TRUNCATE branch
                    // is taken.
                    getFK.Parameters.AddWithValue("@tableName", TableName ?? string.Empty);
                    // This lookup runs before the try block below, so a failure here propagates
                    // out of the method instead of setting error; the BulkTo overloads catch it in
                    // their outer handler.
                    SqlDataReader reader = getFK.ExecuteReader();
                    FKs = new DataTable();
                    FKs.Load(reader);
                    reader.Close();

                    // SQL Server refuses to truncate a table that a foreign key references, even
                    // with the key set NOCHECK, so such a table is emptied with DELETE.
                    commandText = (FKs.Rows.Count > 0 ? "delete from " : "truncate table ") + TableName;
                }
                else
                {
                    // Without truncatedest no foreign-key lookup is made, so FKs, getFK and cnFK
                    // stay null and the finally block skips the constraint handling.
                    commandText = "delete from " + TableName;
                }
                whereFrom = "cleanTable";
                // The command is enlisted in the caller's transaction; SqlClient rejects a command
                // on a connection with a pending local transaction unless its Transaction is set.
                // The delete therefore commits or rolls back together with the bulk copy that
                // follows.
                using (var deleteall = new SqlCommand(commandText, sqlCon, transaction))
                {
                    deleteall.CommandType = CommandType.Text;
                    this.spLog?.KvAdd(sqlCon);
                    // The log context now holds the connection and this statement, so a failure
                    // below is written with both.
                    this.spLog?.KvAddCommand(CLog.skeys.sqlQuery, deleteall);
                    try
                    {
                        if (sqlCon.State != ConnectionState.Open)
                        {
                            // Reached only when the connection is not open; the first out value
                            // replaces alreadyopen, which the finally block then tests.
                            sqlCon.OpenWithRetries(out alreadyopen, out _, 10);
                        }
                        // The referencing constraints are disabled before the delete and enabled
                        // again after it. These statements run through getFK on the separate
                        // connection, not inside the transaction.
                        if (truncatedest && FKs != null && getFK != null)
                        {
                            whereFrom = "NOCHECK FK";
                            foreach (DataRow dr in FKs.Rows)
                            {
                                // dr[0] arrives already bracketed from the lookup query, so only
                                // the constraint name is bracketed here.
                                getFK.CommandText = $"ALTER TABLE {dr[0]} NOCHECK CONSTRAINT [{dr[1]}];";
                                getFK.ExecuteNonQuery();
                            }
                        }
                        // 60 seconds for the delete; a DELETE on a large table that runs longer
                        // throws and is handled as a failed delete.
                        deleteall.CommandTimeout = 60;
                        deleteall.ExecuteNonQuery();
                        spLog?.WriteSplunkLog(nameof(DeleteBeforeBulk), whereFrom);
                        messages?.AppendLine($"{htmlLog.strSuccess}:Query={nameof(DeleteBeforeBulk)} TableName={TableName}");
                    }
                    catch (Exception ex)
                    {
                        this.spLog?.WriteException(nameof(DeleteBeforeBulk), whereFrom, ex);
                        messages?.AppendLine($"{htmlLog.strError}:Query={nameof(DeleteBeforeBulk)} TableName={TableName},Message={ex.Message}");
                        // A failed delete only sets error; the caller decides what follows, and
                        // every BulkTo overload then rolls back, either explicitly or by disposing
                        // the uncommitted transaction.
                        error = true;
                    }
                    finally
                    {
                        // The constraints are re-enabled and the separate connection released
                        // whether the delete succeeded or not.
                        if (truncatedest && FKs != null && getFK != null)
                        {
                            // A failure to re-enable a constraint sets error even when the delete
                            // succeeded, so the caller's transaction is rolled back rather than
                            // committed.
                            try
                            {
                                whereFrom = "Check FK";
                                foreach (DataRow dr in FKs.Rows)
                                {
                                    getFK.CommandText = $"ALTER TABLE {dr[0]} CHECK CONSTRAINT [{dr[1]}];";
                                    getFK.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                this.spLog?.WriteException(nameof(DeleteBeforeBulk), whereFrom, ex);
                                messages?.AppendLine($"{htmlLog.strError}:Query={nameof(DeleteBeforeBulk)} TableName={TableName},Message={ex.Message}");
                                error = true;
                            }
                            // The lookup table, command and cloned connection belong only to this
                            // call and are released here on every path that reaches the finally
                            // block.
                            FKs.Dispose();
                            FKs = null;
                            getFK.Dispose();
                            getFK = null;
                            cnFK?.Dispose();
                            cnFK = null;
                        }
                        // Closes sqlCon only if this method opened it.
                        if (!alreadyopen)
                        {
                            if (sqlCon != null) { sqlCon.Close(); }
                        }
                    }
                    // Removes just the query key; the connection keys added above stay in the log
                    // context until the caller clears it.
                    this.spLog?.KvClear(CLog.skeys.sqlQuery);
                }
            }
            return error;
        }

        /// <summary>
        /// Four-argument calls bind here rather than to the overload above, since C# prefers a
        /// candidate whose parameters are all supplied over one that would fill an optional
        /// argument. This version always runs DELETE, never opens or closes the connection and
        /// writes no messages line, so sqlCon must already be open with the transaction active. A
        /// failure is logged and sets error; the return value is that same flag.
        /// </summary>
        public bool DeleteBeforeBulk(SqlConnection sqlCon, string TableName, ref bool error, SqlTransaction transaction)
        {
            string whereFrom = "CleanTable";
            this.spLog?.KvClear(true);
            if (error == false)
            {
                // TableName is appended to the statement as it is.
                using (var deleteall = new SqlCommand("delete from " + TableName, sqlCon, transaction))
                {
                    deleteall.CommandType = CommandType.Text;
                    this.spLog?.KvAddCommand(CLog.skeys.sqlQuery, deleteall);
                    try
                    {
                        deleteall.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        error = true;
                        this.spLog?.WriteException(nameof(DeleteBeforeBulk), whereFrom, ex);
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Returns count(*) of TableName, or 0 when error was already set, when the query fails, or
        /// when the scalar is not an int. A caller must read error, not the count, to tell a
        /// failure from an empty table. The connection is opened if needed and closed again only if
        /// this method opened it.
        /// </summary>
        public int RecordCount(SqlConnection sqlCon, string TableName, ref bool error, SqlTransaction? tra = null)
        {
            int? RC = 0;
            if (error == false)
            {
                // TableName is inserted verbatim, so a bracketed or schema-qualified name works as
                // written.
                using (var count = new SqlCommand($"select rc=count(*) from {TableName}", sqlCon))
                {
                    count.CommandType = CommandType.Text;
                    // When sqlCon has a pending transaction the command must carry it, or
                    // SqlClient refuses to run it. Inside BulkTo this also lets the count see rows
                    // copied but not yet committed.
                    if (tra != null)
                    {
                        count.Transaction = tra;
                    }
                    var alreadyopen = sqlCon.State == ConnectionState.Open;
                    try
                    {
                        if (sqlCon.State != ConnectionState.Open)
                        {
                            sqlCon.OpenWithRetries(out alreadyopen, out _, 10);
                        }
                        // count(*) comes back as an int, so the as-cast succeeds; any other type
                        // gives null, which the message shows as -1 and the return turns into 0.
                        RC = count.ExecuteScalar() as int?;
                        this.messages?.AppendLine($"{htmlLog.strSuccess}:Query=RC={RC ?? -1},TableName={TableName}");
                    }
                    catch (Exception ex)
                    {
                        this.messages?.AppendLine($"{htmlLog.strError}:Query=RecCount TableName={TableName},Message={ex.Message}");
                        // Only a messages line is written here, no spLog entry.
                        error = true;
                    }
                    finally
                    {
                        if (!alreadyopen)
                        {
                            if (sqlCon != null) { sqlCon.Close(); }
                        }
                    }
                }
            }
            return RC ?? 0;
        }

        /// <summary>
        /// RECOMMEND USE OF SPROCS
        /// </summary>
        public int ExecProc(SqlConnection sqlCon, string qry, int MinCurricRecords, ref bool error, bool keepOpen
            , int level = 0, bool isProc = true, int MaxRecords = 0, SqlParameter[]? sqlpa = null)
        {
            // Returns -1 at once when error is already set, without touching the connection.
            // Otherwise it builds a command from qry, as a stored procedure name when isProc is
            // true or as plain SQL when false, and hands it to the overload that takes a
            // SqlCommand, which executes it, counts rows and closes the connection unless keepOpen
            // is set. The command is disposed when that overload returns.
            int RecordsRead = 0;
            if (error)
            {
                return -1;
            }
            using (SqlCommand cmd = new SqlCommand(qry, sqlCon))
            {
                cmd.CommandTimeout = 1800; //30 *60
                if (isProc == true)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (sqlpa != null && sqlpa.Length > 0)
                {
                    // The parameters are attached to this command, which is disposed after the
                    // call; a null or empty array adds none.
                    cmd.Parameters.AddRange(sqlpa);
                }
                RecordsRead = this.ExecProc(sqlCon, cmd, MinCurricRecords, ref error, keepOpen, level, MaxRecords);
            }

            return RecordsRead;
        }

        /// <summary>
        /// RECOMMEND USE OF SPROCS
        /// </summary> 
        public int ExecProc(SqlConnection idpbwCO, SqlCommand cmdQuery, int MinCurricRecords, ref bool error, bool KeepOpen, int level = 1, int MaxRecords = 0)
        {
            // Executes cmdQuery, reads and discards every row it returns, and returns how many
            // rows were read across all result sets. When error is already set it only marks the
            // log severity, returns 0 and still applies KeepOpen. A failure is caught, sets error
            // and leaves the count at what was read so far, which is 0 if the reader never opened.
            string? whereFrom = null;

            int resultSets = 0;
            int RecordsRead = 0;
            this.spLog?.SeverityReset();
            this.spLog?.KvClear(true);
            this.spLog?.KvAdd(idpbwCO);
            this.spLog?.KvClear(true);
            // Name used in every messages line: the database name, a dot, then the command text.
            string qryname = idpbwCO.Database + "." + cmdQuery.CommandText;
            this.spLog?.KvAddCommand(CLog.skeys.sqlQuery, cmdQuery, idpbwCO);
            if (error)
            {
                this.spLog?.SeveritySet(CLog.iseverity.err);
            }
            else
            {
                try
                {
                    int retries = 10;
                    // Tries to open the connection with retries; the result is not tested here. A
                    // connection still not open makes ExecuteReader throw, which the catch blocks
                    // below record as an error.
                    this.CheckConnection(idpbwCO, ref retries);
                    // The reader is disposed when the try block is left, also when reading throws.
                    using SqlDataReader dr = cmdQuery.ExecuteReader();

                    if (dr != null)
                    {
                        // Every result set is walked, empty or not. A batch without a result set
                        // gives 0 for both counts and still counts as a success.
                        do
                        {
                            // FieldCount 0 marks a statement without rows, such as an UPDATE, and
                            // is not counted. Example: a procedure that updates, then selects 3
                            // rows, then selects an empty set gives resultSets = 2 and RecordsRead
                            // = 3.
                            if (dr.FieldCount > 0)
                            {
                                resultSets += 1;
                                while (dr.Read())
                                {
                                    RecordsRead += 1;
                                }
                            }
                        }
                        while (dr.NextResult());
                        // Only the record count matters here, an empty result is not an error
                    }
                    // Closing here ends the reader before the report and log lines are written;
                    // the using declaration would otherwise release it only when the try block
                    // ends.
                    if (dr != null)
                    {
                        dr.Close();
                    }
                    messages?.AppendLine($"{htmlLog.strSuccess}:Query={qryname},resultsets={resultSets},records={RecordsRead}");
                    this.spLog?.KvAdd(CLog.skeys.resultSets, $"{resultSets}");
                    this.spLog?.KvAdd(CLog.skeys.recordsAffected, $"{RecordsRead}");
                    this.spLog?.WriteSplunkLog(nameof(ExecProc), whereFrom);
                }
                catch (SqlException sqlex)
                {
                    // SQL errors and other exceptions are handled alike: logged, reported in
                    // messages with the query name, and error set.
                    this.spLog?.WriteException("ExecProc", sqlex, nameof(ExecProc));
                    messages?.AppendLine($"{htmlLog.strError}:Query={qryname},Message={sqlex.Message}");
                    error = true;
                }
                catch (Exception ex)
                {
                    spLog?.WriteException(null, ex, nameof(ExecProc));
                    messages?.AppendLine($"{htmlLog.strError}:Query={qryname},Message={ex.Message}");
                    error = true;
                }
            }
            whereFrom = "exec";
            // KeepOpen false closes the connection even if the caller had opened it before the
            // call, and whether or not the call failed.
            if (!KeepOpen)
            {
                if (idpbwCO != null && idpbwCO.State == ConnectionState.Open)
                {
                    if (idpbwCO != null)
                    {
                        idpbwCO.Close();
                    }
                }
            }
            this.spLog?.KvClear(true);
            return RecordsRead;
        }

        /// <summary>
        /// Runs qry as a stored procedure and returns the first column of its first row. It returns
        /// null when error was already set, when the call throws or when the procedure yields no
        /// rows, and a boxed -1 when the connection cannot be opened after CheckConnection's
        /// retries; that last case does not set error. task names the entry written to the log.
        /// </summary>
        public object? ExecProcScalar(string task, SqlConnection co, string qry, bool keepOpen, ref bool error)
        {
            string whereFrom = nameof(ExecProcScalar);
            int retries = 10;
            object? o = null;
            spLog?.SeverityReset();
            this.spLog?.KvClear(true);
            if (error)
            {
                // Called without a destination, so the warning reads as a plain skip with no table
                // name.
                this.ReportSkipBecausePrevError();
            }
            else
            {
                SqlCommand cmd = new SqlCommand(qry, co)
                {
                    CommandTimeout = 1800,
                    CommandType = CommandType.StoredProcedure
                };
                this.spLog?.KvAddCommand(IxveVel.CLog.skeys.sqlQuery, cmd);
                try
                {
                    // May block for about 110 seconds while CheckConnection retries.
                    if (CheckConnection(cmd.Connection, ref retries))
                    {
                        o = cmd.ExecuteScalar();
                    }
                    else
                    {
                        o = -1;
                    }
                    // Logged as text under the minRecords key; a null result is logged as the word
                    // null.
                    spLog?.KvAdd(CLog.skeys.minRecords, o?.ToString() ?? "null");
                    spLog?.WriteSplunkLog(task, whereFrom);
                }
                catch (SqlException sqlex)
                {
                    this.spLog?.WriteException(null, sqlex, whereFrom);
                    error = true;
                }
                catch (Exception ex)
                {
                    spLog?.WriteException(null, ex, whereFrom);
                    error = true;
                }
                finally
                {
                    // Unless keepOpen is set, the connection is closed after success and failure
                    // alike, even when the caller had opened it.
                    if (!keepOpen)
                    {
                        if (cmd.Connection != null && cmd.Connection.State == ConnectionState.Open)
                        {
                            cmd.Connection.Close();
                        }
                    }
                }
                // Disposed after the finally block has dealt with the connection.
                cmd.Dispose();
            }
            this.spLog?.KvClear(true);
            return o;
        }

        /// <summary>
        /// RECOMMEND USE OF EXEC IN MINIMAL LOGGING MODE
        /// </summary>
        /// <param name="error">Input/Outout</param>
        [Obsolete]
        public bool BulkTo(SqlConnection sqlCO, DataTable dt, string destTable, ref bool error, bool keepOpen,
        int timeout = -1, int level = 1)
        {
            // Loads every row of dt into destTable in one transaction: CheckConnection,
            // DeleteBeforeBulk with truncatedest set, a bulk copy with KeepIdentity and TableLock,
            // then Commit, or Rollback when the copy failed. KeepIdentity writes the source's
            // identity values instead of letting the server generate them, and TableLock takes a
            // bulk update lock on the table for the copy. Returns the error flag, which is also
            // written back through ref.
            string prewhere = string.Empty;
            string? whereFrom = null;

            this.spLog?.SeverityReset();
            // Three-part name, server.database.table, used only for the log and the report lines.
            string fulldest = sqlCO.DataSource + "." + sqlCO.Database + "." + destTable;
            string mdName = extensions.mdString(fulldest);
            this.spLog?.KvSet(CLog.skeys.sqlTo, fulldest);

            if (error)
            {
                // Skip path: a warning in the log and the report, nothing executed.
                prewhere = $"Warning:Skip loading {fulldest} because of previous error";
                this.spLog?.WriteSplunkLogM(null, CLog.iseverity.warning, prewhere);
                messages?.AppendLine(prewhere);
            }
            else
            {
                try
                {
                    int retries = 10;
                    bool ok = this.CheckConnection(sqlCO, ref retries);
                    this.messages?.AppendLine($"Process:Query=Delete {mdName}  ");
                    if (ok)
                    {
                        using (SqlTransaction sqlTransaction = sqlCO.BeginTransaction())
                        {
                            whereFrom = "Delete";
                            // The five-argument call passes truncatedest true, so the table is
                            // truncated when no foreign key references it.
                            this.DeleteBeforeBulk(sqlCO, destTable, ref error, sqlTransaction, true);

                            // When the delete failed, neither Commit nor Rollback is called here;
                            // disposing the uncommitted transaction at the end of the using rolls
                            // it back, so the table keeps its rows.
                            if (!error)
                            {
                                this.messages?.AppendLine($"Process:Query=Load {mdName}  ");
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCO, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, sqlTransaction))
                                {
                                    bulkCopy.DestinationTableName = destTable;
                                    // A timeout of 0 or less keeps SqlBulkCopy's default of 30
                                    // seconds.
                                    if (timeout > 0)
                                    {
                                        bulkCopy.BulkCopyTimeout = timeout;
                                    }

                                    try
                                    {
                                        whereFrom = "BulkCopy";
                                        bulkCopy.WriteToServer(dt);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                                        error = true;
                                        this.messages?.AppendLine($"{htmlLog.strError}:Message=BulkLoad  {mdName}: {ex.Message}");
                                    }
                                }
                                // Rollback undoes the delete as well, so a failed copy leaves the
                                // table as it was before the call.
                                if (error)
                                {
                                    sqlTransaction.Rollback();
                                    this.messages?.AppendLine($"{htmlLog.strError}:{mdName} Rollback");
                                }
                                else
                                {
                                    sqlTransaction.Commit();
                                    this.messages?.AppendLine($"{htmlLog.strSuccess}:{mdName} Commit");
                                }
                            }
                            // The close runs inside the transaction's using, after Commit or
                            // Rollback has ended it.
                            if (!keepOpen)
                            {
                                if (sqlCO != null && sqlCO.State == ConnectionState.Open)
                                {
                                    if (sqlCO != null) { sqlCO.Close(); }
                                }
                            }
                            this.spLog?.WriteSplunkLogM(whereFrom);
                        }
                    }
                    else
                    {
                        // CheckConnection gave up, so nothing was deleted and no transaction was
                        // started.
                        error = true;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner copy handler, such as BeginTransaction or
                    // the foreign-key lookup in DeleteBeforeBulk; disposing the transaction on the
                    // way out rolls back anything it held.
                    this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                    this.messages?.AppendLine($"{htmlLog.strError}:BulkTo={mdName},Message={ex.Message}  ");
                    error = true;
                    prewhere = ex.Message;
                }
            }
            this.spLog?.KvClear(true);
            return error;
        }

        /// <summary>
        /// Writes one skip warning to both the report and the log. CallerMemberName fills in the
        /// calling method's name for the log entry. The log text quotes the raw fulldest in
        /// backticks, e.g. 'Warning:Skip loading `srv.db.T` because of previous error', while the
        /// report uses mdName, the MarkDown-processed name when MarkDown is true. Without fulldest
        /// the log text is 'Warning:Skip because of previous error'.
        /// </summary>
        private void ReportSkipBecausePrevError(string? fulldest = null, bool MarkDown = false, [CallerMemberName] string CallerMemberName = "")
        {
            string mdName;
            if (MarkDown)
            {
                // fulldest! assumes a name is given; every caller here that passes MarkDown also
                // passes fulldest.
                mdName = extensions.mdString(fulldest!);
            }
            else
            {
                mdName = fulldest!;
            }
            string qrymessage;
            StringBuilder sbqrymessage = new("Warning:Skip ");
            if (!string.IsNullOrEmpty(fulldest))
            {
                sbqrymessage.Append($"loading `{fulldest}` ");
            }
            sbqrymessage.Append("because of previous error");
            qrymessage = sbqrymessage.ToString();
            this.messages?.AppendLine($"{htmlLog.strWarning}:Skip loading {mdName} because of previous error  ");
            this.spLog?.WriteSplunkLogM(CallerMemberName, CLog.iseverity.warning, qrymessage);

        }

        /// <summary>
        /// DO NOT TRUNCATE
        /// </summary>
        public bool BulkTo(SqlConnection sqlCO, SqlDataReader dr, string destTable, ref bool error, bool keepOpen,
    int timeout = -1)
        {
            // Copies the rows of dr into destTable in one transaction after emptying it. The
            // four-argument DeleteBeforeBulk call always runs DELETE. WriteToServer reads dr from
            // its current position to its end, and a forward-only reader cannot be read again
            // afterwards. No column mappings are set, so SqlBulkCopy pairs source and destination
            // columns by ordinal. This overload writes to messages only on the skip path; other
            // outcomes go to spLog.
            string? whereFrom = null;
            this.spLog?.SeverityReset();
            
            string fulldest = sqlCO.DataSource + "." + sqlCO.Database + "." + destTable;

            this.spLog?.KvSet(CLog.skeys.sqlTo, fulldest);
            if (error)
            {
                this.ReportSkipBecausePrevError(fulldest);
            }
            else
            {
                try
                {
                    whereFrom = "CheckCon";
                    int retries = 10;
                    bool ok = this.CheckConnection(sqlCO, ref retries);
                    // Opens the connection when CheckConnection left it closed; the branch below
                    // still follows ok from the earlier check.
                    if (sqlCO.State != ConnectionState.Open)
                    {
                        sqlCO.OpenWithRetries(out _, out _, 10);
                    }
                    if (ok)
                    {
                        using (SqlTransaction sqlTransaction = sqlCO.BeginTransaction())
                        {
                            whereFrom = "Delete";
                            // Four arguments select the overload that always deletes and neither
                            // opens nor closes the connection.
                            this.DeleteBeforeBulk(sqlCO, destTable, ref error, sqlTransaction);
                            if (!error)
                            {
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCO, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, sqlTransaction))
                                {
                                    bulkCopy.DestinationTableName = destTable;
                                    if (timeout > 0)
                                    {
                                        bulkCopy.BulkCopyTimeout = timeout;
                                    }

                                    try
                                    {
                                        whereFrom = "BCP";
                                        // Streams dr through to the server; any failure is caught
                                        // here and leads to Rollback below.
                                        bulkCopy.WriteToServer(dr);
                                    }
                                    catch (SqlException sqlex)
                                    {
                                        this.spLog?.WriteException(nameof(BulkTo), whereFrom, sqlex);
                                        error = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        this.spLog?.WriteException(nameof(BulkTo), whereFrom, ex);
                                        error = true;
                                    }
                                }
                                // As in the DataTable version, a failed delete skips this block
                                // and the transaction is rolled back when it is disposed.
                                if (error)
                                {
                                    sqlTransaction.Rollback();
                                }
                                else
                                {
                                    sqlTransaction.Commit();
                                }
                            }
                            if (!keepOpen)
                            {
                                if (sqlCO != null && sqlCO.State == ConnectionState.Open)
                                {
                                    if (sqlCO != null) { sqlCO.Close(); }
                                }
                            }
                            this.spLog?.WriteSplunkLogM(whereFrom);
                        }
                    }
                    else
                    {
                        error = true;
                    }
                }

                catch (Exception ex)
                {
                    error = true;
                    this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                }
            }
            this.spLog?.KvClear(true);
            return error;
        }

        /// <summary>
        /// Streams dt into destTable using the column mappings in bcm, taken in key order. The
        /// options, batch size and task name come from bp. TRUNCATE is used only when bp.Options
        /// holds truncatedest and no foreign key references destTable, otherwise DELETE. Results and
        /// errors are written back into bp.
        /// </summary>
        public bool BulkTo(SqlConnection sqlCO, SqlDataReader dt, string destTable, SortedList<int, SqlBulkCopyColumnMapping> bcm, ref bool error, bool keepOpen,
DataWorker bp,
int timeout = -1, bool MarkDown = false)
        {
            // Besides the error flag, this overload writes its outcome into bp: RecordsRead from
            // the count, Error set to Success after the copy and count run, then to
            // NotEnougRecords when the count is short or to BulkError when the copy throws, with
            // ErrorDetail holding the text. bp.Error becomes ErrorConnection when the connection
            // cannot be opened. With MarkDown the report uses the MarkDown-processed name.
            string? whereFrom = null;
            spLog?.KvClear(true);
            this.spLog?.SeverityReset();
            string fulldest = sqlCO.DataSource + "." + sqlCO.Database + "." + destTable;
            string mdName;
            if (MarkDown)
            {
                mdName = extensions.mdString(fulldest);
            }
            else
            {
                mdName = fulldest;
            }
            this.spLog?.KvSet(CLog.skeys.sqlTo, fulldest);
            if (error)
            {
                this.ReportSkipBecausePrevError(fulldest, MarkDown);
            }
            else
            {
                try
                {
                    whereFrom = "CheckCon";
                    int retries = 10;
                    error = false;
                    bool ok = this.CheckConnection(sqlCO, ref retries);
                    this.messages?.AppendLine($"Process:Query=Delete from {mdName}  ");
                    if (ok)
                    {
                        using (SqlTransaction sqlTransaction = sqlCO.BeginTransaction())
                        {
                            whereFrom = "Delete";
                            // truncatedest is read from the flag in bp.Options; other flags in
                            // Options do not affect the delete.
                            bool truncatedest = (bp.Options & Bulker.bBulkOptions.truncatedest) == Bulker.bBulkOptions.truncatedest;
                            this.DeleteBeforeBulk(sqlCO, destTable, ref error, sqlTransaction, truncatedest);
                            if (!error)
                            {
                                whereFrom = "BCP";
                                this.messages?.AppendLine($"Process:Query=Load {mdName}  ");
                                // Copy options come from bp.BCOptions rather than the fixed
                                // KeepIdentity and TableLock of the other overloads.
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCO, bp.BCOptions, sqlTransaction))
                                {
                                    // Because the copy runs in the external transaction, every
                                    // batch belongs to it; a later Rollback removes all batches,
                                    // not just the last one. A BatchSize of 0 sends all rows as
                                    // one batch.
                                    bulkCopy.BatchSize = bp.BatchSize;
                                    // EnableStreaming lets SqlBulkCopy stream rows from the reader
                                    // as it sends rather than buffering them first.
                                    bulkCopy.EnableStreaming = true;
                                    // SqlRowsCopied is raised every BatchSize rows for any handler
                                    // attached to this SqlBulkCopy; 0 raises none.
                                    bulkCopy.NotifyAfter = bp.BatchSize;
                                    this.TotalCopied = 0;
                                    // From here on failures are logged under the task name.
                                    whereFrom = "BulkTo " + bp.TaskName;
                                    spLog?.KvAdd(CLog.skeys.sqlTo, destTable, false);
                                    bulkCopy.DestinationTableName = destTable;
                                    if (timeout > 0)
                                    {
                                        bulkCopy.BulkCopyTimeout = timeout;
                                    }
                                    // A SortedList enumerates by key, so mappings are added in
                                    // ascending key order whatever order bcm was filled in. An
                                    // empty bcm adds no mappings, and SqlBulkCopy then pairs
                                    // columns by ordinal.
                                    foreach (KeyValuePair<int, SqlBulkCopyColumnMapping> item in bcm)
                                    {
                                        bulkCopy.ColumnMappings.Add(item.Value);
                                    }
                                    try
                                    {
                                        this.spLog?.SeverityReset();
                                        bulkCopy.WriteToServer(dt);
                                        // The count runs in the same transaction, so it sees the
                                        // rows just copied; after the delete it is the table's
                                        // full row count.
                                        int recCount = this.RecordCount(sqlCO, destTable, ref error, sqlTransaction);
                                        bp.RecordsRead = recCount;
                                        this.spLog?.KvSet(CLog.skeys.recordsAffected, recCount);
                                        bp.Error = DataWorker.eErrorType.Success;
                                        // Example: MinRecords 1000 and a count of 800 give
                                        // NotEnougRecords with detail 'Not enough records
                                        // 800<1000', and error makes the transaction roll back, so
                                        // the table keeps its old rows. A MinRecords of 0 or less
                                        // never trips this.
                                        if (recCount < bp.MinRecords)
                                        {
                                            bp.Error = DataWorker.eErrorType.NotEnougRecords;
                                            bp.ErrorDetail = $"Not enough records {recCount}<{bp.MinRecords}";
                                            this.spLog?.WriteSplunkLog(bp.TaskName, null, CLog.iseverity.err, bp.ErrorDetail);

                                            this.messages?.AppendLine($"{htmlLog.strError}:Message={bp.GetErrormessage()}");
                                            error = true;
                                        }
                                    }
                                    catch (SqlException sqlex)
                                    {
                                        bp.Error = DataWorker.eErrorType.BulkError;
                                        bp.ErrorDetail = sqlex.Message;
                                        this.spLog?.WriteException(whereFrom, sqlex, nameof(BulkTo));
                                        error = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        bp.Error = DataWorker.eErrorType.BulkError;
                                        bp.ErrorDetail = ex.Message;
                                        this.messages?.AppendLine($"{htmlLog.strError}:Message=BulkLoad {mdName}: {ex.Message}");
                                        error = true;
                                        this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                                    }
                                }
                            }
                            // This test sits outside the !error block, so Rollback runs for a
                            // failed delete, a failed copy and a short count alike.
                            if (error)
                            {
                                this.spLog?.WriteSplunkLogM(whereFrom, CLog.iseverity.err, "RollBack");
                                sqlTransaction.Rollback();
                                this.messages?.AppendLine($"{htmlLog.strError}:{mdName} Rollback ");
                            }
                            else
                            {
                                sqlTransaction.Commit();
                                this.messages?.AppendLine($"{htmlLog.strSuccess}:{mdName} Commit ");
                                this.spLog?.WriteSplunkLogM(whereFrom, CLog.iseverity.info, "Commit");
                            }
                        }
                    }
                    else
                    {
                        error = true;
                        bp.Error = DataWorker.eErrorType.ErrorConnection;
                    }
                    // Runs after the transaction has been disposed, on every path that did not
                    // throw past the inner handlers.
                    if (!keepOpen)
                    {
                        if (sqlCO != null && sqlCO.State == ConnectionState.Open)
                        {
                            if (sqlCO != null) { sqlCO.Close(); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                    this.messages?.AppendLine($"{htmlLog.strError}:BulkTo={mdName},Message={ex.Message}  ");
                    error = true;
                }
            }
            this.spLog?.KvClear(true);
            return error;
        }

        /// <summary>
        /// Same flow as the reader overload, for an in-memory DataTable. Results and errors are
        /// written back into bp.
        /// </summary>
        public bool BulkTo(SqlConnection sqlCO, DataTable dt, string destTable, SortedList<int, SqlBulkCopyColumnMapping> bcm, ref bool error, bool keepOpen,
DataWorker bp,
int timeout = -1, bool MarkDown = false)
        {
            // Same steps and bp updates as the reader overload, with dt as the source. Here a
            // short count is reported only to spLog and bp.ErrorDetail, not to messages, while a
            // SqlException from the copy is reported to both.
            string? whereFrom = null;
            this.spLog?.SeverityReset();
            string fulldest = sqlCO.DataSource + "." + sqlCO.Database + "." + destTable;
            string mdName;
            if (MarkDown)
            {
                mdName = extensions.mdString(fulldest);
            }
            else
            {
                mdName = fulldest;
            }
            this.spLog?.KvSet(CLog.skeys.sqlTo, fulldest);
            if (error)
            {
                this.ReportSkipBecausePrevError(fulldest, MarkDown);
            }
            else
            {
                try
                {
                    whereFrom = "CheckCon";
                    int retries = 10;
                    error = false;
                    bool ok = this.CheckConnection(sqlCO, ref retries);
                    this.messages?.AppendLine($"Process:Query=Delete from {mdName}  ");
                    if (ok)
                    {
                        using (SqlTransaction sqlTransaction = sqlCO.BeginTransaction())
                        {
                            whereFrom = "delete";
                            bool truncatedest = (bp.Options & Bulker.bBulkOptions.truncatedest) == Bulker.bBulkOptions.truncatedest;
                            this.DeleteBeforeBulk(sqlCO, destTable, ref error, sqlTransaction, truncatedest);
                            if (!error)
                            {
                                whereFrom = "BCP";
                                this.messages?.AppendLine($"Process:Query=Load {mdName}  ");
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCO, bp.BCOptions, sqlTransaction))
                                {
                                    bulkCopy.BatchSize = bp.BatchSize;
                                    bulkCopy.EnableStreaming = true;
                                    bulkCopy.NotifyAfter = bp.BatchSize;
                                    this.TotalCopied = 0;
                                    spLog?.KvAdd(CLog.skeys.sqlTo, destTable, false);
                                    bulkCopy.DestinationTableName = destTable;
                                    if (timeout > 0)
                                    {
                                        bulkCopy.BulkCopyTimeout = timeout;
                                    }
                                    foreach (KeyValuePair<int, SqlBulkCopyColumnMapping> item in bcm)
                                    {
                                        bulkCopy.ColumnMappings.Add(item.Value);
                                    }
                                    try
                                    {
                                        this.spLog?.SeverityReset();
                                        bulkCopy.WriteToServer(dt);
                                        int recCount = this.RecordCount(sqlCO, destTable, ref error, sqlTransaction);
                                        bp.RecordsRead = recCount;
                                        this.spLog?.KvSet(CLog.skeys.recordsAffected, recCount);
                                        // Logs the threshold next to the count, so a
                                        // NotEnougRecords entry shows both numbers.
                                        this.spLog?.KvSet(CLog.skeys.minRecords, bp.MinRecords);
                                        bp.Error = DataWorker.eErrorType.Success;
                                        if (recCount < bp.MinRecords)
                                        {
                                            bp.Error = DataWorker.eErrorType.NotEnougRecords;
                                            bp.ErrorDetail = $"Not enough records {recCount}<{bp.MinRecords}";
                                            this.spLog?.WriteSplunkLog(bp.TaskName, null, CLog.iseverity.err, bp.ErrorDetail);
                                            error = true;
                                        }
                                    }
                                    catch (SqlException sqlex)
                                    {
                                        bp.Error = DataWorker.eErrorType.BulkError;
                                        bp.ErrorDetail = sqlex.Message;
                                        this.spLog?.WriteException(whereFrom, sqlex, nameof(BulkTo));
                                        this.messages?.AppendLine($"{htmlLog.strError}:Message=BulkLoad {mdName}: {sqlex.Message}  ");
                                        error = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        bp.Error = DataWorker.eErrorType.BulkError;
                                        bp.ErrorDetail = ex.Message;
                                        this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                                        this.messages?.AppendLine($"{htmlLog.strError}:Message=BulkLoad {mdName}: {ex.Message}  ");
                                        error = true;
                                    }
                                }
                            }
                            // Runs for a failed delete, copy or count check; the rollback also
                            // restores the rows removed by DeleteBeforeBulk.
                            if (error)
                            {
                                sqlTransaction.Rollback();
                                this.messages?.AppendLine($"{htmlLog.strError}:{mdName} Rollback  ");
                                this.spLog?.WriteSplunkLog(bp.TaskName, whereFrom, CLog.iseverity.err, "RollBack");
                            }
                            else
                            {
                                sqlTransaction.Commit();
                                this.messages?.AppendLine($"{htmlLog.strSuccess}:{mdName} Commit  ");
                                this.spLog?.WriteSplunkLog(bp.TaskName, whereFrom, CLog.iseverity.info, "Commit");
                            }
                        }
                    }
                    else
                    {
                        error = true;
                        bp.Error = DataWorker.eErrorType.ErrorConnection;
                    }
                    if (!keepOpen)
                    {
                        if (sqlCO != null && sqlCO.State == ConnectionState.Open)
                        {
                            if (sqlCO != null) { sqlCO.Close(); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches what escaped the inner handlers, such as the foreign-key lookup or
                    // BeginTransaction; bp.Error is left as it was on this path.
                    this.spLog?.WriteException(bp.TaskName, whereFrom, ex);
                    this.messages?.AppendLine($"{htmlLog.strError}:BulkTo={mdName},Message={ex.Message}  ");
                    error = true;
                }
            }
            this.spLog?.KvClear(true);
            return error;
        }

        /// <summary>
        /// Handler shaped for SqlBulkCopy.SqlRowsCopied. SqlBulkCopy raises that event every
        /// NotifyAfter rows, and e.RowsCopied is the number of rows copied so far in the current
        /// operation.
        /// </summary>
        private void BulkCopy_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            this.TotalCopied += e.RowsCopied;
        }

        /// <summary>
        /// Loads dt with the mappings in bcm, such as the list checkSchemas fills. The
        /// four-argument DeleteBeforeBulk call always runs DELETE, the options are fixed to
        /// KeepIdentity and TableLock, and there is no minimum-record check. Returns the error
        /// flag, also written back through ref.
        /// </summary>
        public bool BulkTo(SqlConnection sqlCO, DataTable dt, string destTable, List<SqlBulkCopyColumnMapping> bcm, ref bool error, bool keepOpen,
int timeout = -1, bool MarkDown = false)
        {
            string? whereFrom = null;
            this.spLog?.SeverityReset();
            string fulldest = sqlCO.DataSource + "." + sqlCO.Database + "." + destTable;
            string mdName;
            if (MarkDown)
            {
                mdName = extensions.mdString(fulldest);
            }
            else
            {
                mdName = fulldest;
            }
            this.spLog?.KvSet(CLog.skeys.sqlTo, fulldest);
            if (error)
            {
                this.ReportSkipBecausePrevError(fulldest, MarkDown);
            }
            else
            {
                try
                {
                    int retries = 10;
                    error = false;
                    bool ok = this.CheckConnection(sqlCO, ref retries);
                    this.messages?.AppendLine($"Process:Query=Delete from {mdName}  ");
                    if (ok)
                    {
                        using (SqlTransaction sqlTransaction = sqlCO.BeginTransaction())
                        {
                            whereFrom = "Delete";
                            this.DeleteBeforeBulk(sqlCO, destTable, ref error, sqlTransaction);
                            if (!error)
                            {
                                this.messages?.AppendLine($"Process:Query=Load {mdName}  ");
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCO, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, sqlTransaction))
                                {
                                    spLog?.KvAdd(CLog.skeys.sqlTo, destTable, false);
                                    bulkCopy.DestinationTableName = destTable;
                                    if (timeout > 0)
                                    {
                                        bulkCopy.BulkCopyTimeout = timeout;
                                    }
                                    // List order is kept; an empty list leaves SqlBulkCopy to pair
                                    // columns by ordinal.
                                    foreach (SqlBulkCopyColumnMapping item in bcm)
                                    {
                                        bulkCopy.ColumnMappings.Add(item);
                                    }
                                    try
                                    {
                                        this.spLog?.SeverityReset();
                                        bulkCopy.WriteToServer(dt);
                                        // The affected count is dt.Rows.Count, taken from the
                                        // client table, not counted on the server.
                                        this.spLog?.KvSet(CLog.skeys.recordsAffected, dt.Rows.Count);
                                        this.spLog?.WriteSplunkLogM(whereFrom, CLog.iseverity.info);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                                        this.messages?.AppendLine($"{htmlLog.strError}:Message=BulkLoad {mdName}: {ex.Message}  ");
                                        error = true;
                                    }
                                }
                            }
                            if (error)
                            {
                                sqlTransaction.Rollback();
                                this.messages?.AppendLine($"{htmlLog.strError}:{mdName} Rollback  ");
                                this.spLog?.WriteSplunkLogM(whereFrom, CLog.iseverity.err, "Rollback");
                            }
                            else
                            {
                                sqlTransaction.Commit();
                                this.messages?.AppendLine($"{htmlLog.strSuccess}:{mdName} Commit  ");
                                this.spLog?.WriteSplunkLogM(whereFrom, CLog.iseverity.info, "Commit");
                            }
                        }
                    }
                    else
                    {
                        error = true;
                    }
                    if (!keepOpen)
                    {
                        if (sqlCO != null && sqlCO.State == ConnectionState.Open)
                        {
                            if (sqlCO != null) { sqlCO.Close(); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.spLog?.WriteException(whereFrom, ex, nameof(BulkTo));
                    this.messages?.AppendLine($"{htmlLog.strError}:BulkTo={mdName},Message={ex.Message}  ");
                    error = true;
                }
            }
            this.spLog?.KvClear(true);
            return error;
        }

        /// <summary>
        /// Returns false, and writes an error line to both channels, when the two columns differ in
        /// name ignoring case, in .NET type, or when the source may hold longer values than the
        /// destination allows. Example: a string column with MaxLength 60 against one of 50 fails;
        /// a source built without a MaxLength has -1, which never exceeds the destination. The
        /// error line lists names, types, lengths and the destination's ReadOnly flag.
        /// </summary>
        private bool checkColumn(DataColumn sourceColumn, DataColumn destColumn)
        {
            string qrymessage = string.Empty;
            bool ok = true;
            if (!sourceColumn.ColumnName.Equals(destColumn.ColumnName, StringComparison.InvariantCultureIgnoreCase)
                || sourceColumn.DataType != destColumn.DataType
                || sourceColumn.MaxLength > destColumn.MaxLength)
            {
                string details = $"Column Different,SName={sourceColumn.ColumnName},DName={destColumn.ColumnName},SType={sourceColumn.DataType},DType={destColumn.DataType},SLen={sourceColumn.MaxLength},DLen={destColumn.MaxLength},DRO={destColumn.ReadOnly}";
                qrymessage = $"Error:{details}";
                this.messages?.AppendLine($"{htmlLog.strError}:{details}");
                this.spLog?.WriteSplunkLogM(string.Empty, CLog.iseverity.err, qrymessage);
                ok = false;
            }
            return ok;
        }

        public static string getColumnsQry(SqlConnection con, string dest)
        {
            bool closeAfter = false;
            StringBuilder sbQry = new("select ");
            try
            {
                using (SqlCommand getColumns = new SqlCommand("select name from sys.columns where object_id=(object_id(@dest)) and is_computed=0 AND [system_type_id]<>240 order by column_id;", con))
                {
                    getColumns.CommandType = CommandType.Text;
                    getColumns.Parameters.AddWithValue("@dest", dest ?? string.Empty);
                    if (con.State == ConnectionState.Closed)
                    {
                        // closeAfter is set only when this method opened the connection.
                        con.OpenWithRetries(out bool wasOpen, out _, 10);
                        closeAfter = !wasOpen;
                    }
                    SqlDataReader reader = getColumns.ExecuteReader();
                    while (reader.Read())
                    {
                        sbQry.Append($"[{reader.GetString(0)}],");
                    }
                    reader.Close();
                    if (closeAfter)
                    {
                        con.Close();
                    }
                    // Drops the last character, normally the trailing comma. With no columns found
                    // it drops the space instead, giving 'select from dest;', which the server
                    // rejects, so checkSchemas ends in its FillSchema catch.
                    sbQry.Remove(sbQry.Length - 1, 1);
                    sbQry.Append($" from {dest};");
                }
                if (closeAfter && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            catch (Exception)
            {
            }
            // Exceptions are swallowed, so the result may be only the partial text built so far,
            // such as 'select '; the caller finds out when it runs the query.
            return sbQry.ToString();
        }

        /// <summary>
        /// Compares the columns of tSource with destination dest, refills bcm with a mapping for
        /// each column present in both that passes checkColumn, and returns error. error is only
        /// ever set to true here, never cleared, and the method runs even when it is already true.
        /// A source column missing from the destination gets no mapping and no message. A
        /// mismatched column sets error but the loop goes on, so every mismatch is reported in one
        /// pass.
        /// </summary>
        public bool checkSchemas(SqlConnection checkCO, DataTable tSource, string dest, ref bool error, ref List<SqlBulkCopyColumnMapping> bcm, CLog _spLog)
        {
            string? whereFrom = null;
            // A log passed here is kept in spLog for all later calls on this instance, but only
            // when the instance had none.
            if (this.spLog == null)
            {
                this.spLog = _spLog;
            }
            // Cleared first so mappings from an earlier table cannot carry over, even when the
            // method returns early.
            bcm.Clear();
            string qry = SqlCommands.getColumnsQry(checkCO, dest); // Destination
            this.spLog?.KvAdd(CLog.skeys.sqlQuery, qry, false);
            using (SqlDataAdapter destAdapter = new SqlDataAdapter(qry, checkCO))
            {
                using (DataTable tDest = new DataTable())
                {
                    try
                    {
                        whereFrom = "FillSchema";
                        // FillSchema reads only the result's column metadata, such as names,
                        // types, MaxLength, AllowDBNull and ReadOnly, and no rows; tDest therefore
                        // holds the destination's shape for the comparisons below.
                        destAdapter.FillSchema(tDest, System.Data.SchemaType.Source);
                    }
                    catch (Exception ex)
                    {
                        this.spLog?.WriteException("checkSchemas", whereFrom, ex);
                        error = true;
                        return error;
                    }
                    // A schema with no columns counts as an error, since there is nothing to map
                    // against.
                    if (tDest.Columns.Count == 0)
                    {
                        this.spLog?.WriteSplunkLog("checkSchemas", whereFrom, CLog.iseverity.err, "Empty schema");
                        error = true;
                        return error;
                    }
                    for (int x = 0; x < tSource.Columns.Count; x++)
                    {
                        whereFrom = "CompareSource";
                        bool ColExists = false;
                        string colname = tSource.Columns[x].ColumnName;
                        this.spLog?.KvSet(CLog.skeys.sqlColumnName, colname);
                        if (tDest.Columns.Contains(colname))
                        {
                            ColExists = true;    /*we know it's in the table*/
                        }
                        else
                        {
                            // Fallback match that lowercases both names, so 'OrderID' in the
                            // source finds 'orderid' in the destination.
                            string searchcol = colname.ToLower();
                            int i = 0;
                            for (; i < tDest.Columns.Count; i++)
                            {
                                if (searchcol.Equals(tDest.Columns[i].ColumnName.ToLower()))
                                {
                                    break;
                                }
                            }
                            ColExists = i < tDest.Columns.Count;
                        }
                        if (ColExists)
                        {
                            whereFrom = "checkColumn";
                            // checkColumn receives the destination column looked up by the
                            // source's own name.
                            if (checkColumn(tSource.Columns[x], tDest.Columns[tSource.Columns[x].ColumnName]))
                            {
                                // Maps the source name to the name as the destination spells it.
                                bcm.Add(new SqlBulkCopyColumnMapping(tSource.Columns[x].ColumnName, tDest.Columns[tSource.Columns[x].ColumnName].ColumnName));
                            }
                            else
                            {
                                // A mismatch sets error and adds no mapping; the loop continues so
                                // later columns are still checked.
                                error = true;
                            }
                        }
                    }
                    whereFrom = "NotExistsInSource";
                    // Second pass over destination columns that are NOT NULL and writable but
                    // absent from the source. These are logged at error severity and reported as
                    // warnings, but error is left unchanged.
                    for (int x = 0; x < tDest.Columns.Count; x++)
                    {
                        DataColumn c = tDest.Columns[x];
                        if (c.AllowDBNull == false && c.ReadOnly == false)
                        {
                            bool ColExists = false;
                            string colname = c.ColumnName;
                            if (tSource.Columns.Contains(colname))
                            {
                                ColExists = true;
                            }
                            else
                            {
                                string searchcol = colname.ToLower();
                                int i = 0;
                                for (; i < tSource.Columns.Count; i++)
                                {
                                    if (searchcol.Equals(tSource.Columns[i].ColumnName.ToLower()))
                                    {
                                        break;
                                    }
                                }
                                ColExists = (i < tSource.Columns.Count);
                            }
                            if ((ColExists == false) && (c.ReadOnly == false) && (c.AllowDBNull == false))
                            {
                                string qrymessage = $"Not Null, missing in source {colname}, type = {tDest.Columns[x].DataType.ToString()},Len={tDest.Columns[x].MaxLength.ToString()} ";
                                this.spLog?.WriteSplunkLog("checkSchemas", whereFrom, CLog.iseverity.err, qrymessage);
                                // The report line includes the column's DefaultValue from the
                                // fetched schema.
                                messages?.AppendLine($"{htmlLog.strWarning}:Column {colname} not in source,RO={c.ReadOnly},AllowNull={c.AllowDBNull},Default={c.DefaultValue.ToString()}");
                            }
                        }
                    }

                }

            }
            return error;
        }

        /// <summary>
        /// Lists object-level locks held in the current database on user objects, limited to
        /// tablename when one is given, and writes one report line per lock. With doKill it then
        /// ends every session seen holding such a lock by running a KILL batch on checkCO.
        /// Exceptions are only logged and leave error untouched; error changes only through the
        /// ExecProc call that runs the batch.
        /// </summary>
        public void GetLockInfo(SqlConnection checkCO, string tablename, ref bool error, bool doKill = false)
        {
            try
            {
                StringBuilder cmdkill = new();
                HashSet<string> killed = new();
                DataTable? checkTab = null;

                // Joins lock rows to their objects, and to sessions with a left join so a lock
                // whose session has no row still appears with a null login. Only Object resources
                // in DB_ID() on objects with is_ms_shipped = 0 are kept.
                string sqlLogins = $"select s.login_name,s.status,o.name,l.request_mode,l.request_session_id,s.login_name from sys.dm_tran_locks l " +
                    $" inner join sys.objects o " +
                    $" on o.object_id = l.resource_associated_entity_id " +
                    $" left join sys.dm_exec_sessions s on s.session_id = l.request_session_id " +
                    $" where resource_type = 'Object' and o.is_ms_shipped = 0 and l.resource_database_id = DB_ID() ";
                if (string.IsNullOrEmpty(tablename) == false)
                {
                    // object_id resolves the name on the server; a name it cannot resolve matches
                    // no locks and gives the 'No Locks' line.
                    sqlLogins += " and resource_associated_entity_id=object_id(@tablename)";
                }
                using (SqlDataAdapter sqlDloginA = new SqlDataAdapter(sqlLogins, checkCO))
                {
                    if (string.IsNullOrEmpty(tablename) == false)
                    {
                        sqlDloginA.SelectCommand.Parameters.AddWithValue("@tablename", tablename);
                    }
                    using (checkTab = new DataTable())
                    {
                        sqlDloginA.Fill(checkTab);
                        if (checkTab != null && checkTab.Rows.Count > 0)
                        {
                            string? login;
                            string? request_session_id;
                            string? status;
                            string? mode;
                            for (int i = 0; i < checkTab.Rows.Count; i++)
                            {
                                // A null column reads as an empty string through DBNull.ToString.
                                login = checkTab.Rows[i]["login_name"].ToString();
                                request_session_id = checkTab.Rows[i]["request_session_id"].ToString();
                                status = checkTab.Rows[i]["status"].ToString();
                                mode = checkTab.Rows[i]["request_mode"].ToString();
                                messages?.AppendLine($"Info: {tablename} locked by {login} session {request_session_id} status {status} mode {mode}");
                                // One KILL per session, however many locks it holds.
                                if (killed.Add(request_session_id))
                                {
                                    // Example: session 57 holding three locks yields three report
                                    // lines but a single 'kill 57;'.
                                    cmdkill.Append($"kill {request_session_id};");
                                }
                            }
                        }
                        else
                        {
                            messages?.AppendLine($"Info: No Locks on {tablename}");
                        }
                    }
                }
                // Kills only on request and only when at least one lock was found.
                if (doKill && cmdkill.Length > 0)
                {
                    // Runs the batch as plain SQL (isProc false) with keepOpen true, so checkCO
                    // stays open; a failure sets error through ExecProc.
                    ExecProc(checkCO, cmdkill.ToString(), 0, ref error, true, 1, false);
                }
            }
            catch (Exception ex)
            {
                spLog?.WriteException(null, nameof(GetLockInfo), ex);
            }
        }

        /// <summary>
        /// Returns true only when the current login holds both server permissions named in the
        /// query, ALTER ANY CONNECTION and VIEW SERVER STATE. A missing permission gives false and
        /// a report line but leaves error unchanged; only an exception sets error. Nothing runs
        /// when error is already set, and the result is then false.
        /// </summary>
        public bool CheckAlterPermissions(SqlConnection sqlCon, ref bool error)
        {
            bool hasPerm = false;
            // Both permissions must be present: the query counts matching rows, one per permission
            // held.
            const int needed = 2;
            string checkperms = "select count(*) from fn_my_permissions(null,'server') where permission_name in ('ALTER ANY CONNECTION','VIEW SERVER STATE');";

            if (error == false)
            {
                using (SqlCommand checkCMD = new(checkperms, sqlCon) { CommandType = CommandType.Text })
                {
                    var alreadyopen = sqlCon.State == ConnectionState.Open;

                    try
                    {
                        if (!alreadyopen)
                        {
                            sqlCon.OpenWithRetries(out alreadyopen, out _, 10);
                        }
                        // count(*) comes back as int; a value of any other type would give null
                        // and fail the check.
                        int? result = checkCMD.ExecuteScalar() as int?;
                        if (result.HasValue && result == needed)
                        {
                            messages?.AppendLine($"{htmlLog.strSuccess}:Permissions");
                            hasPerm = true;
                        }
                        else
                        {
                            // Example: holding only VIEW SERVER STATE gives 'needed=2 got=1' along
                            // with the server and database.
                            messages?.AppendLine($"{htmlLog.strError}:Permissions needed={needed} got={result?? 0} Server:{sqlCon.DataSource} Db:{sqlCon.Database}");
                        }
                    }
                    catch (Exception ex)
                    {
                        this.spLog?.WriteException(null, nameof(CheckPermissions), ex);
                        messages?.AppendLine($"{htmlLog.strError}:Query={nameof(CheckPermissions)},Message={ex.Message}");
                        error = true;
                    }
                    finally
                    {
                        if (!alreadyopen)
                        {
                            if (sqlCon is not null)
                            {
                                sqlCon.Close();
                            }
                        }
                    }
                }
            }
            return hasPerm;
        }
        [Obsolete("Use CheckAlterPermissions")]
        public bool CheckPermissions(SqlConnection sqlCon, ref bool error)
        => CheckAlterPermissions(sqlCon, ref error);

        public SqlCommand getCheckExecPerm(SqlConnection cnIDPBW, string permission = "EXECUTE")
        {
            sqlCheckExecPerm = new SqlCommand("SELECT COUNT(*) " +
                         "FROM fn_my_permissions(@sp, 'OBJECT') " +
                         "  WHERE [permission_name]=@perm", cnIDPBW);
            // Both parameters are VarChar of size 50; SqlClient cuts longer input values to that
            // size when sending.
            sqlCheckExecPerm.Parameters.AddRange(
                            [ new SqlParameter("@sp", SqlDbType.VarChar, 50)
                            , new SqlParameter("@perm", SqlDbType.VarChar, 50)
                            {
                                Value = permission
                            }]);
            return sqlCheckExecPerm;
        }

        /// <summary>
        /// Shared between calls: created on first use and then reused for every later check, with
        /// its connection swapped to that of the command being checked.
        /// </summary>
        public SqlCommand? sqlCheckExecPerm;
        /// <summary>
        /// does not check ownership chain
        /// </summary>
        public bool CheckExecutePermissions(SqlCommand sp)
        {
            // Checks whether the current user may execute the stored procedure sp names. Commands
            // of any other CommandType are not checked and return true. A missing permission is
            // logged and returns false; an exception is logged and leaves hasAccess as it stood.
            // The connection is opened for the check and closed again only when it was not already
            // open.
            string where = "start";
            bool hasAccess = true;
            // The check runs on sp.Connection, so its state decides whether it is opened and closed.
            ConnectionState orig = sp.Connection?.State ?? ConnectionState.Closed;
            try
            {
                if (sqlCheckExecPerm == null)
                {
                    // Built on first use with sp's connection; later calls reuse it.
                    sqlCheckExecPerm = getCheckExecPerm(sp.Connection);
                }
                
                if (sqlCheckExecPerm != null && sp.CommandType == CommandType.StoredProcedure)
                {
                    // For a stored-procedure command CommandText is the procedure name, which
                    // fn_my_permissions looks up.
                    sqlCheckExecPerm.Parameters["@sp"].Value = sp.CommandText;
                    sqlCheckExecPerm.Connection = sp.Connection;
                    this.spLog?.KvAddCommand(CLog.skeys.sqlQuery, sp);
                    // Opened only when sp's connection was not open, so a caller's open connection
                    // is left as it is.
                    if (orig != ConnectionState.Open)
                    {
                        sqlCheckExecPerm.Connection.Open();
                    }
                    where = "exec";
                    // The query runs only if the connection actually reached Open.
                    if (sqlCheckExecPerm.Connection.State == ConnectionState.Open)
                    {
                        int? chk = (int?)sqlCheckExecPerm.ExecuteScalar();
                        // Exactly one matching row means the permission is held; 0 means it is
                        // not.
                        hasAccess = chk.HasValue && chk == 1;
                        if (orig != ConnectionState.Open)
                        {
                            sqlCheckExecPerm.Connection.Close();
                        }
                    }
                    if (!hasAccess)
                    {
                        this.spLog?.WriteSplunkLog("CheckPerm", where, CLog.iseverity.err, "No permission");
                    }
                }
            }
            catch (Exception ex)
            {
                this.spLog?.WriteException("CheckPerm", where, ex);
            }
            this.spLog?.KvClear(true);
            return hasAccess;
        }

        /// <summary>
        /// Checks every command and returns true only if all pass. &amp;= on bool evaluates its
        /// right side every time, so the remaining commands are still checked and logged after the
        /// first failure.
        /// </summary>
        public bool CheckExecutePermissions(SqlCommand[] sp)
        {
            bool haspm = true;
            foreach (SqlCommand s in sp)
            {
                haspm &= this.CheckExecutePermissions(s);
            }
            return haspm;
        }
        
        /// <summary>
        /// Builds a command from spQuery, a procedure name when isProc is true and plain SQL
        /// otherwise, with a 30-minute timeout, and returns the rows it gives as a DataTable.
        /// Returns null without building anything when error is already set. The command overload
        /// disposes the command.
        /// </summary>
        public DataTable? GetTable(SqlConnection sqlCon, string spQuery, int MinCurricRecords, ref bool error, bool isProc = true)
        {
            DataTable? dt = null;
            if (error)
            {
                return dt;
            }
            SqlCommand cmdGetTable = new SqlCommand(spQuery, sqlCon);
            cmdGetTable.CommandTimeout = 1800; //30 *60
            if (isProc == true)
            {
                cmdGetTable.CommandType = CommandType.StoredProcedure;
            }
            dt = GetTable(sqlCon, cmdGetTable, MinCurricRecords, ref error);
            return dt;
        }

        /// <summary>
        /// Runs cmdGetTable, loads its first result set into a new DataTable and disposes the
        /// command before returning, so the caller must not reuse it. The connection is opened if
        /// needed and closed again only if this method opened it. On failure error is set and a
        /// messages line written; dt is null unless the failure came while loading, when the partly
        /// filled table is returned.
        /// </summary>
        public DataTable? GetTable(SqlConnection sqlCon, SqlCommand cmdGetTable, int MinCurricRecords, ref bool error)
        {
            DataTable? dt = null;
            if (error)
            {
                return dt;
            }
            var qryname = sqlCon.DataSource + "." + sqlCon.Database + "." + cmdGetTable.CommandText;

            bool wasopen = sqlCon.State == ConnectionState.Open;
            try
            {
                if (!wasopen)
                {
                    sqlCon.OpenWithRetries(out wasopen, out _, 10);
                }
                using SqlDataReader dr = cmdGetTable.ExecuteReader();
                dt = new DataTable();
                // Load reads the first result set into dt; the reader is disposed when the try
                // block ends, before the finally block closes the connection.
                dt.Load(dr);
                messages?.AppendLine($"{htmlLog.strSuccess}:Function=GetTable,Query={qryname},records={dt?.Rows.Count ?? -1}");
            }
            catch (Exception ex)
            {
                spLog?.WriteException(qryname, nameof(GetTable), ex);
                messages?.AppendLine($"{htmlLog.strError}:Function=GetTable,Query={qryname},Message={ex.Message}");
                error = true;
            }
            finally
            {
                if (!wasopen)
                {
                    if (sqlCon != null)
                    {
                        sqlCon.Close();
                    }
                }
            }
            // Disposed on every path that reaches here, failures included.
            cmdGetTable.Dispose();
            return dt;
        }

        /// <summary>
        /// Writes a header naming dt, then one line for each row marked with errors, listing the
        /// columns in error and the row's error text. Does nothing when messages is null. The
        /// header is written even when no row has errors.
        /// </summary>
        public void CheckTableError(DataTable dt)
        {
            if (this.messages != null)
            {
                this.messages.AppendLine($"Error table {dt.TableName}");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow r = dt.Rows[i];
                    if (r.HasErrors == true)
                    {
                        // Example: row 4 with errors on Qty and Price gives 'Error Column
                        // Qty,Price row 4' followed by the row error.
                        this.messages.AppendLine($"Error Column {string.Join(",", r.GetColumnsInError().Select(c => c.ColumnName))} row {i} {r.RowError}");
                    }
                }
            }
        }
    }
}
