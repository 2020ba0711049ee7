// Stand-in for the controller's SDK (Crestron.SimplSharp): the console of the control system.
// The host sets Firmware; FIRMWARE? is answered with it. No other behaviour.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>The control system's firmware version, set by the host (for example "2.8.1").</summary>
        public static string Firmware { get; set; } = string.Empty;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command != "FIRMWARE?" || string.IsNullOrEmpty(Firmware)) { response = string.Empty; return false; }
            response = "RAD: f" + Firmware;
            return true;
        }
    }
}
