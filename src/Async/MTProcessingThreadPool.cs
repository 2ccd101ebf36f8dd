using System.Collections.Generic;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// The workers of a dispatcher; Event is set whenever a job is queued or a worker becomes free.
	/// </summary>
	public class MTProcessingThreadPool
	{
		private List<MTProcessingThreadItem> m_listAll = new List<MTProcessingThreadItem>();
		private Queue<MTProcessingThreadItem> m_FreeItems = new Queue<MTProcessingThreadItem>();
		private object m_hSync = new object();

		public EventWaitHandle Event { get; private set; }
		public string IDName { get; private set; }
		public int Count { get { return m_listAll.Count; } }
		public int AvailableCount { get { return m_FreeItems.Count; } }

		internal MTProcessingThreadPool(int nThreads, int nStackSize, bool bBackground, string name)
		{
			IDName = name;
			Event = new EventWaitHandle(false, EventResetMode.AutoReset);
			for (int i = 0; i < nThreads; i++)
			{
				MTProcessingThreadItem item = new MTProcessingThreadItem(this, string.Format("{0}#{1}", name, i), nStackSize, bBackground);
				m_listAll.Add(item);
				m_FreeItems.Enqueue(item);
			}
		}

		/// <summary>
		/// Takes a free worker, or null when every worker is busy.
		/// </summary>
		public MTProcessingThreadItem Dequeue()
		{
			Monitor.Enter(m_hSync);
			try
			{
				return m_FreeItems.Count > 0 ? m_FreeItems.Dequeue() : null;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		internal void Enqueue(MTProcessingThreadItem item)
		{
			Monitor.Enter(m_hSync);
			try
			{
				m_FreeItems.Enqueue(item);
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			Event.Set();
		}

		/// <summary>
		/// Ends every worker.
		/// </summary>
		internal void Close()
		{
			for (int i = 0; i < m_listAll.Count; i++) m_listAll[i].Dispose();
		}
	}
}
