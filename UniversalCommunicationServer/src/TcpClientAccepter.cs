/*
 * Runs a blocking TCP accept for a caller as a small state machine driven by events. Callers post
 * evDoAccept or evDoTerminate through the receive methods, which wrap the arguments in an event
 * object and pass it to Gen. Consume then routes each event to the current state object, which
 * forwards it to the matching stateRunning handler on this class. Each accept reports back through
 * one of two callbacks, tagged with the id given at construction. After a terminate, the state
 * becomes stateTerminated, which ignores any further events.
 */
using System;
using System.Net.Sockets;
using MultiThreading;
using TraceEnvironment;

namespace UniversalCommunicationServer {
  class TcpClientAccepter : Reactive {
    
    /// <summary>
    /// Holds the listener to accept on and the two callbacks; in the running state, exactly one of
    /// them is called for each event handled.
    /// </summary>
    public class evDoAccept {
      public TcpListener    tcpListener;
      public delegateTcpClient onAccepted;
      public delegateBasic  onAborted;
      public evDoAccept(TcpListener aTcpListener, delegateTcpClient aOnAccepted, 
        delegateBasic aOnAborted) {
        tcpListener = aTcpListener;
        onAccepted = aOnAccepted;
        onAborted = aOnAborted;
      }
    }
    
    public class evDoTerminate {
      public delegateBasic onTerminated;
      public evDoTerminate(delegateBasic aOnTerminated) {
        onTerminated = aOnTerminated;
      }
    }
    
    int myId;
    stateBasic myState;
    
    public delegate void delegateBasic(int aId);
    
    public delegate void delegateTcpClient(int aId, TcpClient aTcpClient);
    
    /// <summary>
    /// The base state asserts on every event. Both concrete states override both handlers, so these
    /// asserts fire only for a state that leaves one out.
    /// </summary>
    private class stateBasic {
      
      protected TcpClientAccepter myContext;
      
      public virtual void onDoAccept(evDoAccept aEvent) {
        XTrace.Assert(false, "unexpected event evDoAccept occured");
      }
      
      public virtual void onDoTerminate(evDoTerminate aEvent) {
        XTrace.Assert(false, "unexpected event evDoTerminate occured");
      }
      
      public stateBasic(TcpClientAccepter aContext) {
        myContext = aContext;
      }
    }
    
    private class stateRunning : stateBasic {
      
      public override void onDoAccept(evDoAccept aEvent) {
        myContext.stateRunningOnDoAccept(aEvent);
      }
      
      public override void onDoTerminate(evDoTerminate aEvent) {
        myContext.stateRunningOnDoTerminate(aEvent);
      }

      public stateRunning(TcpClientAccepter aContext) : base(aContext) {
      }
    }
    
    private class stateTerminated : stateBasic {
      
      public override void onDoAccept(evDoAccept aEvent) {
      }
      
      public override void onDoTerminate(evDoTerminate aEvent) {
      }

      public stateTerminated(TcpClientAccepter aContext) : base(aContext) {
      }
    }
    
    /// <summary>
    /// Any exception from AcceptTcpClient, such as one raised when the listener is stopped while
    /// blocked, becomes a null client and so leads to onAborted. Exceptions thrown by the callbacks
    /// themselves are not caught here.
    /// </summary>
    public void stateRunningOnDoAccept(evDoAccept aEvent) {
      TcpClient lTcpClient = null;
      try {
        // blocks until a received client connection
        lTcpClient = aEvent.tcpListener.AcceptTcpClient();
      }
      catch {
        // swallow any exception (e.g. aborting while blocking)
        lTcpClient = null;
      }
      if (lTcpClient != null) {
        // call back with new connected client
        aEvent.onAccepted(myId, lTcpClient);
      }
      else {
        // call back informing about aborted task
        aEvent.onAborted(myId);
      }
    }
    
    /// <summary>
    /// The state is switched before finished is set and the callback runs, so an event consumed
    /// afterwards hits stateTerminated's empty handlers.
    /// </summary>
    public void stateRunningOnDoTerminate(evDoTerminate aEvent) {
      myState = new stateTerminated(this);
      finished = true;
      // call back informing about successful termination
      aEvent.onTerminated(myId);
    }
    
    protected override Object GlobalObject {
      get {
        return this;
      }
    }
    
    public TcpClientAccepter(int aId, String aName) : base ("class TcpClientAccepter " + aName) {
      myId = aId;
      myState = new stateRunning(this);
      // start processing
      Start();
    }
    
    /// <summary>
    /// Events are matched on their exact runtime type, so a subclass of either event matches
    /// neither branch and is dropped without notice.
    /// </summary>
    public override void Consume(Object aEvent) {
      if (typeof(evDoAccept) == aEvent.GetType()) {
        myState.onDoAccept((evDoAccept) aEvent);
      }
      if (typeof(evDoTerminate) == aEvent.GetType()) {
        myState.onDoTerminate((evDoTerminate) aEvent);
      }
    }
    
    public void receiveDoAccept(TcpListener aTcpListener, delegateTcpClient aOnAccepted, 
      delegateBasic aOnAborted) {
      Gen(new evDoAccept(aTcpListener, aOnAccepted, aOnAborted));
    }
    
    public void receiveDoTerminate(delegateBasic aOnTerminated) {
      Gen(new evDoTerminate(aOnTerminated));
    }
  }
}
