using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using IxveVel;
using Xunit;

[Collection("SQL Server stand-in")]
public class SqlCommandsTests
{
    readonly StandIn sql;
    /// <summary>
    /// Each test gets its own log file name: "sqlcmd" followed by eight hex characters from a new
    /// Guid.
    /// </summary>
    readonly CLog log = new CLog(LogFile.Unique("sqlcmd"));
    readonly SqlCommands sc;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with its own
    /// SqlCommands object and log.
    /// </summary>
    public SqlCommandsTests(StandIn sql) { this.sql = sql; sc = new SqlCommands(log, false, null); }


    /// <summary>
    /// Returns an unopened connection; the methods under test open it themselves, and
    /// ScalarProcedureReturnsItsValue checks that it ends closed again.
    /// </summary>
    SqlConnection Co(string db) => new SqlConnection(sql.ConnectionString(db));

    [Fact]
    public void DeleteOrTruncateInsideTheCallersTransaction()
    {
        // The parent table gets ids 1 and 2, and the child table gets a foreign key that
        // references the parent's id.
        string t = sql.People("dst", 2), child = LogFile.Unique("C");
        sql.Run("dst", $"create table dbo.{child} (id int not null, pid int null, constraint FK_{child} foreign key (pid) references dbo.{t} (id))");
        // The child row points at parent row 2, so emptying the parent has to get past that
        // foreign key.
        sql.Run("dst", $"insert into dbo.{child} (id, pid) values (1, 2)");
        using var c = sql.Open("dst");
        bool error = false;
        using (var tran = c.BeginTransaction())
        {
            // The call runs inside tran, so the count on the next line sees the emptied table
            // through the same transaction.
            Assert.False(sc.DeleteBeforeBulk(c, "dbo." + t, ref error, tran, truncatedest: true));
            Assert.Equal(0, sc.RecordCount(c, "dbo." + t, ref error, tran));
            // Rolling back brings both rows back, which the count of 2 outside any transaction
            // confirms.
            tran.Rollback();
        }
        Assert.Equal(2, sc.RecordCount(c, "dbo." + t, ref error));
        // Run returns the boxed bit, so a false value here means the foreign key is enabled again
        // after the truncate.
        Assert.Equal(false, sql.Run("dst", "select is_disabled from sys.foreign_keys where name = @n", ("@n", "FK_" + child)));
        Assert.Contains($"Success:Query=DeleteBeforeBulk TableName=dbo.{t}", sc.messages.ToString());

        // A delete that fails sets the keys back to CHECK too.
        using (var other = sql.Open("dst"))
        using (var foreign = other.BeginTransaction())
            Assert.True(sc.DeleteBeforeBulk(c, "dbo." + t, ref error, foreign, truncatedest: true));
        // The call above fails because foreign belongs to the other connection, not to c, yet the
        // key still reads as enabled afterwards.
        Assert.Equal(false, sql.Run("dst", "select is_disabled from sys.foreign_keys where name = @n", ("@n", "FK_" + child)));
        // The failure left error true, and it is cleared so the next checks start clean.
        error = false;

        using (var tran = c.BeginTransaction())
        {
            // Without truncatedest, the call fails on the parent while the child row still
            // references it.
            Assert.True(sc.DeleteBeforeBulk(c, "dbo." + t, ref error, tran));
            tran.Rollback();
        }
        error = false;
        using (var tran = c.BeginTransaction())
        {
            // No table references the child, so it empties without trouble, and the commit makes
            // the empty table visible at the next count.
            Assert.False(sc.DeleteBeforeBulk(c, "dbo." + child, ref error, tran, truncatedest: false));
            tran.Commit();
        }
        Assert.Equal(0, sc.RecordCount(c, "dbo." + child, ref error));
        // A missing table also yields 0, so only the error flag tells a failure apart from an
        // empty table.
        Assert.Equal(0, sc.RecordCount(c, "dbo.nothere", ref error));
        Assert.True(error);
    }

    [Fact]
    public void ProceduresAndBatchesAreCounted()
    {
        string t = sql.People("src", 3);
        sql.Run("src", $"create procedure dbo.{t}_two as select id from dbo.{t}; select 1 as one");
        sql.Run("src", $"create procedure dbo.{t}_firstempty as select id from dbo.{t} where id < 0; select id from dbo.{t}");
        bool error = false;
        // Records are summed over every result set: 3 ids plus the single row "one" gives 4.
        Assert.Equal(4, sc.ExecProc(Co("src"), $"dbo.{t}_two", 0, ref error, keepOpen: false));
        // The first result set is empty, and the message still reports resultsets=2 with
        // records=3.
        Assert.Equal(3, sc.ExecProc(Co("src"), $"dbo.{t}_firstempty", 0, ref error, keepOpen: false));
        Assert.Contains($"Success:Query=src.dbo.{t}_firstempty,resultsets=2,records=3", sc.messages.ToString());
        // With isProc false, the text runs as a batch; an update returns no result set, so 0 is
        // returned, not the count of affected rows.
        Assert.Equal(0, sc.ExecProc(Co("src"), $"update dbo.{t} set name = name", 0, ref error, false, isProc: false));
        Assert.Contains("set name = name,resultsets=0,records=0", sc.messages.ToString());
        // Two selects of 3 rows each give 6.
        Assert.Equal(6, sc.ExecProc(Co("src"), $"select id from dbo.{t}; select id from dbo.{t}", 0, ref error, false, isProc: false));
        // Messages build up across calls, so the line from the first call is still present.
        Assert.Contains($"Success:Query=src.dbo.{t}_two,resultsets=2,records=4", sc.messages.ToString());
        Assert.Null(sc.ExecProcScalar("missing", Co("src"), $"dbo.{t}_none", false, ref error));
        Assert.True(error);
        // With error left true from the failed call, the same procedure that returned 4 now
        // returns -1.
        Assert.Equal(-1, sc.ExecProc(Co("src"), $"dbo.{t}_two", 0, ref error, false));
    }

    [Fact]
    public void ScalarProcedureReturnsItsValue()
    {
        string t = sql.People("src", 3);
        sql.Run("src", $"create procedure dbo.{t}_max as select max(id) from dbo.{t}");
        bool error = false;
        var co = Co("src");
        // max(id) over ids 1..3 is 3; the result comes back as an object holding the int.
        Assert.Equal(3, sc.ExecProcScalar("scalar", co, $"dbo.{t}_max", false, ref error));
        Assert.False(error);
        Assert.Equal(ConnectionState.Closed, co.State);
    }

    [Fact]
    public void BulkToLoadsATableOrAReader()
    {
        string t = sql.People("dst", 1);
        var dt = new DataTable();
        dt.Columns.Add("name", typeof(string));
        dt.Columns.Add("id", typeof(int));
        dt.Rows.Add("seven", 7);
        dt.Rows.Add("eight", 8);
        bool error = false;
        // Mapping by name lets dt keep its name, id column order against the table's id, name
        // order.
        var map = new List<SqlBulkCopyColumnMapping> { new SqlBulkCopyColumnMapping("id", "id"), new SqlBulkCopyColumnMapping("name", "name") };
        Assert.False(sc.BulkTo(Co("dst"), dt, "dbo." + t, map, ref error, keepOpen: false));
        // The table's original row 1 is gone after the load, so the load replaces the table's
        // contents rather than adding to them.
        Assert.Equal(new[] { "seven", "eight" }, sql.Column("dst", $"select name from dbo.{t} order by id"));

        string s = sql.People("src", 3);
        using var source = sql.Open("src");
        using var reader = new SqlCommand($"select id, name from dbo.{s}", source).ExecuteReader();
        // The overload that takes a reader has no mapping argument, and its rows again replace
        // what was in the table.
        Assert.False(sc.BulkTo(Co("dst"), reader, "dbo." + t, ref error, keepOpen: false));
        Assert.Equal(new[] { "name1", "name2", "name3" }, sql.Column("dst", $"select name from dbo.{t} order by id"));

        var ordered = new DataTable();
        ordered.Columns.Add("id", typeof(int));
        ordered.Columns.Add("name", typeof(string));
        ordered.Rows.Add(9, "nine");
        // Without a mapping, the columns line up because this table has the same order as the
        // destination.
        Assert.False(sc.BulkTo(Co("dst"), ordered, "dbo." + t, ref error, keepOpen: false));
        Assert.Equal(new[] { "nine" }, sql.Column("dst", $"select name from dbo.{t}"));

        dt.Rows.Add(null, 10);
        // A null name cannot go into the not-null column, so the load fails and the table keeps
        // its single row "nine".
        Assert.True(sc.BulkTo(Co("dst"), dt, "dbo." + t, map, ref error, keepOpen: false));
        Assert.Equal(new[] { "nine" }, sql.Column("dst", $"select name from dbo.{t}"));

        string amounts = LogFile.Unique("A");
        // The identity column starts at 100, so stored ids of 7 and 8 show that the source's
        // identity values are kept.
        sql.Run("dst", $"create table dbo.{amounts} (id int identity(100,1) not null primary key, amount decimal(10,2) not null)");
        var kept = new DataTable();
        kept.Columns.Add("id", typeof(int));
        kept.Columns.Add("amount", typeof(decimal));
        kept.Rows.Add(7, 1.5m);
        kept.Rows.Add(8, 2.25m);
        error = false;
        Assert.False(sc.BulkTo(Co("dst"), kept, "dbo." + amounts, ref error, keepOpen: false));
        Assert.Equal(new[] { "7", "8" }, sql.Column("dst", $"select id from dbo.{amounts} order by id"));
        // decimal(10,2) values read back with the invariant culture give two decimal places.
        Assert.Equal(new[] { "1.50", "2.25" }, sql.Column("dst", $"select amount from dbo.{amounts} order by id"));
    }

    [Fact]
    public void SchemasAreComparedColumnByColumn()
    {
        string t = LogFile.Unique("S");
        sql.Run("dst", $"create table dbo.{t} (id int not null, Name nvarchar(10) null, code int not null)");
        using var c = Co("dst");
        // The query lists the bracketed column names in table order.
        Assert.Equal("select [id],[Name],[code] from dbo." + t + ";", SqlCommands.getColumnsQry(c, "dbo." + t));

        // "ID" and "name" differ from the table's columns only in case, "extra" has no destination
        // column, and "code" has no source column.
        var source = new DataTable();
        source.Columns.Add("ID", typeof(int));
        source.Columns.Add("name", typeof(string)).MaxLength = 10;
        source.Columns.Add("extra", typeof(string));
        var bcm = new List<SqlBulkCopyColumnMapping>();
        bool error = false;
        // The schemas pass because names match regardless of case, the column with no destination
        // is left out of the mapping, and the missing destination column only produces a warning.
        Assert.False(sc.checkSchemas(c, source, "dbo." + t, ref error, ref bcm, log));
        Assert.Equal(new[] { "ID>id", "name>Name" }, bcm.ConvertAll(m => m.SourceColumn + ">" + m.DestinationColumn));
        Assert.Contains("Warning:Column code not in source", sc.messages.ToString());

        source.Columns["name"].MaxLength = 20;
        // A MaxLength of 20 against nvarchar(10) counts as a column difference, so the check
        // fails.
        Assert.True(sc.checkSchemas(c, source, "dbo." + t, ref error, ref bcm, log));
        Assert.Contains("Error:Column Different,SName=name,DName=Name", sc.messages.ToString());
    }

    [Fact]
    public void LocksAreListedAndTheirSessionsKilled()
    {
        string db = "locks";
        string t = sql.People(db, 1), other = sql.People(db, 0);
        using var holder = sql.Open(db);
        // The open transaction keeps exclusive locks on both tables through the two inserts.
        var tran = holder.BeginTransaction();
        new SqlCommand($"insert into dbo.{t} (id, name) values (2, N'locked')", holder, tran).ExecuteNonQuery();
        new SqlCommand($"insert into dbo.{other} (id, name) values (1, N'locked')", holder, tran).ExecuteNonQuery();

        object spid = new SqlCommand("select @@spid", holder, tran).ExecuteScalar();

        using var checker = sql.Open(db);
        bool error = false;
        sc.GetLockInfo(checker, "dbo." + t, ref error);
        // The message names the login, the session id, its status and the lock mode.
        Assert.Contains($"Info: dbo.{t} locked by tester session {spid} status sleeping mode X", sc.messages.ToString());
        // One session holding two locks is killed once.
        sc.GetLockInfo(checker, null, ref error, doKill: true);
        // A null table name covers every locked table, and the session holding both tables is
        // killed with no error.
        Assert.False(error);
        // Killing the session rolls back its insert, leaving only the original row.
        Assert.Equal(1, sql.Count(db, "dbo." + t));
        sc.GetLockInfo(checker, "dbo." + t, ref error);
        Assert.Contains($"Info: No Locks on dbo.{t}", sc.messages.ToString());
        // The holder's session was killed, so any further command on it throws.
        Assert.Throws<SqlException>(() => new SqlCommand("select 1", holder, tran).ExecuteScalar());
    }

    [Fact]
    public void PermissionsAreReadFromTheServer()
    {
        string t = sql.People("src", 0);
        sql.Run("src", $"create procedure dbo.{t}_p as select 1");
        bool error = false;
        Assert.True(sc.CheckAlterPermissions(Co("src"), ref error));
        Assert.True(sc.CheckPermissions(Co("src"), ref error));
        var known = new SqlCommand($"dbo.{t}_p", Co("src")) { CommandType = CommandType.StoredProcedure };
        var unknown = new SqlCommand($"dbo.{t}_none", Co("src")) { CommandType = CommandType.StoredProcedure };
        Assert.True(sc.CheckExecutePermissions(known));
        Assert.True(sc.CheckExecutePermissions(new[] { known }));
        // An array passes only when every command in it passes, so one unknown procedure fails the
        // whole set.
        Assert.False(sc.CheckExecutePermissions(new[] { known, unknown }));
        using var open = sql.Open("src");
        // An already open connection works as well.
        Assert.True(sc.CheckExecutePermissions(new SqlCommand($"dbo.{t}_p", open) { CommandType = CommandType.StoredProcedure }));
        Assert.False(sc.CheckExecutePermissions(unknown));
        Assert.False(error);
        Assert.Contains("Success:Permissions", sc.messages.ToString());
    }

    [Fact]
    public void TablesComeFromTextOrProcedures()
    {
        string t = sql.People("src", 2);
        sql.Run("src", $"create procedure dbo.{t}_get as select name from dbo.{t} order by id");
        bool error = false;
        // With isProc false, the text runs as a query and returns both rows.
        Assert.Equal(2, sc.GetTable(Co("src"), $"select * from dbo.{t}", 0, ref error, isProc: false).Rows.Count);
        DataTable fromProc = sc.GetTable(Co("src"), $"dbo.{t}_get", 0, ref error);
        // The procedure orders by id, so the second row holds "name2".
        Assert.Equal("name2", fromProc.Rows[1][0]);
        Assert.False(error);
        Assert.Null(sc.GetTable(Co("src"), "dbo.nothere", 0, ref error));
        Assert.True(error);
        // A valid procedure still returns null while error is left true.
        Assert.Null(sc.GetTable(Co("src"), $"dbo.{t}_get", 0, ref error));
        error = false;
        using var open = sql.Open("src");
        Assert.Equal(2, sc.GetTable(open, $"dbo.{t}_get", 0, ref error).Rows.Count);
        // A connection passed in already open is left open.
        Assert.Equal(ConnectionState.Open, open.State);
    }

    [Fact]
    public void CheckConnectionOpensAtTheFirstTry()
    {
        var co = Co("src");
        int retries = 7;
        // retries comes back as 1 when the connection opens at the first try, no matter the 7
        // passed in.
        Assert.True(sc.CheckConnection(co, ref retries));
        Assert.Equal(1, retries);
        Assert.Equal(ConnectionState.Open, co.State);
    }

    [Fact]
    public void TableErrorsNameTheColumnsInError()
    {
        var dt = new DataTable("T");
        dt.Columns.Add("a");
        dt.Columns.Add("b");
        for (int i = 0; i < 3; i++) dt.Rows.Add("x", "y");
        dt.Rows[2].SetColumnError("b", "too long");
        dt.Rows[2].RowError = "row failed";
        // Messages are gathered even when the log argument is null.
        var commands = new SqlCommands(null, false, null);
        commands.CheckTableError(dt);
        // Only row 2 carries errors, so it is the only row reported, giving its column name, its
        // row index and its row error text.
        Assert.Equal($"Error table T{System.Environment.NewLine}Error Column b row 2 row failed{System.Environment.NewLine}", commands.messages.ToString());
    }
}
