/*
 * Copies data from a SQL Server source into one or more destination connections, or runs the
 * source by itself for a scalar value, an affected-row count or a DataTable. A worker gets a
 * source connection and destination connections, then exactly one source kind (query text, stored
 * procedure name, table, DataTable or ready SqlCommand) through properties that clear each other,
 * and is then run through an Execute method. ExecuteScalar, ExecuteNonQuery and ExecuteDataTable
 * call Prepare first, which checks the setup, turns procedure or query text into a SqlCommand,
 * attaches parameters and the transaction, and reads the source schema when destinations exist;
 * ExecuteStream hands the worker to the Bulker instead. Failures these methods catch are stored in
 * Error and ErrorDetail, raised through the ref error flag and written to the CLog. Reset clears
 * the per-task state so one instance can serve the next load, optionally keeping its source
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;

namespace IxveVel
{
    /// <summary>
    /// Holds the full description of one load: source, destinations, options, results and the last
    /// error. Reset clears most per-task fields, but BatchSize, BCOptions and CommandTimeoutDefault
    /// are only set in ResetOnce, so changes to them carry over to later tasks on the same
    /// instance.
    /// </summary>
    public class DataWorker
    {
        /// <summary>
        /// Bulker waarmee de werkzaamheden worden uitgevoerd
        /// </summary>
        public Bulker _Bulker;
        /// <summary>
        /// Log for key-value context and exceptions; taken from the Bulker when one is passed, else
        /// from the constructor argument, and adopted from the source ELLATECConnection by Reset
        /// when still null.
        /// </summary>
        public CLog _SpLog;
        public int MinRecords;
        /// <summary>
        /// Connectie die de data gaat bieden (aanvragen query/SP)
        /// </summary>
        public ELLATECConnection SourceConnection;
        /// <summary>
        /// Connectie of connecties voor het schrijven van de data
        /// </summary>
        private ELLATECConnections _DestinationConnections;
        /// <summary>
        /// Een korte naam voor de Datalevering.
        /// </summary>
        public string TaskName;
        /// <summary>
        /// Als True dan wordt de source- query gebruikt t.b.v. de executie van een proc
        /// </summary>
        public bool SourceIsStoredProcedure;
        /// <summary>
        /// Soorten errors 
        /// </summary>
        public enum eErrorType { 
            /// <summary>
            /// Success is 0, so a new or reset worker reports success. Prepare reports NoSource,
            /// NoQuery and FillSchemaError; ExecuteStream adds NoDestinations, SourceIsDestination,
            /// ErrorConnection, BulkError and NotInitialised.
            /// </summary>
            Success = 0,NoSource, NoDestinations, NoQuery, FillSchemaError, FillDataError, ExecuteError,ErrorConnection,NotEnougRecords, BulkError,
            NotInitialised,
            SourceIsDestination,
            PrepareError
        };
        /// <summary>
        /// Prepare sets this back to Success at its start; ExecuteStream and the fill methods only
        /// write it on failure, so an earlier value can remain until the next Prepare or Reset.
        /// </summary>
        public eErrorType Error;
        /// <summary>
        /// Mostly the exception message; GetErrormessage shows it only for some error kinds.
        /// </summary>
        internal string ErrorDetail;
        /// <summary>
        /// Row count of the last operation: rows added by FillData, rows affected by
        /// ExecuteNonQuery, or the count the Bulker returns to ExecuteStream.
        /// </summary>
        public int RecordsRead;
        /// <summary>
        /// Prepare sets Table when destination connections exist and ExecuteOnly otherwise; only
        /// Table makes LoadSourceSchema read a schema.
        /// </summary>
        public enum eDestinationType { None,Table,dataTable,ExecuteOnly};
        public DataWorker.eDestinationType DestinationType;
        /// <summary>
        /// Seconds; 0 keeps the command's own timeout. Prepare applies it to commands it builds,
        /// and the execute methods use it when their CommandTimeout argument is not above 0.
        /// </summary>
        public int CommandTimeoutDefault;

        /// <summary>
        /// ExecuteScalar stores its value here and ExecuteNonQuery stores the affected-row count,
        /// boxed as int.
        /// </summary>
        public object ResultObject;
        /// <summary>
        /// Disposed and cleared by Reset.
        /// </summary>
        public DataSet ResultDataset;
        /// <summary>
        /// Filled by ExecuteDataTable; Reset disposes it.
        /// </summary>
        public DataTable ResultDataTable;
        /// <summary>
        /// ResetOnce sets KeepIdentity and TableLock; Prepare passes skipIdentity = true to the
        /// schema load only when KeepIdentity has been removed.
        /// </summary>
        public SqlBulkCopyOptions BCOptions;
        /// <summary>
        /// At most one of these five source fields is meant to hold a value: each public source
        /// setter clears the other four.
        /// </summary>
        private DataTable _SourceDataTable;
        private string _SourceTable;
        private string _SourceQuery;
        private SqlCommand _SourceSqlCommand;
        private string _SourceStoredProcedure;
        /// <summary>
        /// Replaced on every LoadSourceSchema call that reads a schema.
        /// </summary>
        internal ELLATECQuerySchema SourceSchema;
        /// <summary>
        /// Starts at 10000 from ResetOnce; Reset leaves it unchanged.
        /// </summary>
        internal int BatchSize;
        public bool AppendToMessages;
        /// <summary>
        /// When false, GetSourceDataReader strips the SchemaOnly flag so the command really
        /// executes; ResetOnce and Reset set it back to true.
        /// </summary>
        public bool SchemaOnly=true;
        /// <summary>
        /// Builds a worker with no connections; Prepare then reports NoSource unless a source
        /// connection or a SourceDataTable is supplied later.
        /// </summary>
        public DataWorker(string taskName,Bulker bulker=null,CLog splog=null)
        {
            // ResetOnce must come first: it assigns _SpLog, which Reset uses to clear the log's
            // key values.
            ResetOnce(bulker, splog);
            // The null argument binds to the array overload, since an enum cannot be null; it
            // clears the destinations, and the none code leaves SourceConnection null.
            Reset(taskName, eWellKnownConnections.none, null);
        }
        /// <summary>
        /// constructor met wellknown connections
        /// </summary>
        /// <param name="taskName">Taakomschrijving</param>
        /// <param name="wkSource">Key voor wellknown source connection</param>
        /// <param name="wkDest">Key voor eventuele destination wellknown connection</param>
        public DataWorker(string taskName, eWellKnownConnections wkSource, eWellKnownConnections wkDest,Bulker bulker=null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
            Reset(taskName, wkSource, wkDest);
        }
        public DataWorker(string taskName, eWellKnownConnections wkSource, eWellKnownConnections[] wkDest, Bulker bulker = null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
            Reset(taskName, wkSource, wkDest);
        }
        public DataWorker(string taskName, SqlConnection coSource, SqlConnection[] coDest, Bulker bulker = null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
           Reset(taskName, coSource, coDest);
        }
        /// <summary>
        /// A single destination is wrapped in a one-element array; a null coDest gives an array
        /// holding null, which DestinationConnectionsSet passes on because its length is 1.
        /// </summary>
        public DataWorker(string taskName, SqlConnection coSource, SqlConnection coDest, Bulker bulker = null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
            Reset(taskName, coSource, new SqlConnection[] { coDest });
        }
        /// <summary>
        /// When neither a Bulker nor a log is given, Reset adopts the log of coSource.
        /// </summary>
        public DataWorker(string taskName, ELLATECConnection coSource, ELLATECConnection coDest, Bulker bulker = null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
            Reset(taskName, coSource, coDest);
        }
        public DataWorker(string taskName, ELLATECConnection coSource, ELLATECConnection[] coDest, Bulker bulker = null, CLog splog = null)
        {
            ResetOnce(bulker, splog);
            Reset(taskName, coSource, coDest);
        }

        /// <summary>
        /// Last value given to Destination; also used to fill Destinations when connections are
        /// assigned through the DestinationConnections property or during Prepare.
        /// </summary>
        private string _destination;

        /// <summary>
        /// Één bestemming voor als er bijv. maar één Destinations wordt verwacht
        /// </summary>
        public string Destination
        {
            // Example: with three destination connections, Destination = "dbo.Target" gives
            // Destinations = {"dbo.Target","dbo.Target","dbo.Target"} and, if TaskName was empty,
            // TaskName = "dbo.Target". With no destination connections yet, only _destination is
            // kept and Prepare fills the array later.
            set
            {
                _destination = value;
                if (string.IsNullOrEmpty(_destination))
                {
                    // An empty value also drops any per-destination names set earlier.
                    Destinations = null;
                    return;
                }
                if (string.IsNullOrEmpty(TaskName)) { TaskName = _destination; }
                if (_DestinationConnections != null)
                {
                    int tl = _DestinationConnections.Length;
                    // An array that already has the right length is reused and overwritten in
                    // place.
                    if (Destinations == null || Destinations.Length != tl) { Destinations = new string[tl]; }
                    while (--tl >= 0) { Destinations[tl] = value; }
                }
            }
        }
        /// <summary>
        /// Collectie bestemmingen voor elk der destinationconnections die bekend zijn.
        /// De collectie loopt succesievelijk van 0 naar n-1; als er maar één bestemming wordt ingevuld met 
        /// de Destination property dan wordt dit array er door DataWorker automatisch op  gecontroleerd
        /// en eventueel gevuld met op voorhand de bestemming of bestemmingen in die gevallen.
        /// </summary>
        public string[] Destinations;
        /// <summary>
        /// Ingevuld voor inloggen in splunk
        /// </summary>
        public string Comment;
        /// <summary>
        /// Flag set: noSchemaOnly changes SchemaReaderBehaviour and alternatefill changes how
        /// FillSchema reads the schema; Reset sets it to none.
        /// </summary>
        public Bulker.bBulkOptions Options;
        /// <summary>
        /// Prepare adds these to the source command, skipping any it already holds.
        /// </summary>
        public SqlParameter[] SqlParameters;
        /// <summary>
        /// Working source kind, set by Prepare: query and stored procedure sources become Command
        /// here.
        /// </summary>
        public DataWorker.eSourceType SourceType;
        /// <summary>
        /// Source kind as the caller gave it; query and procedure sources stay Query, which lets
        /// AddSourceInfoToLog log the text rather than the command.
        /// </summary>
        public DataWorker.eSourceType SourceTypeInitial;
        /// <summary>
        /// Prepare attaches this to a source command that has no transaction; Reset disposes it,
        /// and disposing an uncommitted SqlTransaction rolls it back, so commit before the next
        /// Reset.
        /// </summary>
        public SqlTransaction TransAction;

        /// <summary>
        /// Adapter over the source command, created on first use by FillSchema or FillData and
        /// shared by both; Reset disposes it.
        /// </summary>
        public SqlDataAdapter SqlDA;
        /// <summary>
        /// Bij SourceTable dient Source er van hetzelfde type te zijn als het target
        /// </summary>
        public enum eSourceType { None, Command, Query, Error, Table,DataTable}



        /// <summary>
        /// een Query waaruit de bron voor de serie is opgebouwd. De initiele manier om een Query in te vullen
        /// </summary>
        public string SourceQuery
        {
            get { return _SourceQuery; }
            // Only SourceTypeInitial is set; Prepare builds the SqlCommand and sets SourceType to
            // Command. SourceIsStoredProcedure is cleared here, so set it after SourceQuery to run
            // the text as a procedure name.
            set
            {
                _SourceQuery = value;
                _SourceTable = null;
                _SourceStoredProcedure  = null;
                _SourceSqlCommand  = null;
                SourceTypeInitial = DataWorker.eSourceType.Query;
                SourceIsStoredProcedure = false;
                _SourceDataTable = null;
            }
        }
        /// <summary>
        /// als een DataTable direct kan worden gebruikt als Elementen bron...
        /// </summary>
        public System.Data.DataTable SourceDataTable
        {
            get { return _SourceDataTable; }
            // Both kinds are set at once since Prepare builds no command for a DataTable; with a
            // DataTable, Prepare also accepts a missing SourceConnection.
            set { _SourceTable = null;
                _SourceQuery = _SourceStoredProcedure = null; _SourceSqlCommand = null;
                SourceTypeInitial = DataWorker.eSourceType.DataTable;
                SourceIsStoredProcedure = false;
                _SourceDataTable = value;
                SourceType = SourceTypeInitial = DataWorker.eSourceType.DataTable;
            }
        }
        /// <summary>
        /// De tabel of view van waaraf gelezen moet worden
        /// </summary>
        public string SourceTable
        {
            get { return _SourceTable; }
            set
            {
                // Sets SourceType directly; Prepare keeps Table as long as no command, procedure
                // or query text is present.
                _SourceTable = value;
                _SourceQuery = _SourceStoredProcedure = null;
                _SourceSqlCommand = null;
                SourceType = SourceTypeInitial = DataWorker.eSourceType.Table;
                SourceIsStoredProcedure = false;
                _SourceDataTable = null;
            }
        }

        /// <summary>
        /// een naam voor de stored procedure die de gegevens voor ELLATECElementen oplevert
        /// </summary>
        public string SourceStoredProcedure
        { 
            get { return _SourceStoredProcedure;}
            set
            {
                // Prepare wraps this name in a SqlCommand of type StoredProcedure, checking it
                // before any query text.
                _SourceQuery = _SourceTable =  null;
                _SourceStoredProcedure = value;
                _SourceSqlCommand = null;
                SourceTypeInitial = DataWorker.eSourceType.Query;
                SourceIsStoredProcedure = true;
                _SourceDataTable = null;
            }
        }


        /// <summary>
        /// Wordt ingevuld als er een sqlcommand is
        /// </summary>
        public SqlCommand SourceSqlCommand
        {
            get { return _SourceSqlCommand; }
            set
            {
                
                // Prepare uses this command as given; if it has its own Connection, that
                // connection replaces SourceConnection.
                _SourceQuery = _SourceTable = _SourceStoredProcedure = null;
                _SourceSqlCommand = value;
                SourceType = SourceTypeInitial = DataWorker.eSourceType.Command;
                SourceIsStoredProcedure = false;
                _SourceDataTable = null;
            }
        }
        /// <summary>
        /// Inspectie van events mbv de SourceSqlCommand
        /// </summary>
        public System.Data.CommandBehavior SchemaReaderBehaviour
        {
            // Example: with Options = none the reader returns only column layout (SchemaOnly);
            // with noSchemaOnly it runs the command and reads a single row sequentially.
            get
            {
                if ((Options & Bulker.bBulkOptions.noSchemaOnly)== 0)
                {
                    return System.Data.CommandBehavior.SchemaOnly;
                }
                else { return 
                        System.Data.CommandBehavior.SingleRow |
                        System.Data.CommandBehavior.SequentialAccess;
                }
            }
        }
        /// <summary>
        /// als een connectie voor het bronsysteem wordt gebruikt
        /// </summary>
        public void SourceConnectionSet(eWellKnownConnections src)
        {
            // A new connection is opened at once when its doOpen flag is set and it is closed;
            // otherwise an Execute method opens it later.
            if (src == eWellKnownConnections.none) { SourceConnection = null; }
            else { SourceConnection = new ELLATECConnection(src); }
            if (SourceConnection != null && SourceConnection.doOpen && SourceConnection.State == ConnectionState.Closed)
            {
                SourceConnection.Open();
            }
        }
        /// <summary>
        /// Ff de source schema laden (reset doet ook het laden)
        /// </summary>
        /// <param name="skipIdentity"></param>
        public void LoadSourceSchema(bool skipIdentity)
        {
            // Does nothing unless DestinationType is Table, which Prepare sets only when
            // destination connections exist, so execute-only calls skip the schema read.
            if (DestinationType == DataWorker.eDestinationType.Table)
            {
                switch (SourceType)
                {
                    // Table sources are described by name over SourceConnection.
                    case eSourceType.Table:
                        SourceSchema = new ELLATECQuerySchema(_SourceTable, _SpLog);
                        SourceSchema.LoadSchema(SourceConnection, skipIdentity);
                        break;
                    case DataWorker.eSourceType.DataTable:
                        // Uses the DataTable's own name and columns; no connection is needed.
                        SourceSchema = new ELLATECQuerySchema(_SourceDataTable.TableName, _SpLog);
                        SourceSchema.LoadSchema(SourceDataTable);
                        break;

                    default:
                        // Query, procedure and command sources are read through a reader opened
                        // with SchemaReaderBehaviour; GetSourceDataReader returns null for any
                        // other SourceType.
                        SourceSchema = new ELLATECQuerySchema("source", _SpLog);
                        SourceSchema.LoadSchema(this.GetSourceDataReader(this.SchemaReaderBehaviour), skipIdentity);
                        break;
                }
            }
        }
        /// <summary>
        /// als een connectie voor het bronsysteem wordt gebruikt
        /// </summary>
        /// <param name="src"></param>
        public void SourceConnectionSet(SqlConnection src)
        {
            // A new wrapper is made on each call, even for the same SqlConnection; the
            // SqlConnection Reset overload avoids this by comparing Connection first.
            if (src == null) { SourceConnection = null; }
            else { SourceConnection = new ELLATECConnection(src); }

            if (SourceConnection != null && SourceConnection.doOpen && SourceConnection.State == ConnectionState.Closed)
            {
                SourceConnection.Open();
            }
        }
        /// <summary>
        /// Als er een LSWconnectie voor source moet zijn gemaakt
        /// </summary>
        /// <param name="src"></param>
        public void SourceConnectionSet(ELLATECConnection src)
        {
            if (src == null || src.Connection == null && SourceConnection != null) { SourceConnection = null; }
            else { SourceConnection = src; }

            if (SourceConnection != null && SourceConnection.doOpen && SourceConnection.State == ConnectionState.Closed)
            {
                SourceConnection.Open();
            }
        }
        /// <summary>
        /// Als er een wellknown connection moet worden aangemaakt
        /// </summary>
        /// <param name="dst"></param>
        public void DestinationConnectionsSet(eWellKnownConnections dst)
        {
            // none clears the destinations, which makes Prepare treat later calls as execute-only.
            if (dst != eWellKnownConnections.none)
            {
                _DestinationConnections = new ELLATECConnections(dst);
            }
            else { DestinationConnectionsClear(); }
        }
        /// <summary>
        /// A null or empty array clears the destinations too, with the same effect.
        /// </summary>
        public void DestinationConnectionsSet(eWellKnownConnections[] dst)
        {
            if (dst != null && dst.Length>0)
            {
                _DestinationConnections = new ELLATECConnections(dst);
            }
            else { DestinationConnectionsClear(); }
        }
        /// <summary>
        /// Als er een array met connecties moet worden gemaakt
        /// </summary>
        /// <param name="dst"></param>
        public void DestinationConnectionsSet(System.Data.SqlClient.SqlConnection[] dst)
        {
            if (dst != null && dst.Length > 0)
            {
                // The field is assigned directly, so unlike the DestinationConnections property
                // this does not refill Destinations; Prepare does that when the lengths differ.
                _DestinationConnections = new ELLATECConnections(dst);
            }
            else { DestinationConnectionsClear(); }



        }
        /// <summary>
        /// Als er een array met connecties moet worden gemaakt
        /// </summary>
        /// <param name="dst"></param>
        public void DestinationConnectionsSet(ELLATECConnection dst)
        {
            if (dst != null)
            {
                _DestinationConnections = new ELLATECConnections(dst);
            }
            else { DestinationConnectionsClear(); }
        }
        /// <summary>
        /// Als er een array met connecties moet worden gemaakt
        /// </summary>
        /// <param name="dst"></param>
        public void DestinationConnectionsSet(ELLATECConnection[] dst)
        {
            if (dst != null && dst.Length > 0)
            {
                _DestinationConnections = new ELLATECConnections(dst);
            }
            else { DestinationConnectionsClear(); }
        }
        /// <summary>
        /// De DestinationConnections wat naar 
        /// </summary>
        public ELLATECConnections DestinationConnections
        {
            get { return _DestinationConnections; }
            // Spreads _destination over one entry per connection, as the Destination setter does.
            set { _DestinationConnections = value;
                if (_destination != null)
                {
                    int tl = _DestinationConnections.Length;
                    if (Destinations == null || Destinations.Length != tl) { Destinations = new string[tl]; }
                    while (--tl >= 0) { Destinations[tl] = _destination; }
                }
            }
        }

        /// <summary>
        /// Only drops the reference; no connection is closed here.
        /// </summary>
        public void DestinationConnectionsClear()
        {
            if (_DestinationConnections != null) { _DestinationConnections = null; }
        }
        /// <summary>
        /// Sets the defaults Reset does not repeat and picks the Bulker and log: a given Bulker
        /// brings its own log, a log alone gets a new Bulker, and with neither both stay null, in
        /// which case ExecuteStream reports NotInitialised.
        /// </summary>
        private void ResetOnce(Bulker bulker, CLog SpLog)
        {
            CommandTimeoutDefault = 0;
            SchemaOnly = true;
            Comment = null;
            BatchSize = 10000;
            AppendToMessages = true;
            Destinations = null;
            _destination = null;
            Options = Bulker.bBulkOptions.none;
            if (bulker != null)
            {
                _SpLog = bulker.spLog;
                _Bulker = bulker;
            }
            else if (SpLog != null)
            {
                _SpLog = SpLog;
                _Bulker = new Bulker(_SpLog,true);
            }
            else
            {
                _SpLog = null;
                _Bulker = null;
            }
            _SpLog?.KvClear(true);
            BCOptions = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock;
        }
        /// <summary>
        /// Reset taken voor elke bestemming die met de Cbouwer wordt geinitialiseerd,
        /// om te voorkomen dat het dezelde data voor alle bestemmingen zijn
        /// </summary>
        public void Reset(string taskname,bool keepSource=false)
        {
            // Returns the worker to an empty task: no destinations, source text, command,
            // parameters, results or error. keepSource keeps only SourceConnection; the
            // transaction, adapter and result tables are disposed, not just dropped.
            _SpLog?.KvClear(true);
            // goede defaults..
            SchemaOnly = true; Comment = null; TaskName = taskname; RecordsRead = 0;
            _destination = null; Destinations = null;
            if (!keepSource) {
                if (SourceConnection != null) { SourceConnection = null; }
            }
            DestinationConnectionsClear();
            Error = eErrorType.Success; ErrorDetail = string.Empty;
            // Destination is assigned through its setter, so the empty string also clears
            // Destinations again.
            MinRecords = 0; _SourceStoredProcedure = Destination = _SourceQuery = string.Empty; _SourceSqlCommand = null;
            SourceIsStoredProcedure = false;
            SqlParameters = null;
            // The transaction is disposed even when keepSource keeps its connection.
            if (TransAction != null) { TransAction.Dispose(); } TransAction = null;
            if (SqlDA != null) { SqlDA.Dispose(); SqlDA = null; }
            SourceType = SourceTypeInitial = eSourceType.None; Options = Bulker.bBulkOptions.none;
            if (ResultDataTable != null) { ResultDataTable.Dispose(); ResultDataTable = null; }
            if (ResultDataset != null) { ResultDataset.Dispose(); ResultDataset = null; }
            ResultObject = null; ResultDataset = null;
        }

        /// <summary>
        /// Reset Wellknown naar wellknown
        /// </summary>
        /// <param name="taskname"></param>
        /// <param name="wkSource">Wellknown connectie code voor bron</param>
        /// <param name="wkDest">Wellknown connectie code voor bestemming</param>
        public void Reset(string taskname, eWellKnownConnections wkSource,  eWellKnownConnections wkDest)
        {
            // Only an exact match of the well-known code keeps the current source; any other code
            // builds a new ELLATECConnection after the reset.
            bool withSource = (SourceConnection != null && SourceConnection.WellKnownConnection == wkSource);
            // Reset runs before the new source is set, because Reset itself drops SourceConnection
            // unless it is kept.
            Reset(taskname,withSource);
            if (!withSource) { SourceConnectionSet(wkSource); }
            DestinationConnectionsSet(wkDest);
        }
        /// <summary>
        /// Reset wellknown naar Dest array
        /// </summary>
        /// <param name="taskname"></param>
        /// <param name="wkSource">Wellknown connectie code voor bron</param>
        /// <param name="wkDest">wellknown array</param>
        public void Reset(string taskname, eWellKnownConnections wkSource, eWellKnownConnections[] wkDest)
        {
            bool withSource = (SourceConnection != null && SourceConnection.WellKnownConnection == wkSource);
            Reset(taskname, withSource);
            if (!withSource) { SourceConnectionSet(wkSource); }
            DestinationConnectionsSet(wkDest);
        }
        /// <summary>
        /// Reset 
        /// </summary>
        /// <param name="taskname"></param>
        /// <param name="coSource"></param>
        /// <param name="coDest"></param>
        public void Reset(string taskname, SqlConnection coSource , SqlConnection[] coDest)
        {
            // Compares the wrapped SqlConnection reference, so passing the same SqlConnection
            // again keeps the current wrapper and its state.
            bool withSource = (SourceConnection != null && coSource != null && SourceConnection.Connection == coSource);
            Reset(taskname, withSource);
            if (!withSource) { SourceConnectionSet(coSource); }
            DestinationConnectionsSet(coDest);
        }
        public void Reset(string taskname, ELLATECConnection coSource, ELLATECConnection coDest)
        {

            // Reference equality: a different ELLATECConnection wrapping the same SqlConnection
            // still counts as a new source.
            bool withSource = (SourceConnection != null && SourceConnection == coSource);


            Reset(taskname, withSource);
            if (!withSource) { SourceConnectionSet(coSource); }
            // Adopts the connection's log only when the worker has none, so a log given at
            // construction takes precedence.
            if (_SpLog == null && coSource?.splog != null) { _SpLog = coSource.splog; }
            DestinationConnectionsSet(coDest);

        }
        public void Reset(string taskname, ELLATECConnection coSource, ELLATECConnection[] coDest)
        {
            bool withSource = (SourceConnection != null && SourceConnection == coSource);
            Reset(taskname, withSource);
            if (!withSource) { SourceConnectionSet(coSource); }
            if (_SpLog == null && coSource?.splog != null) { _SpLog = coSource.splog; }
            DestinationConnectionsSet(coDest);
        }
        /// <summary>
        /// The inner Reset clears the destinations and this overload sets none, so destinations
        /// must be assigned afterwards.
        /// </summary>
        public void Reset(string taskname, ELLATECConnection coSource)
        {
            bool withSource = (SourceConnection != null && SourceConnection == coSource);
            Reset(taskname, withSource);
            if (!withSource) { SourceConnectionSet(coSource); }
            if (_SpLog == null && coSource?.splog != null) { _SpLog = coSource.splog; }
        }
        /// <summary>
        /// The true argument makes every call a compile error.
        /// </summary>
        [Obsolete("This method has been deprecated. Use Reset(sourceConnection,DestinationConnections) instead.", true)]
        public void Reset() { Reset(null,false); }



        /// <summary>
        /// Builds text from Error and ErrorDetail. FillSchemaError, FillDataError, ErrorConnection
        /// and BulkError prefix the detail, NotEnougRecords returns the detail alone, and
        /// ExecuteError, NotInitialised, SourceIsDestination and PrepareError all give "Other
        /// error" without it.
        /// </summary>
        public string GetErrormessage()
        {
            string rts="";
            switch (Error)
            {
                case eErrorType.Success :
                    rts = "Success";
                    break;
                case eErrorType.NoSource:
                    rts = "No Source";
                    break;
                case eErrorType.NoDestinations:
                    rts = "No Destinations";
                    break;
                case eErrorType.NoQuery:
                    rts = "No Query";
                    break;
                case eErrorType.FillSchemaError :
                    rts="Fill Schema Error: "+ ErrorDetail;
                    break;
                case eErrorType.FillDataError :
                    rts="Fill Data Error : "+ ErrorDetail;
                    break;

                case eErrorType.ErrorConnection:
                    rts="Connection error: "+ ErrorDetail;
                    break;
                case eErrorType.BulkError:
                    rts = "Bulk error: " + ErrorDetail;
                    break;
                case eErrorType.NotEnougRecords:
                    rts=ErrorDetail;
                    break;

                default:
                    rts = "Other error";
                    break;
            }
            return rts;
        }
        /// <summary>
        /// Laden van Parameters van Stored procedure in _SourceSqlCommand
        /// </summary>
        /// <param name="withAmpersand">Als S/P parameter mist het @-teken voegt die het toe (default:true)</param>
        /// <param name="addReturnValue">Al het een S/P is kan het return value wel of niet worden toegevoegd.</param>
        /// <returns>het aantal toegevoegde Parameters</returns>
        public int LoadParams(bool withAmpersand=true, bool addReturnValue=false)
        {
            // Needs a SourceSqlCommand whose CommandType is StoredProcedure, since
            // DeriveParameters asks the server for that procedure's parameters and fills the
            // command's collection; Prepare builds such a command from SourceStoredProcedure.
            // Example: @RETURN_VALUE, @id and @name with the defaults all stay on the command, but
            // 2 is returned.
            int rts = 0;
            if (_SourceSqlCommand != null)
            {
                // The result of Open decides; the connection is closed again before the loop
                // because the names are only edited in memory.
                if (SourceConnection.Open())
                {
                    SqlCommandBuilder.DeriveParameters(_SourceSqlCommand);
                    SourceConnection.Close(false);
                    // Fix deze parameters.
                    for (int i = 0; i < _SourceSqlCommand.Parameters.Count; i++)
                    {
                        SqlParameter spar = _SourceSqlCommand.Parameters[i];
                        if (spar.Direction != System.Data.ParameterDirection.ReturnValue || addReturnValue)
                        {
                            // Example: withAmpersand false turns @id into id; return-value
                            // parameters that are not counted keep their name.
                            if (!withAmpersand && spar.ParameterName[0] == '@')
                            {
                                spar.ParameterName = spar.ParameterName.Substring(1);
                            }
                            rts++;
                        }
                    }
                }
                else { Error = eErrorType.ErrorConnection; }
            }
            return rts;
        }
        /// <summary>
        /// b.v. controleert de Schema of records kunnen zijn geschreven
        /// </summary>
        /// <returns>Het type bron</returns>
        public eSourceType Prepare()
        {
            // checks eerst
            Error = eErrorType.Success;
            // Checks come in order: no SourceConnection and no SourceDataTable gives NoSource; no
            // destination connections gives ExecuteOnly and skips the missing-source check;
            // otherwise a SourceTypeInitial of None gives NoQuery. Example: a worker with only a
            // source connection and no destinations passes, returns None, and the Execute methods
            // then report NoQuery because no command exists.
            ErrorDetail = string.Empty;
            DestinationType = eDestinationType.Table;
            if (SourceConnection == null && SourceDataTable == null)
            {
                Error = eErrorType.NoSource;
            }
            else if (_DestinationConnections == null || _DestinationConnections.Length == 0)
            {
                DestinationType = eDestinationType.ExecuteOnly;
            }
            else if (SourceTypeInitial == DataWorker.eSourceType.None)
            {
                // source missing 
                Error = DataWorker.eErrorType.NoQuery;
            }
            else
            {
                Error = eErrorType.Success;
            }
            if (Error != eErrorType.Success) { return eSourceType.Error; }
            // Bron op orde maken
            if (_DestinationConnections != null && _destination != null)
            {
                // An array of the right length is kept as it is, so names set per destination
                // survive; only a missing or wrongly sized array is refilled with _destination.
                int k = _DestinationConnections.Length;
                if (Destinations == null || Destinations.Length != k)
                {
                    Destinations = new string[k];
                    while (k-- > 0) { Destinations[k] = _destination; }
                }
            }

            // Example: empty TaskName and Destinations[0] = "dbo.Target" give "Load dbo.Target".
            if (string.IsNullOrEmpty(TaskName) && Destinations != null && Destinations.Length > 0) { TaskName = "Load " + Destinations[0]; }

            // Precedence: explicit command, then procedure name, then query text, then table, then
            // DataTable; the setters normally leave only one of them set.
            if (_SourceSqlCommand != null) {
                SourceTypeInitial = SourceType = eSourceType.Command;
                // A command without a connection gets the source connection; a command with its
                // own connection makes that one the source, replacing the earlier wrapper.
                if (_SourceSqlCommand.Connection == null) { _SourceSqlCommand.Connection = SourceConnection.Connection; }
                else { SourceConnection = new ELLATECConnection(_SourceSqlCommand.Connection); }
            }
            else
            if (!string.IsNullOrEmpty(_SourceStoredProcedure))
            {
                // SourceType becomes Command for execution while SourceTypeInitial stays Query for
                // logging.
                _SourceSqlCommand = new SqlCommand(_SourceStoredProcedure, SourceConnection.Connection) { CommandType = System.Data.CommandType.StoredProcedure };
                SourceIsStoredProcedure = true;
                SourceType = eSourceType.Command;
                SourceTypeInitial = eSourceType.Query;
                if (CommandTimeoutDefault > 0) { _SourceSqlCommand.CommandTimeout = this.CommandTimeoutDefault; }
            }
            else
            if (!string.IsNullOrEmpty(_SourceQuery))
            {
                _SourceSqlCommand = new SqlCommand(_SourceQuery, SourceConnection.Connection);
                // Applies a SourceIsStoredProcedure set after SourceQuery.
                if (SourceIsStoredProcedure) { _SourceSqlCommand.CommandType = System.Data.CommandType.StoredProcedure; }
                SourceType = eSourceType.Command;
                SourceTypeInitial = eSourceType.Query;
                if (this.CommandTimeoutDefault > 0) { _SourceSqlCommand.CommandTimeout = this.CommandTimeoutDefault; }
            }
            else
            if (!string.IsNullOrEmpty(SourceTable))
            {
                SourceType = eSourceType.Table;
            }
            else
            if (SourceDataTable != null)
            {
                SourceType = eSourceType.DataTable;
            }
            else
            {
                SourceType = eSourceType.None;
            }
            // Parameters are attached to _SourceSqlCommand, which is null for Table and DataTable
            // sources, so SqlParameters must only be set together with a query, procedure or
            // command source.
            // Only parameters that the command does not hold yet are added, so Prepare may run again.
            if (SqlParameters != null && SqlParameters.Length > 0)
            { _SourceSqlCommand.Parameters.AddRange(SqlParameters.Where(p => !_SourceSqlCommand.Parameters.Contains(p)).ToArray()); }
            // Only a command without its own transaction gets TransAction; SqlCommand requires the
            // transaction to belong to the command's connection.
            if (TransAction != null && _SourceSqlCommand != null && _SourceSqlCommand.Transaction == null) { _SourceSqlCommand.Transaction = TransAction; }

            // Example: the default BCOptions include KeepIdentity, so skipIdentity is false;
            // removing KeepIdentity passes true to the schema load.
            bool skipIdentity = (this.BCOptions & SqlBulkCopyOptions.KeepIdentity) != SqlBulkCopyOptions.KeepIdentity;
            // A schema failure is reported as FillSchemaError, with SourceType = Error.
            try { this.LoadSourceSchema(skipIdentity); }
            catch (Exception err) { Error = eErrorType.FillSchemaError; this.ErrorDetail = err.Message; SourceType = eSourceType.Error; }
            return SourceType;

        }
        /// <summary>
        /// Voor Share
        /// </summary>
        /// <param name="spLog"></param>
        /// <param name="persistent"></param>
        public void AddSourceInfoToLog(CLog spLog,bool persistent=false)
        {
            // Runs Prepare first when the source kind is still unknown, so this call can change
            // Error, SourceType and the command. The entry follows SourceTypeInitial: the command,
            // the query or procedure text or table name with server and database, or the DataTable
            // name.
            if (SourceType==eSourceType.None){ Prepare(); }
            switch (SourceTypeInitial)
            {
                case eSourceType.Command :
                    spLog?.KvAddCommand(CLog.skeys.sqlFrom, _SourceSqlCommand, null, persistent);
                    break;
                case eSourceType.Query :
                    // Example: query "select 1" on server S, database D logs "select 1 --(db
                    // S.D)".
                    spLog?.KvAdd(CLog.skeys.sqlFrom, (_SourceQuery ?? _SourceStoredProcedure) + $" --(db {SourceConnection.Connection.DataSource}.{SourceConnection.Connection.Database})", persistent);
                    break;
                case eSourceType.Table :
                    spLog?.KvAdd(CLog.skeys.sqlFrom, _SourceTable + $" --(db {SourceConnection.Connection.DataSource}.{SourceConnection.Connection.Database})", persistent);
                    break;
                case eSourceType.DataTable :
                    spLog?.KvAdd(CLog.skeys.sqlFrom, _SourceDataTable.TableName, persistent);
                    break;
                default: break;
            }
        }
        /// <summary>
        ///  Haalt DataReader op 
        /// </summary>
        /// <param name="commandBehavior">Behaviour van de DataReader </param>
        /// <returns>SqlDataReader opgehaald uit command</returns>
        public SqlDataReader GetSourceDataReader(System.Data.CommandBehavior commandBehavior)
        {
            // tskq and tskp name the task and step in the exception log.
            string tskq = TaskName + ".GetSourceDataReader";

            string tskp = null;
            // Earlier key values are cleared so the log context holds only this command.
            _SpLog?.KvClear(true);
            SqlDataReader rts = null;
            // Only Command sources produce a reader; every other kind returns null.
            switch (SourceType)
            {
                case eSourceType.Command:
                    // Example: SchemaOnly false turns CommandBehavior.SchemaOnly into Default,
                    // which executes the command fully.
                    if (!SchemaOnly) { commandBehavior &= ~System.Data.CommandBehavior.SchemaOnly; }
                    try
                    {
                        tskp = "ExecuteReader";
                        _SpLog?.KvAddCommand(CLog.skeys.sqlQuery, _SourceSqlCommand, null);
                        // The connection is opened when needed and left open, since the returned
                        // reader still reads over it; closing is left to the caller.
                        if (SourceConnection.State != System.Data.ConnectionState.Open) { SourceConnection.Open(); }
                        if (SourceConnection.State == System.Data.ConnectionState.Open)
                        {
                            rts = _SourceSqlCommand.ExecuteReader(commandBehavior);
                        }
                    }
                    catch (Exception er)
                    {
                        // Exceptions are logged, not rethrown, and Error is not set; the caller
                        // sees only a null reader.
                        _SpLog?.WriteException(tskq, tskp, er);
                    }
                    break;
                default:
                    break;

            }
            return rts;
        }
        public void MakeSqlDataAdapter()
        {
            // Only Command sources get an adapter; FillSchema and FillData read through it.
            if (SourceType==DataWorker.eSourceType.Command) { SqlDA = new SqlDataAdapter(_SourceSqlCommand); }
            else { SqlDA = null; }
        }
        /// <summary>
        /// Blijkbaar hetzelfde als GetSchemaTable
        /// </summary>
        /// <param name="tSrc"></param>
        public void FillSchema(System.Data.DataTable tSrc)
        {
            string tskp = null;
            try
            {
                // Non-Command sources leave tSrc unchanged.
                switch (SourceType)
                {
                    case DataWorker.eSourceType.Command:
                        if ((Options & Bulker.bBulkOptions.alternatefill) == 0)
                        {
                            if (SqlDA == null) { MakeSqlDataAdapter(); }
                            // SchemaType.Source takes column names, types and key information as
                            // the server reports them.
                            SqlDA.FillSchema(tSrc, SchemaType.Source);
                            // Keys and unique flags are removed so rows whose key values repeat
                            // can be added without a constraint exception.
                            tSrc.PrimaryKey = null;
                            for (int i = 0; i < tSrc.Columns.Count; i++) { tSrc.Columns[i].Unique = false; }
                        }
                        else
                        {
                            // The alternatefill option reads the schema through the Bulker's
                            // routine instead of the adapter.
                            Bulker.getQrySchemaStatic(tSrc, _SourceSqlCommand, true, _SpLog);
                        }
                        break;
                    default:
                        break;

                }

            }
            catch (Exception err)
            {
                Error = eErrorType.FillSchemaError;
                ErrorDetail = err.Message;

                _SpLog?.WriteException("FillSchema", tskp, err);
            }

        }
        public void FillData(System.Data.DataTable tSrc)
        {
            // Example: tSrc already holds 5 rows and ends with 105, so RecordsRead becomes 105 - 5
            // = 100; non-Command sources give 0.
            int rowsBefore = tSrc.Rows.Count;
            try
            {
                switch (SourceType)
                {
                    case DataWorker.eSourceType.Command:
                        if (SqlDA == null) { MakeSqlDataAdapter(); }
                        // Without a primary key, which FillSchema removes, Fill adds rows after
                        // those already in tSrc.
                        SqlDA.Fill(tSrc);
                        break;
                    default:
                        break;

                }
                // RecordsRead counts the rows that this fill read, not those the table already held.
                RecordsRead = tSrc.Rows.Count - rowsBefore;
            }
            catch (Exception err)
            {
                Error = eErrorType.FillDataError;
                ErrorDetail = err.Message;
                _SpLog?.WriteException(TaskName, "FillData", err);
            }
        }
        public DataTable ExecuteDataTable(ref bool error)
        {
            // Reads the first result set of the source command into a new DataTable. The ref error
            // flag is only ever set to true here, so one flag can collect errors over several
            // calls.
            ResultDataTable = null;
            // With no destinations Prepare sets ExecuteOnly, so no schema is read before the query
            // runs.
            if (Prepare()==eSourceType.Error)
            {
                error = true;
                _SpLog?.WriteSplunkLog(TaskName, "ExecuteDataTable", CLog.iseverity.err, GetErrormessage());
                return ResultDataTable;
            }

            try
            {
                // Table and DataTable sources have no command and end as NoQuery.
                if (_SourceSqlCommand == null) { Error = eErrorType.NoQuery; error = true; }
                else
                {
                    SourceConnection.Open();
                    // SingleResult reads only the first result set; the connection is closed after
                    // loading, and in the catch when an exception is thrown.
                    SqlDataReader dr = _SourceSqlCommand.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                    if (dr != null)
                    {
                        ResultDataTable = new DataTable();
                        ResultDataTable.Load(dr);
                        dr.Close();
                    }
                    SourceConnection.Close(false);
                }
            }
            catch (Exception err)
            {
                Error = eErrorType.FillDataError;
                ErrorDetail = err.Message;
                _SpLog?.WriteException(TaskName, "ExecuteDataTable", err);
                SourceConnection?.Close(false);
                error = true;
            }
            return ResultDataTable;

        }
        public Object ExecuteScalar(ref bool error, int CommandTimeout = 0)
        {
            // tskp names the step for the log: bp-Prepare until the command runs, then
            // ExecuteScalar.
            string tskp = "bp-Prepare";
            ResultObject = null;
            if (Prepare() == eSourceType.Error)
            {
                // Keeps a specific Prepare error, such as NoSource or NoQuery.
                if (Error == eErrorType.Success) { Error = eErrorType.PrepareError; }
                error = true;
                _SpLog?.WriteSplunkLog(TaskName, tskp, CLog.iseverity.err, GetErrormessage());
                return ResultObject;
            }
            try
            {
                if (_SourceSqlCommand == null) { Error = eErrorType.NoQuery; error = true; }
                else
                {
                    // Timeout order: the argument when above 0, else CommandTimeoutDefault when
                    // above 0, else the command's current value. Example: argument 0 and default
                    // 120 give 120 seconds.
                    if (CommandTimeout > 0) { _SourceSqlCommand.CommandTimeout = CommandTimeout; }
                    else if (this.CommandTimeoutDefault > 0) { _SourceSqlCommand.CommandTimeout = this.CommandTimeoutDefault; }

                    SourceConnection.Open();
                    tskp = "ExecuteScalar";
                    // ExecuteScalar returns the first column of the first row, or null when there
                    // are no rows.
                    ResultObject = _SourceSqlCommand.ExecuteScalar();
                    SourceConnection.Close(false);
                }
            }
            catch (Exception err)
            {
                this.Error = eErrorType.ExecuteError;
                this.ErrorDetail = err.Message;
                // The timeout in effect is logged with the exception.
                _SpLog?.KvAdd(CLog.skeys.CommandTimeout, _SourceSqlCommand.CommandTimeout,false);
                _SpLog?.WriteException(TaskName, tskp, err);
                SourceConnection?.Close(false);
                error = true;
            }
            return ResultObject;
        }
        public int ExecuteNonQuery(ref bool error,int CommandTimeout=0, bool logall=false)
        {
            string tskp = "Prepare";
            // RecordsRead is zeroed first, so a call that fails before execution returns 0.
            RecordsRead = 0;
            if (Prepare() == eSourceType.Error)
            {
                error = true;
                // Keeps a specific Prepare error.
                if (Error == eErrorType.Success) { Error = eErrorType.PrepareError; }
                _SpLog?.WriteSplunkLog(TaskName, tskp, CLog.iseverity.err, GetErrormessage());
                return RecordsRead;
            }
            tskp = "ExecuteNonQuery";
            try
            {
                if (_SourceSqlCommand == null)
                {
                    Error = eErrorType.NoQuery;
                    ErrorDetail = "Command is null";
                    _SpLog?.WriteSplunkLog(TaskName, "ExecuteNonQuery", CLog.iseverity.err, ErrorDetail);
                    error = true;
                }
                else
                {
                    if (CommandTimeout > 0) { _SourceSqlCommand.CommandTimeout = CommandTimeout; }
                    else if (this.CommandTimeoutDefault > 0) { _SourceSqlCommand.CommandTimeout = this.CommandTimeoutDefault; }
                    // With logall the command is added to the log before it runs and an info entry
                    // is written after it.
                    if (logall) { _SpLog?.KvAddCommand(CLog.skeys.sqlQuery, _SourceSqlCommand, null); }
                    // Open's result decides: false is reported as ErrorConnection instead of
                    // throwing. SQL Server reports -1 for statements without a counted row effect,
                    // such as under SET NOCOUNT ON, so RecordsRead can be -1.
                    if (SourceConnection.Open())
                    {
                        // The affected-row count is returned and kept in ResultObject.
                        ResultObject = RecordsRead = _SourceSqlCommand.ExecuteNonQuery();
                        if (logall) { _SpLog?.WriteSplunkLog(TaskName, "ExecuteNonQuery", CLog.iseverity.info); }
                        SourceConnection.Close(false);

                    }
                    else
                    {
                        Error = eErrorType.ErrorConnection;
                        ErrorDetail = "Connection not open";
                        _SpLog?.WriteSplunkLog(TaskName, "ExecuteNonQuery", CLog.iseverity.err, ErrorDetail);
                        error = true;
                    }
                }
            }
            catch (Exception err)
            {
                Error = eErrorType.ExecuteError;
                ErrorDetail = err.Message;
                // The message also goes to the Bulker's messages when a Bulker with messages
                // exists.
                _Bulker?.messages?.Append(ErrorDetail);
                _SpLog?.KvAdd(CLog.skeys.CommandTimeout, _SourceSqlCommand.CommandTimeout,false);
                _SpLog?.WriteException(TaskName, "ExecuteNonQuery", err);
                SourceConnection?.Close(false);
                error = true;
            }
            return RecordsRead;
        }
        /// <summary>
        /// Voert de Bestemmingen uit. 
        /// </summary>
        /// <param name="error"></param>
        /// <param name="CommandTimeout"></param>
        /// <returns></returns>
        public int ExecuteStream(ref bool error,int CommandTimeout=0)
        {
                // Hands the transfer to the Bulker; Prepare is not called here, and the
                // CommandTimeout argument is not read in this method.
                RecordsRead = 0;
                // Without a Bulker the call ends with NotInitialised.
                if (_Bulker != null )
                {
                    // Streaming needs destination connections, unlike the execute-only calls.
                    if (DestinationConnections == null || DestinationConnections.Length == 0)
                    {
                        error = true;
                        Error = eErrorType.NoDestinations;
                        _SpLog?.WriteSplunkLog(TaskName, "ExecuteStream", CLog.iseverity.err, GetErrormessage());
                        return RecordsRead;
                    }
                    // Compares the source object with the first destination entry by reference
                    // only; an equivalent connection wrapped in a different object passes this
                    // check.
                    if (SourceConnection == DestinationConnections[0])
                    {
                    error = true;
                    Error = eErrorType.SourceIsDestination;
                    ErrorDetail = "Zelfde connectie voor source en bestemming";
                    _SpLog?.WriteSplunkLog(TaskName, "ExecuteStream", CLog.iseverity.err, ErrorDetail);
                    return RecordsRead;
                }

                    // Log values from the checks are cleared before the transfer adds its own.
                    _SpLog?.KvClear(true);

                // DataTable sources do not need the source connection, so they go to the in-memory
                // bulk path without opening it; there BulkTo sets RecordsRead.
                if (SourceType!=eSourceType.DataTable)
                    {
                        try
                        {
                            // The source connection is added to the log context before it is
                            // opened.
                            _SpLog?.KvAdd(CLog.skeys.sqlConnection, SourceConnection.Connection);
                            if (SourceConnection.Open())
                            {   // ExecuteStream maakt geen respons met I/O
                                RecordsRead = _Bulker.ExecuteStream(this,ref error);
                                SourceConnection.Close(false);
                            }
                            else
                            {
                                Error = eErrorType.ErrorConnection;
                                ErrorDetail = "Connection not open";
                                _SpLog?.WriteSplunkLog(TaskName, "ExecuteStream", CLog.iseverity.err, ErrorDetail);
                                error = true;
                            }
                        }
                        catch (Exception err){
                            // Any exception on this path, including one from the Bulker, is
                            // reported as ErrorConnection.
                            error = true;
                            Error = eErrorType.ErrorConnection;
                            ErrorDetail = err.Message;
                            _SpLog?.WriteException(TaskName, "ExecuteStream", err);
                            return RecordsRead;
                        }
                    }
                    else
                    {
                        try
                        {
                            // The Bulker's return value is not used here.
                            _Bulker.ExecuteDataTable(this,ref error);
                        }
                        catch (Exception err)
                        {
                            error = true;
                            Error = eErrorType.BulkError;
                            ErrorDetail = err.Message;
                            _SpLog?.WriteException(TaskName, "ExecuteStream", err);
                            return RecordsRead;
                        }
                    }
                }
                else {
                    error = true;
                    Error = DataWorker.eErrorType.NotInitialised;
                    ErrorDetail = "Bulker niet geinitialiseerd";
                    _SpLog?.WriteSplunkLog(TaskName, "ExecuteStream", CLog.iseverity.err, ErrorDetail);
                }
            // Failures before the transfer return 0, since RecordsRead was zeroed at the start.
            return RecordsRead;
        }



    }
}
