// Stand-in for SQL Server, for machines where SQL Server can't be installed (tests, the API run here).
// It listens on the loopback interface, speaks TDS to Microsoft.Data.SqlClient (Tds/), and runs the
// project's T-SQL on PostgreSQL (Sql/). Usage:
//   SqlServerStandIn --port 1433 --pg "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres"
// (or the PostgreSQL connection string in STANDIN_PG). STANDIN_TRACE=1 logs every batch to stderr.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using SqlServerStandIn.Tds;

int port = 1433;
string? pg = Environment.GetEnvironmentVariable("STANDIN_PG");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--pg": pg = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (string.IsNullOrEmpty(pg))
{
    Console.Error.WriteLine("usage: SqlServerStandIn [--port N] --pg \"<Npgsql connection string>\" (or STANDIN_PG)");
    return 2;
}

// varchar parameters arrive in code page 1252 (the collation the stand-in announces).
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

using var dataSource = NpgsqlDataSource.Create(pg);
var runner = new SqlServerStandIn.Sql.TSqlRunner();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");

// One thread per client connection; SqlClient pools its connections, so there are few and they live long.
int nextSpid = 51;
while (true)
{
    var client = listener.AcceptTcpClient();
    var session = new TdsSession(client, dataSource, runner, (ushort)Interlocked.Increment(ref nextSpid));
    new Thread(session.Run) { IsBackground = true, Name = "tds-client" }.Start();
}
