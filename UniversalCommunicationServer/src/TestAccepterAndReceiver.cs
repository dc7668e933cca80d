/*
 * Tests TcpClientAccepter and TcpClientReceiver over loopback port 58101. Each test triggers one
 * step through a receiveDo... call and then blocks in wait until the matching callback arrives.
 * The on... handlers are passed in as those callbacks: each stores the callback kind, the id and
 * any TcpClient or Message in the shared test fields, then calls signal. Tests call
 * resetTestValues before each step. Each test ends by terminating every accepter or receiver it
 * created. Results are combined with &=, which evaluates every wait, so one failed step fails the
 * test while the later cleanup steps still run.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace UniversalCommunicationServer
{
  class TestAccepterAndReceiver : TestAbstract
  {
    public TestAccepterAndReceiver(Control aCallbackControl)
      : base(aCallbackControl, "class TestAccepterAndReceiver")
    {
      // Each Test pairs a number and title with the method that runs it.
      myTests.Add(new Test(1, "Terminate Accepter",     runTestTerminateAccepter));
      myTests.Add(new Test(2, "Abort accepting",        runTestAbortAccepting));
      myTests.Add(new Test(3, "Accept connection",      runTestAcceptConnection));
      myTests.Add(new Test(4, "Terminate Receiver",     runTestTerminateReceiver));
      myTests.Add(new Test(5, "Abort receiving",        runTestAbortReceiving));
      myTests.Add(new Test(6, "Receive Data",           runTestReceiveData));
    }


    private void onAcceptingAborted(int aId)
    {
      myCallback  = Callback.acceptingAborted;
      myId        = aId;

      signal();
    }


    /// <summary>
    /// Stores the server-side socket of the accepted connection so the test can close it or write
    /// to its stream afterwards.
    /// </summary>
    private void onClientAccepted(int aId, TcpClient aTcpClient)
    {
      myCallback  = Callback.clientAccepted;
      myId        = aId;
      myTcpClient = aTcpClient;

      signal();
    }


    private void onAccepterTerminated(int aId)
    {
      myCallback  = Callback.accepterTerminated;
      myId        = aId;

      signal();
    }


    private void onReceiverTerminated(int aId)
    {
      myCallback  = Callback.receiverTerminated;
      myId        = aId;

      signal();
    }


    private void onReceivingAborted(int aId)
    {
      myCallback  = Callback.receivingAborted;
      myId        = aId;

      signal();
    }

    
    private void onDataReceived(int aId, Message aMessage)
    {
      myCallback  = Callback.dataReceived;
      myId        = aId;
      myMessage   = aMessage;

      signal();
    }


    /// <summary>
    /// An accepter that never started accepting must still answer a terminate with
    /// accepterTerminated for its id 1.
    /// </summary>
    private bool runTestTerminateAccepter()
    {
      bool lOk = true;

      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(1, "Test 1");

      resetTestValues();
      lTcpClientAccepter.receiveDoTerminate(onAccepterTerminated);
      lOk &= wait(Callback.accepterTerminated, 1, false);

      return lOk;
    }


    private bool runTestAbortAccepting()
    {
      const int cPort = 58101;

      bool lOk = true;

      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(1, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), cPort);

      lTcpListener.Start();
      // The 500 ms pause lets the accept get under way, so the later listener Stop is what ends
      // it.
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);
      sleep(500);

      resetTestValues();
      // Stopping the listener under a pending accept must produce acceptingAborted, not
      // clientAccepted.
      lTcpListener.Stop();
      lOk &= wait(Callback.acceptingAborted, 1, false);

      resetTestValues();
      lTcpClientAccepter.receiveDoTerminate(onAccepterTerminated);
      lOk &= wait(Callback.accepterTerminated, 1, false);

      return lOk;
    }


    private bool runTestAcceptConnection()
    {
      const int cPort = 58101;

      bool lOk = true;

      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(1, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), cPort);

      lTcpListener.Start();

      // Two rounds check that the same accepter can accept again after a connection has been
      // handled; each round re-arms it with receiveDoAccept before connecting.
      for (int i = 0; i < 2; ++i)
      {
        lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);
        sleep(500);

        resetTestValues();
        // Only the accept on the server side is being checked; both ends are closed after it.
        TcpClient lTcpClient = new TcpClient("localhost", cPort);
        lOk &= wait(Callback.clientAccepted, 1, true);
        lTcpClient.Close();
        // Closes the server end reported by the accept callback, so no socket is left open before
        // the next round.
        myTcpClient.Close();
      }

      lTcpListener.Stop();

      resetTestValues();
      lTcpClientAccepter.receiveDoTerminate(onAccepterTerminated);
      lOk &= wait(Callback.accepterTerminated, 1, false);

      return lOk;
    }


    private bool runTestTerminateReceiver()
    {
      bool lOk = true;

      TcpClientReceiver lTcpClientReceiver = new TcpClientReceiver(1, "Test 1");

      resetTestValues();
      lTcpClientReceiver.receiveDoTerminate(onReceiverTerminated);
      lOk &= wait(Callback.receiverTerminated, 1, false);

      return lOk;
    }


    private bool runTestAbortReceiving()
    {
      const int cPort = 58101;

      bool lOk = true;

      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(1, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), cPort);

      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);
      sleep(500);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", cPort);
      lOk &= wait(Callback.clientAccepted, 1, true);
      // The server end is kept in a local so it can be closed once every other step has finished.
      TcpClient lServerTcpClient = myTcpClient;

      lTcpListener.Stop();

      TcpClientReceiver lTcpClientReceiver = new TcpClientReceiver(1, "Test 1");
      // The receiver reads the client end, while the server end stays open and silent.
      lTcpClientReceiver.receiveDoReceive(lTcpClient, onDataReceived, onReceivingAborted);

      resetTestValues();
      sleep(500);
      // Closing the socket the receiver is reading from must make it report receivingAborted.
      lTcpClient.Close();
      lOk &= wait(Callback.receivingAborted, 1, false);

      resetTestValues();
      lTcpClientReceiver.receiveDoTerminate(onReceiverTerminated);
      lOk &= wait(Callback.receiverTerminated, 1, false);

      resetTestValues();
      lTcpClientAccepter.receiveDoTerminate(onAccepterTerminated);
      lOk &= wait(Callback.accepterTerminated, 1, false);

      lServerTcpClient.Close();

      return lOk;
    }


    /// <summary>
    /// Round-trips one frame: the server end writes a Message with port 123, the last-message flag
    /// and 5 data bytes, and the receiver on the client end must report dataReceived for id 1, with
    /// the sent message handed to wait.
    /// </summary>
    private bool runTestReceiveData()
    {
      bool lOk = true;

      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(1, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58101);

      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);
      sleep(500);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", 58101);
      lOk &= wait(Callback.clientAccepted, 1, true);
      TcpClient lTcpClientServer = myTcpClient;

      lTcpListener.Stop();

      TcpClientReceiver lTcpClientReceiver = new TcpClientReceiver(1, "Test 1");
      lTcpClientReceiver.receiveDoReceive(lTcpClient, onDataReceived, onReceivingAborted);

      resetTestValues();
      Message lMessage = new Message();
      lMessage.myPort        = 123;
      lMessage.myError       = false;
      lMessage.myLastMessage = true;
      // The length is set by hand to match the 5-byte array below.
      lMessage.myMessageLength = 5;
      lMessage.myDataBuffer = new byte[] { 1, 2, 3, 4, 5 };
      lMessage.writeToStream(lTcpClientServer.GetStream());
      lOk &= wait(Callback.dataReceived, 1, false, lMessage);

      resetTestValues();
      lTcpClientReceiver.receiveDoTerminate(onReceiverTerminated);
      lOk &= wait(Callback.receiverTerminated, 1, false);

      resetTestValues();
      lTcpClientAccepter.receiveDoTerminate(onAccepterTerminated);
      lOk &= wait(Callback.accepterTerminated, 1, false);

      lTcpClient.Close();
      lTcpClientServer.Close();

      return lOk;
    }
  }
}
