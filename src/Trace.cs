/*
 * Writes timestamped diagnostic messages through System.Diagnostics.Trace, but only while the
 * BooleanSwitch named cmmSwitch is enabled in configuration; the two-argument form also writes a
 * value on an indented line beneath the message.
 */
using System;
using System.Diagnostics;

namespace cmmLib
{
    /// <summary>
    /// 使用 System.Diagnostics.Trace 进行程序调试跟踪
    /// </summary>
    public static class Trace
    {

        /// <summary>
        /// Off unless the application's configuration turns cmmSwitch on.
        /// </summary>
        static BooleanSwitch cmmSwitch = new BooleanSwitch("cmmSwitch", "Trace cmmLib.dll");

        /// <summary>
        /// 吧字符串写到调试跟踪, 注意是: OutputDebugString
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message, object value)
        {
            if (cmmSwitch.Enabled)
            {
                System.Diagnostics.Trace.WriteLine(
                    DateTime.Now.ToString("s") + " " + message);

                // Indent and Unindent bracket the value so only it is indented.
                System.Diagnostics.Trace.Indent();
                System.Diagnostics.Trace.WriteLine(value);
                System.Diagnostics.Trace.Unindent();
                
            }
        }

        /// <summary>
        /// 吧字符串写到调试跟踪, 注意是: OutputDebugString
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message)
        {
            if (cmmSwitch.Enabled)
            {
                System.Diagnostics.Trace.WriteLine(
                    DateTime.Now.ToString("s") + " " + message);

            }
        }
    }
}
