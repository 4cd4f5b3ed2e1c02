/*
 * Runs a line echo over loopback TCP. A server's OnReceived handler sends each session's datagram
 * back to it, and a client sends each remaining argument as one line and prints the echo. Both
 * sides use LineResolver, so a datagram is one whole line. The client waits up to 5000 ms for the
 * connection and for each echo, and returns 1 if either wait fails, otherwise 0 after
 * disconnecting both sides.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using cmmLib;

namespace Example
{
    /// <summary>
    /// An echo server and a client on 127.0.0.1: dotnet run --project example -- [port] line...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 9000, first = 0;
            // TryParse sets port to 0 when it fails, hence the reset: "8080 hi" uses port 8080 and
            // sends one line, while "hi there" uses 9000 and sends both words.
            if (args.Length > 0 && int.TryParse(args[0], out port))
                first = 1;
            else
                port = 9000;
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Loopback, port);

            TcpServerEx server = new TcpServerEx();
            server.IPEndPoint = endpoint;
            server.Resolver = new LineResolver();
            server.OnReceived += delegate(object sender, EventArgs e)
            {
                TcpClientEx from = (TcpClientEx)sender;
                server.Send(from, from.Datagram);
            };
            server.StartListen();

            // Auto-reset, so each WaitOne consumes one echo and the next line waits for its own.
            AutoResetEvent echoed = new AutoResetEvent(false);
            ManualResetEvent connected = new ManualResetEvent(false);
            TcpClientEx client = new TcpClientEx();
            client.IPEndPoint = endpoint;
            client.Resolver = new LineResolver();
            client.OnConnected += delegate { connected.Set(); };
            client.OnReceived += delegate(object sender, EventArgs e)
            {
                Console.Write("echo: " + Encoding.UTF8.GetString(((TcpClientEx)sender).Datagram.DataBuffer));
                echoed.Set();
            };
            client.Connect();
            if (!connected.WaitOne(5000))
            {
                Console.Error.WriteLine("could not connect to " + endpoint);
                return 1;
            }

            for (int i = first; i < args.Length; i++)
            {
                client.Send(Encoding.UTF8.GetBytes(args[i] + "\n"));
                if (!echoed.WaitOne(5000))
                {
                    Console.Error.WriteLine("no echo of " + args[i]);
                    return 1;
                }
            }
            client.Disconnect();
            server.Disconnect();
            return 0;
        }
    }
}
