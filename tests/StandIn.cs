using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServer) on a free port for the test run and stops it
/// at the end. Tests share the databases "src", "dst" and "dst2" and keep to tables of their own.
/// </summary>
public sealed class StandIn : IDisposable
{
    readonly Process process;
    public readonly int Port;

    public StandIn()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string configuration = new DirectoryInfo(dir).Parent.Name;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        string dll = Path.Combine(dir, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServerStandIn.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
        string line = process.StandardOutput.ReadLine();
        Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }

    public string ConnectionString(string database) =>
        $"Data Source=127.0.0.1,{Port};Initial Catalog={database};User ID=tester;Password=secret;Encrypt=false;Connect Timeout=10";

    /// <summary>A connection string for a port where nothing listens.</summary>
    public static string Unreachable()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"Data Source=127.0.0.1,{port};Initial Catalog=src;User ID=tester;Password=secret;Encrypt=false;Connect Timeout=1";
    }

    public SqlConnection Open(string database)
    {
        var c = new SqlConnection(ConnectionString(database));
        c.Open();
        return c;
    }

    /// <summary>Runs SQL of the test's own, with its values as parameters.</summary>
    public object Run(string database, string sql, params (string name, object value)[] parameters)
    {
        using var c = Open(database);
        using var cmd = new SqlCommand(sql, c);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>A table of people (id, name) in database db with rows 1..rows, under name t or a new one.</summary>
    public string People(string database, int rows, string t = null, string extra = "")
    {
        t ??= LogFile.Unique("P");
        Run(database, $"create table dbo.{t} (id int not null primary key, name nvarchar(50) not null{extra})");
        for (int i = 1; i <= rows; i++)
            Run(database, $"insert into dbo.{t} (id, name) values (@id, @name)", ("@id", i), ("@name", "name" + i));
        return t;
    }

    public int Count(string database, string table) => (int)Run(database, $"select count(*) from {table}");

    public string[] Column(string database, string sql)
    {
        using var c = Open(database);
        using var reader = new SqlCommand(sql, c).ExecuteReader();
        var values = new System.Collections.Generic.List<string>();
        while (reader.Read()) values.Add(Convert.ToString(reader[0], System.Globalization.CultureInfo.InvariantCulture));
        return values.ToArray();
    }
}

[CollectionDefinition("SQL Server stand-in")]
public class StandInCollection : ICollectionFixture<StandIn> { }
