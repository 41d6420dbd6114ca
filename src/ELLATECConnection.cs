/*
 * Wraps one SqlConnection together with an optional CLog, a reachability flag and the last seen
 * connection state, and builds integrated-security connection strings for a fixed set of
 * enum-named databases. Each constructor fills Connection from one of four sources: an enum entry
 * resolved through GetConnectionString, a server and database pair, a raw connection string, or an
 * existing SqlConnection. When DoOpen is set, the constructor opens the connection at once and
 * then records prevConnectionState. Open and Close are both governed by flags: Open makes no
 * attempt while isReachable is false, and Close leaves a connection alone when doOpen is true
 * unless forced. Dispose closes and releases the SqlConnection, and any later Dispose call does
 * nothing.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Threading;
using static IxveVel.CLog;

namespace IxveVel
{
    public class ELLATECConnection : IDisposable
    {
        private const string classname = "ELLATECConnection";
        /// <summary>
        /// Shared as DataSource by the app2app and MDToegangL4 cases.
        /// </summary>
        public const string serverApp2App = "sqlprdapp2appintegration.corp.example"; 
        /// <summary>
        /// Shared by the three L3 cases, which then also resolve it through aliasMDL3.
        /// </summary>
        public const string serverMDL3 = "sqlprdl3masterdata.corp.example"; 
        public const string aliasMDL3 = "MDL3"; 
        /// <summary>
        /// Optional log; every use in this class goes through a null-conditional call or a null
        /// check, so a null log simply silences logging.
        /// </summary>
        public CLog splog = null;
        /// <summary>
        /// Copied from the constructor's DoOpen flag; while true, Close does nothing unless force
        /// is passed, so the connection stays open until Close(true) or Dispose.
        /// </summary>
        public bool doOpen;
        public SqlConnection Connection;
        public eWellKnownConnections WellKnownConnection;
        /// <summary>
        /// Reads straight through to Connection, so it throws NullReferenceException for an object
        /// built with eWellKnownConnections.none, which leaves Connection null.
        /// </summary>
        public ConnectionState State => Connection.State;
        /// <summary>
        /// Snapshot of Connection.State, taken at construction and at the start of each Open; Close
        /// sets it to Closed after any attempt, even a failed one, so it can differ from State.
        /// </summary>
        public ConnectionState prevConnectionState;
        private bool _disposed = false;
        /// <summary>
        /// Gate for Open. Constructors set it to true. Open sets it to false when opening fails
        /// with one of the listed SqlException numbers or with any non-SQL exception. Once it is
        /// false, Open makes no attempt until something sets it to true again, as CheckCollection
        /// does.
        /// </summary>
        public bool isReachable = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, this closes an open connection before disposing it and then clears
        /// Connection; the _disposed flag makes a second call return at once. A SqlConnection
        /// handed in by the caller is disposed here too.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Dispose managed resources if any
                if (Connection != null)
                {
                    if (Connection.State == ConnectionState.Open)
                        Connection.Close();
                    Connection.Dispose();
                    // With the field null, a later Open takes the not-reachable branch instead of
                    // touching a disposed object.
                    Connection = null;
                }
            }

            _disposed = true;
        }



        /// <summary>
        /// Builds an integrated-security connection string for src, tagged with this machine's
        /// name. It uses ReadOnly or ReadWrite intent, the given connect timeout in seconds, and
        /// three reconnect retries fifteen seconds apart. Each enum case fixes DataSource and
        /// InitialCatalog; a value without a case leaves DataSource empty, and the method returns
        /// null. Example: (sap, "Rep", true) gives ReadOnly intent, ApplicationName Rep and catalog
        /// sap, with no alias lookup.
        /// </summary>
        public static string GetConnectionString(eWellKnownConnections src, string applicationName = null, bool readOnly = false, int connectTO = 30, string alias=null)
        {
            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder
            {
                IntegratedSecurity = true,
                WorkstationID = Environment.MachineName,
                ApplicationIntent = (readOnly) ? ApplicationIntent.ReadOnly : ApplicationIntent.ReadWrite,
                ConnectTimeout = connectTO,
                ConnectRetryCount = 3,
                ConnectRetryInterval = 15
            };
            // A null or empty name leaves the builder's default application name in place.
            if (!String.IsNullOrEmpty(applicationName))
                stringBuilder.ApplicationName = applicationName;
            switch (src)
            {
                case eWellKnownConnections.idpbw:
                    stringBuilder.DataSource = "idpbw.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "idpbw";
                    break;
                case eWellKnownConnections.sap:
                    stringBuilder.DataSource = "sap.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "sap";
                    break;
                case eWellKnownConnections.as400:
                    stringBuilder.DataSource = "as400.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "as400";
                    break;
                case eWellKnownConnections.hrm3:
                    stringBuilder.DataSource = "hrm3db";
                    stringBuilder.InitialCatalog = "hr";
                    break;
                case eWellKnownConnections.rebus:
                    stringBuilder.DataSource = "hrm3db";
                    stringBuilder.InitialCatalog = "rebus";
                    break;
                case eWellKnownConnections.classif:
                    stringBuilder.DataSource = "hrm3db";
                    stringBuilder.InitialCatalog = "Classif";
                    break;
                case eWellKnownConnections.hrmold:
                    stringBuilder.DataSource = "idpbw.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "hr";
                    break;
                case eWellKnownConnections.ies:
                    stringBuilder.DataSource = "ies.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "ies";
                    break;
                case eWellKnownConnections.calnelor:
                    stringBuilder.DataSource = "central.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "calnelor";
                    break;
                case eWellKnownConnections.infoplan:
                    stringBuilder.DataSource = "infoplan.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "infoplan";
                    break;
                case eWellKnownConnections.cherwell:
                    stringBuilder.DataSource = "sqlprdcherwell.corp.example";
                    stringBuilder.InitialCatalog = "cherwell";
                    break;
                case eWellKnownConnections.crm:
                    stringBuilder.DataSource = "sqlprdcrm.corp.example";
                    stringBuilder.InitialCatalog = "CALNELOR_MSCRM";
                    break;
                case eWellKnownConnections.physicalassets:
                    stringBuilder.DataSource = "sqlprdPhysicalAssets.corp.example";
                    stringBuilder.InitialCatalog = "PhysicalAssets";
                    break;
                case eWellKnownConnections.lansweeper:
                    stringBuilder.DataSource = "sqlprdlansweeperdb.corp.example";
                    stringBuilder.InitialCatalog = "lansweeperdb";
                    break;
                case eWellKnownConnections.pt_calnelor:
                    stringBuilder.DataSource = "sqlprdprotime.corp.example";
                    stringBuilder.InitialCatalog = "pt_calnelor";
                    break;
                case eWellKnownConnections.verimet:
                    stringBuilder.DataSource = "verimetdb";
                    stringBuilder.InitialCatalog = "hph_verimet";
                    break;
                case eWellKnownConnections.hph_bubbler:
                    stringBuilder.DataSource = "toestellendb";
                    stringBuilder.InitialCatalog = "HPH_DosisBubbler";
                    break;
                case eWellKnownConnections.toestellen:
                    stringBuilder.DataSource = "toestellendb";
                    stringBuilder.InitialCatalog = "HPH_Toestellen";
                    break;
                case eWellKnownConnections.edos:
                    stringBuilder.DataSource = "eDos";
                    stringBuilder.InitialCatalog = "eDos";
                    break;
                case eWellKnownConnections.edoslocal:
                    stringBuilder.DataSource = "eDosLocal";
                    stringBuilder.InitialCatalog = "eDosLocal";
                    break;
                case eWellKnownConnections.sckcenmasterdata:
                    stringBuilder.DataSource = "masterdata.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "sckcenmasterdata";
                    break;
                case eWellKnownConnections.sckcenmasterdatal3:
                    // These L3 targets force the alias, overriding any alias the caller passed, so
                    // SQLHelper.GetSqlServerInstance always decides the final server name.
                    stringBuilder.DataSource = serverMDL3;
                    alias = aliasMDL3;
                    stringBuilder.InitialCatalog = "CalneLorMasterData";
                    break;
                case eWellKnownConnections.app2app:
                    stringBuilder.DataSource = serverApp2App;
                    stringBuilder.InitialCatalog = "App2AppIntegration";
                    break;
                case eWellKnownConnections.MDToegangL4:
                    stringBuilder.DataSource = serverApp2App;
                    stringBuilder.InitialCatalog = "CalneLorMasterDataToegang";
                    break;
                case eWellKnownConnections.vacancy:
                    stringBuilder.DataSource = "vacancy.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "Vacancy";
                    break;
                case eWellKnownConnections.hscommon:
                    // Here the server name itself comes from SQLHelper.GetSqlServerInstance; an
                    // alias passed by the caller is still applied on top of it at the end.
                    stringBuilder.DataSource = SQLHelper.GetSqlServerInstance("HSCOMMONDB", "IDPBWDB", null);
                    stringBuilder.InitialCatalog = "HSCommon";
                    break;
                case eWellKnownConnections.app2appL3:
                    stringBuilder.DataSource = serverMDL3;
                    alias = aliasMDL3;
                    stringBuilder.InitialCatalog = "App2AppIntegrationL3";
                    break;
                case eWellKnownConnections.MDToegangL3:
                    stringBuilder.DataSource = serverMDL3;
                    alias = aliasMDL3;
                    stringBuilder.InitialCatalog = "CalneLorMasterDataToegang";
                    break;
                case eWellKnownConnections.hph_vrijgave:
                    stringBuilder.DataSource = "hph_vrijgave.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "hph_vrijgave";
                    break;
                case eWellKnownConnections.phoneBook:
                    stringBuilder.DataSource = "phonebook.sqlprd.corp.example";
                    stringBuilder.InitialCatalog = "Phonebook";
                    break;
                // Enum values with no case, such as none, end here and make the method return
                // null.
                default:
                    stringBuilder.DataSource = string.Empty;
                    break;
            }
            if (String.IsNullOrEmpty(stringBuilder.DataSource))
                return null;
            // This runs after the switch so that the alias forced by the L3 cases is applied as
            // well; the DataSource chosen above goes in as the second argument.
            if (!String.IsNullOrEmpty(alias))
                stringBuilder.DataSource = SQLHelper.GetSqlServerInstance(alias, stringBuilder.DataSource);

            return stringBuilder.ConnectionString;
        }

        /// <summary>
        /// Returns an unopened SqlConnection that is not wrapped, logged or tracked; no alias is
        /// passed, so only the L3 cases and hscommon go through SQLHelper.
        /// </summary>
        public static SqlConnection GetSqlConnection(eWellKnownConnections wellKnowConnection, string applicationName = null, bool readOnly = false, int connectTO = 30)
        {
            return new SqlConnection(GetConnectionString(wellKnowConnection, applicationName, readOnly, connectTO));
        }

        // Nieuwe LSCoLSCon object
        public int RequestedIndex = -1; // nodig als idx = -1, dan moeten wij de index blijven kennen.
        /// <summary>
        /// Builds the connection for an enum entry. For none it stops after setting the flags,
        /// leaving Connection null and RequestedIndex at -1. Otherwise it opens at once when DoOpen
        /// is set and records the state. It attaches the log's InfoMessage handler whenever a log
        /// is present, whereas the other constructors also need AddMessageLog. rqIndex holds the
        /// slot that ELLATECConnections.Create chose.
        /// </summary>
        public ELLATECConnection(eWellKnownConnections src, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null, int rqIndex = -1,
            int connectTO = 30, string alias = null)
        {
            if (splog == null)
                splog = spl;
            WellKnownConnection = src;
            doOpen = DoOpen;
            isReachable = true;
            if (src == eWellKnownConnections.none)
                return;

            Connection = new SqlConnection(GetConnectionString(src, applicationName, readOnly, connectTO, alias));
            // Open runs before prevConnectionState is read, so the snapshot shows whether the
            // eager open worked.
            if (doOpen)
                Open();
            prevConnectionState = Connection.State;
            if (splog != null)
                this.ConnectInfoMessageLog();
            RequestedIndex = rqIndex;
        }

        /// <summary>
        /// Builds the connection from a server and database name with the same builder settings as
        /// GetConnectionString, but with no alias lookup and with WellKnownConnection set to other.
        /// </summary>
        public ELLATECConnection(string Server, string Database, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null, bool AddMessageLog = false, int rqIndex = -1, int connectTO = 30)
        {
            if (splog == null)
                splog = spl;
            WellKnownConnection = eWellKnownConnections.other;
            doOpen = DoOpen;
            isReachable = true;

            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder
            {
                DataSource = Server,
                InitialCatalog = Database,
                IntegratedSecurity = true,
                ApplicationIntent = (readOnly) ? ApplicationIntent.ReadOnly : ApplicationIntent.ReadWrite,
                WorkstationID = Environment.MachineName,
                ConnectTimeout = connectTO,
                ConnectRetryCount = 3,
                ConnectRetryInterval = 15

            };
            if (!String.IsNullOrEmpty(applicationName))
                stringBuilder.ApplicationName = applicationName;
            Connection = new SqlConnection(stringBuilder.ConnectionString);

            if (doOpen)
                Open();
            prevConnectionState = Connection.State;
            // met SQL kunnen wij niet altijd een log meegeven
            if (AddMessageLog && splog != null)
                this.ConnectInfoMessageLog();
            RequestedIndex = rqIndex;
        }
        /// <summary>
        /// Takes a ready connection string and only adjusts its connect timeout. When the string's
        /// timeout differs from connectTO, the timeout is replaced and three retries fifteen
        /// seconds apart are set; otherwise the string is used unchanged, keeping its own retry
        /// settings. Example: a string with Connect Timeout=15 and the default connectTO of 30 is
        /// rewritten to 30 seconds with retries 3 and 15.
        /// </summary>
        public ELLATECConnection(string ConnectionString, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null, bool AddMessageLog = false, int rqIndex = -1, int connectTO = 30)
        {
            if (splog == null)
                splog = spl;
            WellKnownConnection = eWellKnownConnections.other;
            isReachable = true;

            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder(ConnectionString);

            if (stringBuilder.ConnectTimeout != connectTO)
            {
                stringBuilder.ConnectTimeout = connectTO;
                stringBuilder.ConnectRetryCount = 3;
                stringBuilder.ConnectRetryInterval = 15;
                ConnectionString = stringBuilder.ConnectionString;
            }

            doOpen = DoOpen;
            Connection = new SqlConnection(ConnectionString);

            if (doOpen)
                Open();
            prevConnectionState = Connection.State;
            // met SQL kunnen wij niet altijd een log meegeven
            if (AddMessageLog && splog != null)
                this.ConnectInfoMessageLog();
            RequestedIndex = rqIndex;
        }

        /// <summary>
        /// Wraps a SqlConnection the caller already holds, by reference, so Dispose on this object
        /// also closes and disposes that connection. A null sqlConnection throws when its State is
        /// read after the optional Open.
        /// </summary>
        public ELLATECConnection(SqlConnection sqlConnection, string applicationName = null, bool readOnly = false,
            bool DoOpen = false, CLog spl = null,bool AddMessageLog = false, int rqIndex = -1)
        {
            if (splog == null)
                splog = spl;
            WellKnownConnection = eWellKnownConnections.other;
            doOpen = DoOpen;
            isReachable = true;
            Connection = sqlConnection;
            if (doOpen)
                Open();
            prevConnectionState = sqlConnection.State;
            // met SQL kunnen wij niet altijd een log meegeven
            if (AddMessageLog && splog != null)
                this.ConnectInfoMessageLog();
            RequestedIndex = rqIndex;
        }

        // ============ Functions ==================================================================
        public bool Open()
        {
            // Open returns true only when Connection ends up in the Open state. step names the
            // stage reported with each exception: Open 1 for the first try and 2 for the retry.
            string step = "1";
            bool success=false;
            // A null Connection, which both a none entry and a disposed object have, or a cleared
            // isReachable flag skips every attempt and only logs an error.
            if (Connection!=null && isReachable)
            {
                splog?.KvClear(true);
                splog?.KvAdd(Connection);
                prevConnectionState =  Connection.State;

                // all is Ok
                if (prevConnectionState == ConnectionState.Open)
                {
                    success = true;
                    return true;
                }
                //
                switch (Connection.State)
                {
                    // Only a Closed connection is opened. Other states, such as Connecting or
                    // Broken, fall to default with no attempt, and the return value then reflects
                    // whatever State is.
                    case ConnectionState.Closed:
                        {
                            try
                            {
                                step = "Open 1";
                                Connection.Open();
                                success = true;
                                isReachable = true;
                            }
                            catch (SqlException e)
                            {
                                // SQL errors with other numbers are logged but leave isReachable
                                // true, so a later Open will try again.
                                if (e.Number == 0 || // catch a connection that could not be made (managed SNI)
                                    e.Number == -1 || // catch a connection not open
                                    e.Number == 2 || //catch a timeout expired
                                    e.Number == 53 || //catch sql server instance bestaat niet instance not found
                                    e.Number == 258) // catch a connection taking too long to open
                                    isReachable = false;

                                splog?.WriteException(classname + " Open", step, e);
                            }
                            catch (Exception e)
                            {
                                splog?.WriteException(classname + " Open", step, e);
                                isReachable = false;
                                success = false;
                            }

                            // The retry runs after either catch, even when the first failure has
                            // already cleared isReachable.
                            if (!success)
                            {
                                step = "2";
                                // soms probeert hij het te snel opnieuw...
                                // eventueel nog eens proberen na 500ms.
                                Thread.Sleep(500);
                                // The pool answers with the first try's error for a while;
                                // clearing it lets the second try reach the server.
                                SqlConnection.ClearPool(Connection);
                                try
                                {
                                    // State is checked again because SqlConnection.Open throws on
                                    // a connection that is already open.
                                    if (Connection.State != System.Data.ConnectionState.Open)
                                        Connection.Open();
                                    success = true;
                                    isReachable = true;
                                }
                                catch (SqlException ex)
                                {
                                    // Unlike the first try, error 258 here leaves isReachable as
                                    // it is.
                                    if (ex.Number == 0 || // catch a connection that could not be made (managed SNI)
                                        ex.Number == -1 || // catch a connection not open
                                        ex.Number == 2 || //catch a timeout expired
                                        ex.Number == 53) //catch sql server instance bestaat niet instance not found
                                        isReachable = false;
                                    splog?.WriteException(classname + " Open", step, ex);
                                }
                                catch (Exception ex)
                                {
                                    isReachable = false;
                                    splog?.WriteException(classname + " Open", step, ex);
                                }
                            }
                            // The success log is written only after an actual open in this branch;
                            // the early return for an already Open connection writes none.
                            step = null;
                            if (success)
                                splog?.WriteSplunkLog(classname + " Open");
                        }
                        break;
                    // all other cases
                    default:
                        break;
                }
            }
            else // cannot open this connection
            {
                isReachable = false;
                splog?.WriteSplunkLog(classname + " Open",null,iseverity.err,"Null or not reachable connection");
            }

            // The result is read from State rather than from success, so a connection found Open
            // on any path counts.
            return Connection != null && Connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Closes only when the connection is Open and either doOpen is false or force is set;
        /// otherwise it returns false without touching it. Example: a connection built with DoOpen
        /// true stays open through Close() and closes on Close(true).
        /// </summary>
        public bool Close(bool force = false)
        {
            bool success = false;
            if (Connection != null && Connection.State == ConnectionState.Open && (doOpen == false || force))
            {
                splog?.KvClear(true);
                splog?.KvAdd(Connection);
                try
                {
                    Connection.Close();
                    success = true;
                }
                catch (SqlException e)
                {
                    splog?.WriteException("Close", "1", e);
                }
                catch (Exception e)
                {
                    splog?.WriteException("Close", "1", e);
                }
                // Set to Closed even when Close threw.
                prevConnectionState = ConnectionState.Closed;
                if (success)
                    splog?.WriteSplunkLog("Close");
            }
            return success;
        }

    }
}
