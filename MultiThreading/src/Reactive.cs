/*
 * Runs a State machine on its own thread. The thread enters the state with GlobalObject and a
 * private queue, then feeds each dequeued message to Consume until Finished. After that it calls
 * Exit and the optional completion callback.
 */
using System;
using System.Threading;

namespace MultiThreading
{
	abstract public class Reactive : State
	{
		public delegate void ENDOFREACTIVE();

		MessageQueue messageQueue = new MessageQueue();
		private Thread        thread;
		private ENDOFREACTIVE endOfReactive;

		abstract protected object GlobalObject
		{
			get; 
		}
		public Reactive(ENDOFREACTIVE aEndOfReactive, string aName)
		{
			endOfReactive = aEndOfReactive;
			thread        = new Thread(new ThreadStart(MainLoop));
			thread.Name   = aName;
		}
		public Reactive(ENDOFREACTIVE aEndOfReactive)
		{
			endOfReactive = aEndOfReactive;
			thread        = new Thread(new ThreadStart(MainLoop));
		}

		public Reactive(string aName)
		{
			endOfReactive = null;
			thread        = new Thread(new ThreadStart(MainLoop));
			thread.Name   = aName;
		}
		public Reactive()
		{
			endOfReactive = null;
			thread        = new Thread(new ThreadStart(MainLoop));
		}

		/// <summary>
		/// Blocks between messages. Finished is checked only after a message is consumed, so the
		/// loop needs at least one message to end.
		/// </summary>
		private void MainLoop()
		{
			Enter(GlobalObject, messageQueue);
			while(true)
			{
                Object nextMessage = messageQueue.GetNextMessage();
				Consume(nextMessage);
				if(Finished)
					break;
			}
			Exit();
			if(endOfReactive!=null)
				endOfReactive();
		}

		public void Start()
		{
			thread.Start();
		}
		public virtual void Abort()
		{
			thread.Abort();
		}
	}
}
