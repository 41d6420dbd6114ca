/*
 * Runs ELLATECQuerySchema against connections named src and dst. The tests load column schemas
 * from a table name, a reader, a closed connection or a DataTable. They build a converting SELECT
 * that copies source rows into a destination, and they check whether a destination can take a
 * source. Columns are keyed by upper-cased name, so mapping ignores case. MakeTableQuery stores
 * its SELECT in the DataWorker's SourceSqlCommand, sets its SourceType and reports failure by
 * returning true. Each test creates tables under fresh names and reads the log lines back by
 * process name to check what was logged.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using IxveVel;
using Xunit;

[Collection("SQL Server stand-in")]
public class SchemaTests
{
    readonly StandIn sql;
    public SchemaTests(StandIn sql) { this.sql = sql; }

    [Fact]
    public void TableQueryConvertsTruncatesAndFollowsTheClusteredIndex()
    {
        string s = LogFile.Unique("S"), d = LogFile.Unique("D"), proc = LogFile.Unique("schema");
        sql.Run("src", $"create table dbo.{s} (id int not null primary key, name nvarchar(20) null, flag int null, small smallint null, born datetime null)");
        sql.Run("src", $"insert into dbo.{s} (id, name, flag, small, born) values (2, @name, null, 7, '2026-03-11 14:05:09'), (1, N'Bob', -3, null, null)", ("@name", "Alexandra"));
        sql.Run("dst", $"create table dbo.{d} (id int not null primary key, name varchar(5) null, flag bit not null, small int null, born date null)");
        var log = new CLog(proc);
        var src = new ELLATECConnection(sql.ConnectionString("src"), spl: log);
        var dst = new ELLATECConnection(sql.ConnectionString("dst"), spl: log);
        var source = new ELLATECQuerySchema("dbo." + s, log);
        Assert.True(source.LoadSchema(src, false));
        var dest = new ELLATECQuerySchema($"[dbo].[{d}]", log);
        Assert.True(dest.LoadSchema(dst, false));
        // Keys come back upper-cased and sorted, not in table order.
        Assert.Equal(new[] { "BORN", "FLAG", "ID", "NAME", "SMALL" }, dest.columns.Keys);
        Assert.Equal(5, dest.columns["NAME"].ColumnSize);
        Assert.False(dest.columns["FLAG"].AllowNull);

        var dw = new DataWorker("schema", src, dst, new Bulker(log)) { SourceTable = "dbo." + s };
        // A false return means the query was built; a bad column pair returns true instead.
        Assert.False(source.MakeTableQuery(dw, dest, dst, "dbo." + d));
        Assert.Equal(5, source.columns.Count);
        // Each column is converted to its destination type. name is cut to the destination's 5
        // characters, and flag becomes bit, with any non-zero value as 1 and null as 0. smallint
        // widens to int, and datetime is cut to date. ORDER BY [id] comes from the destination's
        // clustered primary key.
        Assert.Equal($"SELECT [id],[name]=convert(varchar(5),SUBSTRING([name],1,5)),[flag]=convert(bit, CASE WHEN ISNULL([flag],0)<>0 THEN 1 ELSE 0 END)," +
            $"[small]=convert(int, [small]),[born]=convert(date, [born]) FROM [dbo].[{s}]  ORDER BY [id] ;", dw.SourceSqlCommand.CommandText);
        Assert.Equal(DataWorker.eSourceType.Command, dw.SourceType);
        // Building the query reads the destination's ordering, but it leaves that connection
        // closed.
        Assert.Equal(ConnectionState.Closed, dst.State);

        src.Open();
        var read = new DataTable();
        read.Load(dw.SourceSqlCommand.ExecuteReader());
        Assert.Equal(new object[] { 1, "Bob", true, System.DBNull.Value, System.DBNull.Value }, read.Rows[0].ItemArray);
        // Tracing the rows: in row 2, "Alexandra" becomes "Alexa", a null flag becomes false and
        // the datetime loses its time. In row 1, flag -3 becomes true and the nulls stay null.
        Assert.Equal(new object[] { 2, "Alexa", false, 7, new System.DateTime(2026, 3, 11) }, read.Rows[1].ItemArray);

        // No order without a clustered index.
        string heap = LogFile.Unique("H");
        sql.Run("dst", $"create table dbo.{heap} (id int null)");
        // A table without a clustered index gives an empty order string, so no ORDER BY is added.
        Assert.Equal("", new ELLATECQuerySchema("x", log).LoadDestinationOrder(dst, "dbo." + heap));

        // A shortened text keeps its name; a max destination takes the text whole.
        string ts = LogFile.Unique("S"), td = LogFile.Unique("D");
        sql.Run("src", $"create table dbo.{ts} (note nvarchar(30) null, memo varchar(20) null, whole nvarchar(20) null)");
        sql.Run("dst", $"create table dbo.{td} (note nvarchar(10) null, memo nvarchar(max) null, whole nvarchar(max) null)");
        var texts = new ELLATECQuerySchema("dbo." + ts, log);
        texts.LoadSchema(src, false);
        var textDest = new ELLATECQuerySchema("dbo." + td, log);
        textDest.LoadSchema(dst, false);
        var textWorker = new DataWorker("texts", src, dst, new Bulker(log)) { SourceTable = "dbo." + ts };
        Assert.False(texts.MakeTableQuery(textWorker, textDest, dst, "dbo." + td));
        // note shrinks from 30 to 10 characters, so it is cut with SUBSTRING and given its own
        // name back. memo changes from varchar to nvarchar(max), so only a convert is needed.
        // whole is already nvarchar and the max destination holds all of it, so it is selected as
        // is.
        Assert.Equal($"SELECT [note]=SUBSTRING([note],1,10),[memo]=convert(nvarchar(max),[memo]),[whole] FROM [dbo].[{ts}] ;", textWorker.SourceSqlCommand.CommandText);
        // Running the reader confirms the server accepts the generated SQL; src is still open from
        // the earlier Open call.
        textWorker.SourceSqlCommand.ExecuteReader().Close();

        dest.ShowColumns();
        log.CloseSplunkLog();
        Assert.Contains(LogFile.Lines(proc), l => l.Contains("module=\"ShowColumns\"") && l.Contains("result=\"name varchar(5)\""));
        Assert.Contains(LogFile.Lines(proc), l => l.Contains("module=\"MakeTableQuery\"") && l.Contains($"FROM [dbo].[{s}]"));
    }

    [Fact]
    public void ABadColumnPairStopsTheQueryWhereverItStands()
    {
        string s = LogFile.Unique("S"), d = LogFile.Unique("D");
        sql.Run("src", $"create table dbo.{s} (id int not null, g int null, name nvarchar(20) null)");
        sql.Run("dst", $"create table dbo.{d} (id int not null, g uniqueidentifier null, name nvarchar(20) null)");
        var log = new CLog(LogFile.Unique("badtable"));
        var src = new ELLATECConnection(sql.ConnectionString("src"), spl: log);
        var dst = new ELLATECConnection(sql.ConnectionString("dst"), spl: log);
        var source = new ELLATECQuerySchema("dbo." + s, log);
        source.LoadSchema(src, false);
        var dest = new ELLATECQuerySchema("dbo." + d, log);
        dest.LoadSchema(dst, false);
        var dw = new DataWorker("bad", src, dst, new Bulker(log)) { SourceTable = "dbo." + s };
        // The int to uniqueidentifier pair sits in the middle of the column list, yet the call
        // still reports failure and marks the worker's SourceType as Error.
        Assert.True(source.MakeTableQuery(dw, dest, dst, "dbo." + d));
        Assert.Equal(DataWorker.eSourceType.Error, dw.SourceType);
    }

    [Fact]
    public void SchemasLoadFromReaderDataTableAndDestination()
    {
        string t = LogFile.Unique("T");
        sql.Run("dst", $"create table dbo.{t} (id int identity(1,1) not null primary key, name nvarchar(20) not null, note varchar(10) null)");
        using var c = sql.Open("dst");
        var fromReader = new ELLATECQuerySchema("r");
        fromReader.LoadSchema(new SqlCommand($"select * from {t}", c).ExecuteReader(CommandBehavior.SchemaOnly), false);
        Assert.Equal("nvarchar", fromReader.columns["NAME"].DataType);
        Assert.Equal(20, fromReader.columns["NAME"].ColumnSize);
        Assert.True(fromReader.columns["ID"].IsIdentity);
        // The reader overload flags the identity column but does not mark it to be skipped.
        Assert.False(fromReader.columns["ID"].SkipColumn);

        var skipping = new ELLATECQuerySchema("d");
        using (var closed = new SqlConnection(sql.ConnectionString("dst")))
        {
            // This overload opens the closed connection itself and closes it again afterwards.
            // With skipIdentity set, it marks identity columns as SkipColumn.
            Assert.True(skipping.LoadSchema(closed, "dbo." + t, CommandBehavior.SchemaOnly, skipIdentity: true));
            Assert.Equal(ConnectionState.Closed, closed.State);
        }
        Assert.True(skipping.columns["ID"].SkipColumn);

        var dt = new DataTable("mem");
        dt.Columns.Add("id", typeof(int));
        dt.Columns.Add("name", typeof(string)).AllowDBNull = false;
        var fromTable = new ELLATECQuerySchema("mem");
        // CLR types map to SQL type names: int stays int and string becomes nvarchar. AllowDBNull
        // false carries over into AllowNull.
        Assert.True(fromTable.LoadSchema(dt));
        Assert.Equal("int", fromTable.columns["ID"].DataType);
        Assert.Equal("nvarchar", fromTable.columns["NAME"].DataType);
        Assert.False(fromTable.columns["NAME"].AllowNull);
    }

    [Fact]
    public void DestinationCheckMapsByNameAndRefusesWhatCannotBeFilled()
    {
        string proc = LogFile.Unique("mapping");
        var log = new CLog(proc);
        ELLATECQuerySchema Schema(string columns)
        {
            string t = LogFile.Unique("M");
            sql.Run("dst", $"create table dbo.{t} ({columns})");
            var schema = new ELLATECQuerySchema(t, log);
            using var c = sql.Open("dst");
            schema.LoadSchema(c, "dbo." + t, CommandBehavior.SchemaOnly, skipIdentity: true);
            return schema;
        }
        var source = Schema("name nvarchar(20) null, ID int not null");
        var dest = Schema("id int identity(1,1) not null, Id2 int null, NAME nvarchar(30) not null");
        // Mapping is by name without regard to case: source name goes to NAME, the identity id is
        // skipped and the nullable Id2 is left without a source. The result is usable but not
        // perfect, and bcm holds only the single name mapping.
        Assert.True(dest.CheckAsDestinationOff(source, out bool perfect));
        Assert.False(perfect);
        Assert.Equal(new[] { 0 }, dest.bcm.Keys);
        Assert.Equal("name", dest.bcm[0].SourceColumn);
        Assert.Equal("NAME", dest.bcm[0].DestinationColumn);
        dest.ShowMapping();
        string info = LogFile.Unique("M");
        sql.Run("dst", $"create table dbo.{info} (id int not null, name nvarchar(max) null)");
        var fromInfo = new ELLATECQuerySchema("dbo." + info, log);
        fromInfo.LoadSchema(new ELLATECConnection(sql.ConnectionString("dst")), false);
        // An nvarchar(max) destination accepts the nvarchar(20) source, and the not-null id is
        // filled from source ID.
        Assert.True(fromInfo.CheckAsDestinationOff(source, out _));

        // Each of these fails for one reason, logged below. The first has a destination column
        // shorter than the source (10 against 20). The second has a not-null destination column
        // with no source, and the third has a type mismatch.
        Assert.False(Schema("name nvarchar(10) null").CheckAsDestinationOff(source, out _));
        Assert.False(Schema("name nvarchar(20) null, other int not null").CheckAsDestinationOff(source, out _));
        Assert.False(Schema("name int null").CheckAsDestinationOff(source, out _));
        log.CloseSplunkLog();
        string[] lines = LogFile.Lines(proc);
        Assert.Contains(lines, l => l.Contains("module=\"ShowMapping\"") && l.Contains("result=\"name=NAME\""));
        Assert.Contains(lines, l => l.Contains("result=\"Destination name to small source=20 dest=10\""));
        Assert.Contains(lines, l => l.Contains("result=\"Source for other not found\""));
        Assert.Contains(lines, l => l.Contains("result=\"Destination name wrong type source=nvarchar dest=int\""));
    }
}
