// Stand-in for the gateway and its web console, which command other machines and can't be had
// here. A plain console program on 127.0.0.1 only: it serves a settings JSON file over HTTP (what
// the invocation URL's hod parameter points at), accepts the host's control connection ("rev-cHD")
// over TCP, SSL or WebSocket (WS, WSS; SSL and WSS with a self-signed certificate it creates),
// negotiates with the shared secret of that settings file, answers the host's status calls (and
// ends the control connection of a host whose status then reads not running) and calls the host's
// RPCs (HostRpcServer); when asked, it requests a session and prints the host's answer. A session
// connection a host opens on its listeners (e.g. "rev-cMP4", with the reference the request gave)
// is negotiated the same way and taken as the viewer's end (SessionViewer): it starts the session's
// mediums and prints the video that arrives (its size, key frames, then the frames and bytes when
// the session ends). Its end of the connection is the project's own: WireProtocolAsf.Accept,
// ConnectionNegotiatorMediumHandler as the negotiation server and a MsgServer.MessageServer.
//
//   dotnet run --project stubs/Gateway -- --settings FILE [--http PORT] [--listen PROTOCOL:PORT]...
//       [--call FUNCTION[:ARG,...]]... [--session APP] [--time SECONDS]
//
// --settings   the settings JSON (018 Settings.LoadSettings' form), served at
//              http://127.0.0.1:PORT/<file name> and read for its gateway configs
// --http       the HTTP port (default: a free one; the URL is printed)
// --listen     a control-connection listener, protocol TCP, SSL, WS or WSS and a port (0: a free one);
//              default: one per gateway config of the file, at its protocol and port. Each listener
//              negotiates with the shared secret of the gateway config of its protocol and port (else
//              the first of its protocol, else the first), and uses that config's gatewayguid as its
//              workstation id.
// --call       a host RPC (HostFunctions name) called on each control connection once it is up,
//              arguments comma-separated, missing ones 0 or ""; e.g. --call StopHostInstance
// --session    requests a session of that application (e.g. cMP4) on each control connection and
//              prints the host's answer (cMP4: CAP_E_USE_NOT_LICENSED, the host holds no licence)
// --time       stop after that many seconds (default: run until Ctrl+C)
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Proxy.Mono.Transport.PrxNetClient;

namespace Gateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            RunningGateway gateway;
            try {
                gateway = Start(args);
            }
            catch (ArgumentException e) {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Gateway --settings FILE [--http PORT] [--listen PROTOCOL:PORT]... [--call FUNCTION[:ARG,...]]... [--session APP] [--time SECONDS]");
                return 2;
            }
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; gateway.Stop(); };
            gateway.Finished.Wait();
            return 0;
        }

        /// <summary>
        /// Starts the gateway with the command line's arguments; it runs until Stop (or the --time
        /// limit). Output goes to output (default: the console).
        /// </summary>
        public static RunningGateway Start(string[] args, TextWriter output = null)
        {
            string settings = null;
            int http = 0;
            var listen = new List<(TransportProtocols, int)>();
            var calls = new List<string>();
            string session = null;
            TimeSpan time = Timeout.InfiniteTimeSpan;
            for (int i = 0; i < args.Length; i++) {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i++]) {
                case "--settings": settings = value; break;
                case "--http": http = int.Parse(value); break;
                case "--listen": listen.Add(ParseListen(value)); break;
                case "--call": calls.Add(value); break;
                case "--session": session = value; break;
                case "--time": time = TimeSpan.FromSeconds(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)); break;
                default: throw new ArgumentException("unknown option " + args[i - 1]);
                }
            }
            if (settings == null)
                throw new ArgumentException("--settings FILE is required");
            if (!File.Exists(settings))
                throw new ArgumentException("no settings file " + settings);
            foreach (string call in calls)
                GatewayConnection.ParseCall(call);
            return new RunningGateway(settings, http, listen, calls, session, time, output ?? Console.Out);
        }

        private static (TransportProtocols, int) ParseListen(string value)
        {
            string[] parts = value.Split(':');
            if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out TransportProtocols protocol) || !RunningGateway.Supported(protocol) || !int.TryParse(parts[1], out int port))
                throw new ArgumentException("--listen takes TCP|SSL|WS|WSS:PORT, not " + value);
            return (protocol, port);
        }
    }
}
