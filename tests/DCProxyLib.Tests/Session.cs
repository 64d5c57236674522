/*
 * Sets up one proxy session for a test. It starts a DCProxyCore on fixed ports toward a hub
 * listener of the test's own, then connects a client and accepts the proxy's hub connection. The
 * events the core raises are recorded so tests can query added, updated and removed objects.
 * Socket helpers read with a 10 s timeout and check closing. Because the ports are fixed, the
 * assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DCProxyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCProxyLib.Tests
{
    // A DCProxyCore pointed at a hub socket of the test's, with a DC client connected to it.
    class Session : IDisposable
    {
        public const int ProxyPort = 4111;
        /// <summary>
        /// The core is never given this value, yet the tests expect 3066 in every rewritten peer
        /// address.
        /// </summary>
        public const int PeerPort = 3066;

        public readonly DCProxyCore Core = new DCProxyCore();
        public readonly TcpListener HubListener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Guarded by its own lock, because the event handlers and the test's queries may run on
        /// different threads.
        /// </summary>
        public readonly List<KeyValuePair<string, ProxyObject>> Events = new List<KeyValuePair<string, ProxyObject>>();
        public TcpClient Client;
        public TcpClient Hub;

        public Session()
        {
            // The listener must be started before RemoteHubPort is read, since the port is picked
            // when it starts.
            HubListener.Start();
            Core.ProxyPort = ProxyPort;
            Core.RemoteHub = "127.0.0.1";
            Core.RemoteHubPort = ((IPEndPoint)HubListener.LocalEndpoint).Port;
            Core.ProxyObjectAdded += (s, e) => Record("added", e.Object);
            Core.ProxyObjectUpdated += (s, e) => Record("updated", e.Object);
            Core.ProxyObjectRemoved += (s, e) => Record("removed", e.Object);
            Core.Start();
            Client = Connect(ProxyPort);
            Hub = Accept(HubListener);
        }

        void Record(string kind, ProxyObject obj)
        {
            lock (Events) Events.Add(new KeyValuePair<string, ProxyObject>(kind, obj));
        }

        public ProxyObject[] Objects(string kind, ProxyObjectFlags flag)
        {
            // A None flag matches every object. Distinct folds repeated events, such as many
            // updates, into one entry per object, in order of the first event.
            lock (Events) return Events.Where(e => e.Key == kind && (e.Value.Flags & flag) == flag).Select(e => e.Value).Distinct().ToArray();
        }

        public static TcpClient Connect(int port)
        {
            TcpClient c = new TcpClient("127.0.0.1", port);
            c.ReceiveTimeout = 10000;
            return c;
        }

        public static TcpClient Accept(TcpListener listener)
        {
            TcpClient c = listener.AcceptTcpClient();
            c.ReceiveTimeout = 10000;
            return c;
        }

        public static void Send(TcpClient c, string text)
        {
            // Code page 28591 is ISO-8859-1, which maps each char 0–255 to one byte.
            c.Client.Send(Encoding.GetEncoding(28591).GetBytes(text));
        }

        public static string Read(TcpClient c, int count)
        {
            byte[] buffer = new byte[count];
            // Loops because one Receive may return fewer bytes than asked for. It stops early only
            // when the connection ends.
            for (int read = 0; read < count; )
            {
                int n = c.Client.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0) break;
                read += n;
            }
            // On an early end, the unfilled zero bytes are trimmed. A short read therefore gives a
            // shorter string, which fails Expect.
            return Encoding.GetEncoding(28591).GetString(buffer).TrimEnd('\0');
        }

        public static void Expect(TcpClient c, string text)
        {
            Assert.Equal(text, Read(c, text.Length));
        }

        // True once the peer has closed the connection.
        public static bool Closed(TcpClient c)
        {
            // Receive returns 0 on an orderly close. Data arriving, or a timeout after 10 s, gives
            // false.
            try { return c.Client.Receive(new byte[1]) == 0; }
            catch (SocketException e) { return e.SocketErrorCode == SocketError.ConnectionReset; }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart (about 10 s), then asserts once more so a late
            // success still passes.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Tests may have stopped the core themselves, so Stop is called only when it is still
            // running.
            if (Core.Running) Core.Stop();
            HubListener.Stop();
            Client.Close();
            Hub.Close();
        }
    }
}
