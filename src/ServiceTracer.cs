/*
 * Static helpers that format a message with the invariant culture, prefix it with the level Info,
 * Warning or Error, and pass it with the library name to Trace.WriteLine. For example,
 * TraceInfo("command: {0}", "Start") produces the text "Info: command: Start".
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public sealed class ServiceTracer
    {
        public static void TraceInfo(string strTraceMsg, params object[] args)
        {
            TraceOut("Info", strTraceMsg, args);
        }

        public static void TraceWarn(string strTraceMsg, params object[] args)
        {
            TraceOut("Warning", strTraceMsg, args);
        }

        public static void TraceError(string strTraceMsg, params object[] args)
        {
            TraceOut("Error", strTraceMsg, args);
        }

        private static void TraceOut(string level, string strTraceMsg, params object[] args)
        {
            Trace.WriteLine("SVCCOACommLibManaged", level + ": " + String.Format(CultureInfo.InvariantCulture, strTraceMsg, args));
        }
    }
}
