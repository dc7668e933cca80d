using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;

namespace UniversalCommunicationServer.Tests
{
    /// The device's side of the link, on localhost:58099.
    class FakeDevice : IDisposable
    {
        TcpListener myListener = new TcpListener(IPAddress.Loopback, 58099);
        TcpClient myLink;

        public FakeDevice() { myListener.Start(); }

        /// Takes the service's connection and its GetOpenPorts.
        public void Accept()
        {
            IAsyncResult lAccept = myListener.BeginAcceptTcpClient(null, null);
            Assert.IsTrue(lAccept.AsyncWaitHandle.WaitOne(8000), "the service did not connect");
            myLink = myListener.EndAcceptTcpClient(lAccept);
            myLink.GetStream().ReadTimeout = 5000;
            Message lGetOpenPorts = Read();
            Assert.AreEqual(0, lGetOpenPorts.myPort);
            Assert.AreEqual(new byte[] { 3, 0, 0, 0 }, lGetOpenPorts.myDataBuffer);
        }

        public Message Read()
        {
            Message lMessage = new Message();
            Assert.IsTrue(lMessage.readFromStream(myLink.GetStream()), "no frame from the service");
            return lMessage;
        }

        public void Send(Message aMessage) { aMessage.writeToStream(myLink.GetStream()); }

        /// Ends its sending side, as a device that leaves.
        public void Leave() { myLink.Client.Shutdown(SocketShutdown.Send); }

        /// True when the service has closed its end of the link too.
        public bool Left()
        {
            try { return 0 == myLink.GetStream().Read(new byte[1], 0, 1); }
            catch (IOException) { return false; }
            finally { myLink.Close(); }
        }

        public void Dispose()
        {
            myListener.Stop();
            if (null != myLink) myLink.Close();
        }
    }

    [TestFixture]
    public class DeviceLinkTests
    {
        FakeDevice myDevice;
        Service myService;

        static void WaitFor(ServiceState aState)
        {
            for (int i = 0; i < 100 && aState != UCSService.ServiceState; ++i) Thread.Sleep(100);
            Assert.AreEqual(aState, UCSService.ServiceState);
        }

        /// A local client on 58100+aPort, once the channel listens.
        static TcpClient Connect(int aPort)
        {
            for (int i = 0; ; ++i)
            {
                try
                {
                    TcpClient lClient = new TcpClient("localhost", 58100 + aPort);
                    lClient.GetStream().ReadTimeout = 5000;
                    return lClient;
                }
                catch (SocketException)
                {
                    if (i == 30) throw;
                    Thread.Sleep(100);
                }
            }
        }

        static bool Listens(int aPort)
        {
            try { new TcpClient("localhost", 58100 + aPort).Close(); return true; }
            catch (SocketException) { return false; }
        }

        static Message Read(TcpClient aClient)
        {
            Message lMessage = new Message();
            Assert.IsTrue(lMessage.readFromStream(aClient.GetStream()), "no frame for the client");
            return lMessage;
        }

        [SetUp]
        public void StartDeviceAndService()
        {
            myDevice = new FakeDevice();
            myService = new Service();
        }

        [TearDown]
        public void StopBoth()
        {
            myService.Stop();
            myDevice.Dispose();
        }

        void connect()
        {
            myService.Start();
            myDevice.Accept();
            WaitFor(ServiceState.Connected);
        }

        [Test]
        public void ConnectRetriesUntilTheDeviceIsThere()
        {
            myDevice.Dispose();
            myService.Start();
            Thread.Sleep(1000);
            Assert.AreEqual(ServiceState.Stopped, UCSService.ServiceState);
            myDevice = new FakeDevice();
            myDevice.Accept();
            WaitFor(ServiceState.Connected);
        }

        [Test]
        public void OpenPortListensAndSaysHello()
        {
            connect();
            using (UdpClient lHello = new UdpClient(59105))
            {
                lHello.Client.ReceiveTimeout = 5000;
                myDevice.Send(new MessageOpenPort(5));
                IPEndPoint lFrom = null;
                Message lMessage = new Message();
                Assert.IsTrue(lMessage.readFromStream(new MemoryStream(lHello.Receive(ref lFrom))));
                Assert.AreEqual(0, lMessage.myPort);
                Assert.AreEqual(new byte[] { (byte)MessageId.Hello, 0, 0, 0 }, lMessage.myDataBuffer);
            }
            Connect(5).Close();
        }

        [Test]
        public void OpenPortRefusesPortZero80To88AndAPortAlreadyOpen()
        {
            connect();
            foreach (int lPort in new int[] { 0, 80, 88, 79, 79, 89 })
                myDevice.Send(new MessageOpenPort(lPort));
            // The device's frames are handled in order: once 89 listens, the others are done.
            Connect(89).Close();
            Assert.IsTrue(Listens(79));
            Assert.IsFalse(Listens(0));
            Assert.IsFalse(Listens(80));
            Assert.IsFalse(Listens(88));
        }

        [Test]
        public void ClosePortEndsTheListenerAndItOpensAgain()
        {
            connect();
            myDevice.Send(new MessageOpenPort(6));
            Connect(6).Close();
            myDevice.Send(new MessageClosePort(6));
            Thread.Sleep(1000);
            Assert.IsFalse(Listens(6));
            myDevice.Send(new MessageOpenPort(6));
            Connect(6).Close();
        }

        [Test]
        public void DeviceFramesReachTheClientAndPort89IsUnwrapped()
        {
            connect();
            myDevice.Send(new MessageOpenPort(7));
            myDevice.Send(new MessageOpenPort(89));
            TcpClient lClient = Connect(7);
            TcpClient lClient89 = Connect(89);
            Thread.Sleep(500);
            // A frame for a port that is not open is dropped.
            myDevice.Send(new Message(4, new byte[] { 9 }));
            myDevice.Send(new Message(7, new byte[] { 1, 2, 3 }));
            Message lMessage = Read(lClient);
            Assert.AreEqual(7, lMessage.myPort);
            Assert.AreEqual(new byte[] { 1, 2, 3 }, lMessage.myDataBuffer);

            myDevice.Send(new MessageMessage(89, new Message(42, new byte[] { 4, 5 })));
            lMessage = Read(lClient89);
            Assert.AreEqual(42, lMessage.myPort);
            Assert.AreEqual(new byte[] { 4, 5 }, lMessage.myDataBuffer);
        }

        [Test]
        public void ClientFramesReachTheDeviceWrappedOrWithPort255Unwrapped()
        {
            connect();
            myDevice.Send(new MessageOpenPort(8));
            TcpClient lClient = Connect(8);
            Thread.Sleep(500);
            new Message(42, new byte[] { 1, 2 }).writeToStream(lClient.GetStream());
            Message lMessage = myDevice.Read();
            Assert.AreEqual(8, lMessage.myPort);
            Message lInner = new MessageMessage(lMessage).Message;
            Assert.AreEqual(42, lInner.myPort);
            Assert.AreEqual(new byte[] { 1, 2 }, lInner.myDataBuffer);

            new Message(255, new byte[] { 3 }).writeToStream(lClient.GetStream());
            lMessage = myDevice.Read();
            Assert.AreEqual(8, lMessage.myPort);
            Assert.AreEqual(new byte[] { 3 }, lMessage.myDataBuffer);
        }

        [Test]
        public void AfterAClientLeavesANewOneConnectsAndRelays()
        {
            connect();
            myDevice.Send(new MessageOpenPort(9));
            TcpClient lClient = Connect(9);
            Thread.Sleep(500);
            lClient.Close();
            // The channel takes one client at a time: it listens again once this one has gone.
            Thread.Sleep(500);
            lClient = Connect(9);
            Thread.Sleep(500);
            new Message(255, new byte[] { 7 }).writeToStream(lClient.GetStream());
            Assert.AreEqual(new byte[] { 7 }, myDevice.Read().myDataBuffer);
        }

        [Test]
        public void DeviceLeavingEndsEveryChannelAndTheServiceReconnects()
        {
            connect();
            myDevice.Send(new MessageOpenPort(10));
            myDevice.Send(new MessageOpenPort(11));
            TcpClient lClient = Connect(10);
            Connect(11);
            Thread.Sleep(500);
            myDevice.Leave();
            WaitFor(ServiceState.Stopped);
            Assert.IsTrue(myDevice.Left(), "the service kept its end of the link");
            Assert.IsFalse(lClient.GetStream().Read(new byte[1], 0, 1) > 0);
            Assert.IsFalse(Listens(10));
            Assert.IsFalse(Listens(11));
            myDevice.Accept();
            WaitFor(ServiceState.Connected);
        }

        [Test]
        public void WithNoDeviceTheConnectFails()
        {
            myDevice.Dispose();
            ManualResetEvent lFailed = new ManualResetEvent(false);
            ServerConnection lConnection = new ServerConnection();
            lConnection.receiveDoConnectServer(delegate { }, delegate { lFailed.Set(); }, delegate { });
            Assert.IsTrue(lFailed.WaitOne(5000));
            ManualResetEvent lTerminated = new ManualResetEvent(false);
            lConnection.receiveDoTerminate(delegate { lTerminated.Set(); });
            Assert.IsTrue(lTerminated.WaitOne(5000));
        }
    }
}
