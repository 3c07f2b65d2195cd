// Stand-in for the n2n edge's UDP management port (the n2n 3.x edge is not served here). It keeps
// its own state (community, known peers and supernodes, packet counters, verbosity, running flag)
// and answers each request of N2NManager.Edge.Command in the edge's reply format: one flat JSON
// object a datagram, begin, rows, then end, with the request's tag echoed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace N2nEdge
{
    public class Peer
    {
        public string Mode = "p2p";
        public string IP4Address = "";
        public string MacAddress = "";
        public string SockAddress = "";
        public string Description = "";
        public bool Purgeable = true;
        public bool Local;
        public long LastP2P, LastSentQuery, LastSeen;
    }

    public class ManagementPort : IDisposable
    {
        private static readonly string[][] Commands =
        {
            new[] { "communities", "Show current community" },
            new[] { "edges", "List current edges/peers" },
            new[] { "supernodes", "List current supernodes" },
            new[] { "timestamps", "Event timestamps" },
            new[] { "packetstats", "traffic counters" },
            new[] { "post.test", "send a test event to all subscribers" },
            new[] { "help.events", "Show available Subscribe topics" },
            new[] { "verbose", "Manage verbosity level" },
            new[] { "stop", "Gracefully exit edge" },
            new[] { "help", "Show JSON commands" },
        };

        private readonly UdpClient _socket;
        private readonly Thread _thread;
        private readonly long _startTime = Now();
        private readonly Dictionary<string, int[]> _packetStats = new Dictionary<string, int[]>
        {
            { "transop", new int[2] }, { "p2p", new int[2] }, { "super", new int[2] }, { "super_broadcast", new int[2] }
        };

        public string Community = "community";
        public string Password = "n2n";
        public string SupernodeAddress = "127.0.0.1:7654";
        public int Verbose = 2;
        public List<Peer> Peers = new List<Peer>();

        public ManagementPort(int port)
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
            _thread = new Thread(Serve) { IsBackground = true };
        }

        public int Port { get; private set; }
        public bool KeepRunning { get; private set; } = true;

        public void Start() { _thread.Start(); }

        public void Wait() { _thread.Join(); }

        public void Dispose() { _socket.Close(); }

        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        private void Serve()
        {
            while (KeepRunning)
            {
                IPEndPoint from = null;
                byte[] request;
                try { request = _socket.Receive(ref from); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                foreach (var reply in Answer(Encoding.ASCII.GetString(request)))
                {
                    var data = Encoding.ASCII.GetBytes(reply + "\n");
                    _socket.Send(data, data.Length, from);
                }
            }
        }

        /// <summary>
        /// The datagrams answering one request "&lt;type&gt; &lt;tag&gt;:&lt;flags&gt;:&lt;password&gt; &lt;method&gt; [arg]".
        /// </summary>
        public List<string> Answer(string request)
        {
            _packetStats["transop"][1]++;
            var words = request.Split(' ');
            var replies = new List<string>();
            if (words.Length < 3)
                return replies;

            var type = words[0];
            var auth = words[1].Split(':');
            var tag = auth[0];
            var method = words[2];
            Func<string, string> packet = body => "{\"_tag\":\"" + tag + "\",\"_type\":" + body + "}";

            // A refused request is answered by its error packet alone.
            if (auth.Length < 3 || auth[2] != Password)
                replies.Add(packet("\"error\",\"error\":\"badauth\""));
            else if (type == "w" && method != "verbose" && method != "stop" && method != "post.test")
                replies.Add(packet("\"error\",\"error\":\"readonly\""));
            else if (Commands.All(c => c[0] != method))
                replies.Add(packet("\"error\",\"error\":\"unknowncmd\""));
            else
            {
                replies.Add(packet("\"begin\",\"cmd\":\"" + method + "\""));
                replies.AddRange(Rows(type, method, words.Length > 3 ? words[3] : null).Select(r => packet("\"row\"," + r)));
                replies.Add(packet("\"end\",\"cmd\":\"" + method + "\""));
            }
            _packetStats["transop"][0] += replies.Count;
            return replies;
        }

        private IEnumerable<string> Rows(string type, string method, string argument)
        {
            switch (method)
            {
                case "help":
                    return Commands.Select(c => string.Format("\"cmd\":\"{0}\",\"help\":\"{1}\"", c[0], c[1]));
                case "communities":
                    return new[] { string.Format("\"community\":\"{0}\"", Community) };
                case "edges":
                    return Peers.Select(p => string.Format(
                        "\"mode\":\"{0}\",\"ip4addr\":\"{1}\",\"purgeable\":{2},\"local\":{3},\"macaddr\":\"{4}\",\"sockaddr\":\"{5}\",\"desc\":\"{6}\",\"last_p2p\":{7},\"last_sent_query\":{8},\"last_seen\":{9}",
                        p.Mode, p.IP4Address, p.Purgeable ? 1 : 0, p.Local ? 1 : 0, p.MacAddress, p.SockAddress, p.Description, p.LastP2P, p.LastSentQuery, p.LastSeen));
                case "supernodes":
                    return new[] { string.Format(
                        "\"version\":\"3.0.0\",\"purgeable\":0,\"current\":1,\"macaddr\":\"00:00:00:00:00:00\",\"sockaddr\":\"{0}\",\"selection\":\"load\",\"last_seen\":{1},\"uptime\":{2}",
                        SupernodeAddress, Now(), Now() - _startTime) };
                case "timestamps":
                    return new[] { string.Format("\"start_time\":{0},\"last_super\":{1},\"last_p2p\":{2}",
                        _startTime, Now(), Peers.Select(p => p.LastP2P).DefaultIfEmpty(0).Max()) };
                case "packetstats":
                    return _packetStats.Select(s => string.Format("\"type\":\"{0}\",\"tx_pkt\":{1},\"rx_pkt\":{2}", s.Key, s.Value[0], s.Value[1])).ToList();
                case "help.events":
                    return new[] { "\"topic\":\"test\",\"tag\":\"\",\"sockaddr\":\"\",\"help\":\"Used only by post.test\"" };
                case "post.test":
                    return new[] { "\"sending\":\"test\"" };
                case "verbose":
                    int level;
                    if (type == "w" && int.TryParse(argument, out level))
                        Verbose = level;
                    return new[] { string.Format("\"traceLevel\":{0}", Verbose) };
                default: // stop
                    if (type == "w")
                        KeepRunning = false;
                    return new[] { string.Format("\"keep_running\":{0}", KeepRunning ? 1 : 0) };
            }
        }
    }
}
