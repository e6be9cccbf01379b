// Stand-in for SQL Server, which can't be had on these machines; it is not SQL Server. It listens on
// 127.0.0.1 and speaks the part of TDS 7.4 that Mono's SqlClient sends for this project's callers
// (prelogin, SQL login, SQL batch, RPC sp_executesql, transaction-manager requests, attention), and
// runs the SQL in SQLite: the file that the login names in AttachDbFilename, resolved against the data
// directory, is attached as schema dbo.
//
// Usage: SqlServer PORT DATA_DIRECTORY
using System.Net;
using System.Net.Sockets;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServer PORT DATA_DIRECTORY");
    return 2;
}

string dataDirectory = Path.GetFullPath(args[1]);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, databases in {dataDirectory}");

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, dataDirectory).Run());
}
