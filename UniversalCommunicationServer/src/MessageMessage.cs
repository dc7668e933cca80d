/*
 * Wraps a whole Message as the payload of another Message. One constructor serializes it into a
 * new buffer for a given port, and the other takes over an existing message's fields. The Message
 * property parses that buffer into a new Message on every read.
 */
using System.IO;

namespace UniversalCommunicationServer
{
    class MessageMessage
        :
        Message
    {
        public MessageMessage(int aPort, Message aMessage)
        {
            myPort = (byte)aPort;
            myError = false;
            myLastMessage = true;
            // The buffer length is the wrapped message's length plus 7, the size that
            // writeToStream is expected to fill.
            myDataBuffer = new byte[aMessage.myMessageLength + 7];
            myMessageLength = myDataBuffer.Length;
            MemoryStream stream = new MemoryStream(myDataBuffer);
            aMessage.writeToStream(stream);
        }

        public MessageMessage(Message aMessage)
        {
            myPort = aMessage.myPort;
            myError = aMessage.myError;
            myLastMessage = aMessage.myLastMessage;
            myMessageLength = aMessage.myMessageLength;
            // The array reference is shared, not copied.
            myDataBuffer = aMessage.myDataBuffer;
        }

        public Message Message
        {
            get
            {
                Message retValue = new Message();
                MemoryStream stream = new MemoryStream(myDataBuffer);
                retValue.readFromStream(stream);
                return retValue;
            }
        }
    }
}
