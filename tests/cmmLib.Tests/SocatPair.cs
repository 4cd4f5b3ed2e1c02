using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace cmmLib.Tests
{
    /// <summary>
    /// Two linked ptys made by socat: what is written to one end is read at the other.
    /// </summary>
    public sealed class SocatPair : IDisposable
    {
        private readonly Process socat;
        public readonly string PortA, PortB;
        public readonly SerialPort Other;

        public SocatPair(string portA)
        {
            PortA = portA;
            PortB = Path.Combine(Path.GetTempPath(), "cmmLib-" + Guid.NewGuid().ToString("N"));
            // raw,echo=0 passes bytes unchanged and sends nothing back; link= gives each pty a
            // fixed path.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={PortB}");
            // socat makes the links after it starts, so the constructor waits for both to exist.
            Wait.Until(() => File.Exists(PortA) && File.Exists(PortB));
            Other = new SerialPort(PortB);
            Other.ReadTimeout = Wait.Timeout;
            Other.Open();
        }

        /// <summary>
        /// Writes at the other end, the second piece a moment after the first.
        /// </summary>
        public void Write(string first, string second)
        {
            Other.Write(first);
            // The pause lets the two pieces arrive as separate reads.
            Thread.Sleep(50);
            Other.Write(second);
        }

        public void Dispose()
        {
            Other.Close();
            socat.Kill();
            socat.WaitForExit(Wait.Timeout);
            // The links are removed here in case socat leaves them behind.
            File.Delete(PortA);
            File.Delete(PortB);
        }
    }
}
