using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MultiThreading;

namespace UniversalCommunicationServer
{
  /// <summary>
  /// Base of the built-in self-tests: runs the selected test on its own thread and calls back with
  /// its result, through the control when one is given.
  /// </summary>
  abstract class TestAbstract : Reactive
  {
    public delegate bool delegateTest();
    public delegate void delegateResult(bool aSucceeded);
    public delegate void delegateBasic();

    public class Test
    {
      public int           myNumber;
      public string        myDescription;
      public delegateTest  myRun;

      public Test(int aNumber, string aDescription, delegateTest aRun)
      {
        myNumber      = aNumber;
        myDescription = aDescription;
        myRun         = aRun;
      }
    }

    public enum Callback
    {
      none,
      acceptingAborted,
      clientAccepted,
      accepterTerminated,
      receiverTerminated,
      receivingAborted,
      dataReceived,
      connected,
      connectAborted,
      disconnected,
      clientDataReceived,
      clientConnectionTerminated,
      serverConnectionTerminated,
      serverConnected,
      serverConnectFailed,
      serverDisconnected
    }

    public class evDoRun
    {
      public delegateResult onResult;
      public evDoRun(delegateResult aOnResult)
      {
        onResult = aOnResult;
      }
    }

    public class evDoTerminate
    {
      public delegateBasic onTerminated;
      public evDoTerminate(delegateBasic aOnTerminated)
      {
        onTerminated = aOnTerminated;
      }
    }

    protected List<Test>  myTests = new List<Test>();
    private int           mySelectedTest = -1;
    private Control       myCallbackControl;
    /// <summary>
    /// Starts unsignaled; set by signal() and consumed by the wait that it releases.
    /// </summary>
    private AutoResetEvent mySignal = new AutoResetEvent(false);

    // What the last callback reported; resetTestValues clears it before each step.
    protected Callback    myCallback;
    protected int         myId;
    protected TcpClient   myTcpClient;
    protected Message     myMessage;

    public TestAbstract(Control aCallbackControl, string aName)
      : base(aName)
    {
      myCallbackControl = aCallbackControl;
      resetTestValues();
      Start();
    }

    protected override object GlobalObject
    {
      get { return this; }
    }

    public Test selectFirstTest()
    {
      mySelectedTest = -1;
      return selectNextTest();
    }

    /// <summary>
    /// Null past the last test.
    /// </summary>
    public Test selectNextTest()
    {
      mySelectedTest++;
      // mySelectedTest still advances past the end, so each further call keeps returning null.
      return mySelectedTest < myTests.Count ? myTests[mySelectedTest] : null;
    }

    public void runSelectedTest(delegateResult aOnResult)
    {
      Gen(new evDoRun(aOnResult));
    }

    public void receiveDoTerminate(delegateBasic aOnTerminated)
    {
      Gen(new evDoTerminate(aOnTerminated));
    }

    public override void Consume(object aEvent)
    {
      evDoRun lRun = aEvent as evDoRun;
      if (null != lRun)
      {
        bool lOk = false;
        try
        {
          // An index of -1 (no test selected) or past the last test throws here and counts as a
          // failed test.
          lOk = myTests[mySelectedTest].myRun();
        }
        catch (Exception lException)
        {
          // A test that throws has failed; the trace tells why.
          TraceEnvironment.XTrace.Error("test threw {0}", lException.Message);
        }
        if (null != myCallbackControl)
        {
          // BeginInvoke queues the result on the control's thread and returns without waiting for
          // it.
          myCallbackControl.BeginInvoke(lRun.onResult, lOk);
        }
        else
        {
          lRun.onResult(lOk);
        }
      }
      evDoTerminate lTerminate = aEvent as evDoTerminate;
      if (null != lTerminate)
      {
        finished = true;
        lTerminate.onTerminated();
      }
    }

    protected void resetTestValues()
    {
      myCallback  = Callback.none;
      myId        = -1;
      myTcpClient = null;
      myMessage   = null;
      // Drops a signal left by an earlier callback, so the next wait only sees callbacks made
      // after this reset.
      mySignal.Reset();
    }

    protected void signal()
    {
      mySignal.Set();
    }

    protected void sleep(int aMilliseconds)
    {
      Thread.Sleep(aMilliseconds);
    }

    protected bool wait(Callback aCallback, int aId, bool aTcpClient)
    {
      // Waits up to 5000 ms; a timeout gives false. Several callbacks before one wait set the
      // signal once, and only the last one's values are compared.
      return mySignal.WaitOne(5000, false) && aCallback == myCallback && aId == myId
        && aTcpClient == (null != myTcpClient);
    }

    /// <summary>
    /// Also true only when the reported message has the port, flags, length and bytes of
    /// aMessage.
    /// </summary>
    protected bool wait(Callback aCallback, int aId, bool aTcpClient, Message aMessage)
    {
      return wait(aCallback, aId, aTcpClient) && equal(aMessage, myMessage);
    }

    /// <summary>
    /// True when aReceived has the port, flags, length and bytes of aMessage.
    /// </summary>
    protected static bool equal(Message aMessage, Message aReceived)
    {
      // aMessage must not be null; a null aReceived is a mismatch.
      if (null == aReceived
        || aMessage.myPort != aReceived.myPort || aMessage.myError != aReceived.myError
        || aMessage.myLastMessage != aReceived.myLastMessage
        || aMessage.myMessageLength != aReceived.myMessageLength)
      {
        return false;
      }
      // Only the first myMessageLength bytes are compared; a buffer shorter than that throws.
      for (int i = 0; i < aMessage.myMessageLength; ++i)
      {
        if (aMessage.myDataBuffer[i] != aReceived.myDataBuffer[i])
        {
          return false;
        }
      }
      return true;
    }
  }
}
