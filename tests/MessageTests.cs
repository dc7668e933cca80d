/*
 * Pins down the Message wire frame: a 4-byte little-endian data length, a port byte, two flag
 * bytes, then the data. Frames are written with writeToStream and read back with readFromStream,
 * including over a stream that yields one byte per read. A truncated or closed stream gives false,
 * and MessageMessage carries a whole frame as its data and rebuilds the inner Message from it.
 */
using System.IO;
using NUnit.Framework;
using UniversalCommunicationServer;

namespace UniversalCommunicationServer.Tests
{
    [TestFixture]
    public class MessageTests
    {
        /// <summary>
        /// Sample message shared by several tests: port 5, data 1,2,3, with myError set.
        /// </summary>
        static Message message()
        {
            Message lMessage = new Message(5, new byte[] { 1, 2, 3 });
            lMessage.myError = true;
            return lMessage;
        }

        /// A stream that hands out one byte a read, as a slow socket may.
        class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] aBytes) : base(aBytes) { }
            public override int Read(byte[] aBuffer, int aOffset, int aCount)
            {
                // Passing at most one byte per call makes readFromStream loop until each field is
                // complete; with aCount 0 it reads nothing.
                return base.Read(aBuffer, aOffset, System.Math.Min(1, aCount));
            }
        }

        [Test]
        public void FrameIsLengthPortFlagsThenData()
        {
            MemoryStream lStream = new MemoryStream();
            Assert.IsTrue(message().writeToStream(lStream));
            // Traced: 3,0,0,0 is length 3, 5 is the port, 1,1 are the flag bytes, and 1,2,3 is the
            // data.
            Assert.AreEqual(new byte[] { 3, 0, 0, 0, 5, 1, 1, 1, 2, 3 }, lStream.ToArray());

            MemoryStream lBuffered = new MemoryStream();
            Assert.IsTrue(message().writeToStream(lBuffered, true));
            Assert.AreEqual(lStream.ToArray(), lBuffered.ToArray());
        }

        [Test]
        public void ReadsOneFrameAcrossPartialReads()
        {
            MemoryStream lStream = new MemoryStream();
            message().writeToStream(lStream);
            // A second frame follows directly, so the first read must stop exactly at the end of
            // its own frame.
            new Message(7, new byte[] { 9 }).writeToStream(lStream);

            Message lRead = new Message();
            TrickleStream lTrickle = new TrickleStream(lStream.ToArray());
            Assert.IsTrue(lRead.readFromStream(lTrickle));
            Assert.AreEqual(5, lRead.myPort);
            Assert.IsTrue(lRead.myError);
            // Only myError was set on the sample, yet the frame read back also reports
            // myLastMessage.
            Assert.IsTrue(lRead.myLastMessage);
            Assert.AreEqual(new byte[] { 1, 2, 3 }, lRead.myDataBuffer);
            Assert.IsTrue(lRead.readFromStream(lTrickle));
            Assert.AreEqual(7, lRead.myPort);
            Assert.AreEqual(new byte[] { 9 }, lRead.myDataBuffer);
        }

        [Test]
        public void StreamEndingEarlyOrFailingGivesFalse()
        {
            // The length says 3, but only 1,2 follow the port and flags; the second stream ends
            // inside the length field.
            Assert.IsFalse(new Message().readFromStream(new MemoryStream(new byte[] { 3, 0, 0, 0, 5, 0, 1, 1, 2 })));
            Assert.IsFalse(new Message().readFromStream(new MemoryStream(new byte[] { 3, 0 })));
            MemoryStream lClosed = new MemoryStream();
            lClosed.Close();
            Assert.IsFalse(message().writeToStream(lClosed));
        }

        [Test]
        public void MessageMessageWrapsAndUnwrapsAWholeFrame()
        {
            MessageMessage lWrapped = new MessageMessage(12, message());
            Assert.AreEqual(12, lWrapped.myPort);
            Assert.AreEqual(10, lWrapped.myMessageLength);
            Assert.AreEqual(new byte[] { 3, 0, 0, 0, 5, 1, 1, 1, 2, 3 }, lWrapped.myDataBuffer);

            Message lInner = new MessageMessage(lWrapped).Message;
            Assert.AreEqual(5, lInner.myPort);
            Assert.IsTrue(lInner.myError);
            Assert.AreEqual(new byte[] { 1, 2, 3 }, lInner.myDataBuffer);
        }
    }
}
