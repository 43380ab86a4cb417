/*
 * Reads the launch command line into a ClientOptions and turns server address text into an IPv4
 * endpoint. FromCommandLine walks the arguments once, and flags that take a value consume the
 * argument after them. ParseEndPoint throws the reason that TryParseEndPoint would return, so a
 * bad -server stops launch, while the address screen gets the reason as readable text.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Quavolio.Net;

namespace Quavolio.Client
{
    public sealed class ClientOptions
    {
        /// <summary>
        /// Stays the loopback address on the default port unless -server replaces it.
        /// </summary>
        public IPEndPoint Server = new IPEndPoint(IPAddress.Loopback, Protocol.DefaultPort);
        public string ServerText;
        public bool ServerGiven;
        public bool Autopilot;
        public bool HudShots;
        public string ShotsDir;
        public string ReportPath;
        public string Showcase;
        public float Duration = 30f;
        public int Seed = 1;

        public static ClientOptions FromCommandLine()
        {
            ClientOptions o = new ClientOptions();
            string[] args = Environment.GetCommandLineArgs();
            // Starts at 1 because element 0 of GetCommandLineArgs is the program itself;
            // unrecognised arguments fall through the switch and are skipped.
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                // Advances the shared index so a flag's value is not read again as a flag; past
                // the end it yields "", which float.Parse and int.Parse reject with a
                // FormatException.
                string Next() { return i + 1 < args.Length ? args[++i] : ""; }
                switch (a)
                {
                    case "-server":
                        o.ServerText = Next();
                        o.Server = ParseEndPoint(o.ServerText);
                        o.ServerGiven = true;
                        break;
                    case "-autopilot": o.Autopilot = true; break;
                    case "-hudshots": o.HudShots = true; break;
                    case "-shots": o.ShotsDir = Next(); break;
                    case "-report": o.ReportPath = Next(); break;
                    case "-duration": o.Duration = float.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "-showcase": o.Showcase = Next(); break;
                    case "-seed": o.Seed = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                }
            }
            return o;
        }

        // Accepts "host", "host:port", "1.2.3.4" or "1.2.3.4:27017"; a missing port means
        // the default server port.
        private static IPEndPoint ParseEndPoint(string s)
        {
            if (!TryParseEndPoint(s, out IPEndPoint ep, out string why))
            {
                throw new FormatException(why);
            }
            return ep;
        }

        // The same rules as above, but told how instead of thrown, for the screen that
        // reads the address off a player's keyboard.
        public static bool TryParseEndPoint(string s, out IPEndPoint ep, out string why)
        {
            ep = null; why = null;
            s = (s ?? "").Trim();
            if (s.Length == 0)
            {
                why = "Type the server's address first.";
                return false;
            }
            int colon = s.LastIndexOf(':');
            string host = colon > 0 ? s.Substring(0, colon) : s;
            int port = Protocol.DefaultPort;
            if (colon > 0)
            {
                // NumberStyles.None allows digits only, so "host:" or "host:-1" fails here before
                // the range check.
                if (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    || port < 1 || port > 65535)
                {
                    why = "The port after the colon has to be a number from 1 to 65535.";
                    return false;
                }
            }
            if (!IPAddress.TryParse(host, out IPAddress addr))
            {
                try
                {
                    foreach (IPAddress a in Dns.GetHostAddresses(host))
                    {
                        // Keeps the first IPv4 address only; if lookup throws or finds no IPv4
                        // address, addr stays null and the call fails.
                        if (a.AddressFamily == AddressFamily.InterNetwork) { addr = a; break; }
                    }
                }
                catch (Exception) { /* resolution failure */ }
                if (addr == null)
                {
                    why = "Couldn't find a server called " + host + ". Check the address.";
                    return false;
                }
            }
            ep = new IPEndPoint(addr, port);
            return true;
        }
    }
}
