/*
 * Bridges one upstream link to a set of ClientConnection objects keyed by port number. The link is
 * tried first as TCP to localhost port 58099, then as a configured serial port, then as a
 * UsmViaUsb stream. Public receive* methods wrap each request or callback in an ev* object and
 * hand it to Gen. Consume then matches the object's exact type and calls the handler of the
 * current stateBasic subclass, which forwards to a state-named method here that does the work and
 * may replace myState. Messages on port 0 are control commands that open or close a
 * ClientConnection, and messages on other ports go to that port's connection. Disconnecting or
 * losing the link closes the connections one by one before reporting back, and terminate is
 * accepted only when disconnected.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO.Ports;
using TraceEnvironment;

namespace UniversalCommunicationServer
{
    class ServerConnection : MultiThreading.Reactive
    {
        /// <summary>
        /// Current state object. Every event passes through it, and handlers change state by
        /// assigning a new instance.
        /// </summary>
        stateBasic myState;

        TcpClient myServerClient;
        /// <summary>
        /// The link in use: the TcpClient's network stream, an open SerialPort's BaseStream or a
        /// UsmViaUsb. It is null when not connected.
        /// </summary>
        Stream myServerStream;
        /// <summary>
        /// True for the serial and USB links and false for TCP. It is passed to every send and
        /// decides whether sendBytesRelease writes its count word.
        /// </summary>
        bool myServerStreamBuffered;
        /// <summary>
        /// Created once in the constructor with id 0 and reused across reconnects. It is asked for
        /// one message at a time through receiveDoReceive.
        /// </summary>
        StreamReceiver myReceiver;
        /// <summary>
        /// Callback from the terminate request, called once the receiver reports it has terminated.
        /// </summary>
        delegateBasic myOnTerminated;
        /// <summary>
        /// Callback from the latest connect request. It is called when the link is gone and no
        /// client connection remains.
        /// </summary>
        delegateBasic myOnServerDisconnected;

        /// <summary>
        /// Open ports mapped to their ClientConnection. A port is added by an OpenPort command and
        /// removed only when its connection reports termination.
        /// </summary>
        Dictionary<int, ClientConnection> myClientConnections;

        // stateConnected
        public void stateConnectedOnClientConnectionTerminated(evClientConnectionTerminated aEvent)
        {
            // Reached after a ClosePort command has finished. Until this removal the port stays
            // listed, so an OpenPort for it is still refused.
            myClientConnections.Remove(aEvent.myId);
        }

        public void stateConnectedOnDoDisconnectServer(evDoDisconnectServer aEvent)
        {            
            // The state changes first, so that a following server disconnect or data event is
            // handled by the teardown in stateDisconnect.
            myState = new stateDisconnect(this);

            if (myServerClient != null)
            {
                // TCP link: closing the client ends the connection without a goodbye message.
                myServerClient.Close();
                myServerClient = null;
                myServerStream = null;             
            }
            else
            {
                // Serial or USB link: a goodbye message is sent before the stream is closed.
                MessageGoodBye.send(myServerStream, myServerStreamBuffered);
                myServerStream.Close();
                myServerStream = null;
            }
        }

        /// <summary>
        /// Writes a 32-bit word for each received message, on a buffered link only. The word is the
        /// payload length plus 7 header bytes, with the top bit set. For an 8-byte control message
        /// it is 7 + 8 = 15, OR 0x80000000, giving 0x8000000F, written by BinaryWriter as four
        /// little-endian bytes. Nothing is written on TCP.
        /// </summary>
        private void sendBytesRelease(Message aMessage)
        {
            if (myServerStreamBuffered)
            {
                uint count = (uint)(7 + aMessage.myMessageLength);
                count |= 0x80000000u;
                // The writer is not disposed, because disposing a BinaryWriter would also close
                // myServerStream.
                BinaryWriter writer = new BinaryWriter(myServerStream);
                writer.Write(count);
            }
        }

        /// <summary>
        /// Handles every server message while connected. The release word goes out first, even for
        /// messages that are then dropped.
        /// </summary>
        public void stateConnectedOnServerDataReceived(evServerDataReceived aEvent)
        {
            sendBytesRelease(aEvent.myMessage);
            // Port 0 carries control commands: an 8-byte payload holding two Int32 values, the
            // command and the target port.
            if (aEvent.myMessage.myPort == 0)
            {
                Message msg = aEvent.myMessage;
                // These asserts report a malformed control message but do not stop it. The two
                // reads below need at least 8 bytes in the buffer.
                XTrace.Assert(8 == msg.myMessageLength, "unexpected message length {0}", msg.myMessageLength);
                XTrace.Assert(!msg.myError, "unexpected message error");
                XTrace.Assert(msg.myLastMessage, "last message expected");

                // BinaryReader reads little-endian, so bytes 0-3 give the command and bytes 4-7
                // the port.
                BinaryReader reader = new BinaryReader(new MemoryStream(msg.myDataBuffer));

                int cmd = reader.ReadInt32();
                int port = reader.ReadInt32();

                switch (cmd)
                {
                    case (int)MessageId.OpenPort:
                        {
                            // Port 0 and ports 80 to 88 are skipped without a message. For 85 both
                            // range tests fail and nothing happens, while 1234 passes because 88 <
                            // 1234.
                            if ((0 != port) && ((80 > port) || (88 < port)))
                            {
                                // Opening a port that is already present fails the assert and is
                                // dropped, so each port must be closed before it is opened again.
                                XTrace.Assert(!myClientConnections.ContainsKey(port), "Port {0} is already or still exists", port);
                                if (myClientConnections.ContainsKey(port))
                                {
                                    break;
                                }
                                XTrace.ReleaseInfo("Open Port {0}", port);
                                // The connection shares myServerStream and its buffered flag, so
                                // it sends on the same link. Every callback it raises comes back
                                // through the receive* methods as an event.
                                ClientConnection client = new ClientConnection(port, myServerStream, myServerStreamBuffered);
                                client.OnAccepterAborted = new TcpClientAccepter.delegateBasic(receiveClientAcceptingAborted);
                                client.OnAccepterTerminated = new TcpClientAccepter.delegateBasic(receiveClientAccepterTerminated);
                                client.OnClientAccepted = new TcpClientAccepter.delegateTcpClient(receiveClientConnected);
                                client.OnClientDataReceived = new TcpClientReceiver.delegateMessage(receiveClientDataReceived);
                                client.OnReceiverAborted = new TcpClientReceiver.delegateBasic(receiveClientDisconnected);
                                client.OnReceiverTerminated = new TcpClientReceiver.delegateBasic(receiveClientReceiverTerminated);
                                // The entry exists before Start runs, so the stateRunning handlers
                                // find it for every callback the connection raises.
                                myClientConnections.Add(port, client);
                                client.Start();
                            }
                        }
                        break;
                    case (int)MessageId.ClosePort:
                        {
                            // Same port filter as for OpenPort.
                            if ((0 != port) && ((80 > port) || (88 < port)))
                            {
                                ClientConnection client;
                                if (myClientConnections.TryGetValue(port, out client))
                                {
                                    XTrace.ReleaseInfo("Close Port {0}", port);
                                    // The entry is not removed here. Removal waits for the
                                    // connection's terminated event, handled in
                                    // stateConnectedOnClientConnectionTerminated.
                                    client.receiveDoTerminate(new ClientConnection.delegateBasic(receiveClientConnectionTerminated));
                                }
                                else
                                {
                                    XTrace.Assert(false, "Port {0} not exists", port);
                                }
                            }
                        }
                        break;
                    default:
                        // Any other command is reported and otherwise ignored.
                        XTrace.Assert(false, "unexpected command {0} received", cmd);
                        break;
                }
            }
            else
            {
                XTrace.Assert(myClientConnections.ContainsKey(aEvent.myMessage.myPort), "Port {0} not exists", aEvent.myMessage.myPort);
                // Data for any other port is forwarded to that port's clients; for an unknown port
                // it is dropped after the assert.
                if (myClientConnections.ContainsKey(aEvent.myMessage.myPort))
                {
                    myClientConnections[aEvent.myMessage.myPort].receiveServerDataReceived(aEvent.myMessage);
                }
            }

            // Requests the next server message. This happens once on connect and at the end of
            // each message handled here. The handlers in stateDisconnect do not request again.
            myReceiver.receiveDoReceive(myServerStream,
                new StreamReceiver.delegateMessage(receiveServerDataReceived),
                new StreamReceiver.delegateBasic(receiveServerDisconnected));
        }
        
        public void stateConnectedOnServerDisconnected(evServerDisconnected aEvent)
        {
            // The device has gone, so this end of the link is closed too: a reconnect can then
            // open the serial port again.
            if (myServerClient != null)
            {
                myServerClient.Close();
                myServerClient = null;
            }
            else
            {
                myServerStream.Close();
            }
            myServerStream = null;
            // Client connections are closed one at a time: only the first one enumerated is asked
            // to terminate, then the loop is left. Each termination event, handled in
            // stateTerminateClientConnection, removes that port and asks the next. With ports 1234
            // and 5000 open, this takes two rounds before myOnServerDisconnected is called.
            if (0 < myClientConnections.Count)
            {
                myState = new stateTerminateClientConnection(this);
                foreach (KeyValuePair<int, ClientConnection> pair in myClientConnections)
                {
                    pair.Value.receiveDoTerminate(new ClientConnection.delegateBasic(receiveClientConnectionTerminated));
                    break;
                }
            }
            else
            {
                // No client connections: the loss is reported at once.
                myState = new stateDisconnected(this);
                myOnServerDisconnected();
            }            
        }

        // stateDisconnect
        public void stateDisconnectOnServerDisconnected(evServerDisconnected aEvent)
        {
            // The link was already closed by the disconnect request, so only the same
            // one-at-a-time client teardown remains.
            if (0 < myClientConnections.Count)
            {
                myState = new stateTerminateClientConnection(this);
                foreach (KeyValuePair<int, ClientConnection> pair in myClientConnections)
                {
                    pair.Value.receiveDoTerminate(new ClientConnection.delegateBasic(receiveClientConnectionTerminated));
                    break;
                }
            }
            else
            {
                myState = new stateDisconnected(this);
                myOnServerDisconnected();
            }              
        }

        public void stateDisconnectOnServerDataReceived(evServerDataReceived aEvent)
        {
            // A server message arriving after a disconnect request is not forwarded and starts the
            // same teardown. No further receive is requested.
            if (0 < myClientConnections.Count)
            {
                myState = new stateTerminateClientConnection(this);
                foreach (KeyValuePair<int, ClientConnection> pair in myClientConnections)
                {
                    pair.Value.receiveDoTerminate(new ClientConnection.delegateBasic(receiveClientConnectionTerminated));
                    break;
                }
            }
            else
            {
                myState = new stateDisconnected(this);
                myOnServerDisconnected();
            }             
        }

        // stateDisconnected
        public void stateDisconnectedOnDoConnectServer(evDoConnectServer aEvent)
        {
            // Tries TCP first and, on a SocketException, the serial port. If the serial port is
            // not configured or cannot be opened, a UsmViaUsb stream is used. Only this fallback
            // path calls myOnServerConnectFailed.
            bool connected = false;
            // first try tcp
            myServerStream = null;
            try
            {                
                myServerClient = new TcpClient("localhost", 58099);
                myServerStream = myServerClient.GetStream();
                myServerStreamBuffered = false;
                // The state is set before the callbacks and the first receive, so any event the
                // receiver produces meets stateConnected. MessageGetOpenPorts is then sent
                // unbuffered.
                myState = new stateConnected(this);
                aEvent.myOnServerConnected();
                myOnServerDisconnected = aEvent.myOnServerDisconnected;
                myReceiver.receiveDoReceive(myServerStream, new StreamReceiver.delegateMessage(receiveServerDataReceived),
                    new StreamReceiver.delegateBasic(receiveServerDisconnected));
                MessageGetOpenPorts.send(myServerStream, myServerStreamBuffered);
                connected = true;
            }
            catch (SocketException)
            {
                // A failed TCP attempt (SocketException) leaves neither client nor stream behind,
                // so the fallback starts from null.
                myServerClient = null;
                myServerStream = null;
            }
            
            if (!connected)
            {
                // second try serial port
                try
                {
                    // A null or empty SerialPortName skips the serial port and goes straight to
                    // UsmViaUsb.
                    if ((null != Properties.Settings.Default.SerialPortName) && (0 != Properties.Settings.Default.SerialPortName.Length))
                    {
                        SerialPort port = new SerialPort(Properties.Settings.Default.SerialPortName, Properties.Settings.Default.SerialBaudRate);

                        try
                        {
                            // Fixed framing of 8 data bits, no parity, one stop bit and no
                            // handshake. Only the name and baud rate come from settings.
                            port.Handshake = System.IO.Ports.Handshake.None;
                            port.Parity = Parity.None;
                            port.DataBits = 8;
                            port.StopBits = StopBits.One;
                            port.Open();		// may throw exceptions

                            myServerStream = port.BaseStream;
                        }
                        catch (Exception ex  )
                        {
                            // An open failure is logged and not rethrown, so the USB stream is
                            // tried next.
                            XTrace.Error("Port connection error {0}", ex.Message);
                            myServerStream = null;
                        }
                    }

                    if (null == myServerStream)
                    {
                        myServerStream = new UsmViaUsb();
                    }

                    // Serial and USB links are buffered, so sendBytesRelease writes its word for
                    // each message on them.
                    myServerStreamBuffered = true;
                    myState = new stateConnected(this);
                    aEvent.myOnServerConnected();
                    myOnServerDisconnected = aEvent.myOnServerDisconnected;
                    myReceiver.receiveDoReceive(myServerStream, new StreamReceiver.delegateMessage(receiveServerDataReceived),
                        new StreamReceiver.delegateBasic(receiveServerDisconnected));
                    MessageGetOpenPorts.send(myServerStream, myServerStreamBuffered);
                    connected = true;
                }
                catch (Exception ex)
                {
                    // On any failure in this block, a stream already set up is disposed and the
                    // requester's connect-failed callback is called.
                    XTrace.DebugInfo("OnDoConnectServer info {0}", ex.Message);
                    if (null != myServerStream)
                    {
                        myServerStream.Dispose();
                    }  
                    myServerStream = null;
                    aEvent.myOnServerConnectFailed();
                }
            }
        }

        // stateTerminate
        public void stateDisconnectedOnDoTerminate(evDoTerminate aEvent)
        {
            // Accepted only in stateDisconnected, which is entered only once the dictionary is
            // empty. So only the receiver is left to stop.
            myState = new stateTerminate(this);
            myOnTerminated = aEvent.myOnTerminated;
            myReceiver.receiveDoTerminate(new StreamReceiver.delegateBasic(receiveReceiverTerminated));
        }

        public void stateTerminateOnReceiverTerminated(evReceiverTerminated aEvent)
        {
            // The caller's callback runs before the base class's finished flag is set.
            myOnTerminated();
            finished = true;
        }

        // stateTerminateClientConnection
        public void stateTerminateClientConnectionOnClientConnectionTerminated(evClientConnectionTerminated aEvent)
        {
            // One teardown step: drop the port that finished, then either ask the next one to
            // terminate or, when none are left, return to stateDisconnected and report the loss.
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections.Remove(aEvent.myId);
            if (0 < myClientConnections.Count)
            {
                myState = new stateTerminateClientConnection(this);
                foreach (KeyValuePair<int, ClientConnection> pair in myClientConnections)
                {
                    pair.Value.receiveDoTerminate(new ClientConnection.delegateBasic(receiveClientConnectionTerminated));
                    break;
                }
            }
            else
            {
                myState = new stateDisconnected(this);
                myOnServerDisconnected();
            }
        }

        // stateRunning
        public void stateRunningOnClientAccepterTerminated(evClientAccepterTerminated aEvent)
        {
            // Each stateRunning handler passes a ClientConnection callback to the connection
            // registered under the event's port. They index the dictionary directly, so an id not
            // present throws KeyNotFoundException after the assert.
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections[aEvent.myId].receiveAccepterTerminated();
        }

        public void stateRunningOnClientAcceptingAborted(evClientAcceptingAborted aEvent)
        {
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections[aEvent.myId].receiveAccepterAborted();
        }

        public void stateRunningOnClientConnected(evClientConnected aEvent)
        {
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            // The accepted TcpClient is handed to that port's connection.
            myClientConnections[aEvent.myId].receiveConnected(aEvent.myTcpClient);
        }

        public void stateRunningOnClientDataReceived(evClientDataReceived aEvent)
        {
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections[aEvent.myId].receiveClientDataReceived(aEvent.myMessage);
        }

        public void stateRunningOnClientDisconnected(evClientDisconnected aEvent)
        {
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections[aEvent.myId].receiveReceiverAborted();
        }

        public void stateRunningOnClientReceiverTerminated(evClientReceiverTerminated aEvent)
        {
            XTrace.Assert(myClientConnections.ContainsKey(aEvent.myId), "Port {0} not exists", aEvent.myId);
            myClientConnections[aEvent.myId].receiveReceiverTerminated();
        }

        protected override object GlobalObject
        {
            get
            {
                // Returns this instance to the base class.
                return this;
            }
        }

        /// <summary>
        /// Starts in stateDisconnected with an empty dictionary and a receiver with id 0. Start is
        /// called last, so everything it may reach is already set up.
        /// </summary>
        public ServerConnection()
            :
            base("class ServerConnection")
        {
            myClientConnections = new Dictionary<int, ClientConnection>();
            myState = new stateDisconnected(this);
            myReceiver = new StreamReceiver(0, "Server Stream");
            Start();
        }

        // base class stuff
        public override void Consume(object aEvent)
        {
            // Dispatch uses exact type equality, so only the ev* classes declared here match.
            // Anything else reaches the assert at the end. The current state decides what each
            // event does, and a state that does not override a handler asserts instead.
            if (aEvent.GetType() == typeof(evClientAcceptingAborted))
            {
                myState.onClientAcceptingAborted((evClientAcceptingAborted)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientAccepterTerminated))
            {
                myState.onClientAccepterTerminated((evClientAccepterTerminated)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientConnected))
            {
                myState.onClientConnected((evClientConnected)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientConnectionTerminated))
            {
                myState.onClientConnectionTerminated((evClientConnectionTerminated)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientDataReceived))
            {
                myState.onClientDataReceived((evClientDataReceived)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientDisconnected))
            {
                myState.onClientDisconnected((evClientDisconnected)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evClientReceiverTerminated))
            {
                myState.onClientReceiverTerminated((evClientReceiverTerminated)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evDoConnectServer))
            {
                myState.onDoConnectServer((evDoConnectServer)aEvent);
                return; 
            }
            if (aEvent.GetType() == typeof(evDoDisconnectServer))
            {
                myState.onDoDisconnectServer((evDoDisconnectServer)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evDoTerminate))
            {
                myState.onDoTerminate((evDoTerminate)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evReceiverTerminated))
            {
                myState.onReceiverTerminated((evReceiverTerminated)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evServerDataReceived))
            {
                myState.onServerDataReceived((evServerDataReceived)aEvent);
                return;
            }
            if (aEvent.GetType() == typeof(evServerDisconnected))
            {
                myState.onServerDisconnected((evServerDisconnected)aEvent);
                return;
            }
            XTrace.Assert(false, "unknown Event occured");
        }

        public void receiveClientAccepterTerminated(int aId)
        {
            // Each receive* method only packages its arguments into an event for Gen, and the work
            // is done when Consume dispatches it. For ClientConnection callbacks the int id is the
            // port.
            Gen(new evClientAccepterTerminated(aId));
        }

        public void receiveClientAcceptingAborted(int aId)
        {
            Gen(new evClientAcceptingAborted(aId));
        }

        public void receiveClientConnected(int aId, TcpClient aTcpClient)
        {
            Gen(new evClientConnected(aId, aTcpClient));
        }

        public void receiveClientConnectionTerminated(int aId)
        {
            Gen(new evClientConnectionTerminated(aId));
        }
        
        public void receiveClientDataReceived(int aId, Message aMessage)
        {
            Gen(new evClientDataReceived(aId, aMessage));
        }

        public void receiveClientDisconnected(int aId)
        {
            Gen(new evClientDisconnected(aId));
        }

        public void receiveClientReceiverTerminated(int aId)
        {
            Gen(new evClientReceiverTerminated(aId));
        }

        public void receiveDoConnectServer(delegateBasic aOnServerConnected, delegateBasic aOnServerConnectFailed, delegateBasic aOnServerDisconnected)
        {
            // The three callbacks travel inside the event and are used by the connect handler.
            Gen(new evDoConnectServer(aOnServerConnected, aOnServerConnectFailed, aOnServerDisconnected));
        }

        public void receiveDoDisconnectServer()
        {
            Gen(new evDoDisconnectServer());
        }

        public void receiveDoTerminate(delegateBasic aOnTerminated)
        {
            Gen(new evDoTerminate(aOnTerminated));
        }

        public void receiveReceiverTerminated(int aId)
        {
            Gen(new evReceiverTerminated(aId));
        }

        public void receiveServerDataReceived(int aId, Message aMessage)
        {
            // Server events carry the receiver's id, 0, which no handler reads.
            Gen(new evServerDataReceived(aId, aMessage));
        }

        public void receiveServerDisconnected(int aId)
        {
            Gen(new evServerDisconnected(aId));
        }
        /// <summary>
        /// Client events carry the port of the ClientConnection that raised them.
        /// </summary>
        public class evClientAcceptingAborted
        {
            public int myId;
            public evClientAcceptingAborted(int aId)
            {
                myId = aId;
            }
        }
        public class evClientAccepterTerminated
        {
            public int myId;
            public evClientAccepterTerminated(int aId)
            {
                myId = aId;
            }
        }

        /// <summary>
        /// Carries the accepted TcpClient to the port's connection.
        /// </summary>
        public class evClientConnected
        {
            public int myId;
            public TcpClient myTcpClient;
            public evClientConnected(int aId, TcpClient aTcpClient)
            {
                myId = aId;
                myTcpClient = aTcpClient;
            }
        }

        public class evClientConnectionTerminated
        {
            public int myId;
            public evClientConnectionTerminated(int aId)
            {
                myId = aId;
            }
        }

        public class evClientDataReceived
        {
            public int myId;
            public Message myMessage;
            public evClientDataReceived(int aId, Message aMessage)
            {
                myId = aId;
                myMessage = aMessage;
            }
        }

        public class evClientDisconnected
        {
            public int myId;
            public evClientDisconnected(int aId)
            {
                myId = aId;
            }
        }

        public class evClientReceiverTerminated
        {
            public int myId;
            public evClientReceiverTerminated(int aId)
            {
                myId = aId;
            }
        }

        /// <summary>
        /// Holds the three callbacks of one connect request. Only the disconnect callback is kept
        /// after the handler returns.
        /// </summary>
        public class evDoConnectServer
        {
            public delegateBasic myOnServerConnected;
            public delegateBasic myOnServerConnectFailed;
            public delegateBasic myOnServerDisconnected;
            public evDoConnectServer(delegateBasic aOnServerConnected, delegateBasic aOnServerConnectFailed, delegateBasic aOnServerDisconnected)
            {
                myOnServerConnected = aOnServerConnected;
                myOnServerConnectFailed = aOnServerConnectFailed;
                myOnServerDisconnected = aOnServerDisconnected;
            }
        }

        /// <summary>
        /// Carries no data; its type alone selects the disconnect handler.
        /// </summary>
        public class evDoDisconnectServer
        {
            public evDoDisconnectServer()
            {
            }
        }

        public class evDoTerminate
        {
            public delegateBasic myOnTerminated;
            public evDoTerminate(delegateBasic aOnTerminated)
            {
                myOnTerminated = aOnTerminated;
            }
        }

        public class evReceiverTerminated
        {
            public int myId;
            public evReceiverTerminated(int aId)
            {
                myId = aId;
            }
        }

        public class evServerDataReceived
        {
            public int myId;
            public Message myMessage;
            public evServerDataReceived(int aId, Message aMessage)
            {
                myId = aId;
                myMessage = aMessage;
            }
        }

        public class evServerDisconnected
        {   
            public int myId;
            public evServerDisconnected(int aId)
            {
                myId = aId;
            }
        }
        /// <summary>
        /// Base of all states, in which every handler asserts. An event therefore does something
        /// only in states that override its handler. myContext is the ServerConnection whose
        /// methods do the work.
        /// </summary>
        private class stateBasic
        {
            protected ServerConnection myContext;
            public virtual void onClientAcceptingAborted(evClientAcceptingAborted aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientAcceptingAborted occured");
            }
            public virtual void onClientAccepterTerminated(evClientAccepterTerminated aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientAccepterTerminated occured");
            }
            public virtual void onClientConnected(evClientConnected aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientConnected occured");
            }
            public virtual void onClientConnectionTerminated(evClientConnectionTerminated aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientConnectionTerminated occured");
            }
            public virtual void onClientDataReceived(evClientDataReceived aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientDataReceived occured");
            }
            public virtual void onClientDisconnected(evClientDisconnected aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientDisconnected occured");
            }
            public virtual void onClientReceiverTerminated(evClientReceiverTerminated aEvent)
            {
                XTrace.Assert(false, "unexpected event evClientReceiverTerminated occured");
            }
            public virtual void onDoConnectServer(evDoConnectServer aEvent)
            {
                XTrace.Assert(false, "unexpected event evDoConnectServer occured");
            }
            public virtual void onDoDisconnectServer(evDoDisconnectServer aEvent)
            {
                XTrace.Assert(false, "unexpected event evDoDisconnectServer occured");
            }
            public virtual void onDoTerminate(evDoTerminate aEvent)
            {
                XTrace.Assert(false, "unexpected event evDoTerminate occured");
            }
            public virtual void onReceiverTerminated(evReceiverTerminated aEvent)
            {
                XTrace.Assert(false, "unexpected event evReceiverTerminated occured");
            }
            public virtual void onServerDataReceived(evServerDataReceived aEvent)
            {
                XTrace.Assert(false, "unexpected event evServerDataReceived occured");
            }
            public virtual void onServerDisconnected(evServerDisconnected aEvent)
            {
                XTrace.Assert(false, "unexpected event evServerDisconnected occured");
            }
            public stateBasic(ServerConnection aContext)
            {
                myContext = aContext;
            }
        }
        /// <summary>
        /// Parent of every concrete state, so client callbacks are forwarded in all of them,
        /// including while disconnecting or terminating.
        /// </summary>
        private class stateRunning
            :
            stateBasic
        {
            public override void onClientAccepterTerminated(evClientAccepterTerminated aEvent)
            {
                myContext.stateRunningOnClientAccepterTerminated(aEvent);
            }
            public override void onClientAcceptingAborted(evClientAcceptingAborted aEvent)
            {
                myContext.stateRunningOnClientAcceptingAborted(aEvent);
            }
            public override void onClientConnected(evClientConnected aEvent)
            {
                myContext.stateRunningOnClientConnected(aEvent);
            }
            public override void onClientDataReceived(evClientDataReceived aEvent)
            {
                myContext.stateRunningOnClientDataReceived(aEvent);
            }
            public override void onClientDisconnected(evClientDisconnected aEvent)
            {
                myContext.stateRunningOnClientDisconnected(aEvent);
            }
            public override void onClientReceiverTerminated(evClientReceiverTerminated aEvent)
            {
                myContext.stateRunningOnClientReceiverTerminated(aEvent);
            }

            public stateRunning(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }
        /// <summary>
        /// Active link: handles server data, link loss, disconnect requests and the completion of
        /// ClosePort.
        /// </summary>
        private class stateConnected
            :
            stateRunning
        {
            public override void onClientConnectionTerminated(evClientConnectionTerminated aEvent)
            {
                myContext.stateConnectedOnClientConnectionTerminated(aEvent);
            }
            public override void onDoDisconnectServer(evDoDisconnectServer aEvent)
            {
                myContext.stateConnectedOnDoDisconnectServer(aEvent);
            }
            public override void onServerDataReceived(evServerDataReceived aEvent)
            {
                myContext.stateConnectedOnServerDataReceived(aEvent);
            }            
            public override void onServerDisconnected(evServerDisconnected aEvent)
            {
                myContext.stateConnectedOnServerDisconnected(aEvent);
            }
            public stateConnected(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }
        /// <summary>
        /// After a requested disconnect: either the link loss or one more message starts client
        /// teardown.
        /// </summary>
        private class stateDisconnect
            :
            stateRunning
        {
            public override void onServerDisconnected(evServerDisconnected aEvent)
            {
                myContext.stateDisconnectOnServerDisconnected(aEvent);
            }
            public override void onServerDataReceived(evServerDataReceived aEvent)
            {
                myContext.stateDisconnectOnServerDataReceived(aEvent);
            }
            public stateDisconnect(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }
        /// <summary>
        /// Idle: only connect and terminate requests are accepted.
        /// </summary>
        private class stateDisconnected
            :
            stateRunning
        {
            public override void onDoConnectServer(evDoConnectServer aEvent)
            {
                myContext.stateDisconnectedOnDoConnectServer(aEvent);
            }
            public override void onDoTerminate(evDoTerminate aEvent)
            {
                myContext.stateDisconnectedOnDoTerminate(aEvent);
            }
            public stateDisconnected(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }

        /// <summary>
        /// Waits for the receiver to report that it has terminated.
        /// </summary>
        private class stateTerminate
            :
            stateRunning
        {
            public override void onReceiverTerminated(evReceiverTerminated aEvent)
            {
                myContext.stateTerminateOnReceiverTerminated(aEvent);
            }
            public stateTerminate(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }
        /// <summary>
        /// Closing client connections one at a time after the link has gone.
        /// </summary>
        private class stateTerminateClientConnection
            :
            stateRunning
        {
            public override void onClientConnectionTerminated(evClientConnectionTerminated aEvent)
            {
                myContext.stateTerminateClientConnectionOnClientConnectionTerminated(aEvent);
            }
            public stateTerminateClientConnection(ServerConnection aContext)
                :
                base(aContext)
            {
            }
        }
        /// <summary>
        /// Callback type used for the connect, connect-failed, disconnect and terminate
        /// notifications.
        /// </summary>
        public delegate void delegateBasic();
    }
}
