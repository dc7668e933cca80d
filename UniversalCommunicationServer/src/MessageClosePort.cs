/*
 * Builds a fixed eight-byte close-port message: the ClosePort identifier followed by the port
 * number, each written by BinaryWriter as a little-endian 32-bit integer.
 */
using System.IO;

namespace UniversalCommunicationServer
{
    class MessageClosePort : Message
    {
        public MessageClosePort(int aPortNumber)
        {
            myPort = 0;
            myError = false;
            myLastMessage = true;

            myDataBuffer = new byte[8];
            myMessageLength = myDataBuffer.Length;

            MemoryStream ls = new MemoryStream(myDataBuffer);
            BinaryWriter bw = new BinaryWriter(ls);

            bw.Write((int)MessageId.ClosePort);
            bw.Write(aPortNumber);
        }
    }
}
