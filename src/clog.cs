/*
 * Writes structured log lines, one per event, to a text file. Each line holds a UTC timestamp, a
 * severity, and quoted name="value" pairs collected beforehand in an instance list. OpenSplunkLog,
 * also run by the constructor that takes a process name, does the following: it picks the first
 * existing folder from a fixed list, opens an append-mode writer named after the process and the
 * UTC time, writes a Start line carrying machine, user and version keys, and then empties the key
 * list. Callers add keys with the KvAdd overloads, which append, or with KvSet, which replaces. A
 * key added without the persistent flag is dropped once a WriteSplunkLog call writes a line or
 * filters it out by severity. The writer is a static field, so every CLog instance in a process
 * shares one file, while keys, severity and module name stay per instance.
 */
using System;
using System.Net.NetworkInformation;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
namespace IxveVel
{
    /// <summary>
    /// Disposing releases only the static writer, which is shared by every instance. Disposing any
    /// one instance therefore ends file output for all of them until OpenSplunkLog runs again.
    /// </summary>
    public class CLog : IDisposable
    {
        /// <summary>
        /// Lower-case placeholder used by KvSet and KvAddOption for null values. The KvAdd
        /// overloads use strNull ("Null") instead, so the same missing value can appear as either
        /// spelling depending on which method added it.
        /// </summary>
        private const string nullstr = "null";
        /// <summary>
        /// In this custom DateTime format, T, the dashes and +0000 are emitted as literal
        /// characters. Callers format UTC values with it, so the fixed +0000 suffix matches the
        /// value. The result is the date, T, hours:minutes:seconds with three millisecond digits,
        /// then +0000.
        /// </summary>
        private const string sTimeFormat = "yyyy-MM-ddTHH:mm:ss.fff+0000";
        public const string created = "2021-10-07";
        /// <summary>
        /// Written under the version key on every Start line, so each log file records which build
        /// of this class produced it.
        /// </summary>
        public const string version = "4.4.5 2026-03-11";

        /// <summary>
        /// Used as the module name of the first line written after a file is opened; nClose below
        /// is the module name of the last line before a file is closed.
        /// </summary>
        private const string nStart = "Start";
        private const string nClose = "Close";
        private const string strNull = "Null";

        /// <summary>
        /// Severity filter used by WriteSplunkLog. A line is written only when its numeric severity
        /// is less than or equal to this value. With the default info (6), a warning (4) is written
        /// and a debug (7) line is dropped.
        /// </summary>
        public CLog.iseverity MaxLevel = CLog.iseverity.info;

        private bool disposed = false;
        /// <summary>
        /// Keys are kept in insertion order and written in that order. The list may hold the same
        /// key several times: KvAdd appends, while KvSet and KvClear(skeys) remove earlier entries
        /// of a key.
        /// </summary>
        private List<KeyValuePair<skeys, cKeyValue>> KeyValues;
        /// <summary>
        /// Opens no file. Until OpenSplunkLog succeeds, splunkLog stays null and WriteSplunkLog
        /// writes nothing. Because splunkLog is static, the Dispose call here also closes any
        /// writer another instance had open.
        /// </summary>
        public CLog()
        {
            LogOpened = DateTime.MinValue;
            splunkSeverity = CLog.iseverity.info;
            splunkError = string.Empty;
            logGuid = Guid.Empty;
            KeyValues = new List<KeyValuePair<skeys, cKeyValue>>();
            CurrentMachine= Environment.MachineName;
            CurrentUser= Environment.UserName;
            splunkLog?.Dispose();
            splunkLog = null;
            LogToDiagnostics = false;
            _Stopwatch = new Stopwatch();
            _StopWatchName = null;
        }
        /// <summary>
        /// The caller attributes record where this logger was constructed. With AddCallingInfo true
        /// (the default here, unlike OpenSplunkLog), those values become keys on the Start line.
        /// </summary>
        public CLog(string procname,bool DiagnosticInfo=false, bool hourlyLog=false, bool AddCallingInfo = true,
            [CallerMemberName] string CallerMemberName = "", [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0) :this()
        {
            OpenSplunkLog(procname, true, DiagnosticInfo, hourlyLog,AddCallingInfo, CallerMemberName, sourceFilePath, sourceLineNumber);
        }

         /// <summary>
         /// Standard dispose pattern; SuppressFinalize is harmless here because the class declares
         /// no finalizer.
         /// </summary>
         public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Setting splunkLog to null makes later
        /// WriteSplunkLog calls skip output instead of writing to a closed stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed) 
            {
                if (disposing && splunkLog != null)
                {
                    splunkLog.Dispose();
                    splunkLog = null;
                }
                disposed = true;
            }
        }
        #region generic logging
        // these are example values
        // labels can be overruled by the specific log type enumeration (TSemployee)
        private Dictionary<skeys, string> ValueFormatStrings = new Dictionary<skeys, string>
                {
                    { skeys.StopWatch, "{0} ms" }
                };
        // these are example values
        // labels can be overruled by the specific log type enumeration (TSemployee)
        private Dictionary<skeys, string> LabelStrings = new Dictionary<skeys, string>
                {
                    { skeys.Custom01, "Custom01" }
                };


        /// <summary>
        /// The stored composite format is applied by the int, long and DateTime KvAdd overloads,
        /// with the value as {0}. For example, the default entry turns a StopWatch value of 250
        /// into "250 ms". Only entries added after the change use the new format.
        /// </summary>
        public void SetFormatString(skeys key, string format)
        {
            if (ValueFormatStrings.ContainsKey(key))
            {
                ValueFormatStrings[key] = format;
            }
            else
            {
                ValueFormatStrings.Add(key, format);
            }
        }
        /// <summary>
        /// The stored label replaces the enum name as the field name in written lines. It takes
        /// precedence over any label held by the individual cKeyValue entry.
        /// </summary>
        public void SetLabelString(skeys key, string label)
        {
            if (LabelStrings.ContainsKey(key))
            {
                LabelStrings[key] = label;
            }
            else
            {
                LabelStrings.Add(key, label);
            }
        }

        /// <summary>
        /// Uses UtcNow, so the fixed +0000 suffix in sTimeFormat matches the value it is appended
        /// to.
        /// </summary>
        private static string getTimestamp()
        {
            return DateTime.UtcNow.ToString(CLog.sTimeFormat);
        }

        /// <summary>
        /// Unlike the log lines, this uses local time without seconds. MainModName is filled only
        /// when the log was opened with DiagnosticInfo, so Program may be empty.
        /// </summary>
        public string GetStartInfoString()
        {
            return $"Process:Start,tm={DateTime.Now:yyyy-MM-ddTHH:mm},Program={MainModName},Computer={Environment.MachineName},User={Environment.UserName}";
        }

        /// <summary>
        /// A running stopwatch is restarted from zero rather than continued. The name is kept in
        /// _StopWatchName and emitted by KvAddStopWatch. The next WriteSplunkLog call stops the
        /// watch, logs its elapsed time and resets it, so timing a further step needs another
        /// StartTimer call.
        /// </summary>
        public void StartTimer(string StopWatchName = null)
        {
            _StopWatchName = StopWatchName;
            if (_Stopwatch == null)
            {
                _Stopwatch = new Stopwatch();
            }
            if (_Stopwatch.IsRunning)
            {
                _Stopwatch.Restart();
            }
            else
            {
                _Stopwatch.Start();
            }
        }

        #endregion

        #region Diagnostcs Logging specifics (Splunk)

        // Maximaal levels

        // Emerg = 0, Kritiek
        // Alert = 1, Alert
        // Crit = 2,                    //Kritiek
        // Err = 3,                    // Fouten
        // Warning = 4,                // Waarschuwingen
        // Notice = 5,                // Aandachtspunten
        // Info = 6                    // Informatief
        // Debug = 7                   // Debugging
         
        private static StreamWriter splunkLog = null;
        /// <summary>
        /// Searched in this order by NewLogFile; the first directory that exists is used. If none
        /// exists, the user's temporary folder is used.
        /// </summary>
        private static readonly string[] logFolders = {"e:\\splunk","c:\\logs","d:\\splunk","c:\\splunk","C:\\temp\\Splunk","c:\\temp" };

        /// <summary>
        /// Together with splunkSeverity, this holds the current error state. It is set by the
        /// setErrorException overloads and by open failures, and it is written as the result of the
        /// Start line and by WriteException.
        /// </summary>
        public string splunkError { get; set; }
        public CLog.iseverity splunkSeverity { get; set; }
        public string MainModName { get; set; }
        /// <summary>
        /// Set with MainModName only when OpenSplunkLog runs with DiagnosticInfo. It then becomes
        /// the processWorkingFolder key on Start lines.
        /// </summary>
        public string workingfolder { get; set; }                // process working folder

        public string processName { get; set; }                  // program : 'LSWL_ClientProcessing' ' service name if run as a service'
        public string moduleName { get; set; }
        public string CurrentMachine { get; set; }
        public string CurrentUser { get; set; }
        /// <summary>
        /// A fresh value is taken each time a file is opened successfully. It is written on every
        /// line, so lines from one opening can be grouped. An empty Guid suppresses the guid field.
        /// </summary>
        private Guid logGuid = Guid.Empty;

        /// <summary>
        /// Static, so the last step name is shared by every instance rather than kept per logger.
        /// </summary>
        private static string laststepdata { get; set; }

        private static bool LogToDiagnostics { get; set; }

        /// <summary>
        /// Lower numbers are more severe. WriteSplunkLog compares the integer values against
        /// MaxLevel, and syslog casts arbitrary integers to this type.
        /// </summary>
        public enum iseverity : int
        { emerg = 0, alert = 1, crit = 2, err = 3, warning = 4, notice = 5, info = 6, debug = 7 }


        /// <summary>
        /// CheckFlush compares the date part of this value with today's local date to decide
        /// whether to start a new file.
        /// </summary>
        private DateTime LogOpened = DateTime.MinValue;
        /// <summary>
        /// Set while FlushSplunkLog or CloseSplunkLog is working, so CheckFlush does not start a
        /// second roll-over. OpenSplunkLog sets it back to false.
        /// </summary>
        private bool _flushing = false;
        /// <summary>
        /// Remembered from the last OpenSplunkLog call, so FlushSplunkLog reopens with the same
        /// file-name granularity.
        /// </summary>
        private bool _hourly = false;
        private Stopwatch _Stopwatch;
        private String _StopWatchName;
        /// <summary>
        /// Each member name is written as the field name unless LabelStrings maps it to a label.
        /// Obsolete members are still separate values and so produce separately named fields.
        /// </summary>
        public enum skeys
        {
            /* sql specific parameters */
            sqlFrom , // sql cn
            sqlTo ,// : target database connection
            sqlQuery,
            sqlScalarResult,
            sqlConnection,
            sqlState,
            Error,
            Line,
            /* user specific */
            persID, /* person id */
            name,
            user,
            computerName ,
            version ,
            curDir,
            /* file based */
            inputFile,// : path?
            outputFile,
            processWorkingFolder,
            /* AD section */
            ADPropertyName,// : mobile
            ADPropertyValue ,
            /* sql section */
            recordsAffected ,// : 1 (INSERT)
            resultSets ,// : 0
            email ,
            /* detachinfo */
            ScheduledTaskServer,
            ScheduledTaskName,
            ScheduledTaskState,
            sourceFilePath,  // from
            CallerMemberName,
            sourceLineNumber,
            httpRequest ,
            httpUrl ,
            httpReferer ,
            authType ,
            identityName ,
            remoteHost ,
            DocAID,
            DocAStatus,
            rqZoneID ,
            runUntil ,
            inputFolder ,
            outputFolder ,
            archiveFolder ,
            workingFolder ,   // direct working folder name
            itemCount ,
            thumbPrintEncrypt ,
            thumbPrintSignature ,
            processOptions ,
            inputTime ,            // laatst ingelezen ?
            checkTime ,            // moment van proefrit
            expirationTime ,       // einde expiratietijd
            badgeNumber ,          // nummer van het pasje zoals op het pasje staat
            minRecords ,           // gevraagd aantal records (Top records)
            maxRecords ,           // maximum aantal verwachte records (0..n)
            minrecords ,           // minimum aantal verwachte records (meestal 1 of 0)
            RoundTrip ,            // de reactietijd in msec
            pingStatus ,           // ping status object
            WaitMilliseconds ,     // WIAT milliseconds van een process (intern)
            Retried ,              // 0 : first try, 1 =  second try
            Starts ,               // 0: first try , 1 = second try
            LoopCounter ,
            DocBID,                // sqlDocument B ID
            emailFrom ,           //  sender
            emailTo ,             // recipients
            emailCC ,             // courtesy CC recipients
            emailSubject ,        // subject (filled last maybe)
            DocB2ID,               // secundary sqlDocument B ID
            sqlTableName ,         // tabelnaam service 
            sqlRowNumber ,         // rij : integer
            sqlColumnName ,         // columnnaam
            thumbPrintAuth ,
            VCliqKeyGuid ,
            VCliqKeyTag ,
            VCliqCylinderGuid ,
            VCliqCylinderTag ,
            mailID ,               // ID van mail in database
            Index ,                 // algemene index
            TaskCode,              // snelle beschrijving
            Installation ,         // over welke installatie gaat dit
            CSN , 
            sqlWhere,                   /* sql part */
            /* person properties */
            PersonType,
            pType ,
            PersonID ,
            extPersonID ,
            IcarosInternalID ,
            IcarosID ,
            cpyPersID ,
            EM4102 ,
            SiteCode ,
            SiteCodeID ,
            IcarosPSB ,           // badge persoonlijk/reserve etc gegevens
            IcarosIsReserve ,
            SiteCodeID2 ,
            NextStartTime ,      // van processat
            ActiveTime ,         // hoe lang de formG actief is geweest (sec)
            ProcessID ,          // rekenservice proces id
            ProcessName , 
            MinimalDelay ,       // vertraging in s bij een monitor
            PingFails ,          // aantal faals ping
            PingAvgResponseTime ,    // gemiddelde antwoord ping
            SQLFails ,               // sql gemiste acties
            SQLAvgResponseTime ,     // sql responstijd
            CommandTimeout ,        // sql timeout setting in base message
            [Obsolete("Use TimeOut", false)]
            TimeOUt ,
            TimeOut ,
            Folder ,               // map
            WatchFolder ,          // hoofdmap
            MailFolderID ,          // ID van de maillocatie
            mailAttachment ,        // de bijlagen van een mail (recs)
            [Obsolete("Use emailSubject", false)]
            mailSubject ,           // onderwerp
            [Obsolete("Use emailTo", false)]
            mailTo ,                // ontvanger
            [Obsolete("Use emailFrom", false)]
            mailFrom ,              // afzender
            [Obsolete("Use emailCC", false)]
            mailCC ,                // kopie ontvangers
            mxpAccount ,            // Mailboxes
            Uri,
            PRI ,                   // priority bij outputsyslog
            IcarosType ,            // change percode to icaros
            BadgeReaderID ,          // badgereader naam
            ReaderID ,              // badgereader naam
            ReaderName ,            // badgereader naam
            iEventID ,              // invloed op icaros toegang weigeren etc
            iEventName ,            // invloed op icaros toegang weigeren etc
            samAccountName ,        // aannemelijk domeinnaam AD
            ADGuid ,                // GUID obv samname
            cn ,                    // distinguishedname
            distinguishedName ,
            SMTPHost,               // SMTP e-mail server
            SMTPPort,               // SMTP poort
            SMTPPickupFolder,       // SMTP pickup map
            MailLang ,               // 1:nl 2:fr 4:en
            TableName,
            ColumnName,
            RowCount,
            BageHolderPID,
            BadgeHolderGUID,
            sqlPermission,
            sqlColumnNames,
            sqlColumnValues,
            sqlRowError,
            RecordCount,
            Row,
            Column,
            Option,       // klad : '/prefix2=3'
            IPSource,             // in het slot van de FORM (IP)
            IPDestination,
            IPSourcePort,
            IPDestinationPort,
            IPSourceEndPoint,
            IPDestinationEndPoint,
            IPAddress,
            IPPort,
            CertStoreName ,
            Certificate ,
            TimeStamp,
            ExpiryPeriod,
            BloxID ,                    // BLox 
            StartDate,                  // startdatetime of record
            EndDate,                    // enddatetime of record
            ADGrpID ,                   // ActiveDirectory GroupGUID
            SID ,                       // security identifier
            StopWatch ,                 // stopwatch value, autoclear
            ComPort ,                   // COM port used
            ResultSuccess ,             // idem
            StopWatchName ,
            ElatecDesfireReturn ,       // ElatecWaarde
            ElatecProgramResult ,       // Elatec programResult
            Share ,
            Server ,
            Drive,
            WaitTime,
            Custom01 ,                  // custom entry for specific GRC informaiont
            Custom02 ,
            Custom03 ,
            Custom04 ,
            Custom05 ,
            Custom06 ,
            Custom07 ,
            Custom08 ,
            Custom09 ,
            Custom10 ,
            sqlAliases ,
            sqlDatabase ,
            sqlIntegratedSecurity ,
            RequestType ,
            RequestID ,
            DialogHandle ,
            XSD ,               // reference to ISV-Base XSD
            Trie ,              // aantal pogingen van een API call
            maxTries,
            InlightID ,           // ELLATEC-PersID - dit komt retour vanuit Iceaage
            InlightOut ,          // Verloopdatum
            InlightPeriod ,       // Verlooptermijn
            QRMethodology ,       // Methodology
            QRData ,
            elCommand ,           // script kenmerk
            elResponse ,          // ReturnWaarde LAS
            elBadgeType ,         // Typebadge - -AWG advanced
            elProgramResult ,     // Elatec programResult
            elReaderState ,        // 0=reader is niet gestart l; 1=Reader is gestart en klaar voor opdracht
            EVVersion ,         // Elatec Firmware Version
            hasPin ,            // legic Chip has PIN
            CardMode ,          // Legic has mode 32 or 56 (bijt)
            isReachable,
            EWSID ,            // E-Safe Sentry
            errorFolder ,
            KeyName,
            ServiceName
        }
        #endregion

        #region General Logging


        /// <summary>
        /// Returns the error state to its neutral value (info, empty text), so the next
        /// WriteException or Start line does not repeat an old error.
        /// </summary>
        public void SeverityReset()
        {
            splunkSeverity = CLog.iseverity.info;
            splunkError = string.Empty;
        }
        /// <summary>
        /// Also clears splunkError, so a previously stored message is not paired with the new
        /// severity.
        /// </summary>
        public void SeveritySet(CLog.iseverity sev)
        {
            splunkSeverity = sev;
            splunkError = string.Empty;
        }

        /// <summary>
        /// The leading space lets the result be appended directly after a type name in
        /// GetDeepError. Numbers not listed fall to the default, e.g. 1205 gives " (SQL 1205)".
        /// </summary>
        private static string GetSqlFriendlyMessage(int number)
        {
            switch (number)
            {
                case -1:
                case 2:
                case 53:
                    return " [DB OFFLINE]";
                case 258:
                    return " [TimeOut]";
                case 18456:
                    return " [AUTH FAILED]";
                default:
                    return $" (SQL {number})";
            }
        }

        /// <summary>
        /// Walks from ex down to the innermost InnerException, remembering the deepest SqlException
        /// seen on the way. It takes the message from the innermost exception and the location from
        /// the first stack frame of ex that has a file name. Example result:
        /// "[InvalidOperationException] -&gt; [SqlException] [TimeOut]: text (@ Repo.cs:42)". The
        /// location part is empty when no frame carries file information.
        /// </summary>
        public static string GetDeepError(Exception ex)
        {
            if (ex == null) return "Unknown error";

            // 1. De-layer the wrapper layers
            Exception current = ex;
            SqlException sqlEx = null;

            while (current != null)
            {
                // A later match overwrites an earlier one, so the SqlException closest to the
                // bottom of the chain supplies the number.
                if (current is SqlException s)
                {
                    sqlEx = s;
                }
                // Breaking here, instead of stepping to null, leaves current on the innermost
                // exception whose type and message are reported.
                if (current.InnerException == null) break;
                current = current.InnerException;
            }

            // 2. Extract SQL Meaning
            string sqlContext = string.Empty;
            if (sqlEx != null)
            {
                sqlContext = GetSqlFriendlyMessage(sqlEx.Number);
            }

            // 3. Get Source Location (The 'Where')
            // Using the original ex to keep the full stack trace
            StackTrace st = new StackTrace(ex, true);
            string location = string.Empty;

            // take the first frame of the original exception that has a file name
            for (int i = 0; i < st.FrameCount; i++)
            {
                StackFrame sf = st.GetFrame(i);
                if (sf != null && !string.IsNullOrEmpty(sf.GetFileName()))
                {
                    string fileName = Path.GetFileName(sf.GetFileName());
                    int line = sf.GetFileLineNumber();
                    location = $" (@ {fileName}:{line})";
                    break;
                }
            }

            // The first bracket names the outer type and the second names the innermost type; they
            // are the same when ex has no inner exception.
            return $"[{ex.GetType().Name}] -> [{current.GetType().Name}]{sqlContext}: {current.Message}{location}";
        }

        public string GetShortError(Exception ex)
        {
            // Get the stack frame where the exception actually happened
            StackTrace st = new StackTrace(ex, true);
            StackFrame sf = st.GetFrame(0); // The top-most frame is the origin

            // We extract the source line and file name if available
            int line = sf?.GetFileLineNumber() ?? 0;
            string file = sf?.GetFileName() != null ? Path.GetFileName(sf.GetFileName()) : "UnknownFile";

            return $"{ex.Message} (Locatie: {file} @ regel {line})";
        }


        /// <summary>
        /// Stores err severity and the layered description from GetDeepError. Nothing is written
        /// until WriteException or another write uses splunkSeverity and splunkError.
        /// </summary>
        public void setErrorException(Exception ex)
        {
            splunkSeverity = iseverity.err;
            splunkError = GetDeepError(ex);
        }
        /// <summary>
        /// An unhandled exception is stored at emerg, the most severe level. Only the top message
        /// is kept, not the GetDeepError chain. A non-Exception payload gets a fixed text.
        /// </summary>
        public void setErrorException(UnhandledExceptionEventArgs uex)
        {
            splunkSeverity = iseverity.emerg;
            if (uex.ExceptionObject is Exception e)
            {
                splunkError = e.Message;
            }
            else
            {
                splunkError = "unhandled Ex";
            }
        }
        /// <summary>
        /// Flatten unwraps nested AggregateExceptions, so every leaf message is listed, each
        /// followed by ';'. For example, two failures give "Unobserved Task Error:first;second;".
        /// </summary>
        public void setErrorException(UnobservedTaskExceptionEventArgs ex)
        {
            splunkSeverity = iseverity.err;
            StringBuilder sb = new StringBuilder("Unobserved Task Error:");
            foreach (var exc in ex.Exception.Flatten().InnerExceptions)
            {
                sb.Append(exc.Message).Append(';');
            }
            splunkError = sb.ToString();

            // Important: Mark it as observed so the process doesn't crash!
            ex.SetObserved();
        }
        /// <summary>
        /// The text is built in three parts: the label for the number, the procedure if any, and
        /// the GetDeepError description. Example for number 1205 from procedure P: "Sql Error 1205:
        /// Deadlock Proc:P [SqlException] -&gt; [SqlException] (SQL 1205): text". For numbers
        /// without a label, the text after the colon starts with the procedure or the description.
        /// These labels differ from GetSqlFriendlyMessage, e.g. 53 is "DNS Issue" here and "[DB
        /// OFFLINE]" there.
        /// </summary>
        public void setErrorException(SqlException sqlEx)
        {
            splunkSeverity = iseverity.err;
            StringBuilder sErr = new StringBuilder();
            if (sqlEx != null)
            {
                switch (sqlEx.Number)
                {
                    case -1:
                    case 2: // Server ofline
                        sErr.Append("Unreachable"); break;   // Server offline
                    case 53: sErr.Append("DNS Issue"); break;   // Server offline
                    case 1205: sErr.Append("Deadlock"); break;
                    case 18456: sErr.Append("Login failed"); break;
                    case 2627: sErr.Append("Unique constraint violation"); break;
                }
            }
            if (!string.IsNullOrEmpty(sqlEx.Procedure))
            {
                sErr.Append(" Proc:").Append(sqlEx.Procedure);
            }
            sErr.Append(' ').Append(GetDeepError(sqlEx));
            // Access properties directly instead of iterating Errors if you only want the main one
            splunkError = $"Sql Error {sqlEx.Number}: {sErr}";
        }

        /// <summary>
        /// Each WriteException overload fills splunkSeverity and splunkError first and then writes
        /// them. The error state stays set afterwards until SeverityReset, SeveritySet or another
        /// error call.
        /// </summary>
        public void WriteException(string taskName, string step, UnhandledExceptionEventArgs Ex)
        {
            setErrorException(Ex);
            WriteSplunkLog(taskName, step, splunkSeverity, splunkError);
        }
        public void WriteException(string taskName, string step, UnobservedTaskExceptionEventArgs taskEx)
        {
            setErrorException(taskEx);
            WriteSplunkLog(taskName, step, splunkSeverity, splunkError);
        }
        public void WriteException(string taskName, string step, SqlException sqlEx)
        {
            setErrorException(sqlEx);
            WriteSplunkLog(taskName, step, splunkSeverity, splunkError);
        }
        public void WriteException(string taskName, string step, Exception ex)
        {
            setErrorException(ex);
            WriteSplunkLog(taskName, step, splunkSeverity, splunkError);
        }

        /// <summary>
        /// The calling member's name becomes the module of the line, so no task name has to be
        /// passed.
        /// </summary>
        public void WriteException(string step, Exception ex,
                [CallerMemberName] string CallerMemberName = "")
        {
            setErrorException(ex);
            WriteSplunkLog(CallerMemberName, step, splunkSeverity, splunkError);
        }

        /// <summary>
        /// Any schema message that is not an error is logged as a warning. The severity also
        /// remains in splunkSeverity, but the message is not copied into splunkError.
        /// </summary>
        public void WriteXmlSchemaValidationEvent(string taskName, string step, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                splunkSeverity = iseverity.err;
            }
            else
            {
                splunkSeverity = iseverity.warning;
            }

            WriteSplunkLog(taskName, step, splunkSeverity, e.Message);

        }

        // deprecated
        // kvClear(bool)        // reset all values or remove onshots
        // 
        public void KvInit()
        {
            if (KeyValues == null)
            {
                KeyValues = new List<KeyValuePair<skeys, cKeyValue>>();
            }
            else
            {
                KeyValues.Clear();
            }
        }
        // reset any non persistent values
        public void KvClear(bool andPersistent = true)
        {
            if (KeyValues == null)
            {
                KeyValues = new List<KeyValuePair<skeys, cKeyValue>>();
            }
            else if(andPersistent) { 
                KeyValues.Clear();
            }
            else
            {
                KeyValues.RemoveAll(kv => kv.Value.isPersistent == false);
            }
        }
        // remove any specific key
        public void KvClear(skeys k)
        {
            if (splunkLog == null)
            {
                OpenSplunkLog(string.Empty);
            }
            if (KeyValues != null)
            {

                KeyValues?.RemoveAll(x => x.Key.Equals(k));
            }
        }
        /// <summary>
        /// Appends even when the key already exists, so both values are written; use KvSet to
        /// replace. A null value is stored as "Null".
        /// </summary>
        public void KvAdd(skeys keyTag, string val, bool persistent = false)
        {
            KeyValues?.Add(new KeyValuePair<skeys, cKeyValue>(keyTag, new cKeyValue(val ?? CLog.strNull, persistent)));
        }
        public void KvAdd(skeys k, StringBuilder val, bool persistent = false)
        {
            KeyValues?.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val?.ToString() ?? CLog.strNull, persistent)));
        }
        /// <summary>
        /// Non-null values are stored as "True" or "False".
        /// </summary>
        public void KvAdd(skeys k, bool? val, bool persistent = false)
        {
            if (KeyValues != null)
            {
                string sVal = val?.ToString() ?? CLog.strNull;
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(sVal, persistent)));
            }
        }
        /// <summary>
        /// A format string is applied only to non-null values. For example, after
        /// SetFormatString(skeys.RowCount, "{0} rows"), the value 3 is stored as "3 rows", while
        /// null is still "Null".
        /// </summary>
        public void KvAdd(skeys k, int? val, bool persistent = false)
        {
            if (KeyValues != null)
            {
                string sVal = val?.ToString() ?? CLog.strNull;
                string strVal = val != null && ValueFormatStrings.ContainsKey(k) ? string.Format(ValueFormatStrings[k], val.Value) : sVal;
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(strVal, persistent)));
            }
        }
        /// <summary>
        /// KvAddStopWatch reaches this overload because ElapsedMilliseconds is a long, so the
        /// default "{0} ms" format applies to stopwatch values.
        /// </summary>
        public void KvAdd(skeys k, long? val, bool persistent = false)
        {
            if (KeyValues != null)
            {
                string sVal = val?.ToString() ?? CLog.strNull;
                string strVal = val != null && ValueFormatStrings.ContainsKey(k) ? string.Format(ValueFormatStrings[k], val.Value) : sVal;
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(strVal, persistent)));
            }
        }
        /// <summary>
        /// The constant "c" format gives [-][d.]hh:mm:ss[.fffffff]; one hour, two minutes and 3.5
        /// seconds becomes "01:02:03.5000000". Format strings are not applied here.
        /// </summary>
        public void KvAdd(skeys k, TimeSpan? val, bool persistent = false)
        {
            if (KeyValues != null)
            {
                string strVal = val?.ToString("c") ?? CLog.strNull;
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(strVal, persistent)));
            }
        }
        /// <summary>
        /// Treats the value as bit flags: 1 adds "nl;", 2 adds "fr;" and 4 adds "en;". For example,
        /// 5 gives "nl;en;", 0 gives an empty value, and null gives "--". The key is always
        /// one-shot.
        /// </summary>
        public void KvAddMailLang(byte? MailLang)
        {
            StringBuilder sLang = new StringBuilder();
            if (MailLang != null)
            {
                if ((MailLang & 0x1) == 0x1)
                {
                    sLang.Append("nl;");
                }
                if ((MailLang & 0x2) == 0x2)
                {
                    sLang.Append("fr;");
                }
                if ((MailLang & 0x4) == 0x4)
                {
                    sLang.Append("en;");
                }
            }
            else
            {
                sLang.Append("--");
            }
            this.KvAdd(skeys.MailLang, sLang.ToString());
        }
        public void KvAdd(Uri Uri, bool persistent = false)
        {
            this.KvAdd(skeys.Uri, Uri.AbsoluteUri, persistent);
        }
        /// <summary>
        /// Joins the items with the separator, e.g. {"a","b"} becomes "a;b". A null or empty array
        /// is stored as "Null".
        /// </summary>
        public void KvAdd(skeys k, string[] ma, string sep = ";", bool persistent = false)
        {
            if (ma != null && ma.Length > 0)
            {
                KvAdd(k, String.Join(sep, ma), persistent);
            }
            else
            {
                KvAdd(k, CLog.strNull, persistent);
            }
        }
        /// <summary>
        /// Addresses are joined with ';' and the trailing separator is trimmed, so two recipients
        /// give "x;y". Unlike the array overload, a null or empty collection adds no entry at all.
        /// </summary>
        public void KvAdd(skeys k, MailAddressCollection ma, bool persistent = false)
        {
            if (ma != null)
            {
                if (ma.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();

                    foreach (MailAddress m in ma)
                    {
                        sb.Append(m.Address);
                        sb.Append(';');
                    }
                    int strlen = sb.Length - 1;
                    if (strlen >= 0)
                    {
                        sb.Length = strlen;
                    }
                    KvAdd(k, sb.ToString(), persistent);
                }
            }
        }
        /// <summary>
        /// Host and port are always added as one-shot keys, whatever the caller's persistence
        /// choice. The pickup folder is added only for pickup-directory delivery with a non-empty
        /// location.
        /// </summary>
        public void KvAdd(SmtpClient smtpClient)
        {
            if (smtpClient != null)
            {
                KvAdd(skeys.SMTPHost, smtpClient.Host);
                KvAdd(skeys.SMTPPort, smtpClient.Port);
                if (smtpClient.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    if (!string.IsNullOrEmpty(smtpClient.PickupDirectoryLocation))
                    {
                        KvAdd(skeys.SMTPPickupFolder, smtpClient.PickupDirectoryLocation);
                    }
                }
            }
        }
        /// <summary>
        /// To and CC go through the collection overload, so an empty recipient list adds no entry.
        /// A null Subject becomes "Null". SMTP details are added only when a client is passed.
        /// </summary>
        public void KvAdd(MailMessage mailMessage, SmtpClient smtpClient = null, bool persistent = false)
        {

            if (mailMessage != null)
            {
                KvAdd(skeys.emailFrom, mailMessage.From.Address, persistent);
                KvAdd(skeys.emailTo, mailMessage.To, persistent);
                KvAdd(skeys.emailCC, mailMessage.CC, persistent);
                KvAdd(skeys.emailSubject, mailMessage.Subject, persistent);
                if (smtpClient != null)
                {
                    KvAdd(smtpClient);
                }
            }
        }
        /// <summary>
        /// Earlier ColumnName entries are removed first, so repeated calls do not pile up column
        /// lists. Each column then gets its own ColumnName entry, in column order.
        /// </summary>
        public void KvAdd(DataTable dt, bool persistent = false)
        {
            if (dt != null)
            {
                KvClear(skeys.ColumnName);
                KvAdd(skeys.TableName, dt.TableName, persistent);
                KvAdd(skeys.RowCount, dt.Rows.Count, persistent);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    KvAdd(skeys.ColumnName, dt.Columns[i].ColumnName, persistent);
                }
            }
        }
        /// <summary>
        /// Parses the connection string. The data source goes under k, and the catalog and
        /// integrated-security flag go under fixed keys. An sqlAliases entry is added only when
        /// cRegAlias.getAlias returns an alias for the data source.
        /// </summary>
        public void KvAdd(skeys k, SqlConnection co, bool persistent = false)
        {
            SqlConnectionStringBuilder sCoBuilder = new SqlConnectionStringBuilder(co.ConnectionString);
            if (!string.IsNullOrEmpty(sCoBuilder.Password))
            {
                sCoBuilder.Password = "***";
            }
            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(sCoBuilder.DataSource, persistent)));
            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlDatabase, new cKeyValue(sCoBuilder.InitialCatalog, persistent)));
            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlIntegratedSecurity, new cKeyValue(sCoBuilder.IntegratedSecurity.ToString(), persistent)));

            cRegAlias cras = new cRegAlias();
            if (cras != null)
            {
                cAlias ca = cras.getAlias(sCoBuilder.DataSource);
                if (ca != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlAliases, new cKeyValue(ca.ToString(), persistent)));
                }
            }
        }
        /// <summary>
        /// The remaining days are NotAfter minus today's date, truncated toward zero. More than 60
        /// gives info, 15 to 60 gives warning, and 14 or fewer, expired included, gives err. For
        /// example, 60.5 days truncates to 60 and is a warning. The line is written at once with
        /// the current keys.
        /// </summary>
        public void CheckStatusCertificate(X509Certificate2 val)
        {
            iseverity isev = iseverity.err;
            int days = (int)val.NotAfter.Subtract(DateTime.Today).TotalDays;
            if (days > 60)
            {
                isev = iseverity.info;
            }
            else if (days > 14)
            {
                isev = iseverity.warning;
            }
            else
            {
                isev = iseverity.err;
            }
            WriteSplunkLog("CheckCertificate", null, isev, $"remaining {days} days");
        }
        /// <summary>
        /// The key chooses which certificate fields are logged. Thumbprint keys add the thumbprint
        /// plus the expiry under checkTime; name or user add the subject. Certificate adds subject,
        /// expiry and thumbprint, in that order. Any other key gets the thumbprint alone. A null
        /// certificate adds nothing.
        /// </summary>
        public void KvAdd(skeys k, X509Certificate2 val, bool persistent = false)
        {
            if (val != null)
            {
                if (KeyValues != null)
                {
                    switch (k)
                    {
                        case skeys.thumbPrintAuth:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Thumbprint, persistent)));
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.checkTime, new cKeyValue(val.GetExpirationDateString(), persistent)));
                            break;
                        case skeys.thumbPrintEncrypt:
                        case skeys.thumbPrintSignature:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Thumbprint, persistent)));
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.checkTime, new cKeyValue(val.GetExpirationDateString(), persistent)));
                            break;
                        case skeys.name:
                        case skeys.user:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Subject, persistent)));
                            break;
                        case skeys.checkTime:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.GetExpirationDateString(), persistent)));
                            break;
                        case skeys.Certificate:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.name, new cKeyValue(val.Subject, persistent)));
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.checkTime, new cKeyValue(val.GetExpirationDateString(), persistent)));
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Thumbprint, persistent)));
                            break;
                        default:
                            KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Thumbprint, persistent)));
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the live connection, so sqlState records whether it was open at the moment of the
        /// call.
        /// </summary>
        public void KvAdd(SqlConnection co, bool persistent = false)
        {
            if (co != null)
            {
                if (KeyValues != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlConnection, new cKeyValue(co.DataSource, persistent)));
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlDatabase, new cKeyValue(co.Database, persistent)));
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlState, new cKeyValue(co.State.ToString(), persistent)));

                }
            }
        }
        /// <summary>
        /// With a format string for the key, the value is formatted as passed. Otherwise it is
        /// converted to UTC and written in the same layout as line timestamps. ToUniversalTime
        /// treats an Unspecified kind as local time. Null adds nothing.
        /// </summary>
        public void KvAdd(skeys k, DateTime? val, bool persistent = false)
        {
            if (val != null)
            {
                if (KeyValues != null)
                {
                    string strval = ValueFormatStrings.ContainsKey(k) ? string.Format(ValueFormatStrings[k], val.Value) : val.Value.ToUniversalTime().ToString(CLog.sTimeFormat);
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(strval, persistent)));
                }
            }
        }
        /// <summary>
        /// Only a running stopwatch is stopped and logged; a stopped one adds nothing. The name
        /// comes from the last StartTimer call even when a different stopwatch is passed in. The
        /// name entry is added before the elapsed milliseconds.
        /// </summary>
        public void KvAddStopWatch(Stopwatch Stopwatch2 = null)
        {
            Stopwatch sw = Stopwatch2 ?? _Stopwatch;
            if (sw != null)
            {
                if (sw.IsRunning)
                {
                    sw.Stop();
                    if (!string.IsNullOrEmpty(_StopWatchName))
                    {
                        KvAdd(skeys.StopWatchName, _StopWatchName);
                    }
                    KvAdd(skeys.StopWatch, sw.ElapsedMilliseconds);

                }
            }
        }

        public void KvAdd(skeys k, Guid? val, bool persistent = false)
        {
            if (val != null)
            {
                if (KeyValues != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.Value.ToString(), persistent)));
                }
            }
        }
        public void KvAdd(skeys k, IPAddress val, bool persistent = false)
        {
            if (val != null)
            {
                if (KeyValues != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val.ToString(), persistent)));
                }
            }
        }
        /// <summary>
        /// The key selects the pair of output keys. IPSourceEndPoint writes IPSource and
        /// IPSourcePort, IPDestinationEndPoint writes IPDestination and IPDestinationPort, and any
        /// other key writes IPAddress and IPPort. So an endpoint on port 443 passed with
        /// IPSourceEndPoint yields IPSourcePort="443".
        /// </summary>
        public void KvAdd(skeys k, IPEndPoint val, bool persistent = false)
        {
            skeys kIPa, kPort;
            switch (k)
            {
                case skeys.IPSourceEndPoint:
                    kIPa = skeys.IPSource;
                    kPort = skeys.IPSourcePort;
                    break;
                case skeys.IPDestinationEndPoint:
                    kIPa = skeys.IPDestination;
                    kPort = skeys.IPDestinationPort;
                    break;
                default:
                    kIPa = skeys.IPAddress;
                    kPort = skeys.IPPort;
                    break;
            }
            if (val != null)
            {
                if (KeyValues != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(kIPa, new cKeyValue(val.Address.ToString(), persistent)));
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(kPort, new cKeyValue(val.Port.ToString(), persistent)));
                }
            }
        }
        /// <summary>
        /// Writes under the fixed keys IPAddress, pingStatus and RoundTrip, whatever key is passed.
        /// RoundTrip is the reply's round-trip time in milliseconds.
        /// </summary>
        public void KvAdd(skeys k, PingReply val, bool persistent = false)
        {
            if (val != null)
            {
                if (KeyValues != null)
                {
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.IPAddress, new cKeyValue(val.Address.ToString(), persistent)));
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.pingStatus, new cKeyValue(val.Status.ToString(), persistent)));
                    KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.RoundTrip, new cKeyValue(val.RoundtripTime.ToString(), persistent)));
                }
            }
        }
        /// <summary>
        /// Writes a single info line whose result is the text of the loaded aliases. A null module
        /// leaves the current module name in place.
        /// </summary>
        public void WriteSQLAliases()
        {
            cRegAlias cras = new cRegAlias();
            if (cras != null)
            {
                cras.Load();
                WriteSplunkLog(null, null, iseverity.info, cras.ToString());
            }
        }

        /// <summary>
        /// Builds "Option=[Value]" under the shared Option key. For example, ("prefix2", "3")
        /// becomes "prefix2=[3]", and a null value becomes "prefix2=[null]". An empty option name
        /// adds nothing.
        /// </summary>
        public void KvAddOption(string Option, string Value, bool persistent = false)
        {
            if (!string.IsNullOrEmpty(Option))
            {
                StringBuilder sbKlad = new StringBuilder(Option);
                sbKlad.Append("=[");
                if (Value == null)
                {
                    sbKlad.Append(CLog.nullstr);
                }
                else
                {
                    sbKlad.Append(Value);
                }
                sbKlad.Append("]");
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.Option, new cKeyValue(sbKlad.ToString(), persistent)));
            }
        }
        public void KvAdd(SecurityIdentifier sid, bool persistent = false)
        {
            this.KvAdd(skeys.SID, sid.ToString(), persistent);
        }
        // bewaar gegevens van een datatable
        public void KvAddDataTable(DataTable table, bool extended = false)
        {
            if (KeyValues != null)
            {
                if (table != null)
                {
                    KvAdd(skeys.TableName, table.TableName);
                    KvAdd(skeys.RecordCount, table.Rows.Count);
                    if (extended)
                    {
                        StringBuilder sb = new StringBuilder();
                        if (table.Columns.Count > 0)
                        {
                            for (int j = 0; j < table.Columns.Count; j++)
                            {
                                sb.Append(table.Columns[j].ColumnName);
                                sb.Append(", ");
                            }
                            sb.Remove(sb.Length - 2, 2);
                            KvAdd(skeys.sqlColumnNames, sb.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uses the select command if present, else the update command, else the insert command.
        /// The text is "DataSource.Database.CommandText", with the connection prefix left out when
        /// the command has no connection.
        /// </summary>
        public void KvAddSqlDataAdapter(SqlDataAdapter ad, bool persistent = false)
        {
            if (KeyValues != null)
            {
                if (ad != null)
                {
                    SqlCommand cmd;
                    if (ad.SelectCommand != null)
                    {
                        cmd = ad.SelectCommand;
                    }
                    else if (ad.UpdateCommand != null)
                    {
                        cmd = ad.UpdateCommand;
                    }
                    else if (ad.InsertCommand != null)
                    {
                        cmd = ad.InsertCommand;
                    }
                    else
                    {
                        cmd = null;
                    }
                    if (cmd != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        if (cmd.Connection != null)
                        {
                            SqlConnection cmdc = cmd.Connection;
                            sb.Append(cmdc.DataSource);
                            sb.Append('.');
                            sb.Append(cmdc.Database);
                            sb.Append('.');
                        }
                        if (cmd.CommandText != null)
                        {
                            sb.Append(cmd.CommandText.stripString());
                        }
                        KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(skeys.sqlQuery, new cKeyValue(sb.ToString(), persistent)));
                    }
                }
            }
        }
        /// <summary>
        /// An explicit connection wins over the command's own connection. With neither a command
        /// nor a connection, the entry is an empty string.
        /// </summary>
        public void KvAddCommand(skeys k, SqlCommand cmd, SqlConnection cmdc = null, bool persistent = false)
        {
            if (KeyValues != null)
            {
                StringBuilder sb = new StringBuilder();
                if (cmdc == null)
                {
                    if (cmd != null)
                    {
                        cmdc = cmd.Connection;
                    }
                }
                if (cmdc != null)
                {
                    sb.Append(cmdc.DataSource);
                    sb.Append(".");
                    sb.Append(cmdc.Database);
                    sb.Append(".");
                }
                if (cmd != null)
                {
                    sb.Append(cmd.CommandText.stripString());
                }
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(sb.ToString(), persistent)));
            }
        }
        /// <summary>
        /// Produces the same text as the overload above; withParam does not change the output.
        /// </summary>
        public void KvAddCommand(skeys k, SqlCommand cmd, bool withParam, SqlConnection cmdc = null, bool persistent = false)
        {
            if (KeyValues != null)
            {
                StringBuilder sb = new StringBuilder();
                if (cmdc == null)
                {
                    if (cmd != null)
                    {
                        cmdc = cmd.Connection;
                    }
                }
                if (cmdc != null)
                {
                    sb.Append(cmdc.DataSource);
                    sb.Append(".");
                    sb.Append(cmdc.Database);
                    sb.Append(".");
                }
                if (cmd != null)
                {
                    sb.Append(cmd.CommandText.stripString());
                }
                KeyValues.Add(new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(sb.ToString(), persistent)));
            }
        }
        /// <summary>
        /// The error flag on Obsolete makes any call to this lower-case name a compile error.
        /// </summary>
        [Obsolete("This method has been deprecated. Use KvAddCommand instead.", true)]
        public void kvAddCommand(skeys k, SqlCommand cmd, SqlConnection cmdc = null)
        {
            KvAddCommand(k, cmd, cmdc);
        }
        public void KvSet(skeys k, string val, bool persistent = false)
        {
            // A null string leaves existing entries untouched, whereas the nullable overloads
            // below replace the key with "null".
            if (val != null)
            {
                if (KeyValues != null)
                {
                    KeyValuePair<skeys, cKeyValue> kp = new KeyValuePair<skeys, cKeyValue>(k, new cKeyValue(val, persistent));
                    // Every earlier entry of the key is removed.
                    KeyValues.RemoveAll(x => x.Key == k);
                    KeyValues.Add(kp);

                }
            }
        }
        /// <summary>
        /// Converts with plain ToString, so format strings set by SetFormatString are not applied
        /// as they are in KvAdd.
        /// </summary>
        public void KvSet(skeys k, int val, bool persistent = false)
        {
            KvSet(k, val.ToString(), persistent);
        }
        public void KvSet(skeys k, int? val, bool persistent = false)
        {
            if (val != null)
            {
                KvSet(k, val.Value, persistent);
            }
            else
            {
                // Null values replace the key with the text "null".
                KvSet(k, CLog.nullstr, persistent);
            }
        }
        public void KvSet(skeys k, TimeSpan? val, bool persistent = false)
        {
            if (val != null)
            {
                KvSet(k, val.Value.ToString("c"), persistent);
            }
            else
            {
                KvSet(k, CLog.nullstr, persistent);
            }
        }
        public void KvSet(skeys k, IPAddress val, bool persistent = false)
        {
            if (val != null)
            {
                KvSet(k, val.ToString(), persistent);
            }
            else
            {
                KvSet(k, CLog.nullstr, persistent);
            }
        }
        /// <summary>
        /// On a null connection only k is replaced, with "null"; any sqlDatabase entry from earlier
        /// stays.
        /// </summary>
        public void KvSet(skeys k, SqlConnection val, bool persistent = false)
        {
            if (val != null)
            {
                KvSet(k, val.DataSource, persistent);
                KvSet(skeys.sqlDatabase, val.Database, persistent);
            }
            else
            {
                KvSet(k, CLog.nullstr, persistent);
            }
        }

        /// <summary>
        /// Picks the log folder and opens the writer. The file name is the process name plus UTC
        /// time down to the minute, or to the hour when hourly is set. For example, process Sync at
        /// 14:05 UTC gives Sync, eight date digits, 1405 and .csv. Opening in append mode means a
        /// reopen within the same minute (or hour) continues the existing file. On failure it
        /// returns null and records the error.
        /// </summary>
        private string NewLogFile(bool hourly = false)
        {
            string folder = string.Empty;
            int i = 0;
            // The empty loop body is intended: the loop stops at the first existing folder, or at
            // the array length when none exists.
            for (; i < logFolders.Length && !Directory.Exists(logFolders[i]); i++) ;
            if (i < logFolders.Length)
            {
                folder = logFolders[i];
            }
            else
            {
                folder = Path.GetTempPath();
            }


            // bestaan printer, queue, poll en process dan een toevoegen aan de bestandsnaam

            if (!string.IsNullOrEmpty(folder))
            {
                if (!hourly)
                {
                    folder = Path.Combine(folder, $"{processName}{DateTime.UtcNow.ToString("yyyyMMddHHmm")}.csv");
                }
                else
                {
                    folder = Path.Combine(folder, $"{processName}{DateTime.UtcNow.ToString("yyyyMMddHH")}.csv");
                }
                try
                {
                    // The second argument opens the file for appending, so an existing file of the
                    // same name is extended, not overwritten.
                    splunkLog = new StreamWriter(folder, true);
                }
                catch (Exception ex)
                {
                    splunkLog = null;
                    splunkSeverity = iseverity.err;
                    splunkError = ex.Message;
                    folder = null;
                }
            }
            // Set even when opening failed, so CheckFlush will not try again until the local date
            // changes.
            LogOpened = DateTime.Now;
            return folder;
        }
        /// <summary>
        /// Closes any open writer, sets the process name and opens a new file. If a file was
        /// opened, it takes a new Guid, optionally reads the main module path, and rebuilds the
        /// start keys. It then writes the Start line with the current error state and empties the
        /// key list. With InitKeyValues false, the caller's existing keys are written on the Start
        /// line instead. It returns the file path, or null when the file could not be opened.
        /// </summary>
        public string OpenSplunkLog(string procname, bool InitKeyValues = true,
            bool DiagnosticInfo = false, bool hourly = false, bool AddCallingInfo = false,
            [CallerMemberName] string CallerMemberName = "", [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
        {

            // Only the severity is reset, not splunkError, so an earlier error text is still
            // written as the result of the Start line.
            splunkSeverity = iseverity.info;
            // splunkLog is static, so it is shared by every CLog instance in the process. Any writer
            // still open is closed here, and the next step creates a new one.
            splunkLog?.Dispose();
            splunkLog = null;

            if (!string.IsNullOrEmpty(procname))
            {
                processName = procname;
            }
            else
            {
                processName = "TBD";
            }
            _hourly = hourly;
            string logFileName = this.NewLogFile(hourly);

            if (splunkLog != null)
            {
                logGuid = Guid.NewGuid();
                if (DiagnosticInfo)
                {
                    try
                    {
                        // Reading MainModule can throw, for example when the process lacks rights
                        // to its own module information. The catch stores err severity and the
                        // message, so the Start line reports the failure.
                        Process PC = Process.GetCurrentProcess();
                        MainModName = PC.MainModule.FileName;
                        workingfolder = Path.GetDirectoryName(MainModName);
                    }
                    catch (Exception ex)
                    {
                        MainModName = string.Empty;
                        workingfolder = string.Empty;
                        splunkError = "GetCurrentProcess() : " + ex.Message;
                        splunkSeverity = iseverity.err;
                    }
                }

                if (KeyValues == null || InitKeyValues)
                {
                    this.KvInit();
                    KvAdd(CLog.skeys.computerName, Environment.MachineName);
                    KvAdd(skeys.user, Environment.UserName);
                    KvAdd(skeys.version, version);
                    KvAdd(skeys.curDir, Environment.CurrentDirectory);
                    if (!string.IsNullOrEmpty(MainModName))
                    {
                        KvAdd(skeys.inputFile, MainModName);
                    }
                    if (!string.IsNullOrEmpty(workingfolder))
                    {

                        KvAdd(skeys.processWorkingFolder, workingfolder);
                    }
                    if (AddCallingInfo)
                    {
                        if (!string.IsNullOrEmpty(sourceFilePath))
                        {
                            KvAdd(CLog.skeys.sourceFilePath, sourceFilePath);
                        }
                        if (!string.IsNullOrEmpty(CallerMemberName))
                        {
                            KvAdd(CLog.skeys.CallerMemberName, CallerMemberName);
                        }
                        if (sourceLineNumber != 0)
                        {
                            KvAdd(CLog.skeys.sourceLineNumber, sourceLineNumber.ToString());
                        }
                    }
                }
                WriteSplunkLog(CLog.nStart, string.Empty, splunkSeverity, splunkError);
                // The startup keys appear only on the Start line. Later lines start with an empty
                // key list, persistent keys included.
                KvInit();
            }


            LogOpened = DateTime.Now;
            _flushing = false;

            return logFileName;

        }

        /// <summary>
        /// Clears every key, so the Close line carries no keys. _flushing is raised around the
        /// Close write and then restored to its previous value.
        /// </summary>
        public void CloseSplunkLog()
        {

            if (splunkLog != null)
            {
                KvClear(true);
                bool flush = _flushing;
                _flushing = true;
                WriteSplunkLogClose();
                splunkLog.Close();
                splunkLog.Dispose();
                splunkLog = null;
                _flushing = flush;
            }
        }
        /// <summary>
        /// Ends the current file with a Close line and opens a new one with the same process name
        /// and hourly setting. DiagnosticInfo is false on reopen, but MainModName and workingfolder
        /// keep their earlier values, so the new Start line still carries them. OpenSplunkLog sets
        /// _flushing back to false.
        /// </summary>
        public void FlushSplunkLog()   // flush output to file
        {
            if (_flushing == false)
            {
                _flushing = true;
                if (splunkLog != null)
                {
                    KvClear(true);        // remove any stale keys
                    this.WriteSplunkLogClose();
                    splunkLog.Close();
                }
                // Runs even when no writer was open, so this also opens a file for a logger whose
                // file was never opened or was closed.
                OpenSplunkLog(processName, true, false, _hourly);  // keep StartValues
            }
        }

        /// <summary>
        /// Rolls over only when the local date changes. For example, a file opened at 23:50 is
        /// closed and a new one opened on the first call after midnight, which returns true. Hourly
        /// file names do not make this roll each hour.
        /// </summary>
        public bool CheckFlush()
        {
            bool ret = false;
            if (_flushing == false && LogOpened.Date < DateTime.Today)
            {
                this.FlushSplunkLog();    // open new and retake startvalues
                ret = true;
            }
            return ret;
        }

        #endregion

        #region Server specific logging



        /// <summary>
        /// Maps the flag to err or info.
        /// </summary>
        public void WriteSplunkLog(string module, string step, bool isError, string lresultMessage = null)
        {
            WriteSplunkLog(module, step, isError ? CLog.iseverity.err : CLog.iseverity.info, lresultMessage);
        }
        /// <summary>
        /// Same as the main overload with step and severity in a different order; the arguments are
        /// reordered before the call.
        /// </summary>
        [Obsolete("use: WriteSplunkLog(module, step, sev, message);")]
        public void WriteSplunkLog(string module, CLog.iseverity sev, string step = null, string lresultMessage = null)
        {
            WriteSplunkLog(module, step, sev, lresultMessage);
        }

        /// <summary>
        /// Also sets moduleName to Close, so later lines that pass no module name show that module.
        /// </summary>
        public void WriteSplunkLogClose()
        {
            WriteSplunkLog(CLog.nClose, string.Empty, CLog.iseverity.info);
        }

        /// <summary>
        /// A module set here is written on later lines that pass a null or empty module.
        /// </summary>
        public void SetModuleStep(string module, string step = null)
        {
            this.moduleName = module;
            laststepdata = step;
        }

        /// <summary>
        /// Writes one line of space-separated name="value" fields. The line holds the timestamp,
        /// severity, guid, process, module, step and result, then the stopwatch time and each key.
        /// A non-empty module replaces the stored module name. The step is written only when passed
        /// on this call. Values of keys are written as stored, while process, module, step and
        /// result go through stripString.
        /// </summary>
        public void WriteSplunkLog(string module, string step = null, CLog.iseverity sev = CLog.iseverity.info,
            string lresultMessage = null, List<KeyValuePair<skeys, cKeyValue>> lKeyValues = null,
            bool checkFlushing = false)
        {
            if (!string.IsNullOrEmpty(module))
            {
                this.moduleName = module;
                laststepdata = null;
            }
            if (!string.IsNullOrEmpty(step))
            {
                laststepdata = step;
            }
            // Integer comparison: with MaxLevel info (6), severities 0 through 6 are written and
            // debug (7) is dropped.
            if ((int)sev <= (int)this.MaxLevel)
            {
                // With no writer open, nothing is written and the one-shot keys stay in the list
                // until a later line is written or filtered out.
                if (splunkLog != null)
                {
                    splunkLog.Write($"{CLog.getTimestamp()} severity=\"{sev}\" ");
                    if (logGuid != Guid.Empty)
                    {
                        splunkLog.Write($" guid=\"{this.logGuid}\"");
                    }
                    if (!string.IsNullOrEmpty(this.processName))
                    {
                        splunkLog.Write(" process=\"" + this.processName.stripString() + "\"");
                    }
                    if (!string.IsNullOrEmpty(this.moduleName))
                    {
                        splunkLog.Write(" module=\"" + this.moduleName.stripString() + "\"");
                    }
                    if (!string.IsNullOrEmpty(step))
                    {
                        splunkLog.Write(" modulestep=\"" + step.stripString() + "\"");
                    }
                    if (!string.IsNullOrEmpty(lresultMessage))
                    {
                        splunkLog.Write(" result=\"" + lresultMessage.stripString() + "\"");
                    }
                    // stopwatch aktief    -> .restart
                    if (this._Stopwatch != null)
                    {
                        if (this._Stopwatch.IsRunning)
                        {
                            KvAddStopWatch();
                            _Stopwatch.Reset();
                        }
                    }
                    if (lKeyValues == null)
                    {
                        // When no list is passed in, the instance key list is written. A
                        // caller-supplied list replaces the instance keys for this line, but the
                        // instance keys are still pruned below.
                        lKeyValues = KeyValues;
                    }
                    if (lKeyValues != null)
                    {
                        foreach (KeyValuePair<skeys, cKeyValue> akv in lKeyValues)
                        {
                            // The field name comes from the label table first, then from the
                            // entry's own label, and otherwise from the enum member name.
                            if (LabelStrings.ContainsKey(akv.Key))
                            {
                                splunkLog.Write($" {LabelStrings[akv.Key]}=\"{akv.Value.value}\"");
                            }
                            else if (akv.Value.label != null)
                            {
                                splunkLog.Write($" {akv.Value.label}=\"{akv.Value.value}\"");
                            }
                            else
                            {
                                splunkLog.Write($" {akv.Key}=\"{akv.Value.value}\"");
                            }
                        }
                    }

                    // Keys added without persistent are one-shot: they are removed after every
                    // written line, and below for a line that the severity filter drops.
                    this.KvClear(false);  // only show persistent values
                    splunkLog.WriteLine();
                    // Flushing after each line puts it into the file at once, so lines written
                    // before an abrupt process exit are kept.
                    splunkLog.Flush();
                }
                // The roll-over check runs only for lines that pass the severity filter.
                if (checkFlushing)
                {
                    CheckFlush();
                }
            }
            else
            {
                // A line dropped by severity still discards the one-shot keys meant for it, so
                // they are not written on a later line.
                this.KvClear(false);
            }
        }




        /// <summary>
        /// The calling member's name becomes the module of the line instead of a key, and the file
        /// path and line number are added as keys.
        /// </summary>
        public void WriteSplunkLogM(string step, CLog.iseverity sev = CLog.iseverity.info, string lresultMessage = null,
            [CallerMemberName] string CallerMemberName = "", [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
        {
            // These keys are one-shot: they go to this one line, with the caller's keys.
            KvAdd(skeys.sourceFilePath, sourceFilePath);
            KvAdd(skeys.sourceLineNumber, sourceLineNumber.ToString());
            WriteSplunkLog(CallerMemberName, step, sev, lresultMessage);
        }

        /// <summary>
        /// Each error is logged on its own line with the sqlinfo step. Number 8153 is skipped
        /// entirely. Native error 0 is logged as debug, which the default MaxLevel drops. A
        /// positive number gets an Error key and err severity, and a negative number is also err
        /// but without an Error key.
        /// </summary>
        public void Connection_InfoMessageLog(OleDbInfoMessageEventArgs e)
        {
            CLog.iseverity sev = CLog.iseverity.info;
            if (splunkLog != null)
            {
                if (e != null)
                {
                    // KvClear(true) at the start and end of each error clears all keys, including
                    // persistent ones, so each info message is logged with only its own Error key;
                    // an OleDbError has no line number.
                    foreach (OleDbError se in e.Errors)
                    {
                        this.KvClear(true);
                        if (se.NativeError > 0 && se.NativeError != 8153)
                        {
                            this.KvAdd(skeys.Error, se.NativeError.ToString());
                        }
                        if (se.NativeError == 0)
                        {
                            sev = CLog.iseverity.debug;
                        }
                        else if (se.NativeError != 8153)
                        {
                            sev = CLog.iseverity.err;
                        }

                        if (se.NativeError != 8153)
                        {
                            this.WriteSplunkLog(null, "sqlinfo", sev, se.Message);
                        }
                        this.KvClear(true);
                    }
                }
            }
        }
        /// <summary>
        /// The source comes from e.Source and is written under the sqlQuery key. Because every
        /// error ends with KvClear(true), only the first message's line carries it. Line numbers
        /// above zero are added as a Line key. With the default MaxLevel, number-0 messages are
        /// logged as debug and dropped.
        /// </summary>
        public void Connection_InfoMessageLog(SqlInfoMessageEventArgs e)
        {
            CLog.iseverity sev = CLog.iseverity.info;
            if (splunkLog != null)
            {
                this.KvClear(true);
                this.KvAdd(skeys.sqlQuery, e.Source);
                foreach (SqlError se in e.Errors)
                {
                    if (se.Number > 0 && se.Number != 8153)
                    {
                        this.KvAdd(skeys.Error, se.Number.ToString());
                    }
                    if (se.LineNumber > 0)
                    {
                        this.KvAdd(skeys.Line, se.LineNumber.ToString());
                    }

                    if (se.Number == 0)
                    {
                        sev = CLog.iseverity.debug;
                    }
                    else if (se.Number != 8153)
                    {
                        sev = CLog.iseverity.err;
                    }

                    if (se.Number != 8153)
                    {
                        this.WriteSplunkLog("Connection_InfoMessageLog", null, sev, se.Message);
                    }
                    this.KvClear(true);
                }
            }
        }
        public void Connection_InfoMessageLog(SqlInfoMessageEventArgs e, ref StringBuilder messages, string InfoTag = "Info")
        {
            CLog.iseverity sev = CLog.iseverity.info;
            if (splunkLog != null)
            {
                foreach (SqlError se in e.Errors)
                {
                    // The default andPersistent=true also removes persistent keys. messages may be null; the
                    // ?. skips appending in that case.
                    this.KvClear();
                    if (se.Number > 0 && se.Number != 8153)
                    {
                        this.KvAdd(skeys.Error, se.Number.ToString());
                    }
                    if (se.LineNumber > 0)
                    {
                        this.KvAdd(skeys.Line, se.LineNumber.ToString());
                    }

                    if (se.Number == 0)
                    {
                        sev = CLog.iseverity.debug;
                        messages?.AppendLine($"SQL:{InfoTag}={se.Message},Line={se.LineNumber}");
                    }
                    else
                    {
                        if (se.Number != 8153)
                        {
                            sev = CLog.iseverity.err;
                            messages?.AppendLine($"SQL:{InfoTag}={se.Message},Error={se.Number},line={se.LineNumber}");
                        }
                    }

                    if (se.Number != 8153)
                    {
                        this.WriteSplunkLog(null, "sqlinfo", sev, se.Message);
                    }
                    this.KvClear(true);
                }
            }
        }
        /// <summary>
        /// Has the signature of SqlInfoMessageEventHandler, so it can be attached directly to a
        /// connection's InfoMessage event.
        /// </summary>
        public void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            this.Connection_InfoMessageLog(e);
        }

        public void ConnectInfoMessageLog(SqlConnection co)
        {
            // Each call adds another handler, so subscribing the same connection twice logs every
            // message twice.
            co.InfoMessage += new SqlInfoMessageEventHandler(this.Connection_InfoMessage);
        }



        /// <summary>
        /// Clears all keys and writes one err line, "Table Error", with the table name and a column
        /// list such as "Names:Id;Name;". Those keys are one-shot, so they are gone after that
        /// line. Each row with HasErrors then gets its own err line with its values, index and
        /// error text. For example, row 3 holding 7 and x gives "Row=3,Values:7;x;".
        /// </summary>
        public void TableErrorToLog(DataTable dt)
        {
            if (dt != null)
            {
                this.KvInit();
                this.KvSet(skeys.sqlTableName, dt.TableName);
                StringBuilder sb = new StringBuilder("Names:");
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    sb.Append(dt.Columns[j].ColumnName);
                    sb.Append(";");
                }
                this.KvSet(skeys.sqlColumnNames, sb.ToString());
                this.WriteSplunkLog(null, null, CLog.iseverity.err, "Table Error");
                sb = new StringBuilder();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt.Rows[i];
                    if (dr.HasErrors)
                    {
                        // log alle velden
                        sb = new StringBuilder($"Row={i},Values:");
                        foreach (object o in dt.Rows[i].ItemArray)
                        {
                            sb.Append(o.ToString());
                            sb.Append(";");
                        }
                        this.KvSet(skeys.sqlColumnValues, sb.ToString());
                        this.KvSet(skeys.sqlRowNumber, i.ToString());
                        this.KvSet(skeys.sqlRowError, dr.RowError);
                        this.WriteSplunkLog(null, null, CLog.iseverity.err);
                    }
                }
            }
        }

        /// <summary>
        /// PRI 0 is replaced by 1 * 8 + 6 = 14, following the syslog
        /// facility-times-eight-plus-severity rule. msgid is cast to iseverity without range
        /// checks, so 9 is dropped by the default MaxLevel and -1 always passes. KvClear(skeys)
        /// removes PRI if the write left it in the list; it also opens a log when none is open.
        /// </summary>
        public void syslog(int PRI, int msgid, string message,
            [CallerMemberName] string CallerMemberName = null)
        {

            try
            {
                if (PRI == 0)
                {
                    PRI = 1 * 8 + 6; // user + info
                }
                this.KvSet(skeys.PRI, PRI);
                CLog.iseverity sev = (CLog.iseverity)msgid;
                this.WriteSplunkLog(CallerMemberName, null, sev, message);
                this.KvClear(skeys.PRI);
            }
            catch (Exception ex)
            {
                // An exception thrown while logging is itself written as an err line, with the
                // calling member as the task name.
                this.WriteException(CallerMemberName, null, ex);

            }
        }

        /// <summary>
        /// Adds caller location keys as one-shot entries. An empty path or member name, or line
        /// number 0, is skipped. The attributes capture the CLog member that calls this method.
        /// </summary>
        private void AddSourceInfo([CallerMemberName] string CallerMemberName = "",
            [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (!string.IsNullOrEmpty(sourceFilePath))
            {
                this.KvAdd(CLog.skeys.sourceFilePath, sourceFilePath);
            }
            if (!string.IsNullOrEmpty(CallerMemberName))
            {
                this.KvAdd(CLog.skeys.CallerMemberName, CallerMemberName);
            }
            if (sourceLineNumber != 0)
            {
                this.KvAdd(CLog.skeys.sourceLineNumber, sourceLineNumber.ToString());
            }
        }
        #endregion
    }

}
