using System;
using System.IO;

namespace UniversalCommunicationServer {
  /// <summary>
  /// TcpClientReceiver for the device link, which is a Stream (a TCP stream, a serial port's stream
  /// or the USB stream): one message per receive request; terminating works as in
  /// TcpClientReceiver, whose delegates it uses.
  /// </summary>
  public class StreamReceiver : TcpClientReceiver {
    
    public class evDoReceiveStream {
      public Stream            stream;
      public delegateMessage   onDataReceived;
      public delegateBasic     onAborted;
      public evDoReceiveStream(Stream aStream, delegateMessage aOnDataReceived, delegateBasic aOnAborted) {
        stream = aStream;
        onDataReceived = aOnDataReceived;
        onAborted = aOnAborted;
      }
    }
    
    int myId;
    
    public StreamReceiver(int aId, String aName) : base (aId, aName) {
      myId = aId;
    }
    
    /// <summary>
    /// A false result from readFromStream is reported as onAborted.
    /// </summary>
    public override void Consume(Object aEvent) {
      if (typeof(evDoReceiveStream) != aEvent.GetType()) {
        base.Consume(aEvent);
        return;
      }
      evDoReceiveStream lEvent = (evDoReceiveStream) aEvent;
      Message lMessage = new Message();
      if (lMessage.readFromStream(lEvent.stream)) {
        lEvent.onDataReceived(myId, lMessage);
      }
      else {
        lEvent.onAborted(myId);
      }
    }
    
    public void receiveDoReceive(Stream aStream, delegateMessage aOnDataReceived, 
      delegateBasic aOnAborted) {
      Gen(new evDoReceiveStream(aStream, aOnDataReceived, aOnAborted));
    }
  } // StreamReceiver
} // UniversalCommunicationServer
