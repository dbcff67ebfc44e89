/*
 * Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp), which is the host and can't be had
 * here. PrintLine writes to standard output; SendControlSystemCommand answers "ver" with the text
 * of the CRESTRON_VER environment variable and fails with an empty reply when it is not set.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            var version = Environment.GetEnvironmentVariable("CRESTRON_VER");
            reply = command == "ver" && version != null ? version : string.Empty;
            return reply.Length > 0;
        }
    }
}
