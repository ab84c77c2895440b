/*
 * Forwards each log line unchanged to Trace at its severity; exceptions are logged as errors.
 */
using System;
using System.Diagnostics;

namespace GarlanixUIUtilities
{
    /// <summary>
    /// The overlay's log, written to the listeners of System.Diagnostics tracing.
    /// </summary>
    public static class GarlanixTracer
    {
        public static void TraceInformation(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void TraceWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void TraceError(string message)
        {
            Trace.TraceError(message);
        }

        public static void TraceException(Exception exception)
        {
            // ToString gives the type, the message and the stack trace, not only the message that
            // other callers log.
            Trace.TraceError(exception.ToString());
        }
    }
}
