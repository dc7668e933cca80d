using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace UniversalCommunicationServer
{
  class TestServerConnection : TestAbstract
  {
    public TestServerConnection(Control aCallbackControl)
      : base(aCallbackControl, "class TestServerConnection")
    {
      myTests.Add(new Test(1, "Terminate",                                      runTestTerminate));
      myTests.Add(new Test(2, "Connect to Server and Disconnect by Server",     runTestDisconnectByServer));
      myTests.Add(new Test(3, "Connect to Server and Disconnect by Client",     runTestDisconnectByClient));
      myTests.Add(new Test(4, "Open and Close a Port",                          runTestOpenAndClosePort));
      myTests.Add(new Test(5, "Send Data to a Port",                            runTestSendDataToPort));
      myTests.Add(new Test(6, "Receive Data from a Port",                       runTestReceiveDataFromPort));
      myTests.Add(new Test(7, "Disconnect by Server with many Ports open",      runTestDisconnectByServerWhenManyPortsOpen));
    }


    private void onServerConnectionTerminated()
    {
      myCallback = Callback.serverConnectionTerminated;

      signal();
    }


    /// <summary>
    /// Server-side end of the link that ServerConnection opened, set by onClientAccepted. All
    /// control and data frames meant for the connection are written here.
    /// </summary>
    private TcpClient myTcpClientTestServer;

    private void onClientAccepted(int aId, TcpClient aTcpClient)
    {
      myTcpClientTestServer = aTcpClient;
      // No callback signal necessary - main thread stops waiting when tcp-message received.
    }


    private void onAcceptingAborted(int aId)
    {
      // No callback signal necessary - main thread stops waiting when tcp-message received.
    }


    private void onClientAccepterTerminated(int aId)
    {
      // No callback signal necessary - main thread stops waiting when tcp-message received.
    }


    private void onServerConnected()
    {
      myCallback  = Callback.serverConnected;

      signal();
    }


    private void onServerConnectFailed()
    {
      myCallback = Callback.serverConnectFailed;

      signal();
    }


    private void onServerDisconnected()
    {
      myCallback = Callback.serverDisconnected;

      signal();
    }


    /// <summary>
    /// A connection that never connected must still answer a terminate with
    /// serverConnectionTerminated.
    /// </summary>
    private bool runTestTerminate()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      return lOk;
    }


    private bool runTestDisconnectByServer()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Close TCP-client - wait for callback server disconnected
      sleep(1000);
      resetTestValues();

      // The server side drops the link, and ServerConnection must notice and report
      // serverDisconnected.
      myTcpClientTestServer.Close();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      // The accepter was told to terminate just before this, but its handler never signals, so
      // only the connection's termination is waited for.
      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();

      return lOk;
    }


    private bool runTestDisconnectByClient()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Close TCP-client - wait for callback server disconnected
      sleep(1000);
      resetTestValues();

      // Here the disconnect comes from ServerConnection itself rather than from the server side
      // closing the socket.
      lServerConnection.receiveDoDisconnectServer();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();

      return lOk;
    }


    private bool runTestOpenAndClosePort()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Open port - wait for port open
      sleep(1000);

      Message lMessage;

      // Asks the connection to open port 15. There is no callback for this, so the sleeps that
      // follow let it take effect.
      lMessage = new MessageOpenPort(15);

      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      // Close port - wait for port closed
      sleep(1000);

      // Close TCP-client - wait for callback server disconnected
      lMessage = new MessageClosePort(15);

      // Closes the port opened above before the link is disconnected.
      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);
      resetTestValues();

      lServerConnection.receiveDoDisconnectServer();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();

      return lOk;
    }


    private bool runTestSendDataToPort()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Open port - wait for port open
      sleep(1000);

      Message lMessage;

      lMessage = new MessageOpenPort(15);

      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);

      // Connects a client to the port that was opened for port 15.
      TcpClient lTcpClientClient = new TcpClient("localhost", 58115);

      sleep(1000);

      // A frame for port 15 sent over the link must reach the client attached to that port.
      lMessage = new Message(15, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x00});
      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      Message lMessageRecieve = new Message();
      // The && stops at a failed read, so equal runs only when a frame arrived. readFromStream
      // blocks until the client's stream yields a frame.
      lOk &= lMessageRecieve.readFromStream(lTcpClientClient.GetStream()) && equal(lMessage, lMessageRecieve);

      // Close port - wait for port closed
      sleep(1000);

      // Close TCP-client - wait for callback server disconnected
      lMessage = new MessageClosePort(15);

      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);
      resetTestValues();

      lServerConnection.receiveDoDisconnectServer();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();
      lTcpClientClient.Close();

      return lOk;
    }


    private bool runTestReceiveDataFromPort()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener       lTcpListener       = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Open port - wait for port open
      sleep(1000);

      Message lMessage;

      lMessage = new MessageOpenPort(15);

      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);

      TcpClient lTcpClientClient = new TcpClient("localhost", 58115);

      sleep(1000);

      lMessage = new Message(0, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x00 });
      // Sent by the port's client this time, so the message travels toward the link; its port 0 is
      // not what the link side must see.
      lMessage.writeToStream(lTcpClientClient.GetStream());

      // The link's first frame is the connection's GetOpenPorts; the relayed message follows,
      // wrapped in a message for port 15.
      Message lMessageRecieve = new Message();
      lOk &= lMessageRecieve.readFromStream(myTcpClientTestServer.GetStream());
      // The second frame must be addressed to port 15. The message taken from it through
      // MessageMessage must equal the one the client sent.
      lOk &= lMessageRecieve.readFromStream(myTcpClientTestServer.GetStream()) && 15 == lMessageRecieve.myPort
        && equal(lMessage, new MessageMessage(lMessageRecieve).Message);

      // Close port - wait for port closed
      sleep(1000);

      // Close TCP-client - wait for callback server disconnected
      lMessage = new MessageClosePort(15);

      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);
      resetTestValues();

      lServerConnection.receiveDoDisconnectServer();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();
      lTcpClientClient.Close();

      return lOk;
    }


    /// <summary>
    /// Opens three ports and attaches one client, then disconnects with no close-port messages,
    /// checking that disconnect and terminate still complete while ports are open.
    /// </summary>
    private bool runTestDisconnectByServerWhenManyPortsOpen()
    {
      bool lOk = true;

      ServerConnection lServerConnection = new ServerConnection();

      // Start server / accepter
      TcpClientAccepter lTcpClientAccepter = new TcpClientAccepter(255, "Test 1");
      TcpListener lTcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"), 58099);
      lTcpListener.Start();
      lTcpClientAccepter.receiveDoAccept(lTcpListener, onClientAccepted, onAcceptingAborted);

      // Connect to server - wait for connection
      resetTestValues();
      lServerConnection.receiveDoConnectServer(onServerConnected, onServerConnectFailed, onServerDisconnected);
      lOk &= wait(Callback.serverConnected, -1, false);

      // Open ports - wait for port open
      sleep(1000);

      Message lMessage;
      lMessage = new MessageOpenPort(15);
      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      lMessage = new MessageOpenPort(16);
      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      lMessage = new MessageOpenPort(17);
      lMessage.writeToStream(myTcpClientTestServer.GetStream());

      sleep(1000);

      // A client attached to one of the open ports is still connected when the disconnect is
      // requested.
      TcpClient lTcpClientClient = new TcpClient("localhost", 58115);

      // Close TCP-client - wait for callback server disconnected
      sleep(1000);
      resetTestValues();

      lServerConnection.receiveDoDisconnectServer();
      lOk &= wait(Callback.serverDisconnected, -1, false);

      // Terminate client "server" and accepter
      lTcpClientAccepter.receiveDoTerminate(onClientAccepterTerminated);

      resetTestValues();
      lServerConnection.receiveDoTerminate(onServerConnectionTerminated);
      lOk &= wait(Callback.serverConnectionTerminated, -1, false);

      lTcpListener.Stop();
      lTcpClientClient.Close();

      return lOk;
    }
  }
}
