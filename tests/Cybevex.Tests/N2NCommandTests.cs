using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using N2NManager;
using N2NManager.Edge;
using N2nEdge;
using Xunit;

namespace Cybevex.Tests
{
    public class N2NCommandTests : IDisposable
    {
        private readonly ManagementPort _edge = new ManagementPort(0) { Community = "mycommunity" };
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        private readonly Command _command;

        public N2NCommandTests()
        {
            _edge.Peers.Add(new Peer { IP4Address = "10.0.0.2/24", MacAddress = "86:56:21:E4:AA:39", SockAddress = "127.0.0.1:41701", Description = "client4", Purgeable = false, Local = true, LastSeen = 1700000200 });
            _edge.Start();
            _command = new Command(IPAddress.Loopback, _cancel, _edge.Port);
        }

        public void Dispose()
        {
            _command.Disconnect();
            _edge.Dispose();
            _cancel.Dispose();
        }

        [Fact]
        public async Task ReadCallsReturnWhatTheEdgeHolds()
        {
            Assert.Equal("mycommunity", await _command.Communities());

            var edge = Assert.Single(await _command.GetEdges());
            Assert.Equal(PacketType.row, edge.Type);
            Assert.Equal(("10.0.0.2/24", "86:56:21:E4:AA:39", "127.0.0.1:41701", "client4"), (edge.IP4Address, edge.MACAddress, edge.SockAddress, edge.Description));
            Assert.True(edge.Local);
            Assert.False(edge.Purgeable);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 16, 40, DateTimeKind.Utc), edge.LastSeen);

            var supernode = Assert.Single(await _command.Supernodes());
            Assert.Equal("127.0.0.1:7654", supernode.Sockaddr);
            Assert.True(supernode.Current);

            var stamps = Assert.Single(await _command.Timestamps());
            Assert.True(stamps.StartTime > DateTime.Now.AddMinutes(-5));

            var stats = await _command.Packetstats();
            Assert.True(stats.Single(s => s.PacketType == "transop").RxPkt >= 5);
        }

        [Fact]
        public async Task WritesChangeTheEdge()
        {
            Assert.Equal(2, await _command.GetVerbose());
            await _command.SetVerbose(4);
            Assert.Equal(4, await _command.GetVerbose());

            Assert.True(await _command.IsRunning());
            Assert.True(await _command.Stop());
            Assert.False(_edge.KeepRunning);
        }

        [Fact]
        public async Task ErrorPacketGivesAnEmptyResult()
        {
            Assert.Empty(await _command.GetEdges("wrong"));
            Assert.Equal("", await _command.Communities("wrong"));
            Assert.Equal(0, await _command.GetVerbose("wrong"));
            Assert.False(await _command.IsRunning("wrong"));
        }

        [Fact]
        public async Task CommandsIssuedTogetherEachGetTheirAnswer()
        {
            var calls = Enumerable.Range(0, 4).Select(_ => _command.Communities()).ToArray();
            Assert.All(await Task.WhenAll(calls), community => Assert.Equal("mycommunity", community));
        }

        [Fact]
        public async Task RepliesWithAnotherTagAreSkipped()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var command = new Command(IPAddress.Loopback, cancel, ((IPEndPoint)peer.Client.LocalEndPoint).Port);
                var call = Task.Run(() => command.Communities());

                var request = await peer.ReceiveAsync();
                Action<string> send = text => peer.Send(Encoding.ASCII.GetBytes(text), text.Length, request.RemoteEndPoint);
                send("{\"_tag\":\"900\",\"_type\":\"row\",\"community\":\"stale\"}\n");
                send("{\"_tag\":\"900\",\"_type\":\"end\"}\n");
                send("{\"_tag\":\"1\",\"_type\":\"row\",\"community\":\"fresh\"}\n");
                send("{\"_tag\":\"1\",\"_type\":\"end\"}\n");

                Assert.Equal("r 1:1:n2n communities", Encoding.ASCII.GetString(request.Buffer));
                Assert.Equal("fresh", await call);
                command.Disconnect();
            }
        }
    }
}
