// Starts the n2n edge management-port stand-in (ManagementPort.cs):
//   n2n-edge -t <management port> -c <community> [-k <community key>] [-l <supernode host:port>]
//            [--management-password <password>] [--peer <ip4/len>,<mac>,<host:port>,<description>]...
// The community key is taken and not used: no traffic passes here.
// It runs until a "w stop" request arrives.
using System;

namespace N2nEdge
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5644;
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "-t") port = int.Parse(args[i + 1]);

            using (var edge = new ManagementPort(port))
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    var value = args[i + 1];
                    switch (args[i])
                    {
                        case "-c": edge.Community = value; break;
                        case "--management-password": edge.Password = value; break;
                        case "-l": edge.SupernodeAddress = value; break;
                        case "--peer":
                            var p = value.Split(',');
                            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            edge.Peers.Add(new Peer { IP4Address = p[0], MacAddress = p[1], SockAddress = p[2], Description = p.Length > 3 ? p[3] : "", LastP2P = now, LastSentQuery = now, LastSeen = now });
                            break;
                    }
                }

                Console.WriteLine("n2n edge management port on 127.0.0.1:{0}, community {1}", edge.Port, edge.Community);
                edge.Start();
                edge.Wait();
            }
            return 0;
        }
    }
}
