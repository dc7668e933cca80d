/*
 * Builds a message whose payload starts with a message id, written as a 4-byte int, followed by
 * whatever callers append through Writer. The payload grows in a memory stream. Before the
 * one-argument writeToStream and sendTo hand over to the base class, Flush copies the written
 * bytes into the base's data buffer and length, so the sent size always matches what has been
 * written so far.
 */
using System.IO;
using System.Net;

namespace UniversalCommunicationServer
{
  class MessageGeneric : Message
  {
    private MemoryStream  dataStream;
    private BinaryWriter  binaryWriter;


    private void Flush()
    {
      // Trimming Capacity to Length makes GetBuffer return an array of exactly the written bytes
      // instead of the stream's larger internal buffer with its unused tail. With only the id
      // written, the buffer and myMessageLength are both 4.
      dataStream.Capacity   = (int)dataStream.Length;
      myDataBuffer          = dataStream.GetBuffer();
      myMessageLength       = myDataBuffer.Length;
    }


    public BinaryWriter Writer
    {
      get { return binaryWriter; }
    }

    public override bool writeToStream(Stream aStream)
    {
      Flush();

      return base.writeToStream(aStream);
    }

    public override bool sendTo(EndPoint aEndPoint)
    {
      Flush();

      return base.sendTo(aEndPoint);
    }

    public MessageGeneric(MessageId aMessageId)
    {
      myPort                = 0;
      myError               = false;
      myLastMessage         = true;
      myDataBuffer          = null;
      myMessageLength       = 0;

      dataStream            = new MemoryStream();
      binaryWriter          = new BinaryWriter(dataStream);

      binaryWriter.Write((int)aMessageId);
    }


    public static void send(MessageId aMessageId, Stream aStream, bool aBuffered)
    {
      MessageGeneric lMessage = new MessageGeneric(aMessageId);

      lMessage.writeToStream(aStream, aBuffered);
    }


    public static void sendTo(MessageId aMessageId, EndPoint aEndPoint)
    {
      MessageGeneric lMessage = new MessageGeneric(aMessageId);

      lMessage.sendTo(aEndPoint);
    }
  }
}
