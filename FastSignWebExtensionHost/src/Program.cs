/*
 * Runs the host's message loop. It routes Trace output to the Windows event log, then reads one
 * framed JSON request from standard input, hands it to Message.ProcessMessage and writes the reply
 * to standard output. It repeats until Read yields null or an exception ends the loop.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace FastSignWebExtensionHost
{
    class Program
    {
        internal static TraceSwitch swt = new TraceSwitch("FastActiveXLog", "Logger du composant FastActiveX");

        private static EventLogTraceListener eventLog = new EventLogTraceListener("FastSignature.net");

        public static void logVerbose(string data)
        {
            try
            {
                // Failures while logging are swallowed, so a broken event-log listener cannot stop
                // message handling.
                Trace.TraceWarning(data);
            }
            catch (Exception) { }
        }

        static void Main(string[] args)
        {
            Trace.Listeners.Clear();
            if (Trace.Listeners.Contains(eventLog) == false)
            {
                try
                {
                    Trace.Listeners.Add(eventLog);
                }
                catch (Exception) { }
            }
            Trace.AutoFlush = false;

           logVerbose("starting FastSignerHost");
            try
            {
                JObject data = Service.Message.Read();

                while (data != null)
                {
                    // The returned string is implicitly wrapped as a JSON string value, so each
                    // reply goes out as one escaped JSON string.
                    Service.Message.Write(Service.Message.ProcessMessage(data));
                    data = Service.Message.Read();
                }
            }
            catch (Exception oEx)
            {
                logVerbose(oEx.Message);
            }
                logVerbose("closing FastSignerHost");
            
        }
    }
}
