/*
 * Runs the service's self-test suites through UcsServiceProxy and judges them only by trace lines
 * collected in a Listener. It also checks how StartTest refuses an empty name, an unknown name and
 * a start while a suite is still running.
 */
using NUnit.Framework;
using TraceEnvironment;

namespace UniversalCommunicationServer.Tests
{
    /// The built-in self-test suites, run as the remote control runs them.
    [TestFixture]
    public class SelfTestTests
    {
        Listener myListener;

        [SetUp]
        public void AddListener() { myListener = new Listener(); }

        [TearDown]
        public void RemoveListener() { XTrace.RemoveListener(myListener); }

        /// <summary>
        /// Waits up to two minutes for the completion line, then briefly for the exact count line;
        /// for example, aTests 6 looks for "6 succeeded. 0 failed.".
        /// </summary>
        void run(string aSuite, int aTests)
        {
            UcsServiceProxy lProxy = new UcsServiceProxy();
            lProxy.AddListener(myListener);
            lProxy.StartTest(aSuite);
            Assert.IsTrue(myListener.WaitFor("all tests completed.", 120));
            Assert.IsTrue(myListener.WaitFor(aTests + " succeeded. 0 failed.", 1));
        }

        [Test]
        public void TestAccepterAndReceiverSucceeds() { run("TestAccepterAndReceiver", 6); }

        [Test]
        public void TestClientConnectionSucceeds() { run("TestClientConnection", 5); }

        [Test]
        public void TestServerConnectionSucceeds() { run("TestServerConnection", 7); }

        [Test]
        public void StartTestRefusesNoNameAnUnknownNameAndASecondRun()
        {
            UcsServiceProxy lProxy = new UcsServiceProxy();
            lProxy.AddListener(myListener);
            lProxy.StartTest("");
            lProxy.StartTest("NoSuchTest");
            Assert.IsTrue(myListener.Has("Calling unknown test: 'NoSuchTest'"));
            // Neither refused call started a suite.
            Assert.IsFalse(myListener.Has("running test"));

            lProxy.StartTest("TestClientConnection");
            lProxy.StartTest("TestAccepterAndReceiver");
            Assert.IsTrue(myListener.Has("One test is already running"));
            // The first suite still runs to its own count of 5.
            Assert.IsTrue(myListener.WaitFor("5 succeeded. 0 failed.", 60));
        }
    }
}
