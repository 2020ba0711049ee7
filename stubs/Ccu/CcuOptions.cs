// Stands in for the Homematic CCU (a device) on loopback only: the settings a stand-in runs with.
namespace Ccu
{
    public sealed class CcuOptions
    {
        /// <summary>Web port of the JSON-RPC API (POST /homematic/).</summary>
        public int Port { get; set; } = 8181;

        /// <summary>Accepted user; when empty, every login and every XML-RPC call is accepted.</summary>
        public string Username { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>Serve everything over HTTPS only (XML-RPC on 42001/42010/42000).</summary>
        public bool Tls { get; set; }

        /// <summary>Device file; null or empty means devices.json beside the executable.</summary>
        public string DataFile { get; set; }

        /// <summary>Where the one-line-per-call log goes; null means stdout.</summary>
        public Action<string> Log { get; set; }
    }
}
