/*
 * A plain holder of one hub interface's connection settings and its runtime bookkeeping, with no
 * logic of its own; other code reads and sets each value through its properties.
 */
using System;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class HomematicInterface
    {
        private string name = string.Empty;
        public string Name { get => name; set => name = value; }

        private int port;
        public int Port { get => port; set => port = value; }

        /// <summary>
        /// Kept apart from Port, so one interface can carry a plain port and a TLS port side by
        /// side.
        /// </summary>
        private int tlsPort;
        public int TlsPort { get => tlsPort; set => tlsPort = value; }

        private bool present;
        public bool Present { get => present; set => present = value; }

        private SOLNOTEC.Support.SOLNOTECHttp httpClient;
        /// <summary>
        /// The HTTP client is reached only through this internal get and set pair, not a property,
        /// so it stays hidden outside the assembly.
        /// </summary>
        internal SOLNOTECHttp http()
        {
            return httpClient;
        }

        internal void http(SOLNOTECHttp client)
        {
            httpClient = client;
        }

        private string callbackId = string.Empty;
        public string CallbackId { get => callbackId; set => callbackId = value; }

        /// <summary>
        /// Stays at DateTime.MinValue until other code records a time.
        /// </summary>
        private DateTime lastHeard = DateTime.MinValue;
        public DateTime LastHeard { get => lastHeard; set => lastHeard = value; }

        private bool listed;
        public bool Listed { get => listed; set => listed = value; }

        private bool noPing;
        public bool NoPing { get => noPing; set => noPing = value; }

        private int silences;
        /// <summary>
        /// Starts at zero and changes only when other code sets it.
        /// </summary>
        public int Silences { get => silences; set => silences = value; }

        public HomematicInterface()
        {
        }

        public override string ToString()
        {
            return string.Format("HomematicInterface() Name = {0} Port = {1} Present = {2} CallbackId = {3}",
                Name, Port, Present, CallbackId);
        }
    }
}
