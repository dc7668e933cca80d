/*
 * Sequences substates: Enter passes the global object and queue to the first, and Consume forwards
 * events to the active one. Once a substate finishes, it is exited and the next is entered; after
 * the last, this state is finished and succeeded.
 */
using System.Collections;
using System.Threading;

namespace MultiThreading
{
	abstract public class State
	{
		protected MessageQueue reactivesMessageQueue;
		protected object       globalObject;
		protected bool         finished, succeeded;
	    ArrayList substates = new ArrayList();
		private State activeState=null;
		private int   activeStateIndex=0;

		public State()
		{
		}
		public bool Finished
		{
			get{return finished;}
		}
		public bool Succeeded
		{
			get{return succeeded;}
		}
	    public void AddSubstate(State aSubstate)
		{
			substates.Add(aSubstate);
		}

        /// <summary>
        /// Moves a forward-only index; once the list is exhausted, it clears activeState and
        /// returns false.
        /// </summary>
        private bool SelectNextSubstate()
		{
			if(substates.Count>activeStateIndex)
			{
				activeState=(State)substates[activeStateIndex];
				activeStateIndex++;
				return true;
			}
			else
			{
				activeState=null;
				return false;
			}
		}
		protected void Gen(object message)
		{
			// Sleeps one second when Enter has not yet assigned the queue, then adds the message
			// regardless.
			if(reactivesMessageQueue==null)
				Thread.Sleep(1*1000);

			reactivesMessageQueue.AddNewMessage(message);
		}
		protected void GenNull()
		{
			Gen(null);
		}
		public virtual void Enter(object aGlobalObject, MessageQueue aMessageQueue)
		{
			globalObject         = aGlobalObject;
			reactivesMessageQueue= aMessageQueue;
			if(SelectNextSubstate()==true)
			{
				activeState.Enter(globalObject, reactivesMessageQueue);
			}
		}
		public virtual void Exit()
		{
		}
		public virtual void Consume(object aEvent)
		{
			// With no substates, Enter leaves activeState null, so events are ignored and finished
			// stays false unless a subclass sets it.
			if(activeState==null) return;
			activeState.Consume(aEvent);
			if(activeState.Finished==false) return;
			activeState.Exit();
			if(SelectNextSubstate()==true)
				activeState.Enter(globalObject, reactivesMessageQueue);
			else
			{
				finished   = true;
				succeeded  = true;
			}
		}
	}
}
