/*
 * Tests how the proxy rewrites hub traffic. Each test drives a Session through one case: client
 * and hub $ConnectToMe and active $Search addresses are replaced with the proxy's peer port and
 * recorded as pending peers on the hub object. UDP results are relayed to the real searcher,
 * passive results name the real hub, $ForceMove moves the proxy itself, and unusable ports are
 * dropped with a notice to the client.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DCProxyLib;
using Xunit;

namespace DCProxyLib.Tests
{
    public class HubRewriteTests
    {
        /// <summary>
        /// Single throws unless exactly one hub object has been reported added, so this also checks
        /// that the session made one hub connection.
        /// </summary>
        static ProxyConnectionPendingClient Pending(Session s, string nick)
        {
            ProxyConnectionHub hub = (ProxyConnectionHub)s.Objects("added", ProxyObjectFlags.IsHub).Single();
            return hub.PendingClients[nick];
        }

        static UdpClient Udp()
        {
            // Port 0 takes a free ephemeral port, and the 10 s timeout makes a missing datagram
            // fail the test instead of blocking it.
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 10000;
            return udp;
        }

        static int Port(UdpClient udp)
        {
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        static void Send(UdpClient udp, string text, int port)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            udp.Send(bytes, bytes.Length, "127.0.0.1", port);
        }

        static string Receive(UdpClient udp)
        {
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(udp.Receive(ref from));
        }

        [Fact]
        public void ClientsConnectToMeGetsThePublicPortAndAnIncomingPeer()
        {
            using (Session s = new Session())
            {
                Session.Send(s.Client, "$ConnectToMe bob 127.0.0.1:6666|");
                // The client's own port 6666 is replaced by PeerPort, while the pending entry
                // keeps 6666 so that a peer arriving there can be passed on to the client.
                Session.Expect(s.Hub, "$ConnectToMe bob 127.0.0.1:" + Session.PeerPort + "|");
                Assert.True(Pending(s, "bob").Incoming);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 6666), Pending(s, "bob").RemoteClient);
            }
        }

        [Fact]
        public void HubsConnectToMeSendsTheClientToTheProxyAndKeepsAnOutgoingPeer()
        {
            using (Session s = new Session())
            {
                Session.Send(s.Hub, "$ConnectToMe alice 127.0.0.1:7777|");
                // Going the other way, the client is sent to the proxy and the entry is not
                // Incoming; it holds the peer's real address, 7777.
                Session.Expect(s.Client, "$ConnectToMe alice 127.0.0.1:" + Session.PeerPort + "|");
                Assert.False(Pending(s, "alice").Incoming);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7777), Pending(s, "alice").RemoteClient);
            }
        }

        [Fact]
        public void ClientsActiveSearchGetsResultsThroughThePublicUdpPortAndPassiveOnesPassUnchanged()
        {
            using (Session s = new Session())
            using (UdpClient client = Udp())
            using (UdpClient peer = Udp())
            {
                Session.Send(s.Client, "$Search 127.0.0.1:" + Port(client) + " F?T?0?1?foo|");
                Session.Expect(s.Hub, "$Search 127.0.0.1:" + Session.PeerPort + " F?T?0?1?foo|");
                // A result sent to the proxy's UDP port arrives unchanged at the client's own UDP
                // port, which the hub never saw.
                Send(peer, "$SR bob foo\u00051 1/1\u0005Test (127.0.0.1:1)|", Session.PeerPort);
                Assert.Equal("$SR bob foo\u00051 1/1\u0005Test (127.0.0.1:1)|", Receive(client));

                Session.Send(s.Client, "$Search Hub:alice F?T?0?1?foo|");
                // "Hub:" names a passive searcher, so no address is replaced.
                Session.Expect(s.Hub, "$Search Hub:alice F?T?0?1?foo|");
            }
        }

        [Fact]
        public void HubsActiveSearchGetsTheClientsResultsAndPassiveOnesPassUnchanged()
        {
            using (Session s = new Session())
            using (UdpClient searcher = Udp())
            using (UdpClient client = Udp())
            {
                Session.Send(s.Hub, "$Search 127.0.0.1:" + Port(searcher) + " F?T?0?1?bar|");
                // The relay port given to the client is not known ahead of time, so the prefix is
                // checked first and the digits are then read one at a time up to the space before
                // the search terms.
                string search = Session.Read(s.Client, "$Search 127.0.0.1:".Length);
                Assert.Equal("$Search 127.0.0.1:", search);
                string port = "";
                for (char c; (c = Session.Read(s.Client, 1)[0]) != ' '; ) port += c;
                Session.Expect(s.Client, "F?T?0?1?bar|");
                Send(client, "$SR alice bar|", int.Parse(port));
                Assert.Equal("$SR alice bar|", Receive(searcher));

                Session.Send(s.Hub, "$Search Hub:bob F?T?0?1?bar|");
                Session.Expect(s.Client, "$Search Hub:bob F?T?0?1?bar|");

                // The session's end closes the search's UDP relay.
                ProxyObject hub = s.Objects("added", ProxyObjectFlags.IsHub).Single();
                s.Client.Close();
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsHub).Contains(hub));
                using (UdpClient probe = Udp())
                {
                    // Connecting the probe lets its socket report an error for the port when it
                    // receives. The test expects ConnectionRefused, which shows that nothing
                    // listens there any longer, rather than a timeout.
                    probe.Connect("127.0.0.1", int.Parse(port));
                    probe.Send(new byte[1], 1);
                    IPEndPoint from = null;
                    SocketException refused = Assert.Throws<SocketException>(() => probe.Receive(ref from));
                    Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
                }
            }
        }

        [Fact]
        public void ClientsPassiveResultNamesTheRealHub()
        {
            using (Session s = new Session())
            {
                Session.Send(s.Client, "$SR alice foo\u00051 1/1\u0005Test (127.0.0.1:" + Session.ProxyPort + ")\u0005bob|");
                Session.Expect(s.Hub, "$SR alice foo\u00051 1/1\u0005Test (127.0.0.1:" + s.Core.RemoteHubPort + ")\u0005bob|");
            }
        }

        [Fact]
        public void ForceMoveMovesTheProxyInsteadOfTheClient()
        {
            using (Session s = new Session())
            {
                TcpListener newHub = new TcpListener(IPAddress.Loopback, 0);
                newHub.Start();
                int port = ((IPEndPoint)newHub.LocalEndpoint).Port;
                Session.Send(s.Hub, "$ForceMove 127.0.0.1:" + port + "|");
                // Both sides close, which shows that the proxy moves itself and does not forward
                // $ForceMove to the client.
                Assert.True(Session.Closed(s.Client));
                Assert.True(Session.Closed(s.Hub));
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsHub).Length == 1);

                s.Client = Session.Connect(Session.ProxyPort);
                // The proxy's next hub connection arrives at the new listener, so the move changed
                // the hub it connects to.
                s.Hub = Session.Accept(newHub);
                Session.Send(s.Hub, "$Lock a Pk=b|");
                Session.Expect(s.Client, "$Lock a Pk=b|");
                newHub.Stop();

                // A port that is no number moves the proxy to the named host's default port.
                Session.Send(s.Hub, "$ForceMove 127.0.0.1:abc|");
                Assert.True(Session.Closed(s.Client));
                // 411 is the default DC hub port, taken when the port text does not parse.
                Assert.Equal(411, ((ProxyConnectionHub)s.Objects("added", ProxyObjectFlags.IsHub)[0]).Parent.RemoteHubPort);
            }
        }

        [Fact]
        public void BadPortsAreDroppedWithAWarning()
        {
            using (Session s = new Session())
            {
                // 70000 is above 65535. Only that command is dropped; the chat line in the same
                // packet still arrives, and the notice shows the escaping seen in
                // DCStreamCommandTests.
                Session.Send(s.Hub, "$Search 127.0.0.1:70000 F?T?0?1?bar|<bob> hi|");
                Session.Expect(s.Client, "*** DCP(<<,WARNING): Invalid argument 'port' for &#36;Search 127.0.0.1:70000 F?T?0?1?bar&#124;|<bob> hi|");
                Session.Send(s.Hub, "$Search 127.0.0.1:abc F?T?0?1?bar|");
                Session.Expect(s.Client, "*** DCP(<<,WARNING): Invalid argument 'port' for &#36;Search 127.0.0.1:abc F?T?0?1?bar&#124;|");

                // A TLS peer port, which the relay cannot carry.
                Session.Send(s.Hub, "$ConnectToMe alice 127.0.0.1:7777S|");
                Session.Expect(s.Client, "*** DCP(<<,WARNING): Invalid argument 'port' for &#36;ConnectToMe alice 127.0.0.1:7777S&#124;|");
                // The direction mark tells which side sent the command: << for the hub and >> for
                // the client. Either way the notice goes to the client, and the bad command is not
                // forwarded to the hub.
                Session.Send(s.Client, "$ConnectToMe bob 127.0.0.1:6666S|<alice> hi|");
                Session.Expect(s.Client, "*** DCP(>>,WARNING): Invalid argument 'port' for &#36;ConnectToMe bob 127.0.0.1:6666S&#124;|");
                Session.Expect(s.Hub, "<alice> hi|");
            }
        }
    }
}
