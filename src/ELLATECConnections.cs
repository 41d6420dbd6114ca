/*
 * Keeps a set of ELLATECConnection objects in a dictionary keyed by slot number. MaxIDX tracks the
 * highest slot used, and wk, when an array constructor fills it, records each slot's enum entry.
 * Constructors fill the set from enum entries, existing wrappers or plain SqlConnections. Set and
 * Create add single entries afterwards: Set replaces any entry at the slot, while Create throws on
 * a taken one. CheckCollection tests the stored entries, and WellKnownConnectionsCheck tests fresh
 * connections for the enum values; both open and close connections and log through the shared log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace IxveVel
{
    public class ELLATECConnections
    {

        // =============== Private Variables =========================================
        private CLog _defaultSplLog;
        /// <summary>
        /// Defaults used only by the three Create methods. Only the constructor whose first
        /// parameter is applicationName sets them; the others leave an empty name, read-write
        /// intent and no eager open.
        /// </summary>
        private string _DefaultAppname;
        private bool _DefaultReadOnly;
        private bool _DefaultDoOpen;
        /// <summary>
        /// Highest slot assigned so far, -1 when empty. Removals never lower it, so Create with a
        /// negative slot never fills a gap below it.
        /// </summary>
        private int MaxIDX;

        // Global
        // Dictionary
        public Dictionary<int, ELLATECConnection> ConnectionsCollection;

        // =============== Operator =========================================
        private ELLATECConnection[] _connections;
        /// <summary>
        /// Copies the values into an array that is reused while the count stays the same, so every
        /// caller gets the same array and each read overwrites it. The order follows the
        /// dictionary's enumeration, not the slot numbers.
        /// </summary>
        [Obsolete("Use ConnectionsCollection")]
        public ELLATECConnection[] Connections
        {
            get
            {
                var _len = ConnectionsCollection.Count;
                if (_connections == null || _connections.Length != _len)
                    _connections = new ELLATECConnection[_len];
                ConnectionsCollection.Values.CopyTo(_connections,0);
                return _connections;
            }
        }

        /// <summary>
        /// Enum entry per position, filled by the array constructors. It is null after Clear and
        /// after the other constructors, and Set, Create and the indexer leave it unchanged.
        /// </summary>
        public eWellKnownConnections[] wk;

        /// <summary>
        /// Reading a slot with no entry throws KeyNotFoundException; writing adds or replaces the
        /// entry and raises MaxIDX if needed.
        /// </summary>
        public ELLATECConnection this[int i]
        {
            get
            {
                return ConnectionsCollection[i];
            }
            set
            {
                ConnectionsCollection[i] = value;
                if (i > MaxIDX)
                    MaxIDX = i;
            }
        }

        public int Length
        {
            get
            {
                return ConnectionsCollection.Count;
            }
        }

        /// <summary>
        /// Drops the entries without closing or disposing them and resets MaxIDX, so Create with a
        /// negative slot starts again at 0 (-1 + 1).
        /// </summary>
        public void Clear()
        {
            ConnectionsCollection.Clear();
            MaxIDX = -1;
            wk = null;
        }
        /// <summary>
        /// Calls Close without force, so entries created with DoOpen true stay open.
        /// </summary>
        public void CloseAll()
        {
            foreach (var item in ConnectionsCollection)
            {
                item.Value.Close();
            }
        }

        // =============== Constructors =======================================

        public ELLATECConnections(int number = 1, CLog spl = null)
        {
            MaxIDX = -1;
            wk = null;
            _defaultSplLog = spl;
            // number only sizes the dictionary; the set starts empty.
            ConnectionsCollection = new Dictionary<int, ELLATECConnection>(number);
            _DefaultAppname = string.Empty;
            _DefaultReadOnly = false;
            _DefaultDoOpen = false;
        }

        // Set dan Popule
        public ELLATECConnection Set(int ix, eWellKnownConnections wek)
        {
            // Uses no application name, read-write intent and no eager open, ignoring the Create
            // defaults, and replaces any entry already at ix.
            var c = new ELLATECConnection(wek,null,false,false,_defaultSplLog);
            if (c != null)
                ConnectionsCollection[ix] = c;
            if (ix > MaxIDX)
                MaxIDX = ix;
            return c;
        }
        public ELLATECConnection Set(int ix, SqlConnection sc)
        {
            // Wraps sc by reference, so disposing the entry also disposes the caller's connection.
            var c = new ELLATECConnection(sc, null, false, false, _defaultSplLog);
            if (c != null)
                ConnectionsCollection[ix] = c;
            if (ix > MaxIDX)
                MaxIDX = ix;
            return c;
        }
        public ELLATECConnections(eWellKnownConnections wek, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null) : this(1, spl)
        {

            // Puts one connection at slot 0 and leaves wk null.
            ELLATECConnection c = new ELLATECConnection(wek, applicationName, readOnly, DoOpen, spl);
            ConnectionsCollection[0] = c;
            MaxIDX = 0;

        }

        /// <summary>
        /// wek.Length is read for the base call before the null check, so a null array throws
        /// there. Entries for none or other leave gaps at their index, while wk keeps every
        /// position.
        /// </summary>
        public ELLATECConnections(eWellKnownConnections[] wek, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null) : this(wek.Length, spl)
        {
            // Example: {sap, none, ies} gives entries at slots 0 and 2, a wk of length 3 and
            // MaxIDX 2.
            if (wek != null  && wek.Length > 0)
            {
                wk = new eWellKnownConnections[wek.Length];
                for (int u = 0; u < wek.Length; u++)
                {
                    if (wek[u] != eWellKnownConnections.none && wek[u] != eWellKnownConnections.other)
                        ConnectionsCollection[u] = new ELLATECConnection(wek[u], applicationName, readOnly, DoOpen, spl);
                    else
                        ConnectionsCollection.Remove(u);
                    wk[u] = wek[u];
                }
                MaxIDX = wek.Length - 1;

            }
            else
            {
                ConnectionsCollection.Clear();
                wk = null;
            }
        }


        public ELLATECConnections(string applicationName = null, bool readOnly = false, bool DoOpen = false, CLog spl = null)
            : this(10, spl)
        {
            // These defaults feed the Create methods; the dictionary starts with room for ten
            // entries.
            _DefaultAppname = applicationName;
            _DefaultReadOnly = readOnly;
            _DefaultDoOpen = DoOpen;
        }

        // aanmaken maar dan wel met kennende eigenschappen
        public ELLATECConnection Create(int idx, eWellKnownConnections w)
        {
            // A negative idx appends: with MaxIDX 4 the new entry goes to slot 5. idx is also
            // stored as the entry's RequestedIndex.
            if (idx < 0)
                idx = MaxIDX + 1;
            ELLATECConnection c = new ELLATECConnection(w, _DefaultAppname, _DefaultReadOnly, _DefaultDoOpen, _defaultSplLog,idx);

            // Add throws ArgumentException when the slot is taken, before MaxIDX changes, but by
            // then the connection is already built and, with the DoOpen default, already open.
            ConnectionsCollection.Add(idx, c);
            if (idx > MaxIDX)
                MaxIDX = idx;
            return c;
        }

        public ELLATECConnection Create(int idx, string ConnectionString)
        {
            if (idx < 0)
                idx = MaxIDX + 1;

            // The string is used as given apart from that constructor's timeout adjustment, and no
            // message log is attached.
            var c = new ELLATECConnection(ConnectionString, _DefaultAppname, _DefaultReadOnly, _DefaultDoOpen, _defaultSplLog,false, idx);

            ConnectionsCollection.Add(idx, c);
            if (idx > MaxIDX)
                MaxIDX = idx;
            return c;
        }

    

        public ELLATECConnection Create(int idx, string server, string database)
        {
            if (idx < 0)
                idx = MaxIDX + 1;

            var c = new ELLATECConnection(server,database, _DefaultAppname, _DefaultReadOnly, _DefaultDoOpen, _defaultSplLog, false, idx);

            ConnectionsCollection.Add(idx, c);
            if (idx > MaxIDX)
                MaxIDX = idx;
            return c;
        }

        /// <summary>
        /// isReachable is reset to true before each Open, so every entry is tried again. A failed
        /// Open fails the check: it is logged and isReachable is set to false.
        /// </summary>
        public bool CheckCollection()
        {
            bool success = true;
            string s = null;
            foreach (var item in ConnectionsCollection)
            {
                try
                {
                    _defaultSplLog?.KvClear(true);
                    // An entry without a SqlConnection throws here on the DataSource read, and the
                    // catch counts it as a failure.
                    s = "Checking connection" + item.Value.Connection.DataSource;
                    _defaultSplLog?.KvAdd(CLog.skeys.sqlConnection, item.Value.Connection);
                    item.Value.isReachable = true;
                    if (!item.Value.Open())
                        throw new DataException("Open failed");
                    // Close here leaves entries built with DoOpen true open after the check.
                    item.Value.Close();
                    _defaultSplLog?.WriteSplunkLog("ELLATECConnections.CheckCollection", s);
                }
                catch (Exception ex)
                {
                    item.Value.isReachable = false;
                    _defaultSplLog?.WriteException("ELLATECConnections.CheckCollection", s,ex);
                    success = false;
                }
            }
            return success;
        }
        public ELLATECConnections(ELLATECConnection[] dst, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null) : this(dst.Length, spl)
        {

            if (dst!=null && dst.Length > 0)
            {
                int DstLen = dst.Length;

                // Entries are stored by reference at slots 0 to length minus 1, and wk copies each
                // one's WellKnownConnection.
                wk = new eWellKnownConnections[DstLen];

                for (int u = 0; u < DstLen; u++)
                {
                    ConnectionsCollection[u] = dst[u];
                    wk[u] = dst[u].WellKnownConnection;
                }
                MaxIDX = DstLen - 1;
            }
            else
            {
                ConnectionsCollection.Clear();
                wk = null;
            }

        }
        /// <summary>
        /// Wraps the single connection in a one-element array and reuses the array constructor, so
        /// it lands at slot 0.
        /// </summary>
        public ELLATECConnections(ELLATECConnection dst, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null) : this(new ELLATECConnection[] { dst } , applicationName, readOnly, DoOpen, spl)
        {

        }

        public ELLATECConnections(SqlConnection[] dst, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null) : this(dst.Length, spl)
        {

            if (dst != null && dst.Length > 0)
            {
                int DstLen = dst.Length;
                if (wk == null || wk.Length != DstLen)
                    wk = new eWellKnownConnections[DstLen];
                if (ConnectionsCollection == null)
                    ConnectionsCollection = new Dictionary<int, ELLATECConnection>(DstLen);
                // Each SqlConnection gets a wrapper with no log, no eager open and no message log,
                // and wk marks every slot as other.
                for (int u = 0; u < DstLen; u++)
                {
                    ConnectionsCollection[u] = new ELLATECConnection(dst[u]);
                    wk[u] = eWellKnownConnections.other;
                }
                MaxIDX = DstLen - 1;
            }
            else
            {
                ConnectionsCollection.Clear();
                wk = null;
            }

        }

        /// <summary>
        /// For every enum value except none, builds a fresh read-only connection named test and
        /// tries to open and close it. Results appear only in the log; nothing is returned, and the
        /// collection is left unchanged.
        /// </summary>
        public void WellKnownConnectionsCheck()
        {
            foreach (var item in (eWellKnownConnections[])Enum.GetValues(typeof(eWellKnownConnections)))
            {
                if (item != eWellKnownConnections.none) {
                    var c = new ELLATECConnection(item, "test", true, false, _defaultSplLog);
                    try
                    {
                        _defaultSplLog?.KvClear(true);
                        _defaultSplLog?.KvAdd(CLog.skeys.sqlConnection, c.Connection);
                        c.Open();
                        c.Close();
                    }
                    catch (Exception ex)
                    {
                        _defaultSplLog?.WriteException("WellKnownConnectionsCheck", null, ex);
                    }
                }
            }
        }
    }
}
