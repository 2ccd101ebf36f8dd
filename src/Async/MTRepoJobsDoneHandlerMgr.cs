using System.Collections.Generic;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// Says whether an outside repository's jobs are done.
	/// </summary>
	public delegate bool MTRepoJobsDoneHandler();

	/// <summary>
	/// A pool whose "all done" also waits on outside repositories.
	/// </summary>
	public interface IMTPoolAllDone
	{
		uint AddRepoDelegate(MTRepoJobsDoneHandler fp);
		void RemoveRepoDelegate(uint id);
		void ClearRepoDelegates();
		bool IsAllDone();
	}

	/// <summary>
	/// Registered repository handlers by id. With bCopy a change builds a new list, so a reader in
	/// IsAllDone keeps the list it started with.
	/// </summary>
	public class MTRepoJobsDoneHandlerMgr
	{
		private List<KeyValuePair<uint, MTRepoJobsDoneHandler>> m_listHandlers = new List<KeyValuePair<uint, MTRepoJobsDoneHandler>>();
		private uint m_nNextID = 1;
		private object m_hSync = new object();

		/// <summary>
		/// Registers a handler and returns its id, or 0 for a null handler.
		/// </summary>
		public uint Add(MTRepoJobsDoneHandler fp, bool bCopy)
		{
			if (fp == null) return 0;
			Monitor.Enter(m_hSync);
			try
			{
				uint id = m_nNextID;
				m_nNextID = m_nNextID == uint.MaxValue ? 1 : m_nNextID + 1;
				List<KeyValuePair<uint, MTRepoJobsDoneHandler>> list = bCopy ? new List<KeyValuePair<uint, MTRepoJobsDoneHandler>>(m_listHandlers) : m_listHandlers;
				list.Add(new KeyValuePair<uint, MTRepoJobsDoneHandler>(id, fp));
				m_listHandlers = list;
				return id;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// Removes the handler with that id; with bRemoveAll also every other registration of the
		/// same handler.
		/// </summary>
		public void Remove(uint id, bool bRemoveAll)
		{
			Monitor.Enter(m_hSync);
			try
			{
				int at = m_listHandlers.FindIndex(p => p.Key == id);
				if (at < 0) return;
				MTRepoJobsDoneHandler fp = m_listHandlers[at].Value;
				List<KeyValuePair<uint, MTRepoJobsDoneHandler>> list = new List<KeyValuePair<uint, MTRepoJobsDoneHandler>>(m_listHandlers);
				list.RemoveAt(at);
				if (bRemoveAll) list.RemoveAll(p => p.Value == fp);
				m_listHandlers = list;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// Removes every handler.
		/// </summary>
		public void Reset(bool bCopy)
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (bCopy) m_listHandlers = new List<KeyValuePair<uint, MTRepoJobsDoneHandler>>();
				else m_listHandlers.Clear();
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// True when every registered handler says done, or none is registered.
		/// </summary>
		public bool IsAllDone()
		{
			List<KeyValuePair<uint, MTRepoJobsDoneHandler>> list = m_listHandlers;
			for (int i = 0; i < list.Count; i++)
			{
				if (!list[i].Value()) return false;
			}
			return true;
		}
	}
}
