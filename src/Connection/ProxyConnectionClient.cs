/*
 * Relays one accepted peer-to-peer TCP connection through the proxy on its own thread. Start names
 * the object after the remote endpoint, hands the socket to Connection and raises the added event.
 * Connection buffers commands until a MyNick whose nick matches an entry in the parent's
 * PendingClients, opens the matching outbound connection and replays the buffered commands. It
 * then pumps commands both ways, checking a quota for each direction, charging the bytes sent and
 * raising the updated event after each forwarded command. When either side drops, both sockets are
 * closed and Stop raises the removed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using DCProxyLib.Protocol;

namespace DCProxyLib
{
    // Encapsulate a connection thread

    class ProxyConnectionClient : ProxyObject
    {
        // Parent inside hub
        public ProxyConnectionHub Parent
        {
            // Only the constructor assigns Parent.
            get;
            private set;
        }

        /// <summary>
        /// Holds the accepted socket only between construction and Start; Start passes it to the
        /// thread and clears this field, so from then on the thread owns it.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Only written to here, to send Notice warnings about unrecognised commands; this class
        /// never reads from it.
        /// </summary>
        private DCStream clientStream;
        /// <summary>
        /// Set by Start and cleared by the thread itself just before it calls Stop, so Stop only
        /// aborts a thread when it is called from somewhere else.
        /// </summary>
        private Thread connectionThread;

#region Events
        // "A proxy object was added to the client"
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectAdded;
        // "A proxy object received new data"
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectUpdated;
        // "A proxy object was removed from the client"
        public event EventHandler<ProxyObjectEventArgs> ProxyObjectRemoved;
#endregion

        /// <summary>
        /// Only stores the arguments; no thread runs and no event fires until Start.
        /// </summary>
        public ProxyConnectionClient(ProxyConnectionHub parent, DCStream clientStream, TcpClient client)
        {
            // Save parameters
            this.Parent = parent;

            this.clientStream = clientStream;
            this.client = client;
        }

        // Are we running ?
        private bool running = false;

        // Start the connection thread
        public void Start()
        {
            // Start may run once per running period; Stop clears the flag again.
            Debug.Assert(!running);
            running = true;

            // Set object properties
            Flags = ProxyObjectFlags.IsClient;
            // The endpoint must be read before the field is cleared below; the name is later
            // replaced by the matched nick.
            Name = client.Client.RemoteEndPoint.ToString();
            Reset();

            // Start thread
            connectionThread = new Thread(Connection);
            connectionThread.Start(client);
            // From here the thread reaches the socket only through its argument.
            client = null;

            // Fire events
            OnProxyObjectAdded();
        }

        /// <summary>
        /// Commands are read first from eClient/eStream and relayed to oClient/oStream. Traffic
        /// from e to o is charged as up and traffic from o to e as down. For an incoming pending
        /// entry the roles swap during the handshake.
        /// </summary>
        private void Connection(object obj)
        {
            TcpClient eClient = (TcpClient)obj;
            TcpClient oClient = null;
            // Prefix for debug lines; it is rebuilt with the nick once the handshake matches.
            string tag = "ProxyConnectionClient<" + Name + ">";

            Debug.WriteLine(tag + ":Connected(" + eClient.Client.LocalEndPoint + " <--> " + eClient.Client.RemoteEndPoint + ")");
            try
            {
                DCStream eStream = new DCStream(eClient.Client);
                DCStream oStream = null;

                // Handle first packet(s)
                List<DCStreamCommand> packets = new List<DCStreamCommand>();
                // Handshake loop that polls every millisecond and reads only when bytes are
                // waiting and the up quota allows, so an exhausted quota stalls the handshake
                // without dropping it. Every command read here is kept for replay.
                while(eStream.Connected)
                {
                    if(eStream.Available > 0 && AvailableTransferedUpQuota())
                    {
                        DCStreamCommand packet = eStream.ReadCommand();
                        packets.Add(packet);

                        if(packet.Type == DCStreamCommandType.Command && packet.Arguments[0] == "MyNick")
                        {
                            // Figure out if there's a match
                            if(packet.Arguments.Length < 2 || Parent.PendingClients.ContainsKey(packet.Arguments[1]) == false)
                            {
                                // I've no idea, drop the connection
                                eClient.Client.Disconnect(false);
                                continue;
                            }

                            // Incoming entry: the accepted socket becomes the o side and a new
                            // connection to RemoteClient becomes the e side. If that Connect
                            // throws a SocketException, the accepted socket is already in oClient,
                            // so the finally block still closes it.
                            if(Parent.PendingClients[packet.Arguments[1]].Incoming)
                            {
                                // Other side = hub client
                                oClient = eClient;
                                oStream = eStream;
                                // Outer = remote server
                                eClient = new TcpClient();
                                eClient.Connect(Parent.PendingClients[packet.Arguments[1]].RemoteClient);
                                eStream = new DCStream(eClient.Client);
                                Debug.WriteLine(tag + ":Connected(" + eClient.Client.LocalEndPoint + " <--> " + eClient.Client.RemoteEndPoint + ") (incoming)");
                            }
                            else
                            {
                                // Other side = remote peer
                                oClient = new TcpClient();
                                oClient.Connect(Parent.PendingClients[packet.Arguments[1]].RemoteClient);
                                oStream = new DCStream(oClient.Client);
                                Debug.WriteLine(tag + ":Connected(" + oClient.Client.LocalEndPoint + " <--> " + oClient.Client.RemoteEndPoint + ") (outgoing)");
                            }
                            Debug.WriteLine(tag + ":Connected to " + packet.Arguments[1]);
                            tag = "ProxyConnectionClient<" + packet.Arguments[1] + ">";
                            Name = packet.Arguments[1];
                            Thread.CurrentThread.Name = tag + ":Connection";

                            // Replays the buffered commands, MyNick included, in their original
                            // order to whichever socket was just dialled. For incoming that is
                            // eStream, charged down; for outgoing it is oStream, charged up.
                            if(Parent.PendingClients[packet.Arguments[1]].Incoming)
                            {
                                // Send packets to remote host
                                foreach(DCStreamCommand eachPacket in packets)
                                {
                                    Debug.WriteLine(tag + ":<< " + packet);
                                    eStream.WriteCommand(eachPacket);
                                    ChargeTransferedDown(eachPacket.Length);
                                }
                            }
                            else
                            {
                                // Send packets to remote peer
                                foreach(DCStreamCommand eachPacket in packets)
                                {
                                    Debug.WriteLine(tag + ":>> " + packet);
                                    oStream.WriteCommand(eachPacket);
                                    ChargeTransferedUp(eachPacket.Length);
                                }
                            }

                            // Remove pending client entry
                            Parent.PendingClients.Remove(packet.Arguments[1]);
                            OnProxyObjectUpdated();

                            // Done, carry on
                            break;
                        }
                    }

                    Thread.Sleep(1);
                }
                packets = null;

                // Runs only if the handshake completed, since oStream is null otherwise. Each pass
                // forwards at most one command from e to o and one from o to e, then sleeps 1 ms.
                while(eStream.Connected && oStream != null && oStream.Connected)
                {
                    if(eStream.Available > 0 && AvailableTransferedUpQuota())
                    {
                        DCStreamCommand packet = eStream.ReadCommand();
                        // Only Command packets are inspected; every other type is forwarded
                        // unchanged.
                        switch(packet.Type)
                        {
                            case DCStreamCommandType.Command: // Commands: $Command (char(s))(;)|
                                {
                                    Debug.WriteLine(tag + ":>> " + packet);
                                    switch(packet.Arguments[0])
                                    {
                                        // Renames the object to Arguments[2] of the ADCSND
                                        // command.
                                        case "ADCSND":
                                            // Update object name
                                            Name = packet.Arguments[2];
                                            break;

                                        // These commands are forwarded with no extra action.
                                        case "MyNick":
                                        case "Lock":
                                        case "Supports":
                                        case "Direction":
                                        case "Key":
                                        case "ADCGET":
                                            break;

                                        case "MaxedOut":
                                            Debug.WriteLine(tag + ":>> No slots");
                                            break;

                                        case "Error":
                                            Debug.WriteLine(tag + ":>> " + string.Join(" ", packet.Arguments, 1, packet.Arguments.Length-1));
                                            break;

                                        // An unrecognised command still gets forwarded below,
                                        // after a Notice warning goes out on clientStream.
                                        default:
                                            Debug.WriteLine(tag + ":>> Unknown " + packet.Type + " >> " + packet);
                                            clientStream.WriteCommand(new DCStreamCommand(DCStreamCommandType.Notice, new string[] { "DCP(C2C,>>,WARNING): Unrecognised command " + packet }));
                                            break;
                                    }
                            
                                } break;
                        }

                        // Every packet read in this pass is forwarded, whatever happened in the
                        // switch.
                        oStream.WriteCommand(packet);
                        ChargeTransferedUp(packet.Length);
                        OnProxyObjectUpdated();
                    }

                    // The o to e direction is gated by the down quota, mirroring the block above.
                    if(oStream.Available > 0 && AvailableTransferedDownQuota())
                    {
                        DCStreamCommand packet = oStream.ReadCommand();
                        switch(packet.Type)
                        {
                            case DCStreamCommandType.Command: // Commands: $Command (char(s))(;)|
                                {
                                    Debug.WriteLine(tag + ":<< " + packet);
                                    switch(packet.Arguments[0])
                                    {
                                        case "ADCSND":
                                            // Update object name
                                            Name = packet.Arguments[2];
                                            break;

                                        case "MyNick":
                                        case "Lock":
                                        case "Supports":
                                        case "Direction":
                                        case "Key":
                                        case "ADCGET":
                                            break;

                                        case "MaxedOut":
                                            Debug.WriteLine(tag + ":<< No slots");
                                            break;

                                        case "Error":
                                            Debug.WriteLine(tag + ":<< " + string.Join(" ", packet.Arguments, 1, packet.Arguments.Length - 1));
                                            break;

                                        default:
                                            Debug.WriteLine(tag + ":<< Unknown " + packet.Type + " << " + packet);
                                            clientStream.WriteCommand(new DCStreamCommand(DCStreamCommandType.Notice, new string[] { "DCP(C2C,<<,WARNING): Unrecognised command " + packet }));
                                            break;
                                    }
                            
                                } break;
                        }

                        // Forwards to the e side and charges the bytes as down.
                        eStream.WriteCommand(packet);
                        ChargeTransferedDown(packet.Length);
                        OnProxyObjectUpdated();
                    }

                    Thread.Sleep(1);
                }

                // Also reached when the handshake never matched, because the relay loop is then
                // skipped.
                Debug.WriteLine(tag + ":Disconnected gracefully");
            }
            catch(SocketException e)
            {
                // Only socket errors are caught here; in every case the finally block closes both
                // sockets.
                Debug.WriteLine(tag + ":Disconnected by error: " + e);
            }
            finally
            {
                // Disconnect is called only on sockets still connected, while Close runs
                // regardless. The null checks matter because oClient stays null until a MyNick
                // matches.
                if(oClient != null && oClient.Client.Connected) oClient.Client.Disconnect(false);
                if(eClient != null && eClient.Client.Connected) eClient.Client.Disconnect(false);
                if(oClient != null) oClient.Close();
                if(eClient != null) eClient.Close();
            }
            // Clearing the field first keeps Stop from aborting and joining the very thread it
            // runs on. When Stop is called from another thread instead, the abort raises
            // ThreadAbortException in this method. Nothing catches it, so after the finally block
            // these two lines are skipped and Stop does not run twice.
            connectionThread = null;
            Stop();
        }

        public void Stop()
        {
            // Stop needs a prior Start and must not be repeated without one.
            Debug.Assert(running);

            // Unhook hub
            OnProxyObjectRemoved();

            // Stop thread
            if(connectionThread != null)
            {
                // Say goodbye
                connectionThread.Abort();
                // Wait for the thread to stop
                connectionThread.Join(1000);
            }

            // Cleared after the removed event and the thread shutdown, so Start can run again
            // afterwards.
            running = false;
        }

#region Events
        /// <summary>
        /// Each wrapper passes this object as both the sender and the event subject.
        /// </summary>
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
        
        // event raisers
        private void OnProxyObjectAdded(object sender, ProxyObjectEventArgs e)
        {
            // With no subscribers, raising the event does nothing.
            if(ProxyObjectAdded != null)
            {
                ProxyObjectAdded(sender, e);
            }
        }
        
        private void OnProxyObjectUpdated(object sender, ProxyObjectEventArgs e)
        {
            if(ProxyObjectUpdated != null)
            {
                ProxyObjectUpdated(sender, e);
            }
        }

        private void OnProxyObjectRemoved(object sender, ProxyObjectEventArgs e)
        {
            if(ProxyObjectRemoved != null)
            {
                ProxyObjectRemoved(sender, e);
            }
        }
#endregion
    }
}
