/*
 * Wraps BlockingCollection as a thread-safe queue and holds the static queues and address table
 * that the posting and database threads share; posted items are taken in arrival order.
 */
using System.Collections;
using System.Collections.Concurrent;

namespace SafeNetLib
{
	public class SN_Queue<T> where T : class
	{
		private BlockingCollection<T> items = new BlockingCollection<T>();

		public void PostItem(T item)
		{
			items.Add(item);
		}

		//waits up to ms for an item; null when none came
		public T GetItem(int ms)
		{
			T item;
			// On timeout TryTake leaves item at its default, which is null because T is a class.
			items.TryTake(out item, ms);
			return item;
		}

		public int Count
		{
			get { return items.Count; }
		}
	}

	public static class SN_Queues
	{
		public static SN_Queue<htCell_t> DBQueueLocation = new SN_Queue<htCell_t>();
		public static SN_Queue<htCell_t> initAddressQueue = new SN_Queue<htCell_t>();
		public static SN_Queue<GWstatus> gwstatusQueue = new SN_Queue<GWstatus>();
		public static Hashtable ht_addressList = new Hashtable();
	}
}
