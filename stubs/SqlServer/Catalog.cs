// Stand-in for SQL Server: the in-memory catalog, sessions and transactions.
using Microsoft.SqlServer.TransactSql.ScriptDom;

sealed class Column
{
    public string Name;
    public SqlType Type;
    public bool Nullable = true, Identity;
    public long IdentitySeed = 1, IdentityStep = 1;
    public ScalarExpression Default;
}

sealed class ForeignKey
{
    public string Name;
    public int ObjectId;
    public Table Parent, Referenced;
    public int[] Columns, ReferencedColumns;
    public bool Disabled;
}

sealed class Table
{
    public string Schema, Name;
    public int ObjectId;
    public List<Column> Columns = new();
    public List<object[]> Rows = new();
    public string PrimaryKeyName;
    public int[] PrimaryKey = Array.Empty<int>();
    public long IdentityNext;
    public int Ordinal(string column) => Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
}

sealed class Procedure
{
    public string Schema, Name;
    public int ObjectId;
    public IList<ProcedureParameter> Parameters;
    public StatementList Body;
}

sealed class Database
{
    public string Name;
    public int Id;
    public Dictionary<string, Table> Tables = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Procedure> Procedures = new(StringComparer.OrdinalIgnoreCase);
    public List<ForeignKey> ForeignKeys = new();
}

/// <summary>One client connection: its database, its open transaction and its settings.</summary>
sealed class Session
{
    public int Spid;
    public string Login = "";
    public Database Db;
    public Transaction Tran;
    public bool FmtOnly;
    public Action Kill;
}

/// <summary>What an open transaction has written: how to undo it, and which tables it holds.</summary>
sealed class Transaction
{
    public long Id;
    public List<Action> Undo = new();
    public HashSet<(Database, Table)> Locked = new();
}

sealed class ResultColumn
{
    public string Name;
    public SqlType Type;
    public bool Nullable = true, Identity, Updatable;
    public ResultColumn(string name, SqlType type, bool nullable = true) { Name = name; Type = type; Nullable = nullable; }
}

sealed class ResultSet
{
    public List<ResultColumn> Columns = new();
    public List<object[]> Rows = new();
}

/// <summary>The whole server: every database, created on first use, and every session.</summary>
sealed class Server
{
    public readonly object Lock = new();
    public Dictionary<string, Database> Databases = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, Session> Sessions = new();
    int nextDbId = 5, nextObjectId = 1000, nextSpid = 51;
    long nextTran = 1;

    public Database Db(string name)
    {
        if (string.IsNullOrEmpty(name)) name = "master";
        // Any unknown database name is created empty here, whereas SQL Server refuses a login to,
        // or a reference into, a database that does not exist.
        if (!Databases.TryGetValue(name, out var db))
            Databases[name] = db = new Database { Name = name, Id = name.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : nextDbId++ };
        return db;
    }

    public int NewObjectId() => nextObjectId += 16;
    public long NewTransactionId() => nextTran++;

    public Session Open()
    {
        lock (Lock)
        {
            var s = new Session { Spid = nextSpid++ };
            Sessions[s.Spid] = s;
            return s;
        }
    }
}
