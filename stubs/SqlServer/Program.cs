// Stand-in for SQL Server: listens on 127.0.0.1 for the program's SqlClient and runs what it sends
// in PostgreSQL. "--load FILE..." loads T-SQL scripts through the same rewrites, then exits.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

string pg = Environment.GetEnvironmentVariable("VALVIREL_PG") ?? "Host=127.0.0.1;Username=valvirel;Password=valvirel;Database=valvirel";
int port = 1433;
var load = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--pg") pg = args[++i];
    else if (args[i] == "--load") load.AddRange(args.Skip(i + 1));
}
var tsql = new TSql(pg + ";Pooling=false");
tsql.Setup();
if (load.Count > 0)
{
    foreach (string file in load)
        tsql.Load(file);
    return;
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => { using (client) new TdsConnection(client, tsql).Run(); }) { IsBackground = true }.Start();
}
