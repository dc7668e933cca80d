using System;
using System.IO;

namespace UniversalCommunicationServer
{
	class MessageOpenPort : Message
	{
		/// <summary>
		/// Eight-byte payload from BinaryWriter: the id OpenPort as an Int32, then the port number, both
		/// little-endian.
		/// </summary>
		public MessageOpenPort(int aPortNumber)
		{
			myPort = 0;
			myError = false;
			myLastMessage = true;

			myDataBuffer = new Byte[8];
			myMessageLength = myDataBuffer.Length;

			MemoryStream memoryStream = new MemoryStream(myDataBuffer);
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);

			binaryWriter.Write((int)MessageId.OpenPort);
			binaryWriter.Write(aPortNumber);
		} // MessageOpenPort()
	} // class MessageOpenPort
} // namespace UniversalCommunicationServer
