using System;
using System.Collections.Generic;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// Result of MTProcessingThreadDispatcher.AddJob; NoError and Success both mean queued.
	/// </summary>
	public enum MTProcAddJobRetCode
	{
		NoError = 0,
		Success = 0,
		InvalidJob,
		Timeout,
		Terminated,
	}

	/// <summary>
	/// Queues jobs and hands them to a pool of worker threads from a dispatcher thread running
	/// Dispatching.
	/// </summary>
	public class MTProcessingThreadDispatcher : IDisposable
	{
		protected MTProcessingThreadPool _ThreadPool;
		protected Queue<MTProcessingJob> _JobQ = new Queue<MTProcessingJob>();
		protected Semaphore _BinSem = new Semaphore(1, 1);
		protected int _nDbgCount = 0;
		protected bool _bTerminating = false;
		protected bool _bDispatchingTAlive = false;
		protected bool _bDisposing = false;
		protected bool _bDisposed = false;

		private Thread m_DispatchingT;
		private string m_strGivenName;
		// jobs added and not yet run or dropped
		private int m_nJobsInHand = 0;

		public int NumOfThreads { get { return _ThreadPool.Count; } }
		public int IdleThreads { get { return _ThreadPool.AvailableCount; } }
		public int NumOfJobs { get { return _JobQ.Count; } }
		public string GivenName { get { return m_strGivenName; } }

		/// <summary>
		/// Starts nThreads workers (at least one) and the dispatcher thread; a stack size of 0 takes
		/// the default.
		/// </summary>
		public MTProcessingThreadDispatcher(int nThreads, int nStackSize, bool bBackground, string name)
		{
			m_strGivenName = name;
			_ThreadPool = new MTProcessingThreadPool(nThreads <= 0 ? 1 : nThreads, nStackSize, bBackground, name);
			m_DispatchingT = new Thread(Dispatching, nStackSize);
			m_DispatchingT.Name = string.Format("{0}::Dispatching", name);
			m_DispatchingT.IsBackground = bBackground;
			m_DispatchingT.Start();
		}

		/// <summary>
		/// Hands queued jobs to free workers until the dispatcher terminates.
		/// </summary>
		protected virtual void Dispatching()
		{
			_bDispatchingTAlive = true;
			while (!_bTerminating)
			{
				MTProcessingJob job = null;
				if (_ThreadPool.AvailableCount > 0 && _JobQ.Count > 0)
				{
					_BinSem.WaitOne();
					try
					{
						if (_JobQ.Count > 0)
						{
							job = _JobQ.Dequeue();
							_nDbgCount--;
						}
					}
					finally
					{
						_BinSem.Release();
					}
				}
				// only this thread takes workers, so a free one counted above is still free
				if (job != null) _ThreadPool.Dequeue().ExecJob(job);
				else _ThreadPool.Event.WaitOne(500);
			}
			_bDispatchingTAlive = false;
		}

		/// <summary>
		/// Queues a job, waiting at most timeoutMs (-1: no limit) for the queue.
		/// </summary>
		public MTProcAddJobRetCode AddJob(MTProcessingJob job, int timeoutMs = -1)
		{
			if (job == null) return MTProcAddJobRetCode.InvalidJob;
			if (_bTerminating || _bDisposing || _bDisposed) return MTProcAddJobRetCode.Terminated;
			if (!_BinSem.WaitOne(timeoutMs)) return MTProcAddJobRetCode.Timeout;
			try
			{
				job.Attach(this);
				_JobQ.Enqueue(job);
				_nDbgCount++;
			}
			finally
			{
				_BinSem.Release();
			}
			_ThreadPool.Event.Set();
			return MTProcAddJobRetCode.Success;
		}

		/// <summary>
		/// Drops every queued job; each hands its context to its resource handler.
		/// </summary>
		public void Reset()
		{
			MTProcessingJob[] jobs;
			_BinSem.WaitOne();
			try
			{
				jobs = _JobQ.ToArray();
				_JobQ.Clear();
				_nDbgCount = 0;
			}
			finally
			{
				_BinSem.Release();
			}
			for (int i = 0; i < jobs.Length; i++) jobs[i].Dispose();
		}

		/// <summary>
		/// True when no job is queued, being handed to a worker or running.
		/// </summary>
		public bool JobAllDone()
		{
			return m_nJobsInHand <= 0;
		}

		internal void JobEnter()
		{
			Interlocked.Increment(ref m_nJobsInHand);
		}

		internal void JobLeave()
		{
			Interlocked.Decrement(ref m_nJobsInHand);
		}

		/// <summary>
		/// Ends the dispatcher thread, drops the queued jobs and ends the workers after their
		/// current jobs.
		/// </summary>
		public void Dispose()
		{
			if (_bDisposing || _bDisposed) return;
			_bDisposing = true;
			_bTerminating = true;
			_ThreadPool.Event.Set();
			if (Thread.CurrentThread != m_DispatchingT) m_DispatchingT.Join();
			Reset();
			_ThreadPool.Close();
			_bDisposed = true;
			_bDisposing = false;
		}
	}
}
