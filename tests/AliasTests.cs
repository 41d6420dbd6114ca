/*
 * Exercises the alias layer: cAlias parses one comma-separated alias value, and cRegAlias loads
 * every string value under the client ConnectTo key. SQLHelper and CLog then use those aliases to
 * pick a server or to log them. ELLATECConnection.GetConnectionString is checked for every
 * eWellKnownConnections target and for the way registered aliases override server names. The
 * nested Aliases type writes registry values for the span of a using block, so checks that need an
 * alias must run inside that block. The last test compares both text forms of a dumped stored
 * procedure call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using IxveVel;
using Microsoft.Win32;
using Xunit;

public class AliasTests
{
    /// <summary>
    /// Path under HKEY_LOCAL_MACHINE; the Aliases helper writes here, and the code under test is
    /// expected to read this same key.
    /// </summary>
    const string ConnectTo = @"SOFTWARE\Microsoft\MSSQLSERVER\Client\ConnectTo";

    /// <summary>
    /// Writes client aliases into the machine's registry for the length of one test.
    /// </summary>
    sealed class Aliases : IDisposable
    {
        readonly string[] names;
        public Aliases(params (string name, object value)[] values)
        {
            names = values.Select(v => v.name).ToArray();
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(ConnectTo);
            // SetValue picks the registry type from the object, so an int is stored as a DWORD
            // rather than a string; the tests use this to plant a non-string alias.
            foreach (var (name, value) in values)
                key.SetValue(name, value);
        }
        public void Dispose()
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(ConnectTo);
            foreach (string name in names)
                key.DeleteValue(name, false);
        }
    }

    [Fact]
    public void AliasValuesParseAndRoundTrip()
    {
        // Splitting on commas gives protocol, name and port; the backslash instance part stays in
        // the name, and ToString joins the three back into the same text.
        var alias = new cAlias(@"DBMSSOCN,srv\inst,1433");
        Assert.False(alias.error);
        Assert.Equal("DBMSSOCN", alias.protocol);
        Assert.Equal(@"srv\inst", alias.name);
        Assert.Equal(1433, alias.port);
        Assert.Equal(@"DBMSSOCN,srv\inst,1433", alias.ToString());

        // A port that is not a number leaves port null without an error, the fourth field is
        // dropped, and ToString then writes only protocol and name.
        var noPort = new cAlias("DBNMPNTW,srv,x,extra");
        Assert.False(noPort.error);
        Assert.Null(noPort.port);
        Assert.Equal("DBNMPNTW,srv", noPort.ToString());

        // Text with no comma sets error, while null input only leaves name null.
        Assert.True(new cAlias("nocomma").error);
        Assert.Null(new cAlias(null).name);
    }

    [Fact]
    public void RegistryAliasesLoadLookUpAndLog()
    {
        // Unique names keep these values apart from any aliases already on the machine.
        string a = LogFile.Unique("alias"), b = LogFile.Unique("alias"), n = LogFile.Unique("alias");
        // The third value is an int, which Load skips: it gets no dictionary entry, and getAlias
        // returns null for it.
        using var aliases = new Aliases((a, "DBMSSOCN,srv1,1500"), (b, "DBNMPNTW,srv2"), (n, 7));
        var reg = new cRegAlias();
        int count = reg.Load();
        Assert.Equal(reg.Aliases.Count, count);
        Assert.Equal("srv1", reg.Aliases[a].name);
        Assert.False(reg.Aliases.ContainsKey(n));
        Assert.Contains($"[{a}:DBMSSOCN,srv1,1500]", reg.ToString());
        Assert.Contains($"[{b}:DBNMPNTW,srv2]", reg.ToString());
        Assert.Equal(1500, reg.getAlias(a).port);
        Assert.Null(reg.getAlias(n));
        Assert.Null(reg.getAlias("no such alias"));

        // The alias name itself comes back when the registry holds it; otherwise the second
        // argument is returned.
        Assert.Equal(a, SQLHelper.GetSqlServerInstance(a, "fallback"));
        Assert.Equal("fallback", SQLHelper.GetSqlServerInstance("no such alias", "fallback"));

        string proc = LogFile.Unique("aliaslog");
        var log = new CLog(proc);
        log.WriteSQLAliases();
        // Closing flushes the file, so LogFile.Lines sees the alias line.
        log.CloseSplunkLog();
        Assert.Contains(LogFile.Lines(proc), l => l.Contains($"[{a}:DBMSSOCN,srv1,1500]") && l.Contains($"[{b}:DBNMPNTW,srv2]"));
    }

    [Fact]
    public void WellKnownConnectionStringsNameTheirTargets()
    {
        foreach (eWellKnownConnections target in Enum.GetValues(typeof(eWellKnownConnections)))
        {
            string cs = ELLATECConnection.GetConnectionString(target, "app", readOnly: true, connectTO: 12);
            // Only none and other have no connection string; every other target must carry
            // integrated security, the read-only intent, the timeout and the application name
            // passed in.
            if (target == eWellKnownConnections.none || target == eWellKnownConnections.other)
            {
                Assert.Null(cs);
                continue;
            }
            var b = new SqlConnectionStringBuilder(cs);
            Assert.True(b.IntegratedSecurity);
            Assert.False(string.IsNullOrEmpty(b.DataSource));
            Assert.False(string.IsNullOrEmpty(b.InitialCatalog));
            Assert.Equal(ApplicationIntent.ReadOnly, b.ApplicationIntent);
            Assert.Equal(12, b.ConnectTimeout);
            Assert.Equal("app", b.ApplicationName);
            Assert.Equal(cs, ELLATECConnection.GetSqlConnection(target, "app", true, 12).ConnectionString);
        }
        // Called with defaults, the intent is ReadWrite.
        var idpbw = new SqlConnectionStringBuilder(ELLATECConnection.GetConnectionString(eWellKnownConnections.idpbw));
        Assert.Equal("idpbw.sqlprd.corp.example", idpbw.DataSource);
        Assert.Equal("idpbw", idpbw.InitialCatalog);
        Assert.Equal(ApplicationIntent.ReadWrite, idpbw.ApplicationIntent);
    }

    [Fact]
    public void L3TargetsAndHscommonFollowTheirAliases()
    {
        string DataSource(eWellKnownConnections target, string alias = null) =>
            new SqlConnectionStringBuilder(ELLATECConnection.GetConnectionString(target, alias: alias)).DataSource;

        // A caller's alias counts only when the registry holds it; the L3 targets force MDL3.
        using (new Aliases(("MDL3", "DBMSSOCN,l3host"), ("HSCOMMONDB", "DBMSSOCN,hshost"), ("myalias", "DBMSSOCN,h")))
        {
            // The MDL3 alias wins for all three L3 targets, even when the caller passes another
            // registered alias.
            Assert.Equal("MDL3", DataSource(eWellKnownConnections.sckcenmasterdatal3));
            Assert.Equal("MDL3", DataSource(eWellKnownConnections.app2appL3, "myalias"));
            Assert.Equal("MDL3", DataSource(eWellKnownConnections.MDToegangL3));
            Assert.Equal("HSCOMMONDB", DataSource(eWellKnownConnections.hscommon));
            Assert.Equal("myalias", DataSource(eWellKnownConnections.sap, "myalias"));
        }
        // Once Dispose has removed the aliases, L3 falls back to serverMDL3 and hscommon to
        // IDPBWDB, and sap ignores the caller's now unregistered alias and uses its own server.
        Assert.Equal(ELLATECConnection.serverMDL3, DataSource(eWellKnownConnections.sckcenmasterdatal3));
        Assert.Equal("IDPBWDB", DataSource(eWellKnownConnections.hscommon));
        Assert.Equal("sap.sqlprd.corp.example", DataSource(eWellKnownConnections.sap, "myalias"));
    }

    [Fact]
    public void StoredProcedureCallDumpsAsExecOrLogPairs()
    {
        var cmd = new SqlCommand("dbo.p") { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("s", SqlDbType.NVarChar).Value = "o'k";
        cmd.Parameters.Add("g", SqlDbType.UniqueIdentifier).Value = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        cmd.Parameters.Add("d", SqlDbType.DateTime2).Value = new DateTime(2026, 3, 11, 12, 30, 45, 678);
        cmd.Parameters.Add("b", SqlDbType.Bit).Value = true;
        cmd.Parameters.Add("i", SqlDbType.Int).Value = 42;
        cmd.Parameters.Add("n", SqlDbType.Int).Value = DBNull.Value;
        cmd.Parameters.Add("@q", SqlDbType.Int).Value = 5;

        // In the exec form each name gets an @ unless it already has one, strings and Guids go in
        // single quotes with inner quotes left as they are, the Guid is upper case, the DateTime2
        // drops its milliseconds, true becomes 1 and DBNull becomes NULL.
        Assert.Equal("exec dbo.p @s='o'k' @g='0F8FAD5B-D9CB-469F-A165-70867728950E' @d='2026-03-11 12:30:45' @b=1 @i=42 @n=NULL @q=5" + Environment.NewLine,
            SQLHelper.DumpStoredProcedureCall(cmd));
        // The log form starts with an "sp" pair, keeps each parameter name as given, and puts the
        // exec-form value inside double quotes.
        Assert.Equal("\"sp\"=\"dbo.p\" \"s\"=\"'o'k'\" \"g\"=\"'0F8FAD5B-D9CB-469F-A165-70867728950E'\" \"d\"=\"'2026-03-11 12:30:45'\" \"b\"=\"1\" \"i\"=\"42\" \"n\"=\"NULL\" \"@q\"=\"5\"" + Environment.NewLine,
            SQLHelper.DumpStoredProcedureCall(cmd, forLog: true));
        // A command that is not a stored procedure dumps as null.
        Assert.Null(SQLHelper.DumpStoredProcedureCall(new SqlCommand("select 1")));
    }
}
