/*
 * Drives UCSService in-process through OnStart and OnStop, reaching its remote interface over IPC
 * remoting. Its trace lines are collected in a Listener that the other fixtures in this namespace
 * reuse. The test checks that a listener can be added and removed, that stopping finishes within a
 * time bound, and that the service ends in the End state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NUnit.Framework;
using TraceEnvironment;

namespace UniversalCommunicationServer.Tests
{
    /// The service as mono-service runs it: OnStart, then OnStop.
    class Service : UCSService
    {
        public Service()
        {
            // The state is static, one service a process; each test starts from Stopped.
            typeof(UCSService).GetField("serviceState", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, ServiceState.Stopped);
        }
        public void Start()
        {
            try
            {
                OnStart(null);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // The process's first OnStart registered the remote object; it stays registered.
            }
        }
        public void Stop() { OnStop(); }
    }

    /// A trace listener as a remote monitor hands it in.
    class Listener : MarshalByRefObject, IXTraceControl
    {
        /// <summary>
        /// WriteTrace adds under a lock on this list and Has reads under the same lock, since
        /// traces can be written from other threads while a test polls.
        /// </summary>
        public List<string> myLines = new List<string>();
        public void WriteTrace(string aText)
        {
            lock (myLines) { myLines.Add(aText); }
        }
        public bool Has(string aText)
        {
            lock (myLines) { return myLines.Exists(delegate(string l) { return l.Contains(aText); }); }
        }
        public bool WaitFor(string aText, int aSeconds)
        {
            // Polls every 100 ms, at most aSeconds*10 times (120 gives about two minutes), then
            // checks once more so that a line arriving during the last sleep still counts.
            for (int i = 0; i < aSeconds * 10 && !Has(aText); ++i) System.Threading.Thread.Sleep(100);
            return Has(aText);
        }
    }

    [TestFixture]
    public class ServiceTests
    {
        [Test]
        public void StartServesTheRemoteInterfaceAndStopEnds()
        {
            Service lService = new Service();
            lService.Start();
            try
            {
                IUcsService lRemote = (IUcsService)Activator.GetObject(typeof(IUcsService), "ipc://UCSService/UscService");
                // Right after OnStart the state may already have moved from Stopped to Connecting.
                Assert.That(lRemote.ServiceState, Is.EqualTo(ServiceState.Stopped).Or.EqualTo(ServiceState.Connecting));

                Listener lListener = new Listener();
                lRemote.AddListener(lListener);
                XTrace.ReleaseInfo("to the listener {0}", 1);
                Assert.IsTrue(lListener.Has("New debug listener"));
                Assert.IsTrue(lListener.Has("to the listener 1"));
                Assert.IsTrue(lRemote.RemoveListener(lListener));
                // A second removal of the same listener finds nothing and returns false.
                Assert.IsFalse(lRemote.RemoveListener(lListener));
            }
            finally
            {
                DateTime lStart = DateTime.Now;
                lService.Stop();
                // OnStop must return within 20 seconds.
                Assert.Less((DateTime.Now - lStart).TotalSeconds, 20);
            }
            Assert.AreEqual(ServiceState.End, UCSService.ServiceState);
            // A timer tick that comes after the stop does nothing.
            typeof(UCSService).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(lService, new object[] { lService });
            Assert.AreEqual(ServiceState.End, UCSService.ServiceState);
        }
    }
}
