/*
 * Tests ClientConnection, which listens on port 58101 and is driven by the callbacks of an
 * accepter and a receiver. createClientConnection routes all of those callbacks to this class's
 * handlers. The handlers only record and signal, so each test moves the connection on by passing
 * every event back through the matching receive... call. Every test closes with the same chain: a
 * terminate request, then an abort of whichever part is active (connectAborted while listening,
 * disconnected while a client is attached), then receiverTerminated, accepterTerminated and
 * finally clientConnectionTerminated.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace UniversalCommunicationServer
{
  class TestClientConnection : TestAbstract
  {
    public TestClientConnection(Control aCallbackControl)
      : base(aCallbackControl, "class TestClientConnection")
    {
      myTests.Add(new Test(1, "Abort Accepting",                runTestAbortAccepting));
      myTests.Add(new Test(2, "Close Connection by Server",     runTestCloseConnectionByServer));
      myTests.Add(new Test(3, "Close Connection by Client",     runTestCloseConnectionByClient));
      myTests.Add(new Test(4, "Send Data To Client",            runTestSendDataToClient));
      myTests.Add(new Test(5, "Receive Data From Client",       runTestReceiveDataFromClient));
    }


    private void onConnected(int aId, TcpClient aTcpClient)
    {
      myCallback  = Callback.connected;
      myId        = aId;
      myTcpClient = aTcpClient;

      signal();
    }


    private void onConnectAborted(int aId)
    {
      myCallback  = Callback.connectAborted;
      myId        = aId;

      signal();
    }


    private void onDisconnected(int aId)
    {
      myCallback  = Callback.disconnected;
      myId        = aId;

      signal();
    }


    private void onClientDataReceived(int aId, Message aMessage)
    {
      myCallback  = Callback.clientDataReceived;
      myId        = aId;
      myMessage   = aMessage;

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


    private void onClientConnectionTerminated(int aId)
    {
      myCallback  = Callback.clientConnectionTerminated;
      myId        = aId;

      signal();
    }


    /// <summary>
    /// Every test passes null for aServerStream. The connection's accepter and receiver events are
    /// wired to this test's handlers before Start.
    /// </summary>
    private ClientConnection createClientConnection(int aId, Stream aServerStream)
    {
      ClientConnection lClientConnection = new ClientConnection(aId, aServerStream, false);

      lClientConnection.OnAccepterAborted       = new TcpClientAccepter.delegateBasic(onConnectAborted);
      lClientConnection.OnAccepterTerminated    = new TcpClientAccepter.delegateBasic(onAccepterTerminated);
      lClientConnection.OnClientAccepted        = new TcpClientAccepter.delegateTcpClient(onConnected);
      lClientConnection.OnClientDataReceived    = new TcpClientReceiver.delegateMessage(onClientDataReceived);
      lClientConnection.OnReceiverAborted       = new TcpClientReceiver.delegateBasic(onDisconnected);
      lClientConnection.OnReceiverTerminated    = new TcpClientReceiver.delegateBasic(onReceiverTerminated);
      lClientConnection.Start();

      return lClientConnection;
    }


    /// <summary>
    /// Shared tail of the shutdown chain. Once the receiver's termination is forwarded, the
    /// connection must terminate its accepter. Once that termination is forwarded too, it must
    /// report its own termination.
    /// </summary>
    private bool testTerminatePart2(ClientConnection aClientConnection)
    {
      bool lOk = true;

      resetTestValues();
      aClientConnection.receiveReceiverTerminated();
      lOk &= wait(Callback.accepterTerminated, 1, false);

      resetTestValues();
      aClientConnection.receiveAccepterTerminated();
      lOk &= wait(Callback.clientConnectionTerminated, 1, false);

      return lOk;
    }


    /// <summary>
    /// With no client attached, the terminate request must first abort the pending accept.
    /// Forwarding that abort must lead to the receiver being terminated.
    /// </summary>
    private bool runTestAbortAccepting()
    {
      bool lOk = true;

      ClientConnection lClientConnection = createClientConnection(1, null);

      resetTestValues();
      lClientConnection.receiveDoTerminate(onClientConnectionTerminated);
      lOk &= wait(Callback.connectAborted, 1, false);

      resetTestValues();
      lClientConnection.receiveAccepterAborted();
      lOk &= wait(Callback.receiverTerminated, 1, false);
      lOk &= testTerminatePart2(lClientConnection);

      return lOk;
    }


    private bool runTestCloseConnectionByServer()
    {
      bool lOk = true;

      ClientConnection lClientConnection = createClientConnection(1, null);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", 58101);
      lOk &= wait(Callback.connected, 1, true);
      // Hands the accepted socket back, as the accepter's callback would, so the connection starts
      // receiving from it.
      lClientConnection.receiveConnected(myTcpClient);

      resetTestValues();
      // A short pause before terminating gives the connection time to act on the forwarded
      // connect.
      Thread.Sleep(100);
      lClientConnection.receiveDoTerminate(onClientConnectionTerminated);
      // While a client is attached, terminating must end the receive, which is reported as
      // disconnected through OnReceiverAborted.
      lOk &= wait(Callback.disconnected, 1, false);

      resetTestValues();
      lClientConnection.receiveReceiverAborted();
      lOk &= wait(Callback.receiverTerminated, 1, false);
      lOk &= testTerminatePart2(lClientConnection);
      lTcpClient.Close();

      return lOk;
    }


    private bool runTestCloseConnectionByClient()
    {
      bool lOk = true;

      ClientConnection lClientConnection = createClientConnection(1, null);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", 58101);
      lOk &= wait(Callback.connected, 1, true);
      lClientConnection.receiveConnected(myTcpClient);

      resetTestValues();
      Thread.Sleep(100);
      // Here the client side hangs up first, so the disconnected callback comes from the closed
      // socket and not from a terminate request.
      lTcpClient.Close();
      lOk &= wait(Callback.disconnected, 1, false);

      lClientConnection.receiveReceiverAborted();

      resetTestValues();
      lClientConnection.receiveDoTerminate(onClientConnectionTerminated);
      // Once its client has left, the connection listens again, so a terminate first aborts the
      // accepter.
      lOk &= wait(Callback.connectAborted, 1, false);

      resetTestValues();
      lClientConnection.receiveAccepterAborted();
      lOk &= wait(Callback.receiverTerminated, 1, false);
      lOk &= testTerminatePart2(lClientConnection);

      return lOk;
    }


    /// <summary>
    /// Server-to-client direction. receiveServerDataReceived feeds the connection two messages as
    /// if they came from the server, and a separate receiver on the raw client socket must read
    /// each one.
    /// </summary>
    private bool runTestSendDataToClient()
    {
      bool lOk = true;

      ClientConnection lClientConnection = createClientConnection(1, null);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", 58101);
      // Id 2 keeps this receiver's callbacks apart from the connection's own, which carry id 1;
      // the waits below expect 2.
      TcpClientReceiver lTcpClientReceiver = new TcpClientReceiver(2, "Test 1");
      lOk &= wait(Callback.connected, 1, true);
      lClientConnection.receiveConnected(myTcpClient);

      resetTestValues();
      Message lMessageRecv = new Message();
      lMessageRecv.myPort = 1;
      lMessageRecv.myError = false;
      lMessageRecv.myLastMessage = true;
      lMessageRecv.myMessageLength = 10;
      lMessageRecv.myDataBuffer = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 };
      lClientConnection.receiveServerDataReceived(lMessageRecv);
      lTcpClientReceiver.receiveDoReceive(lTcpClient, onClientDataReceived, onDisconnected);
      lOk &= wait(Callback.clientDataReceived, 2, false, lMessageRecv);

      resetTestValues();
      lMessageRecv = new Message();
      lMessageRecv.myPort = 1;
      lMessageRecv.myError = false;
      lMessageRecv.myLastMessage = true;
      lMessageRecv.myMessageLength = 5;
      lMessageRecv.myDataBuffer = new byte[] { 3, 4, 5, 6, 7 } ;
      lClientConnection.receiveServerDataReceived(lMessageRecv);
      // The test starts a new receive on the client socket for each message it expects.
      lTcpClientReceiver.receiveDoReceive(lTcpClient, onClientDataReceived, onDisconnected);
      lOk &= wait(Callback.clientDataReceived, 2, false, lMessageRecv);

      resetTestValues();
      lTcpClientReceiver.receiveDoTerminate(onReceiverTerminated);
      // Stops only the test's own receiver; the connection keeps its client until the terminate
      // below.
      lOk &= wait(Callback.receiverTerminated, 2, false);

      resetTestValues();
      Thread.Sleep(100);
      lClientConnection.receiveDoTerminate(onClientConnectionTerminated);
      lOk &= wait(Callback.disconnected, 1, false);

      resetTestValues();
      lClientConnection.receiveReceiverAborted();
      lOk &= wait(Callback.receiverTerminated, 1, false);
      lOk &= testTerminatePart2(lClientConnection);

      return lOk;
    }


    /// <summary>
    /// Client-to-server direction. The raw client writes frames, the connection's receiver must
    /// report clientDataReceived for id 1, and each report is then forwarded back with
    /// receiveClientDataReceived.
    /// </summary>
    private bool runTestReceiveDataFromClient()
    {
      bool lOk = true;

      ClientConnection lClientConnection = createClientConnection(1, null);

      resetTestValues();
      TcpClient lTcpClient = new TcpClient("localhost", 58101);
      lOk &= wait(Callback.connected, 1, true);
      lClientConnection.receiveConnected(myTcpClient);

      resetTestValues();
      Message lMessageRecv = new Message();
      lMessageRecv.myPort = 1;
      lMessageRecv.myError = false;
      lMessageRecv.myLastMessage = true;
      lMessageRecv.myMessageLength = 10;
      lMessageRecv.myDataBuffer = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 };
      lMessageRecv.writeToStream(lTcpClient.GetStream());
      lOk &= wait(Callback.clientDataReceived, 1, false, lMessageRecv);
      lClientConnection.receiveClientDataReceived(lMessageRecv);


      resetTestValues();
      lMessageRecv = new Message();
      lMessageRecv.myPort = 1;
      lMessageRecv.myError = false;
      lMessageRecv.myLastMessage = true;
      lMessageRecv.myMessageLength = 5;
      lMessageRecv.myDataBuffer = new byte[] { 3, 4, 5, 6, 7 };
      lMessageRecv.writeToStream(lTcpClient.GetStream());
      lOk &= wait(Callback.clientDataReceived, 1, false, lMessageRecv);
      lClientConnection.receiveClientDataReceived(lMessageRecv);

      resetTestValues();
      Thread.Sleep(100);
      lClientConnection.receiveDoTerminate(onClientConnectionTerminated);
      lOk &= wait(Callback.disconnected, 1, false);

      resetTestValues();
      lClientConnection.receiveReceiverAborted();
      lOk &= wait(Callback.receiverTerminated, 1, false);
      lOk &= testTerminatePart2(lClientConnection);

      return lOk;
    }
  }
}
