// Stands in for the device, which is not to be had: it takes the service's TCP link on
// localhost:58099 and speaks the service's side of the protocol back to it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UniversalCommunicationServer;

namespace UsmDevice
{
    /// <summary>
    /// UsmDevice [PORT...]: answers GetOpenPorts with an OpenPort command for each PORT, prints every
    /// frame it receives, and takes from standard input: open N, close N, send N HEX..., quit.
    /// </summary>
    class UsmDevice
    {
        private static Stream myStream;

        private static void send(Message aMessage)
        {
            lock (myStream)
            {
                aMessage.writeToStream(myStream);
            }
        }

        private static void receive(object aPorts)
        {
            Message lMessage = new Message();
            while (lMessage.readFromStream(myStream))
            {
                string lText = BitConverter.ToString(lMessage.myDataBuffer, 0, lMessage.myMessageLength);
                if (0 == lMessage.myPort && 4 <= lMessage.myMessageLength)
                {
                    lText = ((MessageId)BitConverter.ToInt32(lMessage.myDataBuffer, 0)).ToString();
                }
                Console.WriteLine("port {0} error {1} last {2} length {3}: {4}", lMessage.myPort,
                    lMessage.myError, lMessage.myLastMessage, lMessage.myMessageLength, lText);
                if ("GetOpenPorts" == lText)
                {
                    foreach (string lPort in (string[])aPorts)
                    {
                        send(new MessageOpenPort(int.Parse(lPort)));
                    }
                }
            }
            Console.WriteLine("link closed");
        }

        static void Main(string[] args)
        {
            TcpListener lListener = new TcpListener(IPAddress.Loopback, 58099);
            lListener.Start();
            Console.WriteLine("listening on localhost:58099");
            TcpClient lClient = lListener.AcceptTcpClient();
            lListener.Stop();
            Console.WriteLine("service connected");
            myStream = lClient.GetStream();
            Thread lReceiver = new Thread(receive);
            lReceiver.Start(args);

            string lLine;
            while (null != (lLine = Console.ReadLine()))
            {
                string[] lWords = lLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (0 == lWords.Length)
                {
                    continue;
                }
                if ("quit" == lWords[0])
                {
                    lClient.Close();
                    return;
                }
                try
                {
                    int lPort = int.Parse(lWords[1]);
                    if ("open" == lWords[0])
                    {
                        send(new MessageOpenPort(lPort));
                    }
                    else if ("close" == lWords[0])
                    {
                        send(new MessageClosePort(lPort));
                    }
                    else if ("send" == lWords[0])
                    {
                        byte[] lData = new byte[lWords.Length - 2];
                        for (int i = 0; i < lData.Length; ++i)
                        {
                            lData[i] = Convert.ToByte(lWords[i + 2], 16);
                        }
                        send(new Message(lPort, lData));
                    }
                    else
                    {
                        Console.WriteLine("commands: open N, close N, send N HEX..., quit");
                    }
                }
                catch (Exception lException)
                {
                    Console.WriteLine("{0}: commands: open N, close N, send N HEX..., quit", lException.Message);
                }
            }
            // Standard input ended: the link stays until the service closes it.
            lReceiver.Join();
        }
    }
}
