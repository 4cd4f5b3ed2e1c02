using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Example;
using Xunit;

namespace cmmLib.Tests
{
    public class SerialTests
    {
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();

        private void Watch(ICommuniClient port)
        {
            port.OnConnecting += delegate { events.Add("connecting"); };
            port.OnConnected += delegate { events.Add("connected"); };
            port.OnDisconnecting += delegate { events.Add("disconnecting"); };
            port.OnDisconnected += delegate { events.Add("disconnected"); };
            port.Resolver = new LineResolver();
        }

        [Fact]
        public void SerialPortExReceivesSendsAndDisconnects()
        {
            using SocatPair pair = new SocatPair(Path.Combine(Path.GetTempPath(), "cmmLib-" + Guid.NewGuid().ToString("N")));
            SerialPortEx port = new SerialPortEx(new SerialPort(pair.PortA));
            BlockingCollection<SerialPortEx> received = new BlockingCollection<SerialPortEx>();
            port.OnReceived += delegate(object sender, EventArgs e) { received.Add((SerialPortEx)sender); };
            Watch(port);

            port.Connect();
            Assert.Equal("connecting", Wait.Next(events));
            Assert.Equal("connected", Wait.Next(events));
            Assert.True(port.SerialPort.IsOpen);

            // LineResolver gets "one\ntwo\nthr" first: lines end at indexes 3 and 7, so two
            // datagrams go out and "thr" moves to the buffer start, becoming "three\n" once "ee\n"
            // arrives.
            pair.Write("one\ntwo\nthr", "ee\n");
            SerialPortEx first = Wait.Next(received);
            Assert.Equal("one\n", Wait.Text(first.Datagram));
            Assert.Equal(pair.PortA, first.ToString());
            Assert.Equal("two\n", Wait.Text(Wait.Next(received).Datagram));
            Assert.Equal("three\n", Wait.Text(Wait.Next(received).Datagram));

            first.Send(Wait.Bytes("ack\n"));
            port.Send(new LineDatagram(Wait.Bytes("dgm\n")));
            Assert.Equal("ack", pair.Other.ReadLine());
            Assert.Equal("dgm", pair.Other.ReadLine());

            port.Disconnect();
            Assert.Equal("disconnecting", Wait.Next(events));
            // Contains enumerates without taking items, so this only asks that "disconnected"
            // shows up, not where it sits in the queue.
            Wait.Until(() => events.Contains("disconnected"));
            Assert.False(port.SerialPort.IsOpen);
        }

        [Fact]
        public void RSMSCommReceivesThroughOnCommSendsAndDisconnects()
        {
            short number = (short)Random.Shared.Next(1000, short.MaxValue);
            using SocatPair pair = new SocatPair(Path.GetFullPath("COM" + number));
            RSMSComm port = new RSMSComm();
            BlockingCollection<IDatagram> received = new BlockingCollection<IDatagram>();
            port.OnReceived += delegate(object sender, EventArgs e) { received.Add((IDatagram)sender); };
            Watch(port);

            port.InitSerialPort(number, 9600, 0, 8, 1);
            port.Connect();
            Assert.True(port.Connected);
            Assert.Equal("connecting", Wait.Next(events));
            Assert.Equal("connected", Wait.Next(events));

            pair.Write("one\ntwo\nthr", "ee\n");
            Assert.Equal("one\n", Wait.Text(Wait.Next(received)));
            Assert.Equal("two\n", Wait.Text(Wait.Next(received)));
            Assert.Equal("three\n", Wait.Text(Wait.Next(received)));

            port.Send(Wait.Bytes("ack\n"));
            port.Send(new LineDatagram(Wait.Bytes("dgm\n")));
            Assert.Equal("ack", pair.Other.ReadLine());
            Assert.Equal("dgm", pair.Other.ReadLine());

            port.Disconnect();
            Assert.False(port.Connected);
            Assert.Equal("", port.GetLastErr());
        }

        [Fact]
        public void RSMSCommReportsAPortThatCannotOpen()
        {
            RSMSComm port = new RSMSComm();
            int errors = 0;
            port.OnErrorAppeared += delegate { errors++; };
            Watch(port);

            // Random.Next excludes its upper bound, so no test links a pty as COM32767, and
            // opening fails.
            port.InitSerialPort(short.MaxValue, 9600, 0, 8, 1);
            port.Connect();
            Assert.False(port.Connected);
            Assert.StartsWith("<Connect>", port.GetLastErr());
            Assert.Equal(1, errors);
            // DoesNotContain compares whole items, so a "connecting" event may be present; only
            // "connected" must be absent.
            Assert.DoesNotContain("connected", events);
        }
    }
}
