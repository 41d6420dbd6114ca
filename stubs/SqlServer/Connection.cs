// Stand-in for SQL Server: one client connection, from PRELOGIN to the requests of a session.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

sealed class Connection
{
    readonly Server server;
    readonly TcpClient client;
    readonly Stream stream;
    readonly Session session;
    readonly Engine engine;
    BulkTarget bulk;

    sealed class BulkTarget { public Table Table; public Database Db; public List<int> Ordinals; }

    public Connection(Server server, TcpClient client)
    {
        this.server = server;
        this.client = client;
        stream = client.GetStream();
        session = server.Open();
        session.Kill = () => { try { client.Close(); } catch { } };
        engine = new Engine(server, session);
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var msg = Packets.Read(stream);
                if (msg == null) break;
                var (type, status, data) = msg.Value;
                // A pooled connection asks for a reset (sp_reset_connection) with its next request.
                if ((status & 0x18) != 0)
                    lock (server.Lock)
                    {
                        session.FmtOnly = false;
                        // A reset here only clears FMTONLY and, with 0x08, rolls back; the
                        // session's database and the rest of what SQL Server's reset restores are
                        // left as they are.
                        if ((status & 0x08) != 0) engine.Rollback();
                    }
                byte[] reply;
                switch (type)
                {
                    case Packets.PreLogin: reply = PreLogin(); break;
                    case Packets.Login7: reply = Login(data); break;
                    case Packets.Attention:
                    {
                        var w = new TokenWriter();
                        w.Done(0xFD, TokenWriter.DoneAttn, 0, 0);
                        reply = w.ToArray();
                        break;
                    }
                    default:
                        // Every request runs under the one server lock, so requests from different
                        // sessions never run at the same time, as they can on SQL Server.
                        lock (server.Lock) { reply = Request(type, data); }
                        break;
                }
                if (Environment.GetEnvironmentVariable("STANDIN_TRACE") is string trace)
                    lock (server) File.AppendAllText(trace, $"<- {type} {Convert.ToHexString(data.Length > 600 ? data[..600] : data)}\n-> {Convert.ToHexString(reply.Length > 600 ? reply[..600] : reply)}\n");
                Packets.Write(stream, Packets.Reply, reply, session.Spid);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        finally
        {
            lock (server.Lock)
            {
                engine.Rollback();
                server.Sessions.Remove(session.Spid);
            }
            client.Close();
        }
    }

    static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        byte[][] values = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var ms = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            ms.WriteByte((byte)i);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var v in values) ms.Write(v);
        return ms.ToArray();
    }

    byte[] Login(byte[] d)
    {
        var r = new TdsReader(d);
        string Field(int at) { r.Pos = at; int off = r.UShort(), len = r.UShort(); r.Pos = off; return r.Chars(len); }
        int packetSize = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8));
        session.Login = Field(40);
        string database = Field(68);
        r.Pos = 46;
        bool noPassword = r.UShort() == 0;
        r.Pos = 80;
        var w = new TokenWriter();
        // The password is never compared with anything, so any SQL login with a non-empty password
        // gets in, whereas SQL Server checks it and can accept an empty one.
        if (r.UShort() > 0 || session.Login.Length == 0)
            w.Message(true, 18456, 14, "Login failed: the stand-in takes SQL logins only.");
        else if (noPassword)
            w.Message(true, 18456, 14, $"Login failed for user '{session.Login}'.");
        if (w.Length > 0)
        {
            w.Done(0xFD, TokenWriter.DoneError, 0, 0);
            return w.ToArray();
        }
        lock (server.Lock) { session.Db = server.Db(database); }
        w.EnvChange(1, session.Db.Name, "master");
        w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, packetSize.ToString(), "4096");
        var ack = new TokenWriter();
        ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BVarChar("SQL Server stand-in"); ack.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        w.Byte(0xAD); w.UShort((ushort)ack.Length); w.Bytes(ack.ToArray());
        w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    static readonly Regex InsertBulk = new(@"^\s*insert\s+bulk\s+(?<table>(\[[^\]]*\]|[^\s(.\[]+)(\s*\.\s*(\[[^\]]*\]|[^\s(.\[]+))*)\s*\((?<cols>(\[([^\]]|\]\])*\]|[^()\[]|\([^()]*\))*)\)\s*(with\s*\((?<opts>[^)]*)\))?\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    byte[] Request(byte type, byte[] data)
    {
        var reply = new Reply();
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        try
        {
            switch (type)
            {
                case Packets.SqlBatch:
                {
                    string sql = r.Rest();
                    var m = InsertBulk.Match(sql);
                    if (m.Success) { StartBulk(m); reply.Done(0, false); }
                    else engine.Batch(sql, reply);
                    break;
                }
                case Packets.BulkLoad: BulkLoad(r, reply); break;
                case Packets.Rpc: engine.Rpc(r, reply); break;
                case Packets.TransactionManager: Transaction(r, reply); break;
                default: throw new SqlError(0, $"Request type {type} is not known here");
            }
        }
        catch (SqlError e)
        {
            reply.Error(e);
        }
        reply.End(session.Tran != null);
        return reply.W.ToArray();
    }

    void StartBulk(Match m)
    {
        var (db, table) = engine.ResolveTable(m.Groups["table"].Value);
        var ordinals = new List<int>();
        foreach (Match c in Regex.Matches(m.Groups["cols"].Value, @"(\[(?<n>([^\]]|\]\])*)\]|(?<n>[^\s\[,]+))\s+([^,(]|\([^)]*\))*(,|$)"))
        {
            string name = c.Groups["n"].Value.Replace("]]", "]");
            int ord = table.Ordinal(name);
            if (ord < 0) throw new SqlError(207, $"Invalid column name '{name}'.");
            ordinals.Add(ord);
        }
        // The WITH options of INSERT BULK are matched but never read, so CHECK_CONSTRAINTS,
        // KEEP_NULLS and the others change nothing here, unlike on SQL Server.
        bulk = new BulkTarget { Db = db, Table = table, Ordinals = ordinals };
    }

    void BulkLoad(TdsReader r, Reply reply)
    {
        var target = bulk;
        bulk = null;
        if (target == null) throw new SqlError(4804, "Bulk load data arrived without an INSERT BULK statement.");
        var types = new List<TypeInfo>();
        long rows = 0;
        var undo = new List<Action>();
        try
        {
            while (r.More)
            {
                byte token = r.Byte();
                if (token == 0x81)
                {
                    int count = r.UShort();
                    for (int i = 0; i < count; i++)
                    {
                        r.Int(); r.UShort();
                        var t = TypeInfo.Read(r);
                        if (t.Tds is 0x22 or 0x23 or 0x63) { int parts = r.Byte(); for (int p = 0; p < parts; p++) r.UsVarChar(); }
                        r.BVarChar();
                        types.Add(t);
                    }
                }
                else if (token == 0xD1)
                {
                    var values = new object[target.Table.Columns.Count];
                    var given = new bool[values.Length];
                    for (int i = 0; i < types.Count; i++)
                    {
                        object v = types[i].ReadValue(r);
                        if (i < target.Ordinals.Count) { values[target.Ordinals[i]] = v; given[target.Ordinals[i]] = true; }
                    }
                    // SqlClient lists an identity column only when it keeps the identity values.
                    engine.InsertRow(target.Db, target.Table, values, given, keepIdentity: true, checkForeignKeys: false, undo);
                    rows++;
                }
                else if (token == 0xFD) { r.Pos += 12; }
                else throw new SqlError(4804, $"Unexpected token 0x{token:X2} in bulk load data.");
            }
        }
        catch
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            throw;
        }
        engine.Commit(undo, target.Db, target.Table);
        reply.Done(rows, true);
    }

    void Transaction(TdsReader r, Reply reply)
    {
        int request = r.UShort();
        byte[] Descriptor(long id) => BitConverter.GetBytes(id);
        switch (request)
        {
            case 5:   // begin
                if (session.Tran == null) session.Tran = new Transaction { Id = server.NewTransactionId() };
                reply.W.EnvChange(8, Descriptor(session.Tran.Id), Array.Empty<byte>());
                break;
            case 7:   // commit
            case 8:   // rollback
            {
                long id = session.Tran?.Id ?? 0;
                if (request == 7) session.Tran = null; else engine.Rollback();
                reply.W.EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), Descriptor(id));
                break;
            }
            case 0:   // DTC address
                reply.W.EnvChange(16, Array.Empty<byte>(), Array.Empty<byte>());
                break;
            default: throw new SqlError(0, $"Transaction request {request} is not known here");
        }
        reply.Done(0, false);
    }
}

/// <summary>The token stream of one reply: results, counts, messages, and the closing DONE.</summary>
sealed class Reply
{
    public readonly TokenWriter W = new();
    public bool InProc;
    bool ended;
    byte DoneToken => InProc ? (byte)0xFF : (byte)0xFD;

    public void Result(ResultSet rs, bool metadataOnly)
    {
        for (int i = 0; i < rs.Columns.Count; i++)
            if (!rs.Columns[i].Nullable && rs.Rows.Any(r => r[i] == null)) rs.Columns[i].Nullable = true;
        W.ColMetadata(rs.Columns);
        if (!metadataOnly) foreach (var row in rs.Rows) W.Row(rs.Columns, row);
        W.Done(DoneToken, (ushort)(TokenWriter.DoneMore | (metadataOnly ? 0 : TokenWriter.DoneCount)), 0xC1, metadataOnly ? 0 : rs.Rows.Count);
    }

    public void Done(long rows, bool count, ushort cmd = 0xC3) =>
        W.Done(DoneToken, (ushort)(TokenWriter.DoneMore | (count ? TokenWriter.DoneCount : 0)), cmd, rows);

    public void Info(string text) => W.Message(false, 0, 0, text);

    public void Error(SqlError e)
    {
        W.Message(true, e.Number, e.Class, e.Message);
        W.Done(DoneToken, TokenWriter.DoneError | TokenWriter.DoneMore, 0, 0);
    }

    public void End(bool inTransaction)
    {
        if (ended) return;
        ended = true;
        W.Done(0xFD, (ushort)(inTransaction ? TokenWriter.DoneInXact : 0), 0, 0);
    }

    /// <summary>Closes one RPC: its return status, output parameters and DONEPROC.</summary>
    public void EndProc(int status, List<(string name, SqlType type, object value)> outputs, bool last, bool error)
    {
        W.Byte(0x79); W.Int(status);
        ushort ordinal = 0;
        foreach (var (name, type, value) in outputs)
        {
            W.Byte(0xAC); W.UShort(ordinal++); W.BVarChar(name); W.Byte(1); W.Int(0); W.UShort(1);
            var t = TypeInfo.From(type);
            t.Write(W);
            t.WriteValue(W, value == null ? null : type.Convert(value));
        }
        W.Done(0xFE, (ushort)((last ? 0 : TokenWriter.DoneMore) | (error ? TokenWriter.DoneError : 0)), 0, 0);
        if (last) ended = true;
    }
}
