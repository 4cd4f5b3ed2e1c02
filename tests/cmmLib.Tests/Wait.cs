/*
 * Bounds every wait on other threads' work to Timeout, 5000 ms, and turns a miss into a failed
 * assertion; Text and Bytes convert with ASCII. The assembly attribute stops xUnit from running
 * test collections in parallel, so the shared Trace listeners and the descriptor count seen in one
 * test aren't changed by another.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cmmLib.Tests
{
    /// <summary>
    /// Bounded waits for what arrives on other threads.
    /// </summary>
    public static class Wait
    {
        public const int Timeout = 5000;

        public static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, Timeout), "nothing arrived in time");
            return item;
        }

        public static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "condition not met in time");
        }

        public static string Text(IDatagram datagram)
        {
            return Encoding.ASCII.GetString(datagram.DataBuffer);
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Reads what a socket receives until the given text is complete, or EOF ("" then).
        /// </summary>
        public static string Read(TcpClient tcp, int length)
        {
            tcp.ReceiveTimeout = Timeout;
            byte[] buffer = new byte[length];
            // n starts at 1 to enter the loop. Read returns 0 at EOF, so a peer that closes before
            // sending gives "", and no data within Timeout makes Read throw.
            int count = 0, n = 1;
            while (count < length && n > 0)
                count += n = tcp.GetStream().Read(buffer, count, length - count);
            return Encoding.ASCII.GetString(buffer, 0, count);
        }
    }
}
