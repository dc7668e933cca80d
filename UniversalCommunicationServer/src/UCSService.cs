/*
 * Runs the server connection as a Windows service. A timer started in OnStart tries every five
 * seconds to connect the ServerConnection while the state is Stopped, and the connection's
 * callbacks move the state between Connecting, Connected and Stopped. OnStop sets the state to
 * Leaving and drives the connection to disconnect and then terminate, with each callback checking
 * for Leaving to continue the shutdown. OnServerTerminated sets End and releases the waiting
 * OnStop. State changes happen under lock(this), so timer ticks, stop requests and callbacks see a
 * consistent state.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.Remoting;

namespace UniversalCommunicationServer
{
	class UCSService : ServiceBase
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Static, so the static ServiceState property can expose it; starting at Stopped lets the
		/// first tick connect.
		/// </summary>
		private static ServiceState serviceState = ServiceState.Stopped;
		/// <summary>
		/// Set to null once terminated, which stops further connect attempts and makes OnStop
		/// return early.
		/// </summary>
		private ServerConnection myServerConnection;
		/// <summary>
		/// Signalled by OnServerTerminated, or by OnStop itself in the End case.
		/// </summary>
		private AutoResetEvent eventTerminateServer = new AutoResetEvent(false);
		private System.Threading.Timer timer1;
		private System.Runtime.Remoting.Channels.Ipc.IpcChannel serverChannel;

		override protected void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.ServiceName = "UCSService";
		} // InitializeComponent();

		private bool ExitService
		{
			get { return null == myServerConnection; }

		} // ExitService

		public static ServiceState ServiceState { get { return serviceState; } }

		public UCSService()
		{
			InitializeComponent();
			this.ServiceName = UniversalCommunicationServer.Properties.Resources.ServiceName;

			TraceEnvironment.XTrace.ReleaseInfo("{0} started.",
				UniversalCommunicationServer.Properties.Resources.ApplicationTitle);

			myServerConnection = new ServerConnection();
		} // UCSService()

		protected override void OnStart(string[] args)
		{
			if (null == timer1)
			{
				// Due time 0 makes the first connect attempt immediate, then one every 5000 ms; a
				// repeated OnStart keeps the existing timer.
				timer1 = new System.Threading.Timer(new TimerCallback(timer1_Tick), this, 0, 5000);
			}

			serverChannel = UcsServiceProxy.RegisterChannel(UniversalCommunicationServer.Properties.Resources.ServiceName);
			// Publishes UcsServiceProxy as one shared remoting object under the name UscService on
			// the IPC channel.
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(UcsServiceProxy), "UscService", System.Runtime.Remoting.WellKnownObjectMode.Singleton);

			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
		}

		/// <summary>
		/// Logs the exception to the trace and the application event log, then exits with -1;
		/// errors while logging are swallowed so the exit still happens.
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				string info = string.Format("{0} Terminating: {1}\r\nreason: {2}\r\nStack: {3}",
					UniversalCommunicationServer.Properties.Resources.ServiceDisplayName, e.IsTerminating, e.ToString(),
					e.ExceptionObject.ToString());

				TraceEnvironment.XTrace.ReleaseInfo(info);
				EventLog.WriteEntry(UniversalCommunicationServer.Properties.Resources.ServiceName, info, EventLogEntryType.Error);
			}
			catch { }
			Environment.Exit(-1);
		}

		protected override void OnStop()
		{
			// The timer goes first so no new connect attempt starts during shutdown.
			if (null != timer1)
			{
				timer1.Dispose();
				timer1 = null;
			} // if

			UcsServiceProxy.UnregisterChannel(serverChannel);
			serverChannel = null;

			lock (this)
			{
				if (null == myServerConnection)
				{
					return;
				} // if

				// Leaving has no case: a stop while a shutdown is already running only waits
				// below.
				switch (serviceState)
				{
					case ServiceState.Connected:
						{
							serviceState = ServiceState.Leaving;
							myServerConnection.receiveDoDisconnectServer();
							break;
						} // case

					// No call here: the pending connect's callback sees Leaving and disconnects or
					// terminates.
					case ServiceState.Connecting:
						{
							serviceState = ServiceState.Leaving;
							break;
						} // case

					// Sets the event so the wait below returns without a callback.
					case ServiceState.End:
						{
							eventTerminateServer.Set();
							break;

						} // case

					case ServiceState.Stopped:
						{
							serviceState = ServiceState.Leaving;
							myServerConnection.receiveDoTerminate(OnServerTerminated);
							break;
						} // case
				} // switch
			} // lock(...

			// Waits at most 20 s for OnServerTerminated. After a timeout the connection is kept, so
			// that its late callbacks still end the shutdown.
			if (eventTerminateServer.WaitOne(TimeSpan.FromSeconds(20), false))
			{
				myServerConnection = null;
			} // if
		} // OnStop()

		public static void ManageService(String[] args)
		{
			// Blocks in ServiceBase.Run until the service stops, then disposes it.
			using (UCSService ucsService = new UCSService())
			{
				ServiceBase.Run(new ServiceBase[] { ucsService });
			} // using
		} // ManageService()

		private void timer1_Tick(Object sender)
		{
			// A tick that finds the previous tick still running is skipped, and so is a tick that
			// comes after OnStop has dropped the timer.
			System.Threading.Timer timer = timer1;
			if (null != timer && Monitor.TryEnter(timer))
			{
				try
				{
					TryToConnectServer();
				}
				finally
				{
					Monitor.Exit(timer);
				} // try/finally
			} // if
		} // timer1_Tick()

		private void TryToConnectServer()
		{
			lock (this)
			{
				// Connects only from Stopped, so a tick never disturbs an attempt in progress, a
				// live connection or a shutdown.
				if (null != myServerConnection
					&& ServiceState.Stopped == serviceState)
				{
					serviceState = ServiceState.Connecting;
					myServerConnection.receiveDoConnectServer(OnServerConnected, OnServerConnectFailed,
						OnServerDisconnected);
				} // if
			} // lock
		} // TryToConnectServer()

		private void OnServerConnected()
		{
			lock (this)
			{
				// A stop arrived while connecting: the fresh connection is disconnected at once,
				// and OnServerDisconnected then terminates it.
				if (ServiceState.Leaving == serviceState)
				{
					myServerConnection.receiveDoDisconnectServer();
				}
				else
				{
					serviceState = ServiceState.Connected;
					TraceEnvironment.XTrace.ReleaseInfo("Server connected");
				} // if
			} // lock
		} // OnServerConnected()

		private void OnServerDisconnected()
		{
			lock (this)
			{
				// During shutdown the disconnect leads on to termination; otherwise Stopped lets
				// the next tick reconnect.
				if (ServiceState.Leaving == serviceState)
				{
					myServerConnection.receiveDoTerminate(OnServerTerminated);
				}
				else
				{
					serviceState = ServiceState.Stopped;
					TraceEnvironment.XTrace.ReleaseInfo("Server disconnected");
				} // if
			} // lock
		} // OnServerDisconnected()

		private void OnServerConnectFailed()
		{
			lock (this)
			{
				// A failed connect during shutdown goes straight to termination; otherwise the
				// next tick retries.
				if (ServiceState.Leaving == serviceState)
				{
					myServerConnection.receiveDoTerminate(OnServerTerminated);
				}
				else
				{
					serviceState = ServiceState.Stopped;
				} // if
			} // lock
		} // OnServerConnectFailed()

		private void OnServerTerminated()
		{
			lock (this)
			{
				// Clearing myServerConnection stops further ticks and lets OnStop return early on
				// a later call.
				serviceState = ServiceState.End;
				myServerConnection = null;
				eventTerminateServer.Set();
			} // lock
		} // OnServerTerminated()
	} // class UCSService
} // namespace UniversalCommunicationServer
