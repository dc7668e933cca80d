/*
 * Relays one local TCP client's traffic to and from a shared server stream through a state
 * machine. Start listens on port id + 58100 and broadcasts a Hello on port id + 59100. An accepted
 * client moves the machine to stateConnected. There, each message read from the client is written
 * to the server stream, and each server message is written to the client. Every notification
 * enters through a receive method, is wrapped in an event object and handed to the current state,
 * whose override calls the matching action method; that method replaces myState and re-arms or
 * tears down the accepter and receiver. Termination runs a fixed chain: abort the accepter or
 * receiver, terminate the receiver, terminate the accepter, then report the id to the caller's
 * callback.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using TraceEnvironment;

namespace UniversalCommunicationServer
{
	/// <summary>
	/// ClientConnection
	/// </summary>
	class ClientConnection
	{
		#region delegates

		/// <summary>
		/// Delegate to notify the completion of a timed process or any times called
		/// notification
		/// </summary>
		public delegate void delegateBasic(int aId);

		#endregion

		/// <summary>
		/// Null until Start, so every receive method ignores notifications that arrive before it;
		/// each transition assigns a new state object.
		/// </summary>
		private stateBasic myState;  // current executed state
		/// <summary>
		/// Fixes the listen port (myId + 58100, e.g. 3 gives 58103), the Hello port (myId + 59100)
		/// and the tag written into messages forwarded to the server.
		/// </summary>
		private int myId;
		private TcpClientAccepter myAccepter;
		private TcpClientReceiver myReceiver;
		/// <summary>
		/// Serves a single client: stopped once a client is accepted, recreated on the same port
		/// after that client drops.
		/// </summary>
		private TcpListener myListener;
		private TcpClient myClient;
		/// <summary>
		/// Upstream stream shared with the caller; when it is null, client data is still read but
		/// discarded.
		/// </summary>
		private Stream myServerStream;
		private bool myServerStreamBuffered;
		/// <summary>
		/// Completion callbacks handed to the receiver and accepter; they are set through the
		/// write-only properties below and must be in place before Start, which passes them on.
		/// </summary>
		private TcpClientReceiver.delegateMessage myOnClientDataReceived;
		private TcpClientReceiver.delegateBasic myOnReceiverAborted;
		private TcpClientReceiver.delegateBasic myOnReceiverTerminated;
		private TcpClientAccepter.delegateTcpClient myOnClientAccepted;
		private TcpClientAccepter.delegateBasic myOnAccepterAborted;
		private TcpClientAccepter.delegateBasic myOnAccepterTerminated;
		/// <summary>
		/// Taken from the DoTerminate request and invoked with myId once the accepter has
		/// terminated.
		/// </summary>
		private delegateBasic myOnTerminated;

		#region events
		/// <summary>
		/// Event fired when an AccepterAborted-notification comes in.
		/// evAccepterAborted
		/// </summary>
		public class evAccepterAborted
		{
			/// <summary>
			/// constructor
			/// </summary>
			public evAccepterAborted()
			{ }
		} // evAccepterAborted

		/// <summary>
		/// Event fired when an AccepterTerminated-notification comes in.
		/// evAccepterTerminated
		/// </summary>
		public class evAccepterTerminated
		{
			/// <summary>
			/// constructor
			/// </summary>
			public evAccepterTerminated()
			{ }
		} // evAccepterTerminated

		/// <summary>
		/// Event fired when an Connect-notification comes in.
		/// evConnected
		/// </summary>
		public class evConnected
		{
			/// <summary>
			/// Socket of the client that the accepter accepted; becomes myClient.
			/// </summary>
			public TcpClient myTcpClient;

			/// <summary>
			/// constructor
			/// </summary>
			public evConnected(TcpClient aTcpClient)
			{
				myTcpClient = aTcpClient;
			} // evConnected

		} // evConnected

		/// <summary>
		/// Event fired when an ClientDataReceived-notification comes in.
		/// evClientDataReceived
		/// </summary>
		public class evClientDataReceived
		{
			public Message myMessage;

			/// <summary>
			/// constructor
			/// </summary>
			public evClientDataReceived(Message aMessage)
			{
				myMessage = aMessage;
			} // evClientDataReceived
		} // evClientDataReceived

		/// <summary>
		/// Event fired when an DoTerminate-request comes in.
		/// evDoTerminate
		/// </summary>
		public class evDoTerminate
		{
			/// <summary>
			/// Kept in myOnTerminated until the whole terminate chain has finished.
			/// </summary>
			public delegateBasic myOnTerminated;

			public evDoTerminate(delegateBasic aOnTerminated)
			{
				myOnTerminated = aOnTerminated;
			} // evDoTerminate
		} // evDoTerminate

		/// <summary>
		/// Event fired when an ReceiverAborted-notification comes in.
		/// evReceiverAborted
		/// </summary>
		public class evReceiverAborted
		{
			public evReceiverAborted()
			{
			} // evReceiverAborted
		} // evReceiverAborted

		/// <summary>
		/// Event fired when an ReceiverTerminated-notification comes in.
		/// evReceiverTerminated
		/// </summary>
		public class evReceiverTerminated
		{
			/// <summary>
			/// constructor
			/// </summary>
			public evReceiverTerminated()
			{
			} // evReceiverTerminated
		} // evReceiverTerminated

		/// <summary>
		/// Event fired when an ServerDataReceived-request comes in.
		/// evServerDataReceived
		/// </summary>
		public class evServerDataReceived
		{
			public Message myMessage;

			public evServerDataReceived(Message aMessage)
			{
				myMessage = aMessage;
			} // evServerDataReceived
		} // evServerDataReceived
		#endregion events

		#region state classes

		/// <summary>
		/// Every handler asserts on an event its state does not expect, except server data, which
		/// is silently dropped, so upstream traffic arriving while no client is connected is lost
		/// rather than flagged.
		/// </summary>
		private class stateBasic
		{
			protected ClientConnection myContext;

			public virtual void onAccepterAborted(evAccepterAborted aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evAccepterAborted occured"); } // onAccepterAborted

			public virtual void onAccepterTerminated(evAccepterTerminated aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evAccepterTerminated occured"); } // onAccepterTerminated

			public virtual void onConnected(evConnected aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evConnected occured"); } // onConnected

			public virtual void onClientDataReceived(evClientDataReceived aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evClientDataReceived occured"); } // onClientDataReceived

			public virtual void onDoTerminate(evDoTerminate aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evDoTerminate occured"); } // onDoTerminate

			public virtual void onReceiverAborted(evReceiverAborted aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evReceiverAborted occured"); } // onReceiverAborted

			public virtual void onReceiverTerminated(evReceiverTerminated aEvent)
			{ TraceEnvironment.XTrace.Assert(false, "unexpected event evReceiverTerminated occured"); } // onReceiverTerminated

			public virtual void onServerDataReceived(evServerDataReceived aEvent)
			{ } // onServerDataReceived

			public stateBasic(ClientConnection aContext)
			{
				myContext = aContext;
			}

		} // stateBasic

		/// <summary>
		/// Entered on DoTerminate while waiting for a client; waits for the accepter's abort
		/// notification after the listener was stopped.
		/// </summary>
		private class stateAbortAccepter : stateBasic
		{
			public override void onAccepterAborted(evAccepterAborted aEvent)
			{ myContext.stateAbortAccepterOnAccepterAborted(aEvent); } // onAccepterAborted

			public stateAbortAccepter(ClientConnection aContext)
				: base(aContext) { }

		} // stateAbortAccepter

		/// <summary>
		/// Entered on DoTerminate while a client is connected; waits for the receiver's abort
		/// notification after the client socket was closed.
		/// </summary>
		private class stateAbortReceiver : stateBasic
		{
			public override void onReceiverAborted(ClientConnection.evReceiverAborted aEvent)
			{ myContext.stateAbortReceiverOnReceiverAborted(aEvent); } // onReceiverAborted

			public stateAbortReceiver(ClientConnection aContext)
				: base(aContext) { }

		} // stateAbortReceiver

		/// <summary>
		/// Waiting for a client; handles either an accepted connection or a terminate request.
		/// </summary>
		private class stateConnect : stateBasic
		{
			public override void onConnected(evConnected aEvent)
			{ myContext.stateConnectOnConnected(aEvent); } // onConnected

			public override void onDoTerminate(evDoTerminate aEvent)
			{ myContext.stateConnectOnDoTerminate(aEvent); } // onDoTerminate

			public stateConnect(ClientConnection aContext)
				: base(aContext)
			{ }

		} // stateConnect

		/// <summary>
		/// Relaying state, the only one that handles data in both directions.
		/// </summary>
		private class stateConnected : stateBasic
		{
			public override void onClientDataReceived(evClientDataReceived aEvent)
			{ myContext.stateConnectedOnClientDataReceived(aEvent); } // onClientDataReceived

			public override void onReceiverAborted(ClientConnection.evReceiverAborted aEvent)
			{ myContext.stateConnectedOnReceiverAborted(aEvent); } // onReceiverAborted

			public override void onDoTerminate(evDoTerminate aEvent)
			{ myContext.stateConnectedOnDoTerminate(aEvent); } // onDoTerminate

			public override void onServerDataReceived(evServerDataReceived aEvent)
			{ myContext.stateConnectedOnServerDataReceived(aEvent); } // onServerDataReceived

			public stateConnected(ClientConnection aContext)
				: base(aContext)
			{ } // stateConnected()

		} // stateConnected

		/// <summary>
		/// Waits for the receiver to confirm its termination before the accepter is terminated.
		/// </summary>
		private class stateTerminateReceiver : stateBasic
		{
			public override void onReceiverTerminated(evReceiverTerminated aEvent)
			{ myContext.stateTerminateReceiverOnReceiverTerminated(aEvent); } // onReceiverTerminated

			public stateTerminateReceiver(ClientConnection aContext)
				: base(aContext)
			{ } // stateTerminateReceiver

		} // stateTerminateReceiver

		/// <summary>
		/// Last wait of the terminate chain; its handler ends in stateTerminated.
		/// </summary>
		private class stateTerminateAccepter : stateBasic
		{
			public override void onAccepterTerminated(ClientConnection.evAccepterTerminated aEvent)
			{ myContext.stateTerminateAccepterOnAccepterTerminated(aEvent); } // onAccepterTerminated

			public stateTerminateAccepter(ClientConnection aContext)
				: base(aContext)
			{ }

		} // stateTerminateAccepter

		/// <summary>
		/// Final state: every event except server data asserts.
		/// </summary>
		private class stateTerminated : stateBasic
		{
			public stateTerminated(ClientConnection aContext)
				: base(aContext)
			{ }
		} // stateTerminated

		#endregion

		#region actions
		/// <summary>
		/// Both abort paths converge here: the receiver is terminated first, then the accepter in
		/// stateTerminateReceiverOnReceiverTerminated.
		/// </summary>
		public void stateAbortAccepterOnAccepterAborted(evAccepterAborted aEvent)
		{
			// The state is switched before the terminate request so the notification it leads to
			// is handled by stateTerminateReceiver, even if it arrives at once.
			myState = new stateTerminateReceiver(this);
			myReceiver.receiveDoTerminate(myOnReceiverTerminated);
		} // stateAbortAccepterOnAccepterAborted

		/// <summary>
		/// Same follow-up as after an accepter abort; the receiver is asked to terminate even
		/// though it has just aborted.
		/// </summary>
		public void stateAbortReceiverOnReceiverAborted(evReceiverAborted aEvent)
		{
			myState = new stateTerminateReceiver(this);
			myReceiver.receiveDoTerminate(myOnReceiverTerminated);
		} // stateAbortReceiverOnReceiverAborted()

		public void stateConnectOnConnected(evConnected aEvent)
		{

			XTrace.ReleaseInfo("Client {0} connected", myId);
			// One client per connection: no further connections are taken while this client is
			// served.
			myListener.Stop();

			myClient = aEvent.myTcpClient;
			myState = new stateConnected(this);

			// Arms a single receive; every completed message must re-arm it, see
			// stateConnectedOnClientDataReceived.
			myReceiver.receiveDoReceive(aEvent.myTcpClient, myOnClientDataReceived,
				myOnReceiverAborted);

		} // stateConnectOnConnected()

		public void stateConnectOnDoTerminate(evDoTerminate aEvent)
		{
			// The listener is stopped only after the state changes, so the accepter's abort
			// notification lands in stateAbortAccepter.
			myState = new stateAbortAccepter(this);
			myOnTerminated = aEvent.myOnTerminated;

			myListener.Stop();
		} // stateConnectOnDoTerminate()

		public void stateConnectedOnClientDataReceived(evClientDataReceived aEvent)
		{
			if (myServerStream != null)
			{
				Message message;

				// A message with port 255 is forwarded as the same object with its port
				// overwritten by the id cast to a byte (id 300 becomes 44); any other message is
				// wrapped in a MessageMessage tagged with the id.
				if (255 == aEvent.myMessage.myPort)
				{
					message = aEvent.myMessage;

					message.myPort = (byte)myId;
				}
				else
				{
					message = new MessageMessage(myId, aEvent.myMessage);
				}

				// Uses the buffering flag given at construction.
				message.writeToStream(myServerStream, myServerStreamBuffered);
			} // if

			// Re-armed even without a server stream, so the client keeps being read and its data
			// dropped.
			myReceiver.receiveDoReceive(myClient, myOnClientDataReceived, myOnReceiverAborted);
		} // stateConnectedOnClientDataReceived()

		public void stateConnectedOnDoTerminate(evDoTerminate aEvent)
		{
			// The state is set before the socket is closed, so a receiver abort that follows is
			// treated as part of termination, not as a client disconnect.
			myState = new stateAbortReceiver(this);
			myOnTerminated = aEvent.myOnTerminated;

			myClient.Close();
		} // stateConnectedOnDoTerminate()

		public void stateConnectedOnReceiverAborted(evReceiverAborted aEvent)
		{
			// A receiver abort while connected counts as a client drop: the socket is released and
			// the machine returns to listening on the same port with the accepter re-armed; the
			// Hello is not resent.
			XTrace.ReleaseInfo("Client {0} disconnected", myId);
			myClient.Close();
			myClient = null;
			myState = new stateConnect(this);

			myListener = new TcpListener(IPAddress.Any, myId + 58100);
			myListener.Start();
			myAccepter.receiveDoAccept(myListener, myOnClientAccepted,
				myOnAccepterAborted);

		} // stateConnectedOnReceiverAborted()

		public void stateConnectedOnServerDataReceived(evServerDataReceived aEvent)
		{
			Message message;

			// A message with port 89 is not sent itself; the inner Message of a MessageMessage
			// built from it goes to the client. Any other message is sent unchanged.
			if (89 == aEvent.myMessage.myPort)
			{
				message = new MessageMessage(aEvent.myMessage).Message;
			}
			else
			{
				message = aEvent.myMessage;
			}

			message.writeToStream(myClient.GetStream());
		} // stateConnectedOnServerDataReceived()

		public void stateTerminateReceiverOnReceiverTerminated(evReceiverTerminated aEvent)
		{
			myState = new stateTerminateAccepter(this);
			myAccepter.receiveDoTerminate(myOnAccepterTerminated);
		} // stateTerminateReceiverOnReceiverTerminated()

		/// <summary>
		/// End of the chain: the helpers are dropped and the id is reported; later notifications
		/// reach stateTerminated and assert, except server data.
		/// </summary>
		public void stateTerminateAccepterOnAccepterTerminated(evAccepterTerminated aEvent)
		{
			myState = new stateTerminated(this);
			myAccepter = null;
			myReceiver = null;
			myListener = null;

			// The stored callback may be null, in which case nothing is reported.
			if (null != myOnTerminated)
			{
				myOnTerminated(myId);
			} // if
		} // stateTerminateAccepterOnAccepterTerminated()

		#endregion

		/// <summary>
		/// Creates the accepter and receiver but starts nothing; Start must follow once the
		/// callback properties are set.
		/// </summary>
		public ClientConnection(int aId, Stream aServerStream, bool aServerStreamBuffered)
		{
			myId = aId;
			myServerStream = aServerStream;
			myServerStreamBuffered = aServerStreamBuffered;

			myAccepter = new TcpClientAccepter(aId, "class ClientConnection(" + aId + ")");
			myReceiver = new TcpClientReceiver(aId, "class ClientConnection(" + aId + ")");
		} // ClientConnection()

		private void sendHello()
		{
			// The Hello goes over UDP to the loopback broadcast address, on a port exactly 1000
			// above the listen port.
			IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse("127.255.255.255"), myId + 59100);

			MessageGeneric.sendTo(MessageId.Hello, ipEndPoint);
		} // sendHello()

		public void Start()
		{
			// State first, so an accept that completes immediately is handled by stateConnect.
			myState = new stateConnect(this);

			myListener = new TcpListener(IPAddress.Any, myId + 58100);
			myListener.Start();
			myAccepter.receiveDoAccept(myListener, myOnClientAccepted, myOnAccepterAborted);

			sendHello();
		} // Start()

		/// <summary>
		/// Each receive method follows this pattern: wrap the arguments in an event and dispatch to
		/// the current state, or do nothing while myState is null.
		/// </summary>
		public void receiveAccepterAborted()
		{
			if (null != myState)
			{
				myState.onAccepterAborted(new evAccepterAborted());
			} // if
		} // receiveAccepterAborted()

		public void receiveAccepterTerminated()
		{
			if (null != myState)
			{
				myState.onAccepterTerminated(new evAccepterTerminated());
			} // if
		} // receiveAccepterTerminated()

		public void receiveConnected(TcpClient aTcpClient)
		{
			if (null != myState)
			{
				myState.onConnected(new evConnected(aTcpClient));
			} // if
		} // receiveConnected()

		public void receiveClientDataReceived(Message aMessage)
		{
			if (null != myState)
			{
				myState.onClientDataReceived(new evClientDataReceived(aMessage));
			} // if
		} // receiveClientDataReceived()

		public void receiveDoTerminate(delegateBasic aOnTerminated)
		{
			if (null != myState)
			{
				myState.onDoTerminate(new evDoTerminate(aOnTerminated));
			} // if
		} // receiveDoTerminate()

		public void receiveServerDataReceived(Message aMessage)
		{
			if (null != myState)
			{
				myState.onServerDataReceived(new evServerDataReceived(aMessage));
			} // if
		} // receiveServerDataReceived()

		public void receiveReceiverAborted()
		{
			if (null != myState)
			{
				myState.onReceiverAborted(new evReceiverAborted());
			} // if
		} // receiveReceiverAborted()

		public void receiveReceiverTerminated()
		{
			if (null != myState)
			{
				myState.onReceiverTerminated(new evReceiverTerminated());
			} // if
		} // receiveReceiverTerminated()

		/// <summary>
		/// True only when the state is exactly stateConnected; the waiting states on the way to
		/// termination count as not connected.
		/// </summary>
		public bool Connected
		{
			get
			{
				if ((null != myState)
					&& typeof(stateConnected) ==
					myState.GetType())
				{
					return true;
				}

				return false;

			} // get

		} // Connected

		/// <summary>
		/// Write-only setters; the values are stored and passed to the accepter and receiver on
		/// later calls, so a change takes effect at the next arm.
		/// </summary>
		public TcpClientAccepter.delegateBasic OnAccepterAborted
		{
			set { myOnAccepterAborted = value; }

		} // OnAccepterAborted

		public TcpClientAccepter.delegateBasic OnAccepterTerminated
		{
			set { myOnAccepterTerminated = value; }

		} // OnAccepterTerminated

		public TcpClientAccepter.delegateTcpClient OnClientAccepted
		{
			set { myOnClientAccepted = value; }
		} // OnClientAccepted

		public TcpClientReceiver.delegateMessage OnClientDataReceived
		{
			set { myOnClientDataReceived = value; }
		} // OnClientDataReceived

		public TcpClientReceiver.delegateBasic OnReceiverAborted
		{
			set { myOnReceiverAborted = value; }
		} // OnReceiverAborted

		public TcpClientReceiver.delegateBasic OnReceiverTerminated
		{
			set { myOnReceiverTerminated = value; }
		} // OnReceiverTerminated

	} // class ClientConnection
} // namespace UniversalCommunicationServer
