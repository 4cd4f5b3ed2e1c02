/*
 * Tests TcpClientEx against a plain TcpListener on loopback. xUnit builds a new instance for each
 * test, so each test gets its own listener, connected client and accepted remote socket, with
 * connecting and connected already asserted in that order. Dispose closes the remote side and
 * stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using Xunit;

namespace cmmLib.Tests
{
    public class TcpClientExTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; the client reads the chosen one back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpClientEx client = new TcpClientEx();
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly BlockingCollection<TcpClientEx> received = new BlockingCollection<TcpClientEx>();
        private TcpClient remote;

        public TcpClientExTests()
        {
            peer.Start();
            client.IPEndPoint = (IPEndPoint)peer.LocalEndpoint;
            client.Resolver = new LineResolver();
            client.OnConnecting += delegate { events.Add("connecting"); };
            client.OnConnected += delegate { events.Add("connected"); };
            client.OnDisconnecting += delegate { events.Add("disconnecting"); };
            client.OnDisconnected += delegate { events.Add("disconnected"); };
            client.OnReceived += delegate(object sender, EventArgs e) { received.Add((TcpClientEx)sender); };
            client.Connect();
            // WaitAsync bounds the accept to Wait.Timeout; on timeout, Result throws and the test
            // fails.
            remote = peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMilliseconds(Wait.Timeout)).Result;
            Assert.Equal("connecting", Wait.Next(events));
            Assert.Equal("connected", Wait.Next(events));
        }

        public void Dispose()
        {
            remote.Dispose();
            peer.Stop();
        }

        [Fact]
        public void ReceivesDatagramsRepliesAndDisconnects()
        {
            // The second line is split across two writes 50 ms apart, so the client must hold "tw"
            // until "o\n" completes it.
            remote.GetStream().Write(Wait.Bytes("one\ntw"));
            Thread.Sleep(50);
            remote.GetStream().Write(Wait.Bytes("o\n"));

            TcpClientEx first = Wait.Next(received);
            Assert.Equal("one\n", Wait.Text(first.Datagram));
            Assert.Equal(client.ClientID, first.ClientID);
            Assert.Equal("two\n", Wait.Text(Wait.Next(received).Datagram));

            first.Send(Wait.Bytes("ack\n"));
            client.Send(new LineDatagram(Wait.Bytes("dgm\n")));
            // "ack\n" and "dgm\n" are 4 bytes each, so 8 bytes hold both.
            Assert.Equal("ack\ndgm\n", Wait.Read(remote, 8));

            client.Disconnect();
            Assert.Equal("disconnecting", Wait.Next(events));
            Wait.Until(() => events.Contains("disconnected"));
            // An empty read means EOF: the remote side saw the connection close.
            Assert.Equal("", Wait.Read(remote, 1));
        }

        [Fact]
        public void OpensNoSocketForTheCloneOfEachDatagram()
        {
            // Counts the process's open descriptors on Linux; with 100 datagrams and only 10 spare
            // descriptors allowed, no socket may be opened per datagram.
            int before = Directory.GetFiles("/proc/self/fd").Length;
            remote.GetStream().Write(Wait.Bytes(string.Concat(Enumerable.Repeat("x\n", 100))));
            for (int i = 0; i < 100; i++)
                Wait.Next(received);
            Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, before + 10);
        }

        [Fact]
        public void DisconnectsWhenThePeerCloses()
        {
            remote.Close();
            Assert.Equal("disconnecting", Wait.Next(events));
            Wait.Until(() => events.Contains("disconnected"));
        }
    }
}
