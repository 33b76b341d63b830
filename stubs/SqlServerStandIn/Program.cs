// Stand-in for Microsoft SQL Server: listens on a loopback port and serves the project's database from a
// SQLite file, made from the project's T-SQL schema script when the file is new.
//   dotnet SqlServerStandIn.dll --port 14330 --db raltenex.db --schema ../../RalteNex/db/schema.sql
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

int port = 14330;
string db = "raltenex.db", schema = "schema.sql";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--db") db = args[i + 1];
    if (args[i] == "--schema") schema = args[i + 1];
}
SQLitePCL.Batteries_V2.Init();
var engine = new Engine(db, schema);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, database {db}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
}
