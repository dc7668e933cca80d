/*
 * Blocking FIFO of objects: AddNewMessage appends under a lock, and GetNextMessage waits on an
 * auto-reset event before removing the oldest item.
 */
using System;
using System.Collections;
using System.Threading;

namespace MultiThreading
{
	public class MessageQueue
	{
		ArrayList queue = new ArrayList();
		AutoResetEvent flag=new AutoResetEvent(false);
		
		public MessageQueue()
		{
		}
        public void AddNewMessage(object newMessage)
		{  
			lock(this)
			{
                queue.Add(newMessage);
				// Signals only on the empty-to-one transition; GetNextMessage re-signals while
				// items remain.
				if(queue.Count==1)
					flag.Set();
			}
		}
		public Object GetNextMessage()
		{
			flag.WaitOne();
			lock(this)
			{
			    Object nextMessage=queue[0];
				queue.RemoveAt(0);
				if(queue.Count>0)
					flag.Set();
				return nextMessage;
			}
		}
	}
}
