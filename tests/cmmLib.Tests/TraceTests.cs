/*
 * Checks that cmmLib tracing writes only while its "cmmSwitch" BooleanSwitch is on. A
 * Switch.Initializing handler catches that switch as it initializes and sets it to true, and a
 * TextWriterTraceListener captures the output. The finally block removes that listener from the
 * process-wide Trace.Listeners.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace cmmLib.Tests
{
    public class TraceTests
    {
        [Fact]
        public void WritesOnlyWhenSwitchedOn()
        {
            BooleanSwitch cmmSwitch = null;
            Switch.Initializing += (sender, e) =>
            {
                if (e.Switch.DisplayName == "cmmSwitch")
                {
                    cmmSwitch = (BooleanSwitch)e.Switch;
                    cmmSwitch.Value = "true";
                }
            };
            StringWriter text = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(text);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                cmmLib.Trace.Write("message", 42);
                cmmLib.Trace.Write("single");
                new TcpClientEx().WriteTrace("client info");
                new TcpServerEx().WriteTrace("server info");
                listener.Flush();
                string written = text.ToString();
                // Expects a digit and a space before "message", 42 on the next line after four
                // spaces, then a line ending in " single".
                Assert.Matches(@"\d \bmessage\r?\n    42\r?\n.* single\r?\n", written);
                Assert.Contains("client info", written);
                Assert.Contains("server info", written);

                text.GetStringBuilder().Clear();
                // Turning the same switch off must silence both Trace.Write forms.
                cmmSwitch.Enabled = false;
                cmmLib.Trace.Write("message", 42);
                cmmLib.Trace.Write("single");
                listener.Flush();
                Assert.Equal("", text.ToString());
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }
        }
    }
}
