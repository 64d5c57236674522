/*
 * Tracks per-object transfer totals and a signed bandwidth quota, and runs the listening side of
 * the proxy. Objects charge transfers against their quota and check whether it is still
 * non-negative. ProxyConnection's timer refills quotas that have gone negative, drawing from a
 * budget that grows with the configured limits. ProxyConnection accepts clients on a dedicated
 * thread, wraps each in a ProxyConnectionHub, and relays added, updated and removed events upward
 * while keeping the list of objects the timer shares bandwidth among. Worker threads and listeners
 * register themselves so Stop can shut them down.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Net;
using DCProxyLib.Protocol;

namespace DCProxyLib
{
    public class ProxyObject
    {
        private string name;
        private ProxyObjectFlags flags;

        private long transferedDown;
        private long transferedUp;
        private int transferedQuotaDown;
        private int transferedQuotaUp;

        public ProxyObjectFlags Flags
        {
            get { return this.flags; }
            protected set { this.flags = value; }
        }

        public string Name
        {
            get { return this.name; }
            protected set { this.name = value; }
        }

        public long TransferedDown
        {
            get { return this.transferedDown; }
            private set { this.transferedDown = value; }
        }

        public long TransferedUp
        {
            get { return this.transferedUp; }
            private set { this.transferedUp = value; }
        }

        public int TransferedQuotaDown
        {
            get { return this.transferedQuotaDown; }
            set { this.transferedQuotaDown = value; }
        }

        public int TransferedQuotaUp
        {
            get { return this.transferedQuotaUp; }
            set { this.transferedQuotaUp = value; }
        }

        public ProxyObject()
        {
            this.Flags = ProxyObjectFlags.None;
            // The name defaults to the runtime type's full name; ProxyConnection replaces it in
            // Start.
            this.Name = this.GetType().ToString();
            this.Reset();
        }

        protected void Reset()
        {
            this.TransferedDown = 0;
            this.TransferedUp = 0;
            this.TransferedQuotaDown = 0;
            this.TransferedQuotaUp = 0;
        }

        /// <summary>
        /// The quota may drop below zero here, and a negative quota is what marks the object as
        /// waiting for the bandwidth timer's next share.
        /// </summary>
        protected void ChargeTransferedDown(int amount)
        {
            this.TransferedDown += amount;
            this.TransferedQuotaDown -= amount;
        }

        protected void ChargeTransferedUp(int amount)
        {
            this.TransferedUp += amount;
            this.TransferedQuotaUp -= amount;
        }

        /// <summary>
        /// True while the quota is zero or more, so a single charge can overdraw it. With a quota
        /// of 100, charging 500 leaves -400, and this stays false until refills bring it back to 0
        /// or above.
        /// </summary>
        protected bool AvailableTransferedDownQuota()
        {
            return (this.TransferedQuotaDown >= 0);
        }

        protected bool AvailableTransferedUpQuota()
        {
            return (this.TransferedQuotaUp >= 0);
        }
    }

    class ProxyConnection : ProxyObject
    {
        /// <summary>
        /// Threads, listeners and hubs register here so Stop can find them. Each list is locked on
        /// itself because the accept thread, timer callbacks and event handlers all touch them.
        /// </summary>
        private List<Thread> threads;
        private List<TcpListener> listeners;
        private List<ProxyConnectionHub> hubs;
        /// <summary>
        /// Every object announced through OnProxyObjectAdded, including this connection itself;
        /// BandwidthTimer shares bandwidth among these.
        /// </summary>
        private List<ProxyObject> pobjects;

        private Timer bandwidthTimer;
        /// <summary>
        /// Bandwidth earned but not yet handed out. It is kept as a double so fractions of a unit
        /// carry over between ticks.
        /// </summary>
        private double bandwidthResidualDown;
        private double bandwidthResidualUp;
        private DateTime lastBandwidthUpdate;

        public event EventHandler<ProxyObjectEventArgs> ProxyObjectAdded;
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectUpdated;
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectRemoved;

        private int proxyPort;
        public int ProxyPort
        {
            get { return proxyPort; }
            set { proxyPort = value; }
        }

        private int publicTCPPort;
        public int PublicTCPPort
        {
            get { return publicTCPPort; }
            set { publicTCPPort = value; }
        }

        private int publicUDPPort;
        public int PublicUDPPort
        {
            get { return publicUDPPort; }
            set { publicUDPPort = value; }
        }

        private string remoteHubHostname;
        public string RemoteHubHostname
        {
            get { return remoteHubHostname; }
            set { remoteHubHostname = value; }
        }

        private int remoteHubPort;
        public int RemoteHubPort
        {
            get { return remoteHubPort; }
            set { remoteHubPort = value; }
        }

        private int limitDownload;
        public int LimitDownload
        {
            get { return this.limitDownload; }
            set { this.limitDownload = value; }
        }

        private int limitUpload;
        public int LimitUpload
        {
            get { return this.limitUpload; }
            set { this.limitUpload = value; }
        }

        private bool running = false;

        public ProxyConnection()
        {
            this.threads = new List<Thread>();
            this.listeners = new List<TcpListener>();
            this.hubs = new List<ProxyConnectionHub>();
            this.pobjects = new List<ProxyObject>();
            this.Flags = ProxyObjectFlags.None;
        }

        public void Start()
        {
            Debug.Assert(!running);
            running = true;

            // Update name with current settings.
            this.Name = "localhost:" + this.ProxyPort + " -> " + this.RemoteHubHostname + ":" + this.RemoteHubPort;
            // Totals and quotas start at zero, so no object counts as waiting until it overdraws.
            this.Reset();

            // Listens on every local interface. The listener is passed to the accept thread, which
            // registers it for Stop.
            TcpListener peerListener = new TcpListener(IPAddress.Any, this.ProxyPort);
            peerListener.Start();

            Thread t = new Thread(this.AcceptListener);
            t.Name = "ProxyConnection<" + this.Name + ">:AcceptListener";
            t.Start(peerListener);

            // Ticks every 100 ms, starting after 100 ms. lastBandwidthUpdate is set right after,
            // so the first tick's elapsed time counts from about now.
            this.bandwidthTimer = new Timer(BandwidthTimer, null, 100, 100);
            this.lastBandwidthUpdate = DateTime.Now;

            // Announcing itself puts this connection into pobjects, so it takes part in bandwidth
            // sharing like the hubs.
            this.OnProxyObjectAdded();
        }

        private void AcceptListener(object obj)
        {
            lock (threads) threads.Add(Thread.CurrentThread);

            TcpListener listener = (TcpListener)obj;
            lock (listeners) listeners.Add(listener);

            try
            {
                while (true)
                {
                    // AcceptTcpClient blocks until a client connects. Event handlers are attached
                    // before the hub's Start so its notifications reach this connection.
                    ProxyConnectionHub newHub = new ProxyConnectionHub(this, listener.AcceptTcpClient());
                    newHub.ProxyObjectAdded += OnProxyObjectAdded;
                    newHub.ProxyObjectUpdated += OnProxyObjectUpdated;
                    newHub.ProxyObjectRemoved += OnProxyObjectRemoved;
                    newHub.Start();
                    lock (hubs) hubs.Add(newHub);
                }
            }
            catch (SocketException)
            {
                // Listener is closing.
            }

            // Reached when Stop stops the listener and the blocking accept throws. The thread then
            // unregisters itself.
            lock (listeners) listeners.Remove(listener);
            lock (threads) threads.Remove(Thread.CurrentThread);
        }

        public void Stop()
        {
            Debug.Assert(running);

            // Disposing the timer first stops further refills before objects are removed.
            this.bandwidthTimer.Dispose();
            this.bandwidthTimer = null;

            // Removes this connection from pobjects and notifies subscribers before the hubs are
            // stopped.
            this.OnProxyObjectRemoved();

            // Stop and remove hubs.
            IEnumerable<ProxyConnectionHub> hubsClone;
            // Hubs are stopped from a copy, outside the lock, because OnProxyObjectRemoved locks
            // the same list and removes hubs from it.
            lock (hubs) hubsClone = new List<ProxyConnectionHub>(hubs);
            foreach (ProxyConnectionHub hub in hubsClone)
            {
                hub.Stop();
            }

            // Stop listeners.
            lock (listeners)
            {
                foreach (TcpListener peerListener in listeners)
                {
                    peerListener.Stop();
                }
            }

            // Stop threads.
            lock (threads)
            {
                IEnumerable<Thread> threadsClone = new List<Thread>(threads);
                foreach (Thread t in threadsClone)
                {
                    // Aborts every registered thread, including a BandwidthTimer callback still in
                    // progress, and waits up to one second for each.
                    t.Abort();
                    t.Join(1000);
                }
            }

            running = false;
        }

        private void BandwidthTimer(object state)
        {
            lock (threads) threads.Add(Thread.CurrentThread);

            DateTime now = DateTime.Now;
            TimeSpan elapsed = now - lastBandwidthUpdate;

            lastBandwidthUpdate = now;

            // The budget grows by the limit times the elapsed time. For example, LimitDownload
            // 8192 over a 0.1 s tick adds 819.2.
            bandwidthResidualDown += (this.LimitDownload * elapsed.TotalSeconds);
            bandwidthResidualUp += (this.LimitUpload * elapsed.TotalSeconds);
            int numBandwidthlessDown = 0;
            int numBandwidthlessUp = 0;
            ProxyObject[] pobjectsCopy;
            lock (pobjects) pobjectsCopy = pobjects.ToArray();
            foreach (ProxyObject pobject in pobjectsCopy)
            {
                if (pobject.TransferedQuotaDown < 0) numBandwidthlessDown++;
                if (pobject.TransferedQuotaUp < 0) numBandwidthlessUp++;
            }
            // Splits the budget evenly among objects with a negative quota, rounded down. For
            // example, 819.2 over 3 waiters gives 273 each; 819 is subtracted and 0.2 carries to
            // the next tick. An object still below zero after its share is counted as a waiter
            // again next tick.
            int allotedDown = numBandwidthlessDown > 0 ? (int)Math.Floor(bandwidthResidualDown / numBandwidthlessDown) : 0;
            int allotedUp = numBandwidthlessUp > 0 ? (int)Math.Floor(bandwidthResidualUp / numBandwidthlessUp) : 0;
            foreach (ProxyObject pobject in pobjectsCopy)
            {
                if (pobject.TransferedQuotaDown < 0) pobject.TransferedQuotaDown += allotedDown;
                if (pobject.TransferedQuotaUp < 0) pobject.TransferedQuotaUp += allotedUp;
            }
            bandwidthResidualDown -= (allotedDown * numBandwidthlessDown);
            bandwidthResidualUp -= (allotedUp * numBandwidthlessUp);
            // Bandwidth that nobody waited for is not saved up for a later burst.
            if (numBandwidthlessDown == 0) bandwidthResidualDown = 0;
            if (numBandwidthlessUp == 0) bandwidthResidualUp = 0;

            lock (threads) threads.Remove(Thread.CurrentThread);
        }

        private void OnProxyObjectAdded()
        {
            OnProxyObjectAdded(this, new ProxyObjectEventArgs(this));
        }

        private void OnProxyObjectUpdated()
        {
            OnProxyObjectUpdated(this, new ProxyObjectEventArgs(this));
        }

        private void OnProxyObjectRemoved()
        {
            OnProxyObjectRemoved(this, new ProxyObjectEventArgs(this));
        }

        private void OnProxyObjectAdded(object sender, ProxyObjectEventArgs e)
        {
            // Adding the object to pobjects before raising the event makes it eligible for
            // bandwidth before subscribers hear of it.
            lock (pobjects) pobjects.Add(e.Object);
            if (ProxyObjectAdded != null)
            {
                ProxyObjectAdded(sender, e);
            }
        }

        private void OnProxyObjectUpdated(object sender, ProxyObjectEventArgs e)
        {
            if (ProxyObjectUpdated != null)
            {
                ProxyObjectUpdated(sender, e);
            }
        }

        private void OnProxyObjectRemoved(object sender, ProxyObjectEventArgs e)
        {
            // A removed hub also leaves hubs, so Stop's copy no longer includes it; other objects
            // leave only pobjects.
            lock (pobjects) pobjects.Remove(e.Object);
            lock (hubs)
            {
                if (e.Object is ProxyConnectionHub && hubs.Contains((ProxyConnectionHub)e.Object))
                {
                    hubs.Remove((ProxyConnectionHub)e.Object);
                }
            }
            if (ProxyObjectRemoved != null)
            {
                ProxyObjectRemoved(sender, e);
            }
        }
    }
}
