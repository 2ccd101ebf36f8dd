using System;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// One worker thread; it runs one job at a time and then returns to its pool.
	/// </summary>
	public class MTProcessingThreadItem : IDisposable
	{
		private MTProcessingThreadPool m_Pool;
		private Thread m_Thread;
		private AutoResetEvent m_evtStart = new AutoResetEvent(false);
		private MTProcessingJob m_Job = null;
		private bool m_bQuit = false;
		private object m_hSync = new object();

		internal MTProcessingThreadItem(MTProcessingThreadPool pool, string name, int nStackSize, bool bBackground)
		{
			m_Pool = pool;
			m_Thread = new Thread(Working, nStackSize);
			m_Thread.Name = name;
			m_Thread.IsBackground = bBackground;
			m_Thread.Start();
		}

		/// <summary>
		/// Hands a job to this worker; false when it is busy or ending.
		/// </summary>
		public bool ExecJob(MTProcessingJob job)
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (job == null || m_Job != null || m_bQuit) return false;
				m_Job = job;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			m_evtStart.Set();
			return true;
		}

		private void Working()
		{
			while (true)
			{
				m_evtStart.WaitOne();
				if (m_bQuit) break;
				if (m_Job == null) continue;
				m_Job.Run(m_Thread.Name);
				Monitor.Enter(m_hSync);
				try
				{
					m_Job = null;
				}
				finally
				{
					Monitor.Exit(m_hSync);
				}
				m_Pool.Enqueue(this);
			}
		}

		/// <summary>
		/// Ends the thread after its current job.
		/// </summary>
		public void Dispose()
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (m_bQuit) return;
				m_bQuit = true;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			m_evtStart.Set();
			if (Thread.CurrentThread != m_Thread) m_Thread.Join();
		}
	}
}
