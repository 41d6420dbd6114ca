// Example: copies a table from one database into another through IxveVel, against the SQL
// Server stand-in (stubs/SqlServer). The stand-in's port is the first argument, or
// IXVEVEL_SQL_PORT; example/run starts the stand-in, runs this and stops it again.
using System;
using System.Data.SqlClient;
using IxveVel;

static class Program
{
    static int Main(string[] args)
    {
        // The ?? binds tighter than ?:, so the environment variable and then 1433 are tried only
        // when no argument is given.
        string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("IXVEVEL_SQL_PORT") ?? "1433";
        string ConnectionString(string database) =>
            $"Data Source=127.0.0.1,{port};Initial Catalog={database};User ID=example;Password=example;Encrypt=false";

        var log = new CLog();
        string logFile = log.OpenSplunkLog("IxveVelExample");

        using (var source = new SqlConnection(ConnectionString("ExampleSource")))
        {
            source.Open();
            new SqlCommand("create table dbo.Person (id int not null primary key, name nvarchar(50) not null, born date null)", source).ExecuteNonQuery();
            var insert = new SqlCommand("insert into dbo.Person (id, name, born) values (@id, @name, @born)", source);
            foreach (var (id, name, born) in new[] { (1, "Ada Lovelace", new DateTime(1815, 12, 10)), (2, "Alan Turing", new DateTime(1912, 6, 23)), (3, "Grace Hopper", new DateTime(1906, 12, 9)) })
            {
                // One command is reused for all rows, so its parameters are cleared first;
                // otherwise each row would add another set of @id, @name and @born to the command.
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("@id", id);
                insert.Parameters.AddWithValue("@name", name);
                insert.Parameters.AddWithValue("@born", born);
                insert.ExecuteNonQuery();
            }
        }
        using (var target = new SqlConnection(ConnectionString("ExampleTarget")))
        {
            target.Open();
            new SqlCommand("create table dbo.Person (id int not null primary key, name nvarchar(50) not null, born date null)", target).ExecuteNonQuery();
        }

        // The bulker is handed to the worker, and its messages text is printed afterwards as the
        // run report.
        var bulker = new Bulker(log, IsHTML: false);
        var connections = new ELLATECConnections("IxveVelExample", spl: log);
        var worker = new DataWorker("CopyPersons", connections.Create(-1, ConnectionString("ExampleSource")), connections.Create(-1, ConnectionString("ExampleTarget")), bulker)
        {
            SourceQuery = "select id, name, born from dbo.Person",
            Destination = "dbo.Person"
        };
        bool error = false;
        // The number of copied records comes back as the result and a failure through the ref
        // flag, which also picks the message and the exit code below.
        int copied = worker.ExecuteStream(ref error);

        Console.WriteLine("Run report:");
        Console.Write(bulker.messages);
        Console.WriteLine($"Records copied: {copied} ({(error ? worker.GetErrormessage() : "no error")})");
        // A fresh connection reads back what arrived in the target after the worker has finished
        // with it.
        using (var target = new SqlConnection(ConnectionString("ExampleTarget")))
        {
            target.Open();
            using var reader = new SqlCommand("select id, name, born from dbo.Person order by id", target).ExecuteReader();
            Console.WriteLine("Destination rows:");
            while (reader.Read())
                Console.WriteLine($"  {reader.GetInt32(0)} {reader.GetString(1)} {reader.GetDateTime(2):yyyy-MM-dd}");
        }
        log.CloseSplunkLog();
        Console.WriteLine($"Log file: {logFile}");
        return error ? 1 : 0;
    }
}
