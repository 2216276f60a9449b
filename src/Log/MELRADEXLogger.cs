/*
 * Sends each log entry to System.Diagnostics.Trace with the level name as its category, so the
 * trace listeners the caller has added receive it. When an exception is given, its ToString text
 * is appended to the message after a space. The start and end helpers fill in the calling member's
 * name through CallerMemberName.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Melradex.Shared.Log
{
    public enum LogLevel
    {
        INFO,
        ERROR
    }

    /// <summary>
    /// Writes one entry a call through System.Diagnostics.Trace, so the caller's trace listeners
    /// receive it.
    /// </summary>
    public static class MELRADEXLogger
    {
        public static void Log(string message, LogLevel level, Exception exception)
        {
            Trace.WriteLine(exception == null ? message : message + " " + exception, level.ToString());
        }

        public static void LogException(string message, Exception exception)
        {
            Log(message, LogLevel.ERROR, exception);
        }

        public static void LogStartMethod([CallerMemberName] string methodName = "")
        {
            Log("Start " + methodName, LogLevel.INFO, null);
        }

        public static void LogEndMethod([CallerMemberName] string methodName = "")
        {
            Log("End " + methodName, LogLevel.INFO, null);
        }
    }
}
