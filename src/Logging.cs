/*
 * Writes error, warning and information messages to System.Diagnostics.Trace, each prefixed with
 * its level and the given name, so output goes to whichever trace listeners are configured.
 */
using System;

namespace ScreenTransfer
{
    public class Logging
    {
        public const String cs_uScreenTransfer = "ScreenTransfer";

        public static void LogError(String name, String msg)
        {
            System.Diagnostics.Trace.WriteLine("Error " + name + ": " + msg);
        }
        public static void LogWarning(String name, String msg)
        {
            System.Diagnostics.Trace.WriteLine("Warning " + name + ": " + msg);
        }
        public static void LogInformation(String name, String msg)
        {
            System.Diagnostics.Trace.WriteLine("Information " + name + ": " + msg);
        }
    }
}
