// Stand-in for SQL Server: a plain TDS server that the tests and the example start.
// It is not SQL Server: databases live in memory for the life of the process, any SQL login is
// accepted and holds every permission, and encryption is not supported (connect with Encrypt=false).
// Usage: SqlServerStandIn <port>   (0 takes a free port; the port in use is printed first)
// With STANDIN_TRACE=<file> every request and reply is appended to that file in hex.
using System.Net;
using System.Net.Sockets;

static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        var server = new Server();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Connection(server, client).Run()) { IsBackground = true }.Start();
        }
    }
}
