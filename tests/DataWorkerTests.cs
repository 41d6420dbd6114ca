/*
 * Tests DataWorker, a named task holding a source and one or more destinations, against databases
 * of the StandIn fixture. The source can be a query, procedure, command, table or DataTable, with
 * optional parameters, and the worker runs through ExecuteDataTable, ExecuteScalar,
 * ExecuteNonQuery or ExecuteStream with a Bulker. Failures show up in three places: the ref error
 * flag, the Error value and GetErrormessage. Streaming is checked for the truncatedest and
 * alternatefill options, the minimum record rule, and type conversion per destination. Later tests
 * step through Prepare, MakeSqlDataAdapter, FillSchema and FillData by hand, and cover Reset and
 * the older name BulkerParams.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using IxveVel;
using Xunit;

[Collection("SQL Server stand-in")]
public class DataWorkerTests
{
    readonly StandIn sql;
    readonly CLog log;
    /// <summary>
    /// One log file per test, since xUnit builds the class once for each test; its name is kept so
    /// tests can read their own lines.
    /// </summary>
    readonly string proc = LogFile.Unique("worker");
    public DataWorkerTests(StandIn sql) { this.sql = sql; log = new CLog(proc); }


    /// <summary>
    /// Connections share the test's log, so their open lines land in the same file.
    /// </summary>
    ELLATECConnection Co(string db) => new ELLATECConnection(sql.ConnectionString(db), spl: log);

    [Fact]
    public void DataTableComesFromAQueryOrAProcedureWithParameters()
    {
        string t = sql.People("src", 3);
        sql.Run("src", $"create procedure dbo.{t}_get @min int as select name from dbo.{t} where id >= @min order by id");
        var src = Co("src");
        // The cast selects the overload taking ELLATECConnection; no destination is needed to read
        // a table.
        var dw = new DataWorker("table", src, (ELLATECConnection)null, new Bulker(log))
        {
            SourceQuery = $"select name from dbo.{t} where id > @min order by id",
            SqlParameters = new[] { new SqlParameter("@min", 1) }
        };
        bool error = false;
        // @min = 1 with > leaves name2 and name3.
        Assert.Equal(new object[] { "name2", "name3" }, dw.ExecuteDataTable(ref error).Rows.Cast<DataRow>().Select(r => r[0]));
        // Reset keeps the source connection and clears the query and parameters, so the procedure
        // and a new @min are set below.
        dw.Reset("proc", src);
        dw.SourceStoredProcedure = $"dbo.{t}_get";
        dw.SqlParameters = new[] { new SqlParameter("@min", 3) };
        // The procedure uses >=, so @min = 3 keeps only name3.
        Assert.Equal(new object[] { "name3" }, dw.ExecuteDataTable(ref error).Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.False(error);
        // The worker closes its source again after reading.
        Assert.Equal(ConnectionState.Closed, src.State);
    }

    [Fact]
    public void ScalarAndNonQueryRunWithParameters()
    {
        string t = sql.People("src", 3);
        var dw = new DataWorker("scalar", Co("src"), (ELLATECConnection)null, new Bulker(log));
        bool error = false;
        // With no source text the result is null, and the message is "No Query".
        Assert.Null(dw.ExecuteScalar(ref error));
        Assert.Equal("No Query", dw.GetErrormessage());
        // Once corrected, the same worker runs, and runs again.
        dw.SourceQuery = $"select count(*) from dbo.{t} where name like @p";
        dw.SqlParameters = new[] { new SqlParameter("@p", "name%") };
        // The flag is cleared so the later checks reflect only the corrected calls.
        error = false;
        Assert.Equal(3, dw.ExecuteScalar(ref error));
        // A second run gives the same count, so a worker can be executed more than once.
        Assert.Equal(3, dw.ExecuteScalar(ref error));
        dw.Reset("delete", dw.SourceConnection);
        dw.SourceQuery = $"delete from dbo.{t} where id = @id";
        dw.SqlParameters = new[] { new SqlParameter("@id", 2) };
        // Returns the rows affected, which are also kept in ResultObject.
        Assert.Equal(1, dw.ExecuteNonQuery(ref error, logall: true));
        Assert.Equal(1, dw.ResultObject);
        Assert.False(error);
        Assert.Equal(new[] { "1", "3" }, sql.Column("src", $"select id from dbo.{t} order by id"));
    }

    [Fact]
    public void TasksWithoutSourceQueryOrBulkerReportTheirError()
    {
        var bulker = new Bulker(log);
        bool error = false;
        // Without a source connection the table is null and the flag is set; this Bulker has no
        // log.
        var noSource = new DataWorker("nosource", (ELLATECConnection)null, (ELLATECConnection)null, new Bulker(null));
        Assert.Null(noSource.ExecuteDataTable(ref error));
        Assert.True(error);
        Assert.Equal("No Source", noSource.GetErrormessage());
        // A none target or a null SqlConnection also counts as no source, whichever Execute method
        // runs.
        var none = new DataWorker("none", eWellKnownConnections.none, eWellKnownConnections.none, bulker) { SourceQuery = "select 1" };
        none.ExecuteScalar(ref error);
        Assert.Equal("No Source", none.GetErrormessage());
        var nullSource = new DataWorker("null", (SqlConnection)null, new SqlConnection(sql.ConnectionString("dst")), bulker) { SourceQuery = "select 1" };
        nullSource.ExecuteNonQuery(ref error);
        Assert.Equal("No Source", nullSource.GetErrormessage());

        error = false;
        // A source with no query, procedure or table reports "No Query" from every Execute method.
        var noCommand = new DataWorker("nocommand", Co("src"), (ELLATECConnection)null, bulker);
        noCommand.ExecuteDataTable(ref error);
        Assert.True(error);
        Assert.Equal("No Query", noCommand.GetErrormessage());

        error = false;
        var noQuery = new DataWorker("noquery", Co("src"), Co("dst"), bulker);
        noQuery.ExecuteNonQuery(ref error);
        Assert.True(error);
        Assert.Equal("No Query", noQuery.GetErrormessage());
        error = false;
        noQuery.ExecuteScalar(ref error);
        Assert.Equal("No Query", noQuery.GetErrormessage());

        error = false;
        // The one-second timeout makes the failed open quick; ExecuteStream returns 0 and gives
        // the connection error.
        var unreachable = new DataWorker("unreachable", new ELLATECConnection(StandIn.Unreachable(), connectTO: 1), Co("dst"), bulker) { SourceQuery = "select 1 as a", Destination = "dbo.x" };
        Assert.Equal(0, unreachable.ExecuteStream(ref error));
        Assert.True(error);
        Assert.Equal("Connection error: Connection not open", unreachable.GetErrormessage());

        error = false;
        var co = Co("src");
        // Passing one connection object as both source and destination is refused with
        // SourceIsDestination.
        var same = new DataWorker("same", co, co, bulker) { SourceQuery = "select 1 as a", Destination = "dbo.x" };
        Assert.Equal(0, same.ExecuteStream(ref error));
        Assert.Equal(DataWorker.eErrorType.SourceIsDestination, same.Error);

        error = false;
        // No Bulker was given, so the worker reports NotInitialised.
        var alone = new DataWorker("alone", Co("src"), Co("dst")) { SourceQuery = "select 1 as a", Destination = "dbo.x" };
        alone.ExecuteStream(ref error);
        Assert.True(error);
        Assert.Equal(DataWorker.eErrorType.NotInitialised, alone.Error);
    }

    [Fact]
    public void StreamCopiesAQueryIntoEveryDestination()
    {
        string t = sql.People("src", 3);
        // The five old rows in dst and the one in dst2 are replaced by the two rows selected by
        // @min = 2.
        sql.People("dst", 5, t);
        sql.People("dst2", 1, t);
        var bulker = new Bulker(log, IsHTML: false);
        var dw = new DataWorker("stream", Co("src"), new[] { Co("dst"), Co("dst2") }, bulker)
        {
            SourceQuery = $"select id, name from dbo.{t} where id >= @min",
            SqlParameters = new[] { new SqlParameter("@min", 2) },
            Destination = "dbo." + t
        };
        bool error = false;
        Assert.Equal(2, dw.ExecuteStream(ref error));
        Assert.False(error);
        Assert.Equal(new[] { "name2", "name3" }, sql.Column("dst", $"select name from dbo.{t} order by id"));
        Assert.Equal(new[] { "name2", "name3" }, sql.Column("dst2", $"select name from dbo.{t} order by id"));
        // The message names the ExecuteStream call and the count of rows copied.
        Assert.Contains($"Success: ExecuteStream=`stream`, records=2", bulker.messages.ToString());

        // The default options keep the source's values in an identity column.
        string ids = LogFile.Unique("I");
        sql.Run("dst", $"create table dbo.{ids} (id int identity(1,1) not null primary key, name nvarchar(50) not null)");
        // Source ids shifted by 10 land unchanged in the identity column: 11, 12, 13 rather than a
        // new sequence.
        dw = new DataWorker("identity", Co("src"), Co("dst"), bulker) { SourceQuery = $"select id + 10 as id, name from dbo.{t}", Destination = "dbo." + ids };
        Assert.Equal(3, dw.ExecuteStream(ref error));
        Assert.Equal(new[] { "11", "12", "13" }, sql.Column("dst", $"select id from dbo.{ids} order by id"));
    }

    [Fact]
    public void StreamTakesAProcedureOrACommand()
    {
        string t = sql.People("src", 3);
        sql.Run("src", $"create procedure dbo.{t}_all as select id, name from dbo.{t}");
        sql.People("dst", 0, t);
        var bulker = new Bulker(log);
        // A stored procedure as source gives all three rows.
        var dw = new DataWorker("procedure", Co("src"), Co("dst"), bulker) { SourceStoredProcedure = $"dbo.{t}_all", Destination = "dbo." + t };
        bool error = false;
        Assert.Equal(3, dw.ExecuteStream(ref error));

        // A ready command brings its own connection; its one row replaces the three loaded before.
        var command = new SqlCommand($"select id, name from dbo.{t} where id = 1", new SqlConnection(sql.ConnectionString("src")));
        dw = new DataWorker("command", Co("src"), Co("dst"), bulker) { SourceSqlCommand = command, Destination = "dbo." + t };
        Assert.Equal(1, dw.ExecuteStream(ref error));
        Assert.False(error);
        Assert.Equal(new[] { "name1" }, sql.Column("dst", $"select name from dbo.{t}"));

        // Its schema is read without running it, whatever the options.
        sql.Run("src", $"create table dbo.{t}_audit (at int null)");
        sql.Run("src", $"create procedure dbo.{t}_audited as insert into dbo.{t}_audit (at) values (1); select id, name from dbo.{t}");
        dw = new DataWorker("audited", Co("src"), Co("dst"), bulker) { SourceStoredProcedure = $"dbo.{t}_audited", Destination = "dbo." + t, Options = Bulker.bBulkOptions.truncatedest };
        Assert.Equal(3, dw.ExecuteStream(ref error));
        // One audit row: the procedure ran once, when its rows were read.
        Assert.Equal(1, sql.Count("src", $"dbo.{t}_audit"));

        // A source that fails when it runs is an error.
        sql.Run("src", $"create procedure dbo.{t}_broken as insert into dbo.{t}_audit (at) values (1/0); select id, name from dbo.{t}");
        dw = new DataWorker("broken", Co("src"), Co("dst"), bulker) { SourceStoredProcedure = $"dbo.{t}_broken", Destination = "dbo." + t };
        // The divide by zero fails at run time, and both ExecuteStream and Bulker.ExecuteDataTable
        // return 0 with the flag set.
        Assert.Equal(0, dw.ExecuteStream(ref error));
        Assert.True(error);
        error = false;
        Assert.Equal(0, bulker.ExecuteDataTable(dw, ref error));
        Assert.True(error);
    }

    [Fact]
    public void TooFewRecordsOrAnUnfillableColumnKeepTheOldRows()
    {
        string t = sql.People("src", 3);
        sql.People("dst", 1, t);
        // A minimum of 5 against the 3 source rows.
        var dw = new DataWorker("few", Co("src"), Co("dst"), new Bulker(log)) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t, MinRecords = 5 };
        bool error = false;
        dw.ExecuteStream(ref error);
        Assert.True(error);
        Assert.Equal(DataWorker.eErrorType.NotEnougRecords, dw.Error);
        Assert.Equal("Not enough records 3<5", dw.GetErrormessage());
        // dst keeps its single old row.
        Assert.Equal(new[] { "name1" }, sql.Column("dst", $"select name from dbo.{t}"));

        // The fourth argument adds a non-null code column with a default to the destination table,
        // which the source does not have.
        sql.People("dst2", 1, t, ", code int not null default 0");
        error = false;
        dw = new DataWorker("unfillable", Co("src"), Co("dst2"), new Bulker(log)) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t };
        // The copy fails, returns 0 and leaves dst2's one row.
        Assert.Equal(0, dw.ExecuteStream(ref error));
        Assert.True(error);
        Assert.Equal(1, sql.Count("dst2", "dbo." + t));
    }

    [Fact]
    public void TruncateDestSetsReferencingKeysNocheckAndBack()
    {
        string t = sql.People("src", 3);
        sql.People("dst", 2, t);
        string child = t + "_child";
        // A child table whose row points at id 1 blocks removing the destination's rows.
        sql.Run("dst", $"create table dbo.{child} (id int not null primary key, pid int null, constraint FK_{child} foreign key (pid) references dbo.{t} (id))");
        sql.Run("dst", $"insert into dbo.{child} (id, pid) values (1, 1)");
        var dw = new DataWorker("delete", Co("src"), Co("dst"), new Bulker(log)) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t };
        bool error = false;
        // Without truncatedest the old rows cannot be removed while the child row references them,
        // so the call fails and both rows stay.
        dw.ExecuteStream(ref error);
        Assert.True(error);
        Assert.Equal(2, sql.Count("dst", "dbo." + t));

        error = false;
        // With truncatedest the load succeeds, and afterwards the foreign key is enabled again.
        dw = new DataWorker("truncate", Co("src"), Co("dst"), new Bulker(log)) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t, Options = Bulker.bBulkOptions.truncatedest };
        Assert.Equal(3, dw.ExecuteStream(ref error));
        Assert.False(error);
        Assert.Equal(3, sql.Count("dst", "dbo." + t));
        Assert.Equal(false, sql.Run("dst", "select is_disabled from sys.foreign_keys where name = @n", ("@n", "FK_" + child)));

        // A table that nothing references is truncated: its identity starts again.
        string seeded = LogFile.Unique("I");
        sql.Run("dst", $"create table dbo.{seeded} (id int identity(1,1) not null primary key, name nvarchar(50) not null)");
        sql.Run("dst", $"insert into dbo.{seeded} (name) values (N'a'), (N'b'), (N'c'), (N'd'), (N'e')");
        // The five rows took ids 1 to 5; after the truncating load of ids 1 to 3, the next insert
        // gets 4, which shows the identity was reset.
        dw = new DataWorker("reseed", Co("src"), Co("dst"), new Bulker(log)) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + seeded, Options = Bulker.bBulkOptions.truncatedest | Bulker.bBulkOptions.alternatefill };
        Assert.Equal(3, dw.ExecuteStream(ref error));
        Assert.False(error);
        sql.Run("dst", $"insert into dbo.{seeded} (name) values (N'new')");
        Assert.Equal(4, sql.Run("dst", $"select max(id) from dbo.{seeded}"));
    }

    [Fact]
    public void StreamFromATableConvertsToTheDestination()
    {
        string s = LogFile.Unique("S");
        sql.Run("src", $"create table dbo.{s} (id smallint not null, name nvarchar(20) null, flag int null)");
        // Rows are inserted out of id order and include a null name and a null flag.
        sql.Run("src", $"insert into dbo.{s} (id, name, flag) values (2, N'Alexandra', 0), (1, N'Bob', 5), (3, null, null)");
        // dst has a five-character varchar name and a non-null bit flag; dst2 keeps the full
        // nvarchar(20) name.
        sql.Run("dst", $"create table dbo.{s} (id int not null primary key, name varchar(5) null, flag bit not null)");
        sql.Run("dst2", $"create table dbo.{s} (id int not null primary key, name nvarchar(20) null, flag bit not null)");
        var dw = new DataWorker("table", Co("src"), new[] { Co("dst"), Co("dst2") }, new Bulker(log)) { SourceTable = "dbo." + s, Destination = "dbo." + s };
        bool error = false;
        Assert.Equal(3, dw.ExecuteStream(ref error));
        Assert.False(error);
        // In dst the long name is cut to five characters, flag 5 becomes 1 and the null flag
        // becomes 0, while the null name stays null.
        Assert.Equal(new[] { "1 Bob 1", "2 Alexa 0", "3  0" },
            sql.Column("dst", $"select convert(varchar(5), id) + ' ' + isnull(name, '') + ' ' + convert(varchar(1), flag) from dbo.{s} order by id"));
        // Each destination gets its own query.
        Assert.Equal(new[] { "Bob", "Alexandra", "" }, sql.Column("dst2", $"select isnull(name, '') from dbo.{s} order by id"));
        sql.Run("dst2", $"delete from dbo.{s}");
        var bulker = new Bulker(log);
        dw = new DataWorker("table", Co("src"), new[] { Co("dst"), Co("dst2") }, bulker) { SourceTable = "dbo." + s, Destination = "dbo." + s };
        // Bulker.ExecuteDataTable with the same kind of worker loads the same rows.
        Assert.Equal(3, bulker.ExecuteDataTable(dw, ref error));
        Assert.Equal(new[] { "Bob", "Alexandra", "" }, sql.Column("dst2", $"select isnull(name, '') from dbo.{s} order by id"));

        string n = LogFile.Unique("N");
        sql.Run("src", $"create table dbo.{n} (id int not null, note nvarchar(30) null, memo varchar(20) null)");
        // The note is longer than the destination's ten characters, and memo goes from varchar
        // into nvarchar(max).
        sql.Run("src", $"insert into dbo.{n} (id, note, memo) values (1, N'a note longer than ten', 'memo')");
        sql.Run("dst", $"create table dbo.{n} (id int not null primary key, note nvarchar(10) null, memo nvarchar(max) null)");
        // Without a log.
        dw = new DataWorker("text", new ELLATECConnection(sql.ConnectionString("src")), new ELLATECConnection(sql.ConnectionString("dst")), new Bulker(null)) { SourceTable = "dbo." + n, Destination = "dbo." + n };
        Assert.Equal(1, dw.ExecuteStream(ref error));
        Assert.False(error);
        // The note is cut to ten characters.
        Assert.Equal(new[] { "a note lon memo" }, sql.Column("dst", $"select note + ' ' + memo from dbo.{n}"));
    }

    [Fact]
    public void StreamFromADataTable()
    {
        // The table exists only in dst, with one row.
        string t = sql.People("dst", 1);
        var dt = new DataTable("memory");
        dt.Columns.Add("id", typeof(int));
        dt.Columns.Add("name", typeof(string));
        dt.Rows.Add(7, "seven");
        dt.Rows.Add(8, "eight");
        // No source connection is needed for an in-memory table; its two rows replace the old one.
        var dw = new DataWorker("datatable", (ELLATECConnection)null, Co("dst"), new Bulker(log)) { SourceDataTable = dt, Destination = "dbo." + t, Options = Bulker.bBulkOptions.truncatedest | Bulker.bBulkOptions.alternatefill };
        bool error = false;
        Assert.Equal(2, dw.ExecuteStream(ref error));
        Assert.False(error);
        Assert.Equal(new[] { "seven", "eight" }, sql.Column("dst", $"select name from dbo.{t} order by id"));
        // The truncate statement is written to the log.
        Assert.Contains(LogFile.Lines(proc), l => l.Contains($"truncate table dbo.{t}"));

        using var held = sql.Open("src");
        // A transaction begun on another connection is handed over; the two rows still fall short
        // of five.
        dw = new DataWorker("few", (ELLATECConnection)null, Co("dst"), new Bulker(log)) { SourceDataTable = dt, Destination = "dbo." + t, MinRecords = 5, TransAction = held.BeginTransaction() };
        dw.ExecuteStream(ref error);
        Assert.True(error);
        Assert.Equal("Not enough records 2<5", dw.GetErrormessage());

        var odd = new DataTable("odd");
        odd.Columns.Add("at", typeof(DateTimeOffset));
        // A DateTimeOffset column makes the schema step fail: the call copies 0 rows and gives a
        // Fill Schema Error message.
        dw = new DataWorker("odd", (ELLATECConnection)null, Co("dst"), new Bulker(log)) { SourceDataTable = odd, Destination = "dbo." + t };
        error = false;
        Assert.Equal(0, dw.ExecuteStream(ref error));
        Assert.True(error);
        Assert.StartsWith("Fill Schema Error: ", dw.GetErrormessage());
    }

    [Fact]
    public void HelpersLoadParametersFillAndDescribeTheSource()
    {
        string t = sql.People("src", 2);
        // @label has a default, so it may stay unset.
        sql.Run("src", $"create procedure dbo.{t}_get @min int, @label nvarchar(10) = N'x' as select id, name, @label as label from dbo.{t} where id >= @min");
        var src = Co("src");
        var dw = new DataWorker("helpers", src, (ELLATECConnection)null, new Bulker(log));
        dw.SourceSqlCommand = new SqlCommand($"dbo.{t}_get", src.Connection) { CommandType = CommandType.StoredProcedure };
        // Returns 2, the number of input parameters, loaded with names without @; the return value
        // parameter keeps its @ and comes first.
        Assert.Equal(2, dw.LoadParams(withAmpersand: false));
        Assert.Equal(new[] { "@RETURN_VALUE", "min", "label" }, dw.SourceSqlCommand.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName));
        dw.SourceSqlCommand.Parameters["min"].Value = 2;

        // Prepare reports the ready command as the source type.
        Assert.Equal(DataWorker.eSourceType.Command, dw.Prepare());
        dw.MakeSqlDataAdapter();
        Assert.NotNull(dw.SqlDA);
        var table = new DataTable();
        dw.FillSchema(table);
        // FillSchema reads the procedure's columns, including the constant label.
        Assert.Equal(new[] { "id", "name", "label" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        dw.FillData(table);
        Assert.Equal(1, dw.RecordsRead);
        // Filling again still reports 1 row read; @min = 2 matches only the second of the two
        // rows, and label takes its default x.
        dw.FillData(table);
        Assert.Equal(1, dw.RecordsRead);
        Assert.Equal("x", table.Rows[0]["label"]);
        Assert.Equal("Success", dw.GetErrormessage());

        dw.Reset("procedure", src);
        dw.SourceStoredProcedure = $"dbo.{t}_get";
        // Adds a sqlFrom key naming the procedure and its server and database, which the described
        // line then carries.
        dw.AddSourceInfoToLog(log);
        log.WriteSplunkLog("described");
        dw.FillSchema(new DataTable("nothing to fill"));
        dw.Reset("wrong", src);
        dw.SourceQuery = "select * from nothere";
        dw.Prepare();
        dw.FillData(new DataTable());
        // Prepare then FillData on a missing table puts the server's message after the Fill Data
        // Error prefix.
        Assert.StartsWith("Fill Data Error : Invalid object name 'nothere'.", dw.GetErrormessage());
        log.CloseSplunkLog();
        Assert.Contains(LogFile.Lines(proc), l => l.Contains("module=\"described\"") && l.Contains($"sqlFrom=\"dbo.{t}_get --(db 127.0.0.1,{sql.Port}.src)\""));
    }

    [Fact]
    public void ResetFormsAndTheOlderNameBulkerParams()
    {
        string t = sql.People("src", 2);
        sql.People("dst", 0, t);
        var bulker = new Bulker(log);
        var source = new SqlConnection(sql.ConnectionString("src"));
        // BulkerParams takes plain SqlConnections and copies both rows.
        var bp = new BulkerParams("old name", source, new SqlConnection(sql.ConnectionString("dst")), bulker) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t };
        bool error = false;
        Assert.Equal(2, bp.ExecuteStream(ref error));
        Assert.False(error);

        var kept = bp.SourceConnection;
        // Passing the same SqlConnection keeps the existing source wrapper, while the destinations
        // become the one new connection and the source type and parameters are cleared.
        bp.Reset("again", source, new[] { new SqlConnection(sql.ConnectionString("dst2")) });
        Assert.Same(kept, bp.SourceConnection);
        Assert.Equal(1, bp.DestinationConnections.Length);
        Assert.Equal("dst2", bp.DestinationConnections[0].Connection.Database);
        Assert.Equal(DataWorker.eSourceType.None, bp.SourceType);
        Assert.Null(bp.SqlParameters);

        // A different connection gets a new source wrapper.
        bp.Reset("other source", new SqlConnection(sql.ConnectionString("dst")), new[] { new SqlConnection(sql.ConnectionString("src")) });
        Assert.NotSame(kept, bp.SourceConnection);
        // none targets leave both the source and the destinations null.
        bp.Reset("none", eWellKnownConnections.none, eWellKnownConnections.none);
        Assert.Null(bp.DestinationConnections);
        Assert.Null(bp.SourceConnection);
    }
}
