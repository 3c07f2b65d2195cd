// Asks an n2n edge for its community, edges and supernodes over the management port.
//   mono N2NManager.Example.exe [host] [management port]
using System;
using System.Threading;
using N2NManager.Edge;

namespace N2NManager.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "127.0.0.1";
            var port = args.Length > 1 ? int.Parse(args[1]) : 5644;

            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                var edge = new Command(host, cancel, port);

                Console.WriteLine("Community: {0}", edge.Communities().Result);
                foreach (var e in edge.GetEdges().Result)
                    Console.WriteLine("Edge: {0} {1} {2} {3}", e.Description, e.IP4Address, e.MACAddress, e.SockAddress);
                foreach (var s in edge.Supernodes().Result)
                    Console.WriteLine("Supernode: {0} version {1}", s.Sockaddr, s.Version);

                edge.Disconnect();
            }
        }
    }
}
