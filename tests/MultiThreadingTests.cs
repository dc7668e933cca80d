/*
 * Exercises the MultiThreading base classes. A Reactive subclass receives events through Gen and
 * consumes them on a thread other than the caller's. Once finished is set it stops consuming,
 * calls Exit and then the end delegate given to its constructor. A State with substates passes
 * each event to the current substate and enters the next one at once when that one finishes; after
 * the last one, the parent reports Finished and Succeeded.
 */
using System.Collections.Generic;
using System.Threading;
using MultiThreading;
using NUnit.Framework;

namespace UniversalCommunicationServer.Tests
{
    [TestFixture]
    public class MultiThreadingTests
    {
        /// Records each event with the thread that consumed it; "stop" finishes it.
        class Recorder : Reactive
        {
            public List<object> myEvents = new List<object>();
            public Thread myThread;
            public Recorder(ENDOFREACTIVE aEnd) : base(aEnd, "Recorder") { }
            protected override object GlobalObject { get { return this; } }
            public override void Consume(object aEvent)
            {
                myThread = Thread.CurrentThread;
                myEvents.Add(aEvent);
                // Any event other than "stop" sets finished back to false, so only that event ends
                // the reactive.
                finished = "stop".Equals(aEvent);
            }
            public override void Exit() { myEvents.Add("exit"); }
            public void Send(object aEvent) { Gen(aEvent); }
        }

        /// Finishes on the first event whose text is its name.
        class Step : State
        {
            string myName;
            List<string> myLog;
            public Step(string aName, List<string> aLog) { myName = aName; myLog = aLog; }
            public override void Enter(object aGlobalObject, MessageQueue aMessageQueue)
            {
                myLog.Add("enter " + myName);
            }
            public override void Consume(object aEvent)
            {
                myLog.Add(myName + " " + aEvent);
                finished = myName.Equals(aEvent);
            }
        }

        class Machine : State { }

        [Test]
        public void ReactiveConsumesInOrderOnItsThreadAndEndsAfterExit()
        {
            ManualResetEvent lEnded = new ManualResetEvent(false);
            // Set to null first because the delegate below reads lRecorder, and C# rejects a
            // captured local that is not yet definitely assigned.
            Recorder lRecorder = null;
            bool lExitedFirst = false;
            // The end delegate records whether Exit had already run, then releases the wait.
            lRecorder = new Recorder(delegate { lExitedFirst = lRecorder.myEvents.Contains("exit"); lEnded.Set(); });
            lRecorder.Start();
            lRecorder.Send(1);
            lRecorder.Send(2);
            lRecorder.Send("stop");
            // Sent after "stop"; the expected list shows it is never consumed.
            lRecorder.Send(3);

            Assert.IsTrue(lEnded.WaitOne(5000));
            Assert.IsTrue(lExitedFirst);
            Assert.AreEqual(new object[] { 1, 2, "stop", "exit" }, lRecorder.myEvents.ToArray());
            Assert.AreNotEqual(Thread.CurrentThread, lRecorder.myThread);
        }

        [Test]
        public void StateRunsSubstatesInOrderAndEndsSucceeded()
        {
            List<string> lLog = new List<string>();
            Machine lMachine = new Machine();
            lMachine.AddSubstate(new Step("a", lLog));
            lMachine.AddSubstate(new Step("b", lLog));
            lMachine.Enter(null, new MessageQueue());
            foreach (string lEvent in new string[] { "x", "a", "a", "b" })
            {
                lMachine.Consume(lEvent);
            }

            // Traced: "x" leaves a running; the first "a" finishes a, and b is entered before the
            // next event; "b a" shows b ignores a's name; "b" finishes b and with it the machine.
            Assert.AreEqual(new string[] { "enter a", "a x", "a a", "enter b", "b a", "b b" }, lLog.ToArray());
            Assert.IsTrue(lMachine.Finished);
            Assert.IsTrue(lMachine.Succeeded);
        }
    }
}
