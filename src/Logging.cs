using System;

namespace ScreenTransfer
{
    public class Logging
    {
        public static void LogError(String name, String msg)
        {
        }
        public static void LogWarning(String name, String msg)
        {
        }
        public static void LogInformation(String name, String msg)
        {
        }
    }
}
