using System;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// Runs a job's work on a worker thread; returns whether the work succeeded.
	/// </summary>
	public delegate bool MTProcExecJobHandler(string threadName, string jobName, object context);
	/// <summary>
	/// Called on the worker thread after the exec handler.
	/// </summary>
	public delegate void MTProcJobDoneHandler(object context);
	/// <summary>
	/// Receives the context of a job that is dropped without running.
	/// </summary>
	public delegate void MTProcJobContHandler(object context);

	/// <summary>
	/// A unit of work for MTProcessingThreadDispatcher. It either runs once (exec, then done) or is
	/// dropped, and a dropped job hands its context to the resource handler once.
	/// </summary>
	public class MTProcessingJob : IDisposable
	{
		private string m_strName;
		private MTProcExecJobHandler m_fpExec;
		private MTProcJobDoneHandler m_fpDone;
		private MTProcJobContHandler m_fpResource;
		private object m_Context;
		private bool m_bRan = false;
		private bool m_bDisposed = false;
		private object m_hSync = new object();
		private MTProcessingThreadDispatcher m_Dispatcher = null;

		public object Context { get { return m_Context; } }
		public object Tag { get; private set; }

		public MTProcessingJob(string name, MTProcExecJobHandler exec, MTProcJobDoneHandler done,
			MTProcJobContHandler resource, object context, object tag = null)
		{
			m_strName = name;
			m_fpExec = exec;
			m_fpDone = done;
			m_fpResource = resource;
			m_Context = context;
			Tag = tag;
		}

		/// <summary>
		/// Joins the job to the dispatcher that counts it until it has run or been dropped.
		/// </summary>
		internal void Attach(MTProcessingThreadDispatcher dispatcher)
		{
			m_Dispatcher = dispatcher;
			dispatcher.JobEnter();
		}

		/// <summary>
		/// Runs the exec handler, then the done handler, on the calling worker thread.
		/// </summary>
		internal void Run(string threadName)
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (m_bRan || m_bDisposed) return;
				m_bRan = true;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			try
			{
				if (m_fpExec != null) m_fpExec(threadName, m_strName, m_Context);
			}
			catch (Exception) { }
			try
			{
				if (m_fpDone != null) m_fpDone(m_Context);
			}
			catch (Exception) { }
			Dispose();
		}

		/// <summary>
		/// A job that has not run hands its context to the resource handler; later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (m_bDisposed) return;
				m_bDisposed = true;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			if (!m_bRan && m_fpResource != null)
			{
				try { m_fpResource(m_Context); }
				catch (Exception) { }
			}
			m_Context = null;
			if (m_Dispatcher != null) m_Dispatcher.JobLeave();
			m_Dispatcher = null;
		}
	}
}
