/*
 * Drives Bulker against databases of the shared StandIn fixture: loading from a DataWorker, from a
 * query with parameters into several destinations, and from an open reader, plus reading a query's
 * schema into a DataTable. sql.People creates a table with the given number of rows and returns
 * its unique name, and passing that name back creates the same table in another database. After a
 * successful load, each destination holds only the copied rows. Below the minimum count, the call
 * reports an error, and the destination keeps its old rows.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;
using IxveVel;
using Xunit;

/// <summary>
/// Tests in one collection share a single StandIn and do not run in parallel with each other.
/// </summary>
[Collection("SQL Server stand-in")]
public class BulkerTests
{
    readonly StandIn sql;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes its own log file.
    /// </summary>
    readonly CLog log = new CLog(LogFile.Unique("bulker"));
    public BulkerTests(StandIn sql) { this.sql = sql; }


    /// <summary>
    /// Each call returns a new, unopened connection.
    /// </summary>
    SqlConnection Co(string db) => new SqlConnection(sql.ConnectionString(db));

    [Fact]
    public void WorkerIsFilledCheckedAndLoaded()
    {
        string t = sql.People("src", 3);
        sql.People("dst", 1, t);
        // IsHTML false keeps the messages as plain text, which the Contains checks below rely on.
        var bulker = new Bulker(log, IsHTML: false);
        var dw = new DataWorker("fill", new ELLATECConnection(Co("src")), new ELLATECConnection(Co("dst")), bulker) { SourceQuery = $"select id, name from dbo.{t}", Destination = "dbo." + t };
        bool error = false;
        // The count of 3 rather than 4 afterwards shows that the destination's earlier row did not
        // stay.
        Assert.Equal(3, bulker.Execute(dw, ref error));
        Assert.False(error);
        Assert.Equal(3, sql.Count("dst", "dbo." + t));
        Assert.Contains("Success: BulkLoad=`fill`, records=3", bulker.messages.ToString());

        // Reset keeps the source but clears the query and destination, so both are set again
        // below.
        dw.Reset("few", dw.SourceConnection, new ELLATECConnection(Co("dst2")));
        sql.People("dst2", 1, t);
        dw.SourceQuery = $"select id, name from dbo.{t}";
        dw.Destination = "dbo." + t;
        dw.MinRecords = 4;
        // Three rows against a minimum of four: the call returns 0 and sets the flag, and dst2
        // keeps its one row.
        Assert.Equal(0, bulker.Execute(dw, ref error));
        Assert.True(error);
        Assert.Equal(1, sql.Count("dst2", "dbo." + t));
        Assert.Contains("Error:Query=`few`, records= 3,minRecords=4", bulker.messages.ToString());

        dw.Reset("missing", dw.SourceConnection, new ELLATECConnection(Co("dst")));
        dw.SourceQuery = "select id, name from dbo.nothere";
        dw.Destination = "dbo." + t;
        // The flag is cleared, so the next assertion shows that this call set it.
        error = false;
        Assert.Equal(0, bulker.Execute(dw, ref error));
        Assert.True(error);
        Assert.Equal(3, sql.Count("dst", "dbo." + t));
        Assert.Contains("Error,task=`missing`,Message=Fill Data Error : ", bulker.messages.ToString());
    }

    [Fact]
    public void QueryWithParametersLoadsEveryDestination()
    {
        string t = sql.People("src", 3);
        sql.People("dst", 0, t);
        sql.People("dst2", 2, t);
        var bulker = new Bulker(log, IsHTML: false);
        bool error = false;
        // The 1 is the minimum record count; @min = 1 selects ids 2 and 3, which replace the rows
        // of both destinations.
        int n = bulker.Execute("query", Co("src"), new[] { Co("dst"), Co("dst2") }, $"select id, name from dbo.{t} where id > @min", CommandType.Text, "dbo." + t, 1, ref error,
            SqlPa: new[] { new SqlParameter("@min", 1) });
        Assert.False(error);
        Assert.Equal(2, n);
        Assert.Equal(new[] { "name2", "name3" }, sql.Column("dst", $"select name from dbo.{t} order by id"));
        Assert.Equal(new[] { "name2", "name3" }, sql.Column("dst2", $"select name from dbo.{t} order by id"));

        sql.Run("src", $"create procedure dbo.{t}_get as select id, name from dbo.{t}");
        Assert.Equal(3, bulker.Execute("procedure", Co("src"), Co("dst"), $"dbo.{t}_get", CommandType.StoredProcedure, "dbo." + t, 0, ref error, Bulker.bBulkOptions.alternatefill));
        Assert.Equal(3, sql.Count("dst", "dbo." + t));

        // Unlike the DataWorker overload, this one returns the three rows read even when it fails
        // the minimum of five; dst2 still keeps its two rows.
        Assert.Equal(3, bulker.Execute("few", Co("src"), Co("dst2"), $"select id, name from dbo.{t}", CommandType.Text, "dbo." + t, 5, ref error));
        Assert.True(error);
        Assert.Equal(2, sql.Count("dst2", "dbo." + t));
        Assert.Contains("Error:Query=`few`, records= 3,minRecords=5", bulker.messages.ToString());
    }

    [Fact]
    public void ReaderIsStreamedIntoTheDestination()
    {
        string t = sql.People("src", 3);
        sql.People("dst", 1, t);
        sql.People("dst2", 0, t);
        // Without IsHTML the report gets markup, hence the span tag in the expected text.
        var bulker = new Bulker(log);
        using var source = sql.Open("src");
        // Columns are mapped by name.
        string query = $"select name, id from dbo.{t}";
        bool error = false;
        var report = new StringBuilder();
        using (var reader = new SqlCommand(query, source).ExecuteReader())
            Assert.Equal(3, bulker.Execute("reader", reader, new[] { Co("dst"), Co("dst2") }, query, CommandType.Text, "dbo." + t, 0, ref error, ref report));
        Assert.False(error);
        Assert.Equal(new[] { "name1", "name2", "name3" }, sql.Column("dst", $"select name from dbo.{t} order by id"));
        Assert.Equal(new[] { "name1", "name2", "name3" }, sql.Column("dst2", $"select name from dbo.{t} order by id"));
        Assert.Contains("Success</span>: BulkLoad=`reader`, records=3", report.ToString());

        // Below the minimum the load is rolled back.
        query += " where id = 1";
        using (var reader = new SqlCommand(query, source).ExecuteReader())
            bulker.Execute("few", reader, new[] { Co("dst") }, query, CommandType.Text, "dbo." + t, 5, ref error, ref report);
        Assert.True(error);
        // The three rows from the previous load remain.
        Assert.Equal(3, sql.Count("dst", "dbo." + t));
        Assert.Contains("Not enough records 1<5", report.ToString());
    }

    [Fact]
    public void QuerySchemaBecomesDataTableColumns()
    {
        string t = LogFile.Unique("Q");
        sql.Run("src", $"create table dbo.{t} (id int identity(1,1) not null, name nvarchar(20) null, amount decimal(10,2) not null)");
        var table = new DataTable();
        using var c = Co("src");
        // Returns the column count and closes the connection because keepOpen is false; the column
        // length, nullability and identity are carried into the DataColumns.
        Assert.Equal(3, Bulker.getQrySchemaStatic(table, new SqlCommand($"select * from dbo.{t}", c), keepOpen: false));
        Assert.Equal(ConnectionState.Closed, c.State);
        Assert.Equal(typeof(string), table.Columns["name"].DataType);
        Assert.Equal(20, table.Columns["name"].MaxLength);
        Assert.True(table.Columns["name"].AllowDBNull);
        Assert.Equal(typeof(decimal), table.Columns["amount"].DataType);
        Assert.False(table.Columns["amount"].AllowDBNull);
        Assert.True(table.Columns["id"].AutoIncrement);
    }
}
