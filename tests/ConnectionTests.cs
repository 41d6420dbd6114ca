/*
 * Checks connection handling against the StandIn server: how SqlExceptions and server PRINT
 * messages reach the CLog file, the OpenWithRetries extension, and the open, close and
 * reachability rules of ELLATECConnection. It also covers the indexed ELLATECConnections set and
 * Security.HasExecutePerms. One test puts a small TCP relay in front of the server that drops the
 * first client, so a successful open shows that a second attempt was made.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using IxveVel;
using Xunit;

[Collection("SQL Server stand-in")]
public class ConnectionTests
{
    readonly StandIn sql;
    public ConnectionTests(StandIn sql) { this.sql = sql; }

    [Fact]
    public void SqlExceptionsAreLoggedWithTheirNumber()
    {
        string proc = LogFile.Unique("sqlerr");
        var log = new CLog(proc);
        string table = LogFile.Unique("K");
        sql.Run("src", $"create table {table} (id int not null primary key)");
        // With id 1 already present, the second statement below violates the primary key, while
        // the first names a missing table.
        sql.Run("src", $"insert into {table} (id) values (@id)", ("@id", 1));
        using (var c = sql.Open("src"))
        {
            foreach (string text in new[] { "select * from nothere", $"insert into {table} (id) values (1)" })
            {
                try { new SqlCommand(text, c).ExecuteNonQuery(); }
                catch (SqlException ex) { log.WriteException("task", "step", ex); }
            }
        }
        log.CloseSplunkLog();
        string[] lines = LogFile.Lines(proc);
        // Each SQL error is written at err with "Sql Error" and its number; 2627 also gets a plain
        // description before the chain of types.
        Assert.Contains(lines, l => l.Contains("severity=\"err\"") && l.Contains("result=\"Sql Error 208: [SqlException] -> [SqlException] (SQL 208): Invalid object name 'nothere'."));
        Assert.Contains(lines, l => l.Contains("result=\"Sql Error 2627: Unique constraint violation [SqlException]"));
    }

    [Fact]
    public void ServerMessagesBecomeLogLines()
    {
        string proc = LogFile.Unique("sqlinfo");
        // MaxLevel debug is needed because server messages are logged at debug.
        var log = new CLog(proc) { MaxLevel = CLog.iseverity.debug };
        // AddMessageLog sends the connection's info messages to the log.
        using (var co = new ELLATECConnection(sql.ConnectionString("src"), spl: log, AddMessageLog: true))
        {
            co.Open();
            new SqlCommand("print 'from the extension'", co.Connection).ExecuteNonQuery();
        }
        using (var c = new SqlConnection(sql.ConnectionString("src")))
        {
            // Attaches the log to an unopened connection; its PRINT below becomes a log line.
            log.ConnectInfoMessageLog(c);
            c.Open();
            new SqlCommand("print 'from CLog'", c).ExecuteNonQuery();
        }
        var messages = new StringBuilder();
        using (var c = new SqlConnection(sql.ConnectionString("src")))
        {
            // This handler form appends "SQL:Info=text,Line=n" to the builder for each message,
            // and also logs each one with the step sqlinfo.
            c.InfoMessage += (sender, e) => log.Connection_InfoMessageLog(e, ref messages);
            c.Open();
            new SqlCommand("print 'first'; print 'second'", c).ExecuteNonQuery();
        }
        log.CloseSplunkLog();
        string[] lines = LogFile.Lines(proc);
        Assert.Contains(lines, l => l.Contains("severity=\"debug\"") && l.Contains("module=\"Connection_InfoMessageLog\"") && l.Contains("result=\"from the extension\""));
        Assert.Contains(lines, l => l.Contains("result=\"from CLog\""));
        Assert.Contains(lines, l => l.Contains("modulestep=\"sqlinfo\" result=\"second\""));
        Assert.Matches("^SQL:Info=first,Line=\\d+\r?\nSQL:Info=second,Line=\\d+\r?\n$", messages.ToString());
    }

    [Fact]
    public void OpenWithRetriesOpensOnceAndLeavesAnOpenConnection()
    {
        using var c = new SqlConnection(sql.ConnectionString("src"));
        // The first call opens and returns true, with wasOpen false and trial 2; a second call
        // returns false with wasOpen true and leaves the connection open.
        Assert.True(c.OpenWithRetries(out bool wasOpen, out int trial));
        Assert.False(wasOpen);
        Assert.Equal(2, trial);
        Assert.False(c.OpenWithRetries(out wasOpen, out _));
        Assert.True(wasOpen);
        Assert.Equal(ConnectionState.Open, c.State);
    }

    [Fact]
    public void ConnectionOpensClosesAndKeepsADoOpenConnection()
    {
        string proc = LogFile.Unique("eco");
        var log = new CLog(proc);
        // DoOpen opens at construction, and a plain Close keeps such a connection open and returns
        // false; only force closes it.
        var co = new ELLATECConnection(sql.ConnectionString("src"), applicationName: "app", DoOpen: true, spl: log);
        Assert.Equal(ConnectionState.Open, co.State);
        Assert.False(co.Close());
        Assert.Equal(ConnectionState.Open, co.State);
        Assert.True(co.Close(force: true));
        Assert.Equal(ConnectionState.Closed, co.State);
        Assert.True(co.Open());
        // After Dispose the inner connection is null, Open fails, isReachable turns false, and the
        // failure is logged.
        co.Dispose();
        Assert.Null(co.Connection);
        Assert.False(co.Open());
        Assert.False(co.isReachable);
        log.CloseSplunkLog();
        Assert.Contains(LogFile.Lines(proc), l => l.Contains("module=\"ELLATECConnection Open\"") && l.Contains("sqlDatabase=\"src\""));
        Assert.Contains(LogFile.Lines(proc), l => l.Contains("module=\"ELLATECConnection Open\"") && l.Contains("result=\"Null or not reachable connection\""));
    }

    [Fact]
    public void PortWhereNothingListensIsUnreachable()
    {
        // Reachability starts as true, and only a failed open clears it; the one-second timeout
        // keeps that failure short.
        using var co = new ELLATECConnection(StandIn.Unreachable(), connectTO: 1);
        Assert.True(co.isReachable);
        Assert.False(co.Open());
        Assert.False(co.isReachable);
    }

    [Fact]
    public void SecondTryReachesAServerThatFailedTheFirst()
    {
        // The first connection is dropped, the next one is passed on to the stand-in.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            // The first client is closed at once; the second is piped both ways to the server's
            // port.
            listener.AcceptTcpClient().Close();
            var client = listener.AcceptTcpClient().GetStream();
            var server = new TcpClient("127.0.0.1", sql.Port).GetStream();
            client.CopyToAsync(server);
            server.CopyToAsync(client);
        });
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var co = new ELLATECConnection($"Data Source=127.0.0.1,{port};Initial Catalog=src;User ID=tester;Password=secret;Encrypt=false");
        // This succeeds only if Open tries again after the dropped first attempt.
        Assert.True(co.Open());
        Assert.True(co.isReachable);
        listener.Stop();
    }

    [Fact]
    public void ConnectionsAreKeptByKeyAndChecked()
    {
        var cons = new ELLATECConnections("app", spl: new CLog(LogFile.Unique("ecos")));
        // Index -1 takes the next free index, so these two land at 0 and 1.
        var first = cons.Create(-1, sql.ConnectionString("src"));
        var second = cons.Create(-1, sql.ConnectionString("dst"));
        Assert.Same(second, cons[1]);
        // Uses an explicit index 7 with a server and database pair; the next automatic index is
        // then 8, one past the highest.
        Assert.Equal("dst", cons.Create(7, "127.0.0.1," + sql.Port, "dst").Connection.Database);
        Assert.Equal(8, cons.Create(-1, sql.ConnectionString("src")).RequestedIndex);
        cons.Set(3, new SqlConnection(sql.ConnectionString("dst2")));
        // Keys 0, 1, 3, 7 and 8.
        Assert.Equal(5, cons.Length);
        cons[0] = second;
        Assert.Same(second, cons[0]);
        // After Clear the automatic index starts at 0 again and then follows any slot filled
        // through the indexer.
        cons.Clear();
        first = cons.Create(-1, sql.ConnectionString("src"));
        Assert.Same(first, cons[0]);
        cons[1] = second;
        Assert.Equal(2, cons.Create(-1, sql.ConnectionString("src")).RequestedIndex);
        Assert.True(cons.CheckCollection());

        cons.Set(2, eWellKnownConnections.none);
        cons.Set(3, new SqlConnection(sql.ConnectionString("dst")));
        cons[3].Open();
        cons.CloseAll();
        Assert.Equal(ConnectionState.Closed, cons[3].State);
        cons.ConnectionsCollection.Remove(3);
        // The none entry at index 2 is not reachable, so the check fails, while the entry at 0
        // still is reachable.
        Assert.False(cons.CheckCollection());
        Assert.True(cons[0].isReachable);
        Assert.False(cons[2].isReachable);

        // An unreachable port at index 2 also fails the check.
        cons.Set(2, new SqlConnection(StandIn.Unreachable()));
        Assert.False(cons.CheckCollection());
        Assert.False(cons[2].isReachable);

        // Constructors given well-known targets fill indexes from 0, so the first automatic index
        // follows them: 1 after one target, 2 after two, 0 after an empty array.
        Assert.Equal(1, new ELLATECConnections(eWellKnownConnections.crm).Create(-1, sql.ConnectionString("src")).RequestedIndex);
        Assert.Equal(2, new ELLATECConnections(new[] { eWellKnownConnections.crm, eWellKnownConnections.sap }).Create(-1, sql.ConnectionString("src")).RequestedIndex);
        Assert.Equal(0, new ELLATECConnections(new SqlConnection[0]).Create(-1, sql.ConnectionString("src")).RequestedIndex);
        var set = new ELLATECConnections(1);
        set.Set(0, eWellKnownConnections.crm);
        Assert.Equal(1, set.Create(-1, sql.ConnectionString("src")).RequestedIndex);
        // The null cast selects the three-string constructor; the database comes from the second
        // argument.
        Assert.Equal("dst", new ELLATECConnection("127.0.0.1," + sql.Port, "dst", (string)null).Connection.Database);
    }

    [Fact]
    public void ExecutePermissionFollowsTheObject()
    {
        string procName = LogFile.Unique("p");
        sql.Run("src", $"create procedure dbo.{procName} as select 1");
        // An existing procedure is executable and a missing one is not; with an empty connection
        // string, the call returns the resultOnFailure value.
        Assert.True(Security.HasExecutePerms(sql.ConnectionString("src"), "dbo." + procName));
        Assert.False(Security.HasExecutePerms(sql.ConnectionString("src"), "dbo.nosuchproc"));
        Assert.True(Security.HasExecutePerms("", "dbo." + procName, resultOnFailure: true));
    }
}
