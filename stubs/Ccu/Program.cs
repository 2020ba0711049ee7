// Stands in for the Homematic CCU (a device) on loopback only: parses the options, starts the
// stand-in and reads typed commands from stdin.
using System.Globalization;

namespace Ccu
{
    public static class Program
    {
        private const string Usage = "usage: Ccu [--port N] [--username U] [--password P] [--tls] [--data FILE]";
        private const string Commands = "commands: set <address> <key> <value> | press <channel address> short|long | program add <name> | delete <address> | quit";

        public static int Main(string[] args)
        {
            CcuOptions options = new CcuOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port > 0 && port < 65536:
                        options.Port = port;
                        i++;
                        break;
                    case "--username" when next != null:
                        options.Username = next;
                        i++;
                        break;
                    case "--password" when next != null:
                        options.Password = next;
                        i++;
                        break;
                    case "--data" when next != null:
                        options.DataFile = next;
                        i++;
                        break;
                    case "--tls":
                        options.Tls = true;
                        break;
                    default:
                        Console.Error.WriteLine("unknown or incomplete option " + args[i]);
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }

            using (CcuServer server = CcuServer.Start(options))
            {
                Console.WriteLine(Commands);
                ManualResetEventSlim quit = new ManualResetEventSlim();
                Thread input = new Thread(() =>
                {
                    // At the end of stdin the stand-in keeps serving until Ctrl+C or SIGTERM.
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        if (Run(server, line.Trim()))
                        {
                            quit.Set();
                            return;
                        }
                    }
                });
                input.IsBackground = true;
                input.Start();
                WaitHandle.WaitAny(new[] { quit.WaitHandle, server.Stopping.WaitHandle });
                Console.WriteLine("stopping");
            }
            return 0;
        }

        // Runs one command line; true on quit.
        private static bool Run(CcuServer server, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return false;
            }
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit":
                    case "exit":
                        return true;
                    case "set" when words.Length >= 4:
                        server.Set(words[1], words[2], string.Join(" ", words.Skip(3)));
                        Console.WriteLine($"ok {words[1]} {words[2]} = {XmlRpc.Show(server.GetValue(words[1], words[2]))}");
                        break;
                    case "press" when words.Length == 3 && (words[2] == "short" || words[2] == "long"):
                        server.Press(words[1], words[2] == "long");
                        Console.WriteLine($"ok {words[1]} pressed {words[2]}");
                        break;
                    case "program" when words.Length >= 3 && words[1] == "add":
                        Console.WriteLine("ok program " + server.AddProgram(string.Join(" ", words.Skip(2))));
                        break;
                    case "delete" when words.Length == 2:
                        server.Delete(words[1]);
                        Console.WriteLine("ok deleted " + words[1]);
                        break;
                    default:
                        Console.WriteLine(Commands);
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine("error: " + ex.Message);
            }
            return false;
        }
    }
}
