using System.IO;

namespace UniversalCommunicationServer
{
  /// <summary>
  /// Farewell message: a fixed 4-byte payload that holds the id GoodBye as an int, little-endian.
  /// </summary>
  class MessageGoodBye : Message
  {
    public MessageGoodBye()
    {
      myPort                = 0;
      myError               = false;
      myLastMessage         = true;
      myDataBuffer          = new byte[4];
      myMessageLength       = myDataBuffer.Length;

      // The writer fills myDataBuffer in place; the stream is fixed at 4 bytes and cannot grow.
      MemoryStream lDataStream = new MemoryStream(myDataBuffer);
      BinaryWriter lDataWriter = new BinaryWriter(lDataStream);

      lDataWriter.Write((int)MessageId.GoodBye);
    }


    public static void send(Stream aStream, bool aBuffered)
    {
      MessageGoodBye lMessage = new MessageGoodBye();

      lMessage.writeToStream(aStream, aBuffered);
    }
  }
}
