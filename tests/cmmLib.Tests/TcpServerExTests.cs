/*
 * Tests TcpServerEx on a loopback port chosen by the OS, with handlers that queue each accepted
 * session and each session that received a datagram. Join connects a raw TcpClient and waits for
 * its session, so sessions pair with sockets in joining order. Dispose disconnects every client
 * and stops listening after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using Xunit;

namespace cmmLib.Tests
{
    public class TcpServerExTests : IDisposable
    {
        private readonly TcpServerEx server = new TcpServerEx();
        private readonly BlockingCollection<TcpClientEx> accepted = new BlockingCollection<TcpClientEx>();
        private readonly BlockingCollection<TcpClientEx> received = new BlockingCollection<TcpClientEx>();

        public TcpServerExTests()
        {
            server.IPEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
            server.Resolver = new LineResolver();
            server.OnAccepted += delegate(object sender, EventArgs e) { accepted.Add((TcpClientEx)sender); };
            server.OnReceived += delegate(object sender, EventArgs e) { received.Add((TcpClientEx)sender); };
        }

        public void Dispose()
        {
            server.Disconnect();
            server.StopListen();
        }

        private TcpClient Join(out TcpClientEx session)
        {
            TcpClient tcp = new TcpClient();
            // The listener's LocalEndpoint carries the port actually bound.
            tcp.Connect((IPEndPoint)server.TcpListener.LocalEndpoint);
            session = Wait.Next(accepted);
            return tcp;
        }

        [Fact]
        public void AcceptsReceivesAndSendsToOneOrAll()
        {
            server.StartListen();
            TcpClientEx sessionA, sessionB;
            using TcpClient a = Join(out sessionA), b = Join(out sessionB);
            Assert.Equal(2, server.ClientTable.Count);
            // ClientTable is keyed by ClientID and holds the very session objects handed to
            // OnAccepted.
            Assert.Same(sessionA, server.ClientTable[sessionA.ClientID]);

            a.GetStream().Write(Wait.Bytes("hi\n"));
            TcpClientEx sender = Wait.Next(received);
            Assert.Equal("hi\n", Wait.Text(sender.Datagram));
            Assert.Equal(sessionA.ClientID, sender.ClientID);

            server.Send(sender, new LineDatagram(Wait.Bytes("obj\n")));
            server.Send(sessionA.ClientID, Wait.Bytes("id\n"));
            server.Send(Wait.Bytes("all\n"));
            server.Send(new LineDatagram(Wait.Bytes("dgm\n")));
            // a gets all four sends, 4 + 3 + 4 + 4 = 15 bytes; b gets only the two sent to all, 8
            // bytes.
            Assert.Equal("obj\nid\nall\ndgm\n", Wait.Read(a, 15));
            Assert.Equal("all\ndgm\n", Wait.Read(b, 8));
        }

        [Fact]
        public void SendsToAllWhileClientsComeAndGo()
        {
            server.StartListen();
            Exception error = null;
            bool done = false;
            // Broadcasts in a loop while 50 clients connect and drop, so sending to all must cope
            // with sessions being added and removed. Any exception is kept and asserted null, and
            // Volatile makes the stop flag visible across threads.
            Thread broadcast = new Thread(() =>
            {
                try { while (!Volatile.Read(ref done)) server.Send(Wait.Bytes("all\n")); }
                catch (Exception ex) { error = ex; }
            });
            broadcast.Start();
            for (int i = 0; i < 50; i++)
                Join(out TcpClientEx session).Close();
            Volatile.Write(ref done, true);
            Assert.True(broadcast.Join(Wait.Timeout));
            Assert.Null(error);
        }

        [Fact]
        public void DisconnectsClientsAndRemovesThoseThatLeave()
        {
            server.StartListen();
            TcpClientEx sessionA, sessionB, sessionC;
            using TcpClient a = Join(out sessionA), b = Join(out sessionB), c = Join(out sessionC);

            server.Disconnect(sessionA.ClientID);
            Assert.Equal("", Wait.Read(a, 1));
            // Disconnecting by ClientID closes that socket, so a reads EOF, and drops the session
            // from the table.
            Assert.False(server.ClientTable.ContainsKey(sessionA.ClientID));

            c.Close();
            // Closing from the client side makes the server remove c on another thread, hence the
            // polling; only b remains.
            Wait.Until(() => server.ClientTable.Count == 1);

            server.Disconnect();
            Assert.Equal("", Wait.Read(b, 1));
            Assert.Empty(server.ClientTable);
        }

        [Fact]
        public void DropsConnectionsBeyondMaxConnectionAndStopsListening()
        {
            server.MaxConnection = 1;
            server.StartListen();
            TcpClientEx session;
            using TcpClient a = Join(out session);
            using TcpClient b = new TcpClient();
            // With MaxConnection 1 the TCP connect still completes, but the server closes the
            // extra socket: b reads EOF and the table keeps one session.
            b.Connect((IPEndPoint)server.TcpListener.LocalEndpoint);
            Assert.Equal("", Wait.Read(b, 1));
            Assert.Single(server.ClientTable);

            server.StopListen();
            // After StopListen the test expects a new connect to the old endpoint to be refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect((IPEndPoint)server.TcpListener.LocalEndpoint));
        }
    }
}
