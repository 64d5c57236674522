/*
 * Exposes a proxy's settings and lifecycle to callers. Start builds a ProxyConnection from the
 * current port, hub address and bandwidth limits, and Stop shuts it down and drops it. The
 * connection's added, updated and removed notifications are re-raised through this object's own
 * events, keeping the original sender and arguments. Settings are copied only at Start, so
 * changing them while running has no effect until the next Start.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;

namespace DCProxyLib
{
    public class DCProxyCore
    {
        private int proxyPort = 411;

        private string remoteHub = "dchub.example";
        private int remoteHubPort = 555;

        /// <summary>
        /// Null while stopped, and Running reports exactly this. Start asserts it is null and Stop
        /// asserts it is not, so the two calls must alternate, beginning with Start.
        /// </summary>
        private ProxyConnection proxy;

        private EventHandler<ProxyObjectEventArgs> proxyObjectAdded;
        private EventHandler<ProxyObjectEventArgs> proxyObjectUpdated;
        private EventHandler<ProxyObjectEventArgs> proxyObjectRemoved;

        public event EventHandler<ProxyObjectEventArgs> ProxyObjectAdded
        {
            add { proxyObjectAdded += value; }
            remove { proxyObjectAdded -= value; }
        }

        public event EventHandler<ProxyObjectEventArgs> ProxyObjectUpdated
        {
            add { proxyObjectUpdated += value; }
            remove { proxyObjectUpdated -= value; }
        }

        public event EventHandler<ProxyObjectEventArgs> ProxyObjectRemoved
        {
            add { proxyObjectRemoved += value; }
            remove { proxyObjectRemoved -= value; }
        }

        private int limitDownload;
        private int limitUpload;

        /// <summary>
        /// Rate given to the connection's bandwidth timer, which adds LimitDownload times the
        /// elapsed seconds to its shared download budget. The private setter means only the
        /// constructor sets it, to 8 * 1024 = 8192.
        /// </summary>
        public int LimitDownload
        {
            get { return this.limitDownload; }
            private set { this.limitDownload = value; }
        }

        public int LimitUpload
        {
            get { return this.limitUpload; }
            private set { this.limitUpload = value; }
        }

        public int ProxyPort
        {
            get { return this.proxyPort; }
            set { this.proxyPort = value; }
        }

        public string RemoteHub
        {
            get { return this.remoteHub; }
            set { this.remoteHub = value; }
        }

        public int RemoteHubPort
        {
            get { return this.remoteHubPort; }
            set { this.remoteHubPort = value; }
        }

        public DCProxyCore()
        {
            LimitDownload = 8 * 1024;
            LimitUpload = 8 * 1024;
        }

        public void Start()
        {
            Debug.Assert(proxy == null);
            proxy = new ProxyConnection();
            proxy.ProxyObjectAdded += OnProxyObjectAdded;
            proxy.ProxyObjectUpdated += OnProxyObjectUpdated;
            proxy.ProxyObjectRemoved += OnProxyObjectRemoved;
            proxy.ProxyPort = proxyPort;
            // Both public ports get the same fixed value here rather than one of this class's
            // settings.
            proxy.PublicTCPPort = 3066;
            proxy.PublicUDPPort = 3066;
            proxy.RemoteHubHostname = remoteHub;
            proxy.RemoteHubPort = remoteHubPort;
            proxy.LimitDownload = LimitDownload;
            proxy.LimitUpload = LimitUpload;
            proxy.Start();
        }

        public void Stop()
        {
            Debug.Assert(proxy != null);
            proxy.Stop();
            proxy = null;
        }

        public bool Running
        {
            get { return proxy != null; }
        }

        /// <summary>
        /// Handlers run on the thread that raised the connection's event; for the connection's own
        /// notices from Start and Stop, that is the caller's thread. The null check skips the call
        /// when nobody has subscribed.
        /// </summary>
        private void OnProxyObjectAdded(object sender, ProxyObjectEventArgs e)
        {
            if (proxyObjectAdded != null)
            {
                proxyObjectAdded(sender, e);
            }
        }

        private void OnProxyObjectUpdated(object sender, ProxyObjectEventArgs e)
        {
            if (proxyObjectUpdated != null)
            {
                proxyObjectUpdated(sender, e);
            }
        }

        private void OnProxyObjectRemoved(object sender, ProxyObjectEventArgs e)
        {
            if (proxyObjectRemoved != null)
            {
                proxyObjectRemoved(sender, e);
            }
        }
    }

    /// <summary>
    /// Carries the ProxyObject that an added, updated or removed event refers to. Object is
    /// read-only outside the class.
    /// </summary>
    public class ProxyObjectEventArgs : EventArgs
    {
        private ProxyObject proxyObject;

        public ProxyObject Object
        {
            get { return proxyObject; }
            private set { proxyObject = value; }
        }

        public ProxyObjectEventArgs(ProxyObject obj)
        {
            this.Object = obj;
        }
    }
}
