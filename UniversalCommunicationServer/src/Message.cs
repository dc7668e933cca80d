using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace UniversalCommunicationServer
{
    /// <summary>
    /// One frame: a 7-byte header (the data length as a little-endian Int32, then the port, the
    /// error flag and the last-message flag, one byte each) followed by the data. The length comes
    /// first, so that a byte-release word (top bit set) can be told from a header.
    /// </summary>
    public class Message
    {
        public byte myPort;
        public bool myError;
        public bool myLastMessage;
        public int myMessageLength;
        public byte[] myDataBuffer;

        public Message()
        {
        }

        public Message(int aPort, byte[] aData)
        {
            myPort = (byte)aPort;
            myError = false;
            myLastMessage = true;
            myDataBuffer = aData;
            myMessageLength = aData.Length;
        }

        private byte[] frame()
        {
            MemoryStream lFrame = new MemoryStream(7 + myMessageLength);
            BinaryWriter lWriter = new BinaryWriter(lFrame);
            lWriter.Write(myMessageLength);
            lWriter.Write(myPort);
            lWriter.Write(myError);
            lWriter.Write(myLastMessage);
            lWriter.Write(myDataBuffer, 0, myMessageLength);
            return lFrame.ToArray();
        }

        /// <summary>
        /// False when the stream fails, as when its client has gone.
        /// </summary>
        private static bool write(Stream aStream, byte[] aFrame, bool aFlush)
        {
            try
            {
                aStream.Write(aFrame, 0, aFrame.Length);
                if (aFlush)
                {
                    aStream.Flush();
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public virtual bool writeToStream(Stream aStream)
        {
            return write(aStream, frame(), false);
        }

        /// <summary>
        /// Goes through the virtual writeToStream, so that MessageGeneric's payload is flushed first;
        /// buffered links (serial and USB) get the whole frame in one write, flushed at once.
        /// </summary>
        public bool writeToStream(Stream aStream, bool aBuffered)
        {
            if (!aBuffered)
            {
                return writeToStream(aStream);
            }
            MemoryStream lFrame = new MemoryStream();
            writeToStream(lFrame);
            return write(aStream, lFrame.ToArray(), true);
        }

        private static bool readFully(Stream aStream, byte[] aBuffer, int aCount)
        {
            int lRead = 0;
            while (lRead < aCount)
            {
                int lCount = aStream.Read(aBuffer, lRead, aCount - lRead);
                if (0 >= lCount)
                {
                    return false;
                }
                lRead += lCount;
            }
            return true;
        }

        /// <summary>
        /// Reads exactly one frame; false when the stream ends or fails before a whole frame.
        /// </summary>
        public bool readFromStream(Stream aStream)
        {
            try
            {
                byte[] lHeader = new byte[7];
                if (!readFully(aStream, lHeader, 7))
                {
                    return false;
                }
                BinaryReader lReader = new BinaryReader(new MemoryStream(lHeader));
                myMessageLength = lReader.ReadInt32();
                myPort = lReader.ReadByte();
                myError = lReader.ReadBoolean();
                myLastMessage = lReader.ReadBoolean();
                myDataBuffer = new byte[myMessageLength];
                return readFully(aStream, myDataBuffer, myMessageLength);
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the frame as one UDP datagram; broadcast addresses are allowed.
        /// </summary>
        public virtual bool sendTo(EndPoint aEndPoint)
        {
            byte[] lFrame = frame();
            using (Socket lSocket = new Socket(aEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                lSocket.EnableBroadcast = true;
                return lFrame.Length == lSocket.SendTo(lFrame, aEndPoint);
            }
        }
    }
}
