// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Program.cs starts it: mono SqlServerStandIn.exe [port] [catalog.xml]. It listens on 127.0.0.1 only
// (port 1433 by default, 0 picks a free one), serves each connection on its own thread, and prints
// "listening on 127.0.0.1:PORT" once it accepts connections.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string catalogPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.xml");
            var catalog = Catalog.Load(catalogPath);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var connection = new Connection(client, catalog);
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }
    }
}
