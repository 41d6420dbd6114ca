/*
 * Checks CLog, which writes one line of key="value" pairs per call to a file named after the
 * process key, with a Start line when the log opens and a Close line when it closes. Values added
 * with KvAdd are formatted by type. Unless marked persistent, a value appears only on the next
 * line written. MaxLevel drops lines above it. Each test opens a fresh file through LogFile.Unique
 * and calls CloseSplunkLog before reading the file back with LogFile.Lines.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using IxveVel;
using Xunit;

public class CLogTests
{
    // A self-signed certificate valid until 2095.
    const string CertBase64 = "MIIBhTCCASugAwIBAgIUWZN5skVSciXqHKa7LNWlLSsIArowCgYIKoZIzj0EAwIwFzEVMBMGA1UEAwwMSXh2ZVZlbCB0ZXN0MCAXDTI2MTIxMzE4MzEzMFoYDzIwOTUwNTI1MTgzMTMwWjAXMRUwEwYDVQQDDAxJeHZlVmVsIHRlc3QwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAASM8HdhJKlFXAv5SeOpEyC2ISHSfZrCQMEvHqdC2QtLiuE9PVJrMlTtEa0TkcXW0l8CAhO9P3YUSWJtpQ2bxlUlo1MwUTAdBgNVHQ4EFgQUGkTBsgUnR85uSmzZYr/WWZ3VAQowHwYDVR0jBBgwFoAUGkTBsgUnR85uSmzZYr/WWZ3VAQowDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNIADBFAiANeku8UUNDndk3qslrVz9wJDYTwuDIf+4TPu/QSVc7EgIhAItohNjiyH/Kxe9Nhs18/EksxfNou719P76ygpu69A2P";

    [Fact]
    public void LogFileHoldsTypedKeysLabelsAndSeverityFilter()
    {
        string proc = LogFile.Unique("clog");
        var log = new CLog(proc);
        // The format wraps the value, so 5 is written as "5 items".
        log.SetFormatString(CLog.skeys.itemCount, "{0} items");
        // Custom02 is written under the label myLabel instead of its own name.
        log.SetLabelString(CLog.skeys.Custom02, "myLabel");
        // Written trimmed, with the tab turned into a space, the line break removed and each
        // double quote escaped with a backslash; persistent keeps it on later lines.
        log.KvAdd(CLog.skeys.name, " a \"quoted\"\tvalue\r\n", persistent: true);
        log.KvAdd(CLog.skeys.itemCount, 5);
        log.KvAdd(CLog.skeys.Custom02, "labelled");
        // A UTC date is written with milliseconds and a +0000 offset.
        log.KvAdd(CLog.skeys.StartDate, new DateTime(2026, 3, 11, 14, 5, 9, 123, DateTimeKind.Utc));
        log.KvAdd(CLog.skeys.ADGuid, Guid.Empty);
        // An endpoint is split into an address key and a port key.
        log.KvAdd(CLog.skeys.IPSourceEndPoint, new IPEndPoint(IPAddress.Loopback, 8080));
        var mail = new MailMessage("from@x.org", "to@x.org", "subj", "body");
        mail.To.Add("two@x.org");
        // Recipients are joined with semicolons.
        log.KvAdd(mail, persistent: true);
        var dt = new DataTable("T1");
        dt.Columns.Add("c1");
        dt.Rows.Add("v");
        // A table is described by its name, row count and column names.
        log.KvAdd(dt, persistent: true);
        // A certificate is logged by its subject, under the name key.
        log.KvAdd(CLog.skeys.Certificate, new X509Certificate2(Convert.FromBase64String(CertBase64)));
        log.KvAddOption("/opt", null);
        log.KvAddMailLang(5);
        // KvSet replaces every earlier value for the key, so only Index="2" reaches the line.
        log.KvAdd(CLog.skeys.Index, "0");
        log.KvAdd(CLog.skeys.Index, "1");
        log.KvSet(CLog.skeys.Index, 2);
        // A null nullable value is written as the text null; persistent carries it onto the second
        // line.
        log.KvSet(CLog.skeys.Retried, (int?)null, true);
        // Only server and database are expected on the line; the test checks that no sqlConnection
        // key appears.
        log.KvAdd(CLog.skeys.sqlFrom, new System.Data.SqlClient.SqlConnection("Server=srvfrom;Database=db1;User ID=u;Password=p"));
        // The timer's name and its elapsed milliseconds go on the next line only.
        log.StartTimer("sw");
        log.WriteSplunkLog("mod", "step1");
        log.WriteSplunkLog("mod", "step2", CLog.iseverity.warning, "second");
        log.KvAdd(CLog.skeys.Custom04, "fordebug");
        // Debug is above the default maximum level, so this line is dropped, yet it still uses up
        // the one-shot Custom04 key: the step3 line does not carry it.
        log.WriteSplunkLog("mod", "dropped", CLog.iseverity.debug);
        log.WriteSplunkLog("mod", "step3");
        log.CloseSplunkLog();

        string[] lines = LogFile.Lines(proc);
        // The Start line, step1, step2, step3 and the Close line.
        Assert.Equal(5, lines.Length);
        Assert.Contains("module=\"Start\"", lines[0]);
        Assert.Contains("process=\"" + proc + "\"", lines[0]);
        string first = lines[1];
        // Each line opens with a millisecond UTC timestamp and then the severity.
        Assert.Matches("^\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d\\.\\d{3}\\+0000 severity=\"info\"", first);
        Assert.Contains("module=\"mod\" modulestep=\"step1\"", first);
        Assert.Contains("name=\"a \\\"quoted\\\" value\"", first);
        Assert.Contains("itemCount=\"5 items\"", first);
        Assert.Contains("myLabel=\"labelled\"", first);
        Assert.Contains("StartDate=\"2026-03-11T14:05:09.123+0000\"", first);
        Assert.Contains("ADGuid=\"00000000-0000-0000-0000-000000000000\"", first);
        Assert.Contains("IPSource=\"127.0.0.1\" IPSourcePort=\"8080\"", first);
        Assert.Contains("emailFrom=\"from@x.org\" emailTo=\"to@x.org;two@x.org\" emailSubject=\"subj\"", first);
        Assert.Contains("TableName=\"T1\" RowCount=\"1\" ColumnName=\"c1\"", first);
        Assert.Contains("name=\"CN=IxveVel test\"", first);
        Assert.Contains("Option=\"/opt=[null]\"", first);
        Assert.Contains("MailLang=\"nl;en;\"", first);
        Assert.Contains("Index=\"2\"", first);
        Assert.DoesNotContain("Index=\"1\"", first);
        Assert.DoesNotContain("Index=\"0\"", first);
        Assert.Contains("sqlFrom=\"srvfrom\" sqlDatabase=\"db1\"", first);
        Assert.DoesNotContain("sqlConnection", first);
        Assert.Matches("StopWatchName=\"sw\" StopWatch=\"\\d+ ms\"", first);
        string second = lines[2];
        Assert.Contains("severity=\"warning\"", second);
        Assert.Contains("result=\"second\"", second);
        Assert.Contains("name=\"a \\\"quoted\\\" value\"", second);
        Assert.DoesNotContain("itemCount", second);
        Assert.DoesNotContain("StopWatch", second);
        Assert.Contains("emailSubject=\"subj\"", second);
        Assert.Contains("TableName=\"T1\"", second);
        Assert.Contains("Retried=\"null\"", second);
        Assert.DoesNotContain("fordebug", lines[3]);
        Assert.Contains("module=\"Close\"", lines[4]);
        Assert.DoesNotContain("dropped", string.Join("\n", lines));
    }

    [Fact]
    public void MaxLevelDebugLetsDebugLinesThrough()
    {
        string proc = LogFile.Unique("clogdebug");
        // With MaxLevel at debug, debug lines are written; setting it to err afterwards drops a
        // warning line.
        var log = new CLog(proc) { MaxLevel = CLog.iseverity.debug };
        log.WriteSplunkLog("mod", "shown", CLog.iseverity.debug);
        log.MaxLevel = CLog.iseverity.err;
        log.WriteSplunkLog("mod", "hidden", CLog.iseverity.warning);
        log.CloseSplunkLog();
        string all = string.Join("\n", LogFile.Lines(proc));
        Assert.Contains("modulestep=\"shown\"", all);
        Assert.DoesNotContain("hidden", all);
    }

    /// <summary>
    /// Throws an exception that wraps an inner one, so the deep and short error forms differ.
    /// </summary>
    static void Thrower() => throw new InvalidOperationException("outer", new ArgumentException("inner"));

    [Fact]
    public void ErrorsAndMessagesAreWrittenWithTheirSeverity()
    {
        string proc = LogFile.Unique("clogerr");
        var log = new CLog(proc);
        Exception caught = null;
        try { Thrower(); } catch (Exception ex) { caught = ex; }

        // The deep form chains exception type names with arrows and ends with the innermost
        // message; null gives "Unknown error", and the short form is the outer message followed by
        // a location.
        Assert.StartsWith("[InvalidOperationException] -> [ArgumentException]: inner", CLog.GetDeepError(caught));
        Assert.Equal("Unknown error", CLog.GetDeepError(null));
        Assert.StartsWith("outer (Locatie: ", log.GetShortError(caught));

        log.WriteException("task", "step", caught);
        // With no step argument, the calling method's name becomes the module and the text becomes
        // the step.
        log.WriteException("short", caught);
        // An unhandled exception is written at emerg, with its message as the result.
        log.WriteException("unhandled", "u", new UnhandledExceptionEventArgs(new Exception("boom"), true));
        var unobserved = new System.Threading.Tasks.UnobservedTaskExceptionEventArgs(new AggregateException(new Exception("a"), new AggregateException(new Exception("b"))));
        // Nested aggregates are flattened into "a;b;", and writing the event marks the exception
        // observed.
        log.WriteException("tasks", "t", unobserved);
        Assert.True(unobserved.Observed);
        log.KvAdd(CLog.skeys.Custom02, "callerkey");
        // Adds the caller's source file path and carries the one-shot Custom02 key added just
        // before.
        log.WriteSplunkLogM("mstep");
        log.syslog(0, 3, "sysmsg");
        var dt = new DataTable("TE");
        dt.Columns.Add("a");
        dt.Rows.Add("ok");
        dt.Rows.Add("bad");
        dt.Rows[1].RowError = "row broke";
        // Writes a line for the table with its column names, and a line for the failing row giving
        // its index, values and error text.
        log.TableErrorToLog(dt);
        // A valid certificate gives an info line stating the remaining time.
        log.CheckStatusCertificate(new X509Certificate2(Convert.FromBase64String(CertBase64)));
        var schemas = new XmlSchemaSet();
        // The schema types n as int, so "<n>x</n>" fails validation, and the callback logs an err
        // line.
        schemas.Add("", XmlReader.Create(new System.IO.StringReader(
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='n' type='xs:int'/></xs:schema>")));
        var doc = new XmlDocument { Schemas = schemas };
        doc.LoadXml("<n>x</n>");
        doc.Validate((s, e) => log.WriteXmlSchemaValidationEvent("xsd", "validate", e));
        log.CloseSplunkLog();

        string[] lines = LogFile.Lines(proc);
        Assert.Contains(lines, l => l.Contains("severity=\"err\"") && l.Contains("module=\"task\" modulestep=\"step\"") && l.Contains("result=\"[InvalidOperationException] -> [ArgumentException]: inner"));
        Assert.Contains(lines, l => l.Contains("module=\"ErrorsAndMessagesAreWrittenWithTheirSeverity\" modulestep=\"short\""));
        Assert.Contains(lines, l => l.Contains("severity=\"emerg\"") && l.Contains("module=\"unhandled\"") && l.Contains("result=\"boom\""));
        Assert.Contains(lines, l => l.Contains("module=\"tasks\"") && l.Contains("result=\"Unobserved Task Error:a;b;\""));
        Assert.Contains(lines, l => l.Contains("modulestep=\"mstep\"") && l.Contains("Custom02=\"callerkey\"") && l.Contains("sourceFilePath=") && l.Contains("CLogTests.cs"));
        Assert.Contains(lines, l => l.Contains("severity=\"err\"") && l.Contains("result=\"sysmsg\"") && l.Contains("PRI=\"14\""));
        Assert.Contains(lines, l => l.Contains("result=\"Table Error\"") && l.Contains("sqlTableName=\"TE\"") && l.Contains("sqlColumnNames=\"Names:a;\""));
        Assert.Contains(lines, l => l.Contains("sqlColumnValues=\"Row=1,Values:bad;\"") && l.Contains("sqlRowNumber=\"1\"") && l.Contains("sqlRowError=\"row broke\""));
        Assert.Contains(lines, l => l.Contains("severity=\"info\"") && l.Contains("module=\"CheckCertificate\"") && l.Contains("result=\"remaining "));
        Assert.Contains(lines, l => l.Contains("severity=\"err\"") && l.Contains("module=\"xsd\" modulestep=\"validate\""));
    }

    [Fact]
    public void FlushAndRolloverStartANewLog()
    {
        string proc = LogFile.Unique("clogroll");
        var log = new CLog(proc, hourlyLog: true);
        Assert.False(log.CheckFlush());
        // Flushing writes Close and then a new Start, so the file reads Start, Close, Start,
        // after.
        log.FlushSplunkLog();
        log.WriteSplunkLog("after", "flush");
        // A second open of the same hourly file closes the shared writer first.
        log = new CLog(proc, hourlyLog: true);
        // Neither this constructor nor OpenSplunkLog writes a Close line; each writes only a
        // Start, as the expected module list shows.
        log.OpenSplunkLog(proc, hourly: true);
        // A log opened on an earlier day rolls over at the next line that asks for it.
        typeof(CLog).GetField("LogOpened", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(log, DateTime.Today.AddDays(-1));
        // With LogOpened moved to the previous day through reflection, checkFlushing makes this
        // call write the mod line and then roll over with Close and Start.
        log.WriteSplunkLog("mod", "last of the day", CLog.iseverity.info, checkFlushing: true);
        log.CloseSplunkLog();

        // Pulls the module of every line, in file order.
        string[] modules = LogFile.Lines(proc).Select(l => Regex.Match(l, "module=\"([^\"]*)\"").Groups[1].Value).ToArray();
        Assert.Equal(new[] { "Start", "Close", "Start", "after", "Start", "Start", "mod", "Close", "Start", "Close" }, modules);
        // Every rollover keeps the hourly file name.
        Assert.All(System.IO.Directory.GetFiles(System.IO.Path.GetTempPath(), proc + "*.csv"),
            f => Assert.Equal(proc.Length + 10, System.IO.Path.GetFileNameWithoutExtension(f).Length));
    }
}
