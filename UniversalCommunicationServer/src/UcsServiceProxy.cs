/*
 * Exposes a remotable object on a local IPC channel and runs built-in connection test suites on
 * request. The static helpers register a channel that the Everyone group may use with full binary
 * deserialization, and unregister it later. Each instance reads its state from UCSService, adds or
 * removes trace listeners on XTrace, and keeps event handlers in a lazily created EventHandlerList
 * that Dispose releases. A test suite runs as a callback chain: StartTest runs the suite's first
 * test, and each completion callback counts the result and starts the next test until the suite
 * ends and a summary is logged. The testAbstract field doubles as the busy flag, so a second suite
 * is refused while one is active.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.ComponentModel;

namespace UniversalCommunicationServer
{
    /// <summary>
    /// Proxy for remote collaboration with service
    /// </summary>
    public class UcsServiceProxy :
        MarshalByRefObject,
        IUcsService,
        IDisposable
    {
        #region Channel
        /// <summary>
        /// Helper method to register IPC channel with default parameters
        /// </summary>
        /// <param name="name">Channel name and port name</param>
        public static IpcChannel RegisterChannel(
            string name)
        {
            // The world SID is translated to its local account name because the authorizedGroup
            // property takes a group name, and this value lets every user open the channel.
            SecurityIdentifier everyone =
                new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount everyoneAccount =
                (NTAccount)everyone.Translate(typeof(NTAccount));

            Hashtable properties = new Hashtable();
            properties.Add("authorizedGroup", everyoneAccount.Value);
            properties.Add("name", name);
            // The same string serves as both the registered channel name and the pipe port name,
            // so clients must address this name.
            properties.Add("portName", name);
            properties.Add("typeFilterLevel", "Full");
            // Exclusive address use is turned off, so the port is not opened exclusively.
            properties.Add("exclusiveAddressUse", false);

            // The sink providers get only the properties that they know: Mono refuses others.
            Hashtable formatterProperties = new Hashtable();
            // Only the server formatter gets typeFilterLevel Full, which allows types such as
            // by-reference trace listener objects to be deserialized from incoming calls.
            formatterProperties.Add("typeFilterLevel", "Full");

            IpcChannel channel = new IpcChannel(
                    properties,
                    new BinaryClientFormatterSinkProvider(),
                    new BinaryServerFormatterSinkProvider(formatterProperties, null));
            // Security where the channel gives it: Mono's IpcChannel is no ISecurableChannel at
            // run time, though its reference assembly says so (hence the cast to object).
            ChannelServices.RegisterChannel(channel, (object)channel is ISecurableChannel);

            // The caller keeps this instance and later passes it to UnregisterChannel.
            return channel;
        }

        /// <summary>
        /// Helper method to unregister IPC channel
        /// </summary>
        /// <param name="channel">Channel instance returned by register</param>
        public static void UnregisterChannel(
            IpcChannel channel)
        {
            // A null channel is ignored, so this can be called even when registration never
            // returned a channel.
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The list is created on first access, so a proxy without subscribers allocates nothing.
        /// After Dispose clears the field, the next access creates a new empty list.
        /// </summary>
        protected EventHandlerList Events
        {
            get
            {
                if (events == null)
                {
                    events = new EventHandlerList();
                }
                return events;
            }
        }

        /// <summary>
        /// These static objects are the lookup keys for each event's handlers in the per-instance
        /// list. Every instance shares the keys but has its own list.
        /// </summary>
        private static readonly object EventTraceText = new object();
        private static readonly object EventServiceStateChanged = new object();

        private System.ComponentModel.EventHandlerList events;

        public event EventHandler TraceText
        {
            add { Events.AddHandler(EventTraceText, value); }
            remove { Events.RemoveHandler(EventTraceText, value); }
        }

        public event EventHandler ServiceStateChanged
        {
            add { Events.AddHandler(EventServiceStateChanged, value); }
            remove { Events.RemoveHandler(EventServiceStateChanged, value); }
        }


        /// <summary>
        /// This flag is set once by Dispose(bool) and never reset, so repeated disposal does
        /// nothing.
        /// </summary>
        internal bool m_fDisposed = false;

        /// <summary>
        /// Dispose passes true and the finalizer passes false. The event list is touched only when
        /// disposing is true, because during finalization it may already have been collected.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_fDisposed)
            {
                if (disposing)
                {
                    // free other state (managed objects).
                    lock (this)
                    {
                        // The lock serializes this release with other code that locks the proxy
                        // instance.
                        if (events != null)
                        {
                            events.Dispose();
                            events = null;
                        }
                    }

                }
                m_fDisposed = true;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~UcsServiceProxy()
        {
            Dispose(false);
        }
        #endregion

        #region Remote Service Interface Properties

        /// <summary>
        /// Service state
        /// </summary>
        public ServiceState ServiceState
        {
            get { return UCSService.ServiceState; }
        }
        #endregion

        #region Remote Service Interface Methods
        public void AddListener(
            TraceEnvironment.IXTraceControl traceControl)
        {
            // The listener is added to the XTrace listener set before logging, so it also receives
            // the log line below.
            TraceEnvironment.XTrace.AddListener(traceControl);

            IPrincipal user = Thread.CurrentPrincipal;

            // The log line comes from the principal of the thread handling the call. An
            // unauthenticated identity is logged without a name.
            if (user.Identity.IsAuthenticated)
            {
                TraceEnvironment.XTrace.DebugInfo(
                    "New debug listener (User: {0}, Type: {1})",
                    user.Identity.Name, user.Identity.AuthenticationType);
            }
            else
            {
                TraceEnvironment.XTrace.DebugInfo("New debug listener (Not authenticated)");
            }
        }

        public bool RemoveListener(
            TraceEnvironment.IXTraceControl traceControl)
        {
            return TraceEnvironment.XTrace.RemoveListener(traceControl);
        }

        /// <summary>
        /// A null or empty name is ignored without any message. An unknown name is logged, and
        /// testAbstract stays null, so another suite can still be started.
        /// </summary>
        public void StartTest(string testName)
        {
            if (!string.IsNullOrEmpty(testName))
            {
                if (null != testAbstract)
                {
                    TraceEnvironment.XTrace.DebugInfo("One test is already running");
                    return;
                }

                switch (testName)
                {
                    case "TestAccepterAndReceiver":
                        TestAccepterAndReceiver();
                        break;
                    case "TestClientConnection":
                        TestClientConnection();
                        break;
                    case "TestServerConnection":
                        TestServerConnection();
                        break;
                    default:
                        TraceEnvironment.XTrace.DebugInfo("Calling unknown test: '{0}'", testName);
                        break;
                }
            }
        }

        TestAbstract testAbstract;
        int testsSucceeded;
        int testsFailed;

        private void TestAccepterAndReceiver()
        {
            // Counters are reset for each suite. The three runner methods differ only in the suite
            // type they create.
            testAbstract = new TestAccepterAndReceiver(null);
            testsSucceeded = 0;
            testsFailed = 0;

            TestAbstract.Test test = testAbstract.selectFirstTest();
            if (null != test)
            {
                TraceEnvironment.XTrace.ReleaseInfo("");
                TraceEnvironment.XTrace.ReleaseInfo("running test '{0}'...", test.myDescription);
                // OnTestCompleted is passed as the result callback and drives the rest of the
                // suite.
                testAbstract.runSelectedTest(new TestAbstract.delegateResult(OnTestCompleted));
            }
        }

        private void TestClientConnection()
        {
            testAbstract = new TestClientConnection(null);
            testsSucceeded = 0;
            testsFailed = 0;

            TestAbstract.Test test = testAbstract.selectFirstTest();
            if (null != test)
            {
                TraceEnvironment.XTrace.ReleaseInfo("");
                TraceEnvironment.XTrace.ReleaseInfo("running test '{0}'...", test.myDescription);
                testAbstract.runSelectedTest(new TestAbstract.delegateResult(OnTestCompleted));
            }
        }

        private void TestServerConnection()
        {
            testAbstract = new TestServerConnection(null);
            testsSucceeded = 0;
            testsFailed = 0;

            TestAbstract.Test test = testAbstract.selectFirstTest();
            if (null != test)
            {
                TraceEnvironment.XTrace.ReleaseInfo("");
                TraceEnvironment.XTrace.ReleaseInfo("running test '{0}'...", test.myDescription);
                testAbstract.runSelectedTest(new TestAbstract.delegateResult(OnTestCompleted));
            }
        }

        /// <summary>
        /// For example, with three tests where the first two succeed and the third fails, the
        /// counters end at 2 and 1. The log then shows "2 succeeded. 1 failed.", and testAbstract
        /// is cleared.
        /// </summary>
        private void OnTestCompleted(bool aSucceeded)
        {
            TraceEnvironment.XTrace.ReleaseInfo("  {0}...", aSucceeded ? "succeeded" : "failed");

            if (aSucceeded)
            {
                testsSucceeded++;
            }
            else
            {
                testsFailed++;
            }

            // The suite advances its own selection, and a null result means there are no tests
            // left.
            TestAbstract.Test test = testAbstract.selectNextTest();
            
            if (null != test)
            {
                TraceEnvironment.XTrace.ReleaseInfo("running test '{0}'...", test.myDescription);
                testAbstract.runSelectedTest(new TestAbstract.delegateResult(OnTestCompleted));
            }
            else
            {
                // Termination is requested before the summary, and testAbstract is then cleared so
                // that StartTest accepts a new suite.
                testAbstract.receiveDoTerminate(new TestAbstract.delegateBasic(OnTestTerminated));

                TraceEnvironment.XTrace.ReleaseInfo("all tests completed.");
                TraceEnvironment.XTrace.ReleaseInfo("{0} succeeded. {1} failed.", testsSucceeded, testsFailed);

                testAbstract = null;
            }
        }

        /// <summary>
        /// This is the empty completion callback handed to receiveDoTerminate, so nothing happens
        /// after termination.
        /// </summary>
        private void OnTestTerminated()
        {
        }
        #endregion
    }
}
