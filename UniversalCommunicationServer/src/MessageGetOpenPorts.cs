using System.IO;

namespace UniversalCommunicationServer {
  class MessageGetOpenPorts : Message {

    public MessageGetOpenPorts() : base() {
      myPort = 0;
      myError = false;
      myLastMessage = true;
      // Four bytes hold the id GetOpenPorts, the single Int32 that BinaryWriter writes,
      // little-endian, so the message length is 4.
      myDataBuffer = new byte[4];
      myMessageLength = myDataBuffer.Length;
      MemoryStream  lStream = new MemoryStream(myDataBuffer);
      BinaryWriter lBinWriter = new BinaryWriter(lStream);
      lBinWriter.Write((int)MessageId.GetOpenPorts);
    }
    
    public static void send(Stream aStream, bool aBuffered) {
      MessageGetOpenPorts lMessage = new MessageGetOpenPorts();
      lMessage.writeToStream(aStream, aBuffered);
    }
  } 
}
