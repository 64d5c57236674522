using System.Net;

namespace DCProxyLib
{
    /// <summary>
    /// Structure mapping endpoints to outbound connections
    /// </summary>
    public struct ProxyConnectionPendingClient
    {
        /// <summary>
        /// The remote client to connect to
        /// </summary>
        public IPEndPoint RemoteClient;

        /// <summary>
        /// Incoming connection?
        /// </summary>
        public bool Incoming;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="remoteClient">Remote client endpoint</param>
        /// <param name="incoming">Incoming?</param>
        public ProxyConnectionPendingClient( IPEndPoint remoteClient, bool incoming )
        {
            // Incoming is true for entries recorded from the downstream client's ConnectToMe and
            // false for entries from the real hub.
            this.RemoteClient   = remoteClient;
            this.Incoming       = incoming;
        }

    }
}
