/*
 * Sits between one local Direct Connect client and the real hub, relaying commands both ways and
 * rewriting the addresses in peer-connection and search commands so peer traffic passes through
 * this process. Start hands the accepted socket to a connection thread. That thread dials the real
 * hub, opens a TCP listener for peer connections, starts a UDP relay thread, and then polls both
 * streams until either side drops. The rewrites fill PendingClients and a shared list of UDP
 * socket and target pairs, which the relay thread polls. When the loop ends, Stop shuts down
 * clients and listeners and aborts any threads still registered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;

namespace DCProxyLib
{
    /// <summary>
    /// Proxy connection hub
    /// </summary>
    internal class ProxyConnectionHub : ProxyObject
    {
        /// <summary>
        /// Parent connection
        /// </summary>
        public ProxyConnection Parent { get; private set; }

        /// <summary>
        /// Hub connection
        /// </summary>
        private TcpClient hub;

        /// <summary>
        /// Local thread list
        /// </summary>
        private List<Thread> threads;

        /// <summary>
        /// Listeners
        /// </summary>
        private List<TcpListener> listeners;

        /// <summary>
        /// Clients proxied under this connection
        /// </summary>
        private List<ProxyConnectionClient> clients;
        

        /// <summary>
        /// Currently pending clients (the first part of the handshake process)
        /// </summary>
        public Dictionary<string,ProxyConnectionPendingClient> PendingClients { get; private set; }

        /// <summary>
        /// Proxy object added event
        /// </summary>
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectAdded
        {
            // Synchronized accessors lock on this instance, so subscribers can be added or removed
            // from any thread without losing a concurrent change to the delegate field.
            [MethodImpl( MethodImplOptions.Synchronized )]
            add { this.m_ProxyObjectAdded += value; }
            [MethodImpl( MethodImplOptions.Synchronized )]
            remove { this.m_ProxyObjectAdded -= value; }
        }
        
        /// <summary>
        /// Our running flag
        /// </summary>
        private bool running = false;

        /// <summary>
        /// Proxy object added event for internal use
        /// </summary>
        private EventHandler<ProxyObjectEventArgs> m_ProxyObjectAdded;

        /// <summary>
        /// Proxy object updated event
        /// </summary>
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectUpdated
        {
            // Same locking as the add event: subscription changes are serialised on this instance.
            [MethodImpl( MethodImplOptions.Synchronized )]
            add { this.m_ProxyObjectUpdated += value; }
            [MethodImpl( MethodImplOptions.Synchronized )]
            remove { this.m_ProxyObjectUpdated -= value; }
        }

        /// <summary>
        /// Proxy object updated event for internal use
        /// </summary>
        private EventHandler<ProxyObjectEventArgs> m_ProxyObjectUpdated;

        /// <summary>
        /// Proxy object removed event
        /// </summary>
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectRemoved
        {
            // Same locking as the other events. Proxied clients' removals also reach these
            // subscribers through OnProxyObjectRemoved.
            [MethodImpl( MethodImplOptions.Synchronized )]
            add { this.m_ProxyObjectRemoved += value; }
            [MethodImpl( MethodImplOptions.Synchronized )]
            remove { this.m_ProxyObjectRemoved -= value; }
        }

        /// <summary>
        /// Proxy object removed event for internal use
        /// </summary>
        private EventHandler<ProxyObjectEventArgs> m_ProxyObjectRemoved;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">Parent connection</param>
        /// <param name="hub">Hub</param>
        public ProxyConnectionHub( ProxyConnection parent, TcpClient hub )
        {
            // The hub field holds the accepted client-side socket only until Start hands it to the
            // connection thread. The lists start empty and are filled by the worker threads.
            this.Parent                 = parent;
            this.hub                    = hub;
            this.threads                = new List<Thread>();
            this.listeners              = new List<TcpListener>();
            this.clients                = new List<ProxyConnectionClient>();
            this.PendingClients         = new Dictionary<string,ProxyConnectionPendingClient>();
        }
        
        /// <summary>
        /// Start handling the connection
        /// </summary>
        public void Start()
        {
            // Start must run once per running period; Stop clears the flag again.
            Debug.Assert( !running );
            running = true;
            // Marks this object as a hub before Reset, which belongs to the base type, and before
            // the added event is raised.
            this.Flags = ProxyObjectFlags.IsHub;

            // Set name to remote host name
            this.Name = this.Parent.RemoteHubHostname + ":" + this.Parent.RemoteHubPort;

            // Reset flags
            this.Reset();

            // Run connection thread           
            string name = "ProxyConnectionHub<" + this.hub.Client.RemoteEndPoint + "|" + this.Name + ">";
            // Connection receives the socket as its thread argument, because a
            // ParameterizedThreadStart takes a single object.
            Thread thread = new Thread( Connection );
            thread.Name = name + ":Connection";
            thread.Start( hub );
            // After this line only the connection thread touches the socket. It closes it in its
            // finally block, so nothing else here should use the field.
            this.hub = null; // Forget we have this...the thread now owns it.
            // Subscribers hear of the hub while the connection thread may still be dialling the
            // real hub.
            OnProxyObjectAdded();
        }

        /// <summary>
        /// Thread entry for the connection
        /// </summary>
        /// <param name="obj">TcpClient</param>
        private void Connection( object obj )
        {
            // Registered so Stop can abort it. It is removed again near the end before this thread
            // calls Stop, so Stop never aborts the thread that is running it.
            threads.Add( Thread.CurrentThread );
            TcpClient hub                           = (TcpClient) obj;
            TcpListener listener                    = null;
            UdpClient udp                           = null;
            List<KeyValuePair<UdpClient, IPEndPoint>> udpClients = null;
            TcpClient realhub                       = null;
            string name                             = "ProxyConnectionHub<" + hub.Client.RemoteEndPoint + "|" + this.Name + ">";
            Debug.WriteLine( name + ":Connected(" + hub.Client.LocalEndPoint + " <--> " + hub.Client.RemoteEndPoint + ")" );
            try
            {
                // Connect to hub
                realhub = new TcpClient( this.Parent.RemoteHubHostname, this.Parent.RemoteHubPort );
                // The real hub's address comes from the parent connection, which a ForceMove from
                // the hub can overwrite later in this loop.
                Debug.WriteLine( name + ":Connected(" + realhub.Client.LocalEndPoint + " <--> " + realhub.Client.RemoteEndPoint + ")" );

                // Wrap both clients
                Protocol.DCStream hubStream = new Protocol.DCStream( hub.Client );
                // Each DCStream wraps one socket and reads and writes whole protocol commands.
                // hubStream faces the local client and targetHubStream faces the real hub.
                Protocol.DCStream targetHubStream = new Protocol.DCStream( realhub.Client );

                // Create a TCP listener
                listener = new TcpListener( IPAddress.Any, this.Parent.PublicTCPPort );
                // Binds every local address on the public TCP port. If the port is taken, Start
                // throws a SocketException, which ends the session through the outer catch and
                // finally.
                listener.Start();

                // Listen for clients
                Thread clientAcceptListener = new Thread( ClientAcceptListener );
                clientAcceptListener.Name = name + ":ClientAcceptListener";
                // The accept thread gets both the listener and the client-side stream in one
                // object array, so each proxied peer connection can reach the local client's
                // stream.
                clientAcceptListener.Start( new object[] { listener, hubStream } );

                // Listen for searches
                bool udpInit = false;
                // The same list object is handed to the search thread, so pairs added below during
                // Search rewrites become visible to it on a later polling pass.
                udpClients = new List<KeyValuePair<UdpClient, IPEndPoint>>();
                Thread searchListener = new Thread( SearchListener );
                searchListener.Name = name + ":SearchListener";
                // udpInit limits the client-side search socket to one per session, created on the
                // client's first active search.
                searchListener.Start( udpClients );

                // Read from clients until one or more disconnects
                while( hubStream.Connected && targetHubStream.Connected )
                {
                    // Inbound quota check
                    if( hubStream.Available > 0 && this.AvailableTransferedUpQuota() )
                    {
                        // Protocol handling
                        Protocol.DCStreamCommand command = hubStream.ReadCommand();
                        Debug.WriteLine(name + ":>> " +  command );

                        // Only Command-type lines are inspected. Messages, actions, data and
                        // unknown types fall through with command untouched and are forwarded as
                        // read.
                        switch( command.Type )
                        {
                            case Protocol.DCStreamCommandType.Command:
                                // The first argument is the command name. Unlisted names get a
                                // warning notice sent back to the client, but they are still
                                // forwarded because command is left non-null.
                                switch( command.Arguments[0] )
                                {
                                    // Things we don't change yet
                                    case "Supports":
                                    case "Key":
                                    case "ValidateNick":
                                    case "Version":
                                    case "GetNickList":
                                    case "MyINFO":
                                        break;

                                    // Rewrite ConnectToMe
                                    case "ConnectToMe":
                                        string[] pair = command.Arguments[2].Split( ':' );
                                        // A second ConnectToMe for the same nick replaces the
                                        // earlier entry; without the removal, Dictionary.Add would
                                        // throw on the duplicate key.
                                        if( this.PendingClients.ContainsKey( command.Arguments[1] ) )
                                            this.PendingClients.Remove( command.Arguments[1] );
                                        try
                                        {
                                            // The entry is keyed by the nick in the second
                                            // argument. It pairs the address this socket actually
                                            // sees for the local client with the port the client
                                            // announced, marked as incoming.
                                            this.PendingClients.Add(
                                                command.Arguments[1],
                                                new ProxyConnectionPendingClient(
                                                    new IPEndPoint(
                                                        // Remote address of the client
                                                        ((IPEndPoint)hub.Client.RemoteEndPoint).Address,
                                                        int.Parse( pair[1] )
                                                    ),
                                                    true
                                                )
                                            );

                                            command.Arguments[2] = pair[0] + ":" + this.Parent.PublicTCPPort;
                                        }
                                        catch( SocketException ex )
                                        {
                                            Debug.WriteLine( name + ":>> Socket exception: " + ex );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(>>,WARNING): Socket exception '" + ex.Message + "' for " + command }
                                            ) );
                                            // A null command is the signal, checked after the
                                            // switch, that nothing is forwarded to the hub.
                                            command = null;
                                        }
                                        catch( FormatException )
                                        {
                                            // int.Parse throws FormatException for a non-numeric
                                            // port. The client is warned and the command is
                                            // dropped instead of reaching the hub.
                                            Debug.WriteLine( name + ":>> invalid port for " + command.Type + " >> " + command );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(>>,WARNING): Invalid argument 'port' for " + command }
                                            ) );
                                            command = null;
                                        }
                                        break;

                                    // Rewrite Search
                                    case "Search":
                                        Debug.Assert( !command.Arguments[1].StartsWith( "hub:", StringComparison.OrdinalIgnoreCase ) );

                                        // Passive searches are forwarded unchanged
                                        if( command.Arguments[1].StartsWith( "hub:", StringComparison.OrdinalIgnoreCase ) )
                                            break;

                                        // The search target's second argument is "address:port".
                                        // The pair variable declared in the ConnectToMe case is
                                        // reused here.
                                        pair = command.Arguments[1].Split( ':' );
                                        // The first active search binds a UDP socket on the public
                                        // UDP port and pairs it with the client's real address and
                                        // announced port. The relay thread then sends any result
                                        // datagram arriving on that port to the client.
                                        if( !udpInit )
                                        {
                                            IPEndPoint clientEP = (IPEndPoint) hub.Client.RemoteEndPoint;
                                            // int.Parse can throw FormatException here, and
                                            // nothing in this case catches it.
                                            clientEP.Port = int.Parse( pair[1] );
                                            udpClients.Add( new KeyValuePair<UdpClient, IPEndPoint>(
                                                new UdpClient(
                                                    new IPEndPoint( IPAddress.Any, this.Parent.PublicUDPPort )
                                                ),
                                                clientEP
                                            ) );
                                            udpInit = true;
                                        }
                                        // The host part is kept and the port becomes the public
                                        // UDP port. Each later search from this client is
                                        // rewritten the same way but reuses the one socket.
                                        command.Arguments[1] = pair[0] + ":" + this.Parent.PublicUDPPort;
                                        break;

                                    // Rewrite search results
                                    case "SR":
                                        command.Arguments[command.Arguments.Length - 1] = command.Arguments[command.Arguments.Length - 1].Replace(
                                            hub.Client.LocalEndPoint.ToString(), realhub.Client.RemoteEndPoint.ToString()
                                        );
                                        break;

                                    // Private messages pass through unchanged.
                                    case "To:":
                                        break;

                                    default:
                                        Debug.WriteLine( name + ":>> Unknown " + command.Type + " >> " + command );
                                        hubStream.WriteCommand( new Protocol.DCStreamCommand( Protocol.DCStreamCommandType.Notice,
                                            new string[] { "DCP(>>,WARNING): Unrecognised command " + command }
                                        ) );
                                        break;
                                }

                                

                                break;

                            // Non-command lines are forwarded unchanged.
                            case Protocol.DCStreamCommandType.Message:
                            case Protocol.DCStreamCommandType.Action:
                                break;
                            case Protocol.DCStreamCommandType.Data:
                                break;

                            default:
                                // Undefined protocol
                                break;
                        }
                        
                        // If nothing rejected it, forward it on
                        if( command != null )
                        {
                            // The upload quota is charged only for commands actually forwarded,
                            // using the length of the command after any rewrite.
                            targetHubStream.WriteCommand( command );
                            ChargeTransferedUp( command.Length );
                        }

                        // Raised after every read, including reads whose command was dropped.
                        OnProxyObjectUpdated();
                    }

                    // Outbound quota check
                    if( targetHubStream.Available > 0 && this.AvailableTransferedDownQuota() )
                    {
                        Protocol.DCStreamCommand command = targetHubStream.ReadCommand();
                        Debug.WriteLine( name + ":<< " + command );

                        switch( command.Type )
                        {
                            case Protocol.DCStreamCommandType.Command:
                                // The same rule as inbound: unlisted command names trigger a
                                // warning notice to the local client but are still forwarded.
                                switch( command.Arguments[ 0 ] )
                                {
                                    // Things we don't change yet
                                    case "Lock":
                                    case "Supports":
                                    case "HubName":
                                    case "HubTopic":
                                    case "Hello":
                                    case "OpList":
                                    case "MyINFO":
                                    case "UserIP":
                                    case "UserCommand":
                                        break;

                                    // Block Force Move
                                    case "ForceMove":
                                        // ForceMove's argument is "host" or "host:port".
                                        string [] pair = command.Arguments[1].Split( ':' );
                                        this.Parent.RemoteHubHostname = pair[0];
                                        // The new host and port are stored on the parent
                                        // connection, in the same fields this thread used to dial
                                        // the real hub. If the port is missing or not a number,
                                        // 411 is used, so "hub.example:abc" gives port 411.
                                        this.Parent.RemoteHubPort = pair.Length > 1 && int.TryParse( pair[1], out int port ) ? port : 411;
                                        // The redirect is not passed to the client. Instead the
                                        // client socket is disconnected, which drops the client
                                        // side of the session.
                                        command = null;
                                        hub.Client.Disconnect( false );
                                        break;

                                    // Rewrite ConnectToMe
                                    case "ConnectToMe":
                                        // Here another peer, via the real hub, asks the local
                                        // client to connect to it at "host:port".
                                        pair = command.Arguments[2].Split( ':' );
                                        if( this.PendingClients.ContainsKey( command.Arguments[1] ) )
                                            this.PendingClients.Remove( command.Arguments[1] );
                                        try
                                        {
                                            // The host is resolved by DNS and its first address is
                                            // used. The entry is stored as outgoing for the nick
                                            // in the second argument, replacing any earlier one.
                                            this.PendingClients.Add(
                                                command.Arguments[1],
                                                new ProxyConnectionPendingClient(
                                                    new IPEndPoint(
                                                        // Resolve remote host
                                                        Dns.GetHostAddresses( pair[0] )[0],
                                                        int.Parse( pair[1] )
                                                    ),
                                                    false
                                                )
                                            );

                                            command.Arguments[2] = new IPEndPoint(
                                                ((IPEndPoint)hub.Client.LocalEndPoint).Address,
                                                ((IPEndPoint)listener.LocalEndpoint).Port
                                            ).ToString();
                                        }
                                        catch( SocketException ex )
                                        {
                                            // A DNS lookup failure surfaces as a SocketException.
                                            // The client gets a notice and the ConnectToMe is
                                            // dropped.
                                            Debug.WriteLine( name + ":<< Socket exception: " + ex );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(<<,WARNING): Socket exception '" + ex.Message + "' for " + command }
                                            ) );
                                            command = null;
                                        }
                                        catch( FormatException )
                                        {
                                            Debug.WriteLine( name + ":<< invalid port for " + command.Type + " << " + command );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(<<,WARNING): Invalid argument 'port' for " + command }
                                            ) );
                                            command = null;
                                        }
                                        break;

                                    // Passed through unchanged.
                                    case "RevConnectToMe":
                                        break;
                                    
                                    // Rewrite Search
                                    case "Search":
                                        // A remote peer's active search carries "host:port" where
                                        // results must go. Passive "hub:" searches are forwarded
                                        // as they are.
                                        pair = command.Arguments[1].Split( ':' );

                                        // Passive searches are forwarded unchanged
                                        if( command.Arguments[1].StartsWith( "hub:", StringComparison.OrdinalIgnoreCase ) )
                                            break;

                                        // Port 0 lets the operating system choose a free port.
                                        // Each rewritten remote search gets its own socket.
                                        UdpClient udpClient = new UdpClient( 0 );
                                        try
                                        {
                                            // The new socket is paired with the remote searcher's
                                            // resolved endpoint. The relay thread sends anything
                                            // the local client replies on this socket straight to
                                            // that searcher.
                                            udpClients.Add( new KeyValuePair<UdpClient,IPEndPoint>(
                                                udpClient,
                                                new IPEndPoint(
                                                    // Resolve remote host
                                                    Dns.GetHostAddresses( pair[0] )[0],
                                                    int.Parse( pair[1] )
                                                )
                                            ) );

                                            command.Arguments[1] = new IPEndPoint(
                                                ((IPEndPoint)hub.Client.LocalEndPoint).Address,
                                                ((IPEndPoint)udpClient.Client.LocalEndPoint).Port
                                            ).ToString();
                                        }
                                        catch( SocketException ex )
                                        {
                                            // On any failure the socket was never added to the
                                            // list, so it is closed here to release its port.
                                            Debug.WriteLine( name + ":<< Socket exception: " + ex );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(<<,WARNING): Socket exception '" + ex.Message + "' for " + command }
                                            ) );
                                            command = null;
                                            udpClient.Close();
                                        }
                                        catch( ArgumentOutOfRangeException ex )
                                        {
                                            // The IPEndPoint constructor throws this for a port
                                            // outside 0 to 65535, for example 70000. ParamName
                                            // names the bad argument in the notice.
                                            Debug.WriteLine( name + ":<< invalid argument " + ex.ParamName + " for " + command.Type + " << " + command );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(<<,WARNING): Invalid argument '" + ex.ParamName + "' for " + command }
                                            ) );
                                            command = null;
                                            udpClient.Close();
                                        }
                                        catch( FormatException )
                                        {
                                            Debug.WriteLine( name + ":<< invalid port for " + command.Type + " << " + command );
                                            hubStream.WriteCommand( new Protocol.DCStreamCommand(
                                                Protocol.DCStreamCommandType.Notice, new string[] { "DCP(<<,WARNING): Invalid argument 'port' for " + command }
                                            ) );
                                            command = null;
                                            udpClient.Close();
                                        }
        
                                        break;

                                    // Private messages and quits pass through unchanged.
                                    case "To:":
                                    case "Quit":
                                        break;

                                    default:
                                        Debug.WriteLine( name + ":<< Unknown " + command.Type + " << " + command );
                                        hubStream.WriteCommand( new Protocol.DCStreamCommand( Protocol.DCStreamCommandType.Notice,
                                            new string[] { "DCP(<<,WARNING): Unrecognised command " + command }
                                        ) );
                                        break;
                                }



                                break;
                            // Non-command lines from the hub are forwarded unchanged.
                            case Protocol.DCStreamCommandType.Message:
                            case Protocol.DCStreamCommandType.Action:
                                break;
                            case Protocol.DCStreamCommandType.Data:
                                break;
                            default:
                                // Undefined protocol
                                break;
                        }

                        // If nothing rejected it, forward it on
                        if( command != null )
                        {
                            hubStream.WriteCommand( command );
                            // Charged against the download quota only when forwarded, using the
                            // length after any rewrite.
                            ChargeTransferedDown( command.Length );
                        }

                        OnProxyObjectUpdated();
                    }
                    
                    // Both streams are polled rather than blocked on, and the short sleep keeps
                    // the loop from spinning a core while both are idle.
                    Thread.Sleep( 1 );
                }

                // Both messages may appear if both sides dropped in the same pass.
                if( !hubStream.Connected )
                    Debug.WriteLine( name + ":Client disconnected" );

                if( !targetHubStream.Connected )
                    Debug.WriteLine( name + ":Hub disconnected" );

                Debug.WriteLine( name + ":Disconnected gracefully" );
            }
            catch( SocketException ex )
            {
                // Only socket errors are caught. When Stop aborts this thread, the
                // ThreadAbortException passes through, the finally still runs, but the lines after
                // it do not.
                Debug.WriteLine( name + ":Disconnected by error: " + ex );
            }
            finally
            {
                // Fail safe
                if( udp != null )
                    udp.Close();

                // Close the sockets rather than the UdpClients: the search listener polls them until Stop aborts it
                if( udpClients != null )
                    foreach( KeyValuePair<UdpClient, IPEndPoint> p in udpClients )
                        p.Key.Client.Close();

                // Fail safe: Stop the listener
                if( listener != null )
                    listener.Server.Close();

                // Fail safe: close client sockets
                if( realhub != null && realhub.Client.Connected )
                    realhub.Client.Disconnect( false );

                // Disconnect runs only while the socket still reports itself connected. The Close
                // calls below then release both TcpClients either way.
                if( hub != null && hub.Client.Connected )
                    hub.Client.Disconnect( false );

                if( realhub != null )
                    realhub.Close();

                if( hub != null )
                    hub.Close();
            }

            // Deregistered before calling Stop, so Stop's abort loop skips this thread.
            threads.Remove( Thread.CurrentThread );

            // Stop ourselves
            Stop();
        }

        /// <summary>
        /// Listen for Client connections
        /// </summary>
        /// <param name="obj"></param>
        private void ClientAcceptListener( object obj )
        {
            // Registered so Stop can abort it, and its listener is registered so Stop can stop it.
            threads.Add( Thread.CurrentThread );
            object[] objArr                 = (object[]) obj;
            TcpListener listener            = (TcpListener) objArr[0];
            Protocol.DCStream hubStream     = (Protocol.DCStream)objArr[1];
            listeners.Add( listener );

            try
            {
                while( true )
                {
                    // AcceptTcpClient blocks until a peer connects. When the connection thread
                    // closes the listener's socket or Stop stops the listener, it throws
                    // SocketException, which ends the loop.
                    ProxyConnectionClient pc = new ProxyConnectionClient( this, hubStream, listener.AcceptTcpClient() );
                    // The client's add, update and remove events are routed through this hub's
                    // handlers, which pass the original sender and arguments on to this hub's
                    // subscribers.
                    pc.ProxyObjectAdded     += new EventHandler<ProxyObjectEventArgs>( this.OnProxyObjectAdded );
                    pc.ProxyObjectUpdated   += new EventHandler<ProxyObjectEventArgs>( this.OnProxyObjectUpdated );
                    pc.ProxyObjectRemoved   += new EventHandler<ProxyObjectEventArgs>( this.OnProxyObjectRemoved );
                    // The client is started before it is added to the list, so its own added event
                    // can fire before Stop would see it.
                    pc.Start();
                    // The lock matches Stop and the removal handler, which read and modify the
                    // same list from other threads.
                    lock( this.clients ) this.clients.Add( pc );
                }
            }
            catch( SocketException )
            {
            }

            // Reached only on the SocketException exit; an abort skips this clean-up.
            listeners.Remove( listener );
            threads.Remove( Thread.CurrentThread );
        }

        /// <summary>
        /// Listen for UDP searching clients
        /// </summary>
        /// <param name="obj">List of UDP client and target endpoint pairs</param>
        private void SearchListener( object obj )
        {
            threads.Add( Thread.CurrentThread );
            List<KeyValuePair<UdpClient, IPEndPoint>> pairs = (List<KeyValuePair<UdpClient,IPEndPoint>>) obj;
            // The name is built without the socket endpoint, because this thread has no socket of
            // its own to read it from.
            string name                     = "ProxyConnectionHub<" + this.Name + ">";
            
            try
            {
                while( true )
                {
                    try
                    {
                        // The connection thread adds pairs to this list without locking. A foreach
                        // throws InvalidOperationException when the list changes mid-pass; the
                        // catch below abandons that pass, and the next pass sees the new entry.
                        foreach( KeyValuePair<UdpClient, IPEndPoint> p in pairs )
                        {
                            UdpClient listener  = p.Key;
                            // Receive is called only when a datagram is waiting, so one idle
                            // socket cannot block the relay for the others.
                            if( listener.Available > 0 )
                            {
                                // Placeholder that Receive overwrites with the datagram's actual
                                // sender; the sender is used only for logging.
                                IPEndPoint sender   = new IPEndPoint( IPAddress.Any, 0 );
                                byte[] message      = listener.Receive( ref sender );

                                Debug.WriteLine( name + ":Search[" + sender + "|" + p.Value + "] " + Encoding.ASCII.GetString( message ) );
                                // The datagram is relayed unchanged to the pair's target. Results
                                // arriving on the public UDP port go to the local client, and the
                                // client's replies on an ephemeral socket go to the remote
                                // searcher.
                                listener.Send( message, message.Length, p.Value );
                            }
                        }
                    }
                    catch( InvalidOperationException )
                    {
                    }

                    // All sockets are checked at most about ten times a second, so a relayed
                    // datagram can wait up to roughly 100 ms.
                    System.Threading.Thread.Sleep( 100 );
                }
            }
            catch( SocketException )
            {
            }
            // Reached only on the SocketException exit; an abort skips this clean-up.
            threads.Remove( Thread.CurrentThread );
        }


        /// <summary>
        /// Kills the connection
        /// </summary>
        public void Stop()
        {
            // Stop expects a running hub. It is reached either from the end of the connection
            // thread or from outside.
            Debug.Assert( running );
            // Subscribers are told of the removal before any teardown starts.
            OnProxyObjectRemoved();

            // Make a copy of the list because when we Dispose it will try and remove itself from the original list
            List<ProxyConnectionClient> clientsCopy;
            // Each client's Stop can raise its removal event, and the handler then removes it from
            // this list. Iterating a snapshot taken under the lock avoids changing the list while
            // looping over it.
            lock( this.clients ) clientsCopy = new List<ProxyConnectionClient>( this.clients );
            foreach( ProxyConnectionClient pc in clientsCopy )
            {
                pc.Stop();
            }

            // Stop server listeners
            foreach( TcpListener listener in new List<TcpListener>( listeners ) )
            {
                // Stopping a listener makes its accept thread's blocking AcceptTcpClient throw,
                // which ends that thread.
                listener.Stop();
            }
            
            // Terminate our hanging threads
            // Make a copy of the list because the Exit/Aborted thread will try and remove itself from the original list
            List<Thread> threadsCopy = new List<Thread>( this.threads );
            foreach( Thread t in threadsCopy )
                if( t != null )
                {
                    // Each registered thread is aborted and then given up to one second to finish.
                    // A thread that is slow to end costs Stop at most that long per thread.
                    t.Abort();
                    t.Join( 1000 );
                }

            // Cleared last, so Start's check that the hub is not running fails until teardown has
            // finished.
            running             = false;
        }

        #region Event Handlers
        /// <summary>
        /// Inform the application of a server addition
        /// </summary>
        private void OnProxyObjectAdded()
        {
            // The hub itself is both the sender and the object reported to subscribers.
            this.OnProxyObjectAdded( this, new ProxyObjectEventArgs( this ) );
        }

        /// <summary>
        /// Inform the application of a server update
        /// </summary>
        private void OnProxyObjectUpdated()
        {
            this.OnProxyObjectUpdated( this, new ProxyObjectEventArgs( this ) );
        }


        /// <summary>
        /// Inform the application of a server removal
        /// </summary>
        private void OnProxyObjectRemoved()
        {
            this.OnProxyObjectRemoved( this, new ProxyObjectEventArgs( this ) );
        }

        /// <summary>
        /// Handle a server addition
        /// </summary>
        private void OnProxyObjectAdded( object sender, ProxyObjectEventArgs e )
        {
            // Shared by the hub's own notifications and by forwarded client events, so subscribers
            // see the object that actually changed.
            if( this.m_ProxyObjectAdded != null )
                this.m_ProxyObjectAdded( sender, e );
        }

        /// <summary>
        /// Handle a server update
        /// </summary>
        private void OnProxyObjectUpdated( object sender, ProxyObjectEventArgs e )
        {
            if( this.m_ProxyObjectUpdated != null )
                this.m_ProxyObjectUpdated( sender, e );
        }

        /// <summary>
        /// Handle a server removal
        /// </summary>
        private void OnProxyObjectRemoved( object sender, ProxyObjectEventArgs e )
        {
            // Removing a proxied client drops it from the list under the same lock Stop uses. The
            // hub's own removal carries no client, so the list is left alone.
            lock( this.clients )
                if( e.Object is ProxyConnectionClient && this.clients.Contains( (ProxyConnectionClient)e.Object ) )
                    this.clients.Remove( (ProxyConnectionClient)e.Object );

            // Subscribers hear of the removal after the list is updated.
            if( this.m_ProxyObjectRemoved != null )
                this.m_ProxyObjectRemoved( sender, e );
        }
        #endregion


    }
}
