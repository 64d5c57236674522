/*
 * Tests the relay of client-to-client connections. A $ConnectToMe leaves a pending nick on the hub
 * object, and a connection to the proxy's peer port that names that nick is joined to the peer.
 * Bytes then pass unchanged with per-direction counts and limits, and each connection's end, or
 * Stop, ends the relay.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DCProxyLib;
using Xunit;

namespace DCProxyLib.Tests
{
    public class PeerRelayTests
    {
        static TcpListener Listener()
        {
            // Port 0 takes a free ephemeral port, so the peer's address is known only after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // The hub asks the client to connect to the test's peer; the client does so through the proxy.
        static void Outgoing(Session s, TcpListener peers, out TcpClient client, out TcpClient peer)
        {
            Session.Send(s.Hub, "$ConnectToMe alice 127.0.0.1:" + Port(peers) + "|");
            Session.Expect(s.Client, "$ConnectToMe alice 127.0.0.1:" + Session.PeerPort + "|");
            client = Session.Connect(Session.PeerPort);
            // The nick alice matches the pending entry left by the rewritten $ConnectToMe. That
            // match is what lets the proxy pick 'peers' as the far end.
            Session.Send(client, "$MyNick alice|$Lock EXTENDEDPROTOCOLa Pk=a|");
            peer = Session.Accept(peers);
            Session.Expect(peer, "$MyNick alice|$Lock EXTENDEDPROTOCOLa Pk=a|");
        }

        [Fact]
        public void OutgoingDownloadReachesTheClientByteForByte()
        {
            using (Session s = new Session())
            {
                TcpListener peers = Listener();
                TcpClient client, peer;
                Outgoing(s, peers, out client, out peer);
                ProxyObject c2c = s.Objects("added", ProxyObjectFlags.IsClient).Single();
                Assert.Equal("alice", c2c.Name);

                // All 256 byte values, including '|' and '$', sent as Latin-1 so that each char is
                // one byte. This shows that the payload after $ADCSND is passed as raw data and
                // not split into commands.
                string data = new string(Enumerable.Range(0, 256).Select(i => (char)i).ToArray());
                string down = "$MyNick bob|$Lock EXTENDEDPROTOCOLb Pk=b|$ADCSND file files.xml.bz2 0 256|" + data;
                Session.Send(peer, "$MyNick bob|$Lock EXTENDEDPROTOCOLb Pk=b|");
                Session.Expect(client, "$MyNick bob|$Lock EXTENDEDPROTOCOLb Pk=b|");
                Session.Send(client, "$ADCGET file files.xml.bz2 0 -1|");
                Session.Expect(peer, "$ADCGET file files.xml.bz2 0 -1|");
                Session.Send(peer, "$ADCSND file files.xml.bz2 0 256|" + data);
                Session.Expect(client, "$ADCSND file files.xml.bz2 0 256|" + data);
                // The client object is first named by the nick and then by the file being sent.
                Assert.Equal("files.xml.bz2", c2c.Name);

                // No warning went to the user's main chat.
                Session.Send(s.Hub, "<bob> done|");
                // Expect reads exactly this line's length, so any notice queued before it would
                // make the comparison fail.
                Session.Expect(s.Client, "<bob> done|");

                Assert.Contains(c2c, s.Objects("updated", ProxyObjectFlags.IsClient));
                // 75 bytes went up: "$MyNick alice|" (14), "$Lock EXTENDEDPROTOCOLa Pk=a|" (29)
                // and "$ADCGET file files.xml.bz2 0 -1|" (32).
                Session.WaitUntil(() => c2c.TransferedUp == 75 && c2c.TransferedDown == down.Length);
                peer.Close();
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsClient).Contains(c2c));
                // When the peer closes, the proxy closes the client's side too.
                Assert.True(Session.Closed(client));
                peers.Stop();
            }
        }

        [Fact]
        public void IncomingPeerReachesTheClientsOwnPort()
        {
            using (Session s = new Session())
            {
                TcpListener own = Listener();
                Session.Send(s.Client, "$ConnectToMe bob 127.0.0.1:" + Port(own) + "|");
                Session.Expect(s.Hub, "$ConnectToMe bob 127.0.0.1:" + Session.PeerPort + "|");
                TcpClient peer = Session.Connect(Session.PeerPort);
                Session.Send(peer, "$MyNick bob|$Lock EXTENDEDPROTOCOLb Pk=b|");
                // For an incoming peer, the proxy opens the connection to the client's own
                // listener, the port the client gave in $ConnectToMe.
                TcpClient client = Session.Accept(own);
                Session.Expect(client, "$MyNick bob|$Lock EXTENDEDPROTOCOLb Pk=b|");
                Session.Send(client, "$MyNick alice|$Lock EXTENDEDPROTOCOLa Pk=a|");
                Session.Expect(peer, "$MyNick alice|$Lock EXTENDEDPROTOCOLa Pk=a|");
                own.Stop();
            }
        }

        [Fact]
        public void UnannouncedNickIsDropped()
        {
            using (Session s = new Session())
            {
                Session.Send(s.Hub, "$ConnectToMe alice 127.0.0.1:7777|");
                Session.Expect(s.Client, "$ConnectToMe alice 127.0.0.1:" + Session.PeerPort + "|");
                TcpClient peer = Session.Connect(Session.PeerPort);
                // Only alice is pending, so an unknown nick closes the connection. A client object
                // is still reported, and then removed.
                Session.Send(peer, "$MyNick mallory|$Lock EXTENDEDPROTOCOLm Pk=m|");
                Assert.True(Session.Closed(peer));
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsClient).Length == 1);

                TcpClient nameless = Session.Connect(Session.PeerPort);
                // A $MyNick with no nick is refused in the same way and counts as a second
                // removal.
                Session.Send(nameless, "$MyNick|");
                Assert.True(Session.Closed(nameless));
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsClient).Length == 2);
            }
        }

        [Fact]
        public void UnknownCommandsAreForwardedWithAWarningEachWay()
        {
            using (Session s = new Session())
            {
                TcpListener peers = Listener();
                TcpClient client, peer;
                Outgoing(s, peers, out client, out peer);
                Session.Send(client, "$Foo bar|");
                Session.Expect(peer, "$Foo bar|");
                // Peer warnings go to the client's hub connection, marked C2C with the direction.
                Session.Expect(s.Client, "*** DCP(C2C,>>,WARNING): Unrecognised command &#36;Foo bar&#124;|");
                Session.Send(peer, "$Bar|");
                Session.Expect(client, "$Bar|");
                Session.Expect(s.Client, "*** DCP(C2C,<<,WARNING): Unrecognised command &#36;Bar&#124;|");
                peers.Stop();
            }
        }

        [Fact]
        public void LimitsHoldEachDirectionBack()
        {
            using (Session s = new Session())
            {
                TcpListener peers = Listener();
                TcpClient client, peer;
                Outgoing(s, peers, out client, out peer);

                // Four seconds' worth each way: at least two of them must pass, even after idle time.
                Thread.Sleep(3000);
                // The header is 23 bytes and the payload is four times LimitDownload, so the block
                // is about four seconds' worth.
                string block = "$ADCSND file f 0 32768|" + new string('x', 4 * s.Core.LimitDownload);
                Stopwatch watch = Stopwatch.StartNew();
                Session.Send(peer, block);
                Session.Send(client, block);
                // One direction is read on another task so that both are read at once and each
                // finish time is taken on its own.
                Task<double> up = Task.Run(() => { Session.Expect(peer, block); return watch.Elapsed.TotalSeconds; });
                Session.Expect(client, block);
                Assert.True(watch.Elapsed.TotalSeconds >= 2);
                Assert.True(up.Result >= 2);
                peers.Stop();
            }
        }

        [Fact]
        public void StopEndsTheHubSessionAndLivePeers()
        {
            using (Session s = new Session())
            {
                TcpListener peers = Listener();
                TcpClient client, peer;
                Outgoing(s, peers, out client, out peer);
                s.Core.Stop();
                Assert.False(s.Core.Running);
                Assert.Single(s.Objects("removed", ProxyObjectFlags.IsHub));
                // Stop also ends live peer relays: one client object is removed and both of its
                // sockets close.
                Assert.Single(s.Objects("removed", ProxyObjectFlags.IsClient));
                Assert.True(Session.Closed(client));
                Assert.True(Session.Closed(peer));
                peers.Stop();
            }
        }
    }
}
