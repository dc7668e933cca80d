/*
 * Reads framed messages from a connected TcpClient one at a time; each read is requested by an
 * event and reported through callbacks. A caller posts evDoReceive through receiveDoReceive, and
 * Consume passes it to the current state. In the running state, stateRunningOnDoReceive reads one
 * Message from the client's stream and calls onDataReceived or onAborted with this receiver's id.
 * Getting another message needs another evDoReceive. evDoTerminate moves the object to
 * stateTerminated, sets finished and calls onTerminated; after that, both event kinds are ignored.
 */
using System;
using System.Net.Sockets;
using TraceEnvironment;
using MultiThreading;

namespace UniversalCommunicationServer {
  public class TcpClientReceiver : Reactive {
    
    public class evDoReceive {
      public TcpClient         tcpClient;
      public delegateMessage   onDataReceived;
      public delegateBasic     onAborted;
      public evDoReceive(TcpClient aTcpClient, delegateMessage aOnDataReceived, 
        delegateBasic aOnAborted) {
        tcpClient = aTcpClient;
        onDataReceived = aOnDataReceived;
        onAborted = aOnAborted;
      }
    }
    
    public class evDoTerminate {
      public delegateBasic onTerminated;
      public evDoTerminate(delegateBasic aOnTerminated) {
        onTerminated = aOnTerminated;
      }
    }
    
    int           myId;
    stateBasic    myState;
    
    public delegate void delegateBasic(int aId);
    
    public delegate void delegateMessage(int aId, Message aMessage);
    
    /// <summary>
    /// This is the fallback for events a state does not handle. stateRunning and stateTerminated
    /// override both handlers, so these asserts are reached only by a state that leaves one out.
    /// </summary>
    private class stateBasic {
      
      protected TcpClientReceiver myContext;
      
      public virtual void onDoReceive(evDoReceive aEvent) {
        XTrace.Assert(false, "unexpected event evDoReceive occured");
      }
      
      public virtual void onDoTerminate(evDoTerminate aEvent) {
        XTrace.Assert(false, "unexpected event evDoTerminate occured");
      }
      
      public stateBasic(TcpClientReceiver aContext) {
        myContext = aContext;
      }
    }
    
    private class stateRunning : stateBasic {
      
      public override void onDoReceive(evDoReceive aEvent) {
        myContext.stateRunningOnDoReceive(aEvent);
      }
      
      public override void onDoTerminate(evDoTerminate aEvent) {
        myContext.stateRunningOnDoTerminate(aEvent);
      }

      public stateRunning(TcpClientReceiver aContext) : base(aContext) {
      }
    }
    
    private class stateTerminated : stateBasic {
      
      public override void onDoReceive(evDoReceive aEvent) {
      }
      
      public override void onDoTerminate(evDoTerminate aEvent) {
      }

      public stateTerminated(TcpClientReceiver aContext) : base(aContext) {
      }
    }
    
    /// <summary>
    /// A new Message is built for each request, so nothing carries over between reads. A false
    /// result from readFromStream leads to onAborted. ObjectDisposedException, for example from
    /// GetStream on a closed client, is also turned into onAborted, while any other exception
    /// leaves this method uncaught.
    /// </summary>
    public void stateRunningOnDoReceive(evDoReceive aEvent) {
      Message lMessage = new Message();
      try {
        // read one message 
        if (lMessage.readFromStream(aEvent.tcpClient.GetStream())) {
            // call back with message
            aEvent.onDataReceived(myId, lMessage);
        }
        else {
            // call back indicating aborted connection
            aEvent.onAborted(myId);
        } 
      }
      catch (ObjectDisposedException) {
        // call back indicating aborted connection
        aEvent.onAborted(myId);
      }
    }
    
    /// <summary>
    /// The state is replaced first, so events consumed after the terminate fall into
    /// stateTerminated's empty handlers instead of reading again.
    /// </summary>
    public void stateRunningOnDoTerminate(evDoTerminate aEvent) {
      myState = new stateTerminated(this);
      finished = true;           
      // call back
      aEvent.onTerminated(myId);
    }
    
    protected override Object GlobalObject {
      get {
        return this;
      }
    }
    
    /// <summary>
    /// The id is handed back unchanged in every callback; the name only labels the base instance.
    /// </summary>
    public TcpClientReceiver(int aId, String aName) : base ("class TcpClientReceiver " + aName) {
      myId = aId;
      myState = new stateRunning(this);
      // start processing events
      Start();
    }
    
    /// <summary>
    /// Events are matched on their exact runtime type, so a subclass of either event matches
    /// neither branch and is dropped. A null event throws on GetType.
    /// </summary>
    public override void Consume(Object aEvent) {
      if (typeof(evDoReceive) == aEvent.GetType()) {
        myState.onDoReceive((evDoReceive) aEvent);
      }
      if (typeof(evDoTerminate) == aEvent.GetType()) {
        myState.onDoTerminate((evDoTerminate) aEvent);
      }
    }
    
    public void receiveDoReceive(TcpClient aTcpClient, delegateMessage aOnDataReceived, 
      delegateBasic aOnAborted) {
      Gen(new evDoReceive(aTcpClient, aOnDataReceived, aOnAborted));
    }
    
    public void receiveDoTerminate(delegateBasic aOnTerminated) {
      Gen(new evDoTerminate(aOnTerminated));
    }
    
  } // TcpClientReceiver
  
} // UniversalCommunicationServer
