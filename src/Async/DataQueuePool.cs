using System;
using System.Collections.Generic;
using System.Threading;

namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// Pool of items handed out by Get and returned through DataQueueItem.Back2Owner. With the
	/// intelligent manager it grows by IncSacale of its size, up to UpperBound, when no item is free.
	/// </summary>
	public abstract class DataQueuePool<T> : IDisposable where T : class
	{
		protected List<DataQueueItem<T>> _BackupList;
		protected Semaphore _Sync = new Semaphore(1, 1);
		protected bool _bDisposing;
		protected bool _bDisposed;

		private Queue<DataQueueItem<T>> m_FreeItems = new Queue<DataQueueItem<T>>();
		private bool m_bIntelligentMgr;

		public int UpperBound { get; set; }
		public double IncSacale { get; set; }
		public int Size { get { return _BackupList == null ? 0 : _BackupList.Count; } }
		public int FreeCount { get { return m_FreeItems.Count; } }

		/// <summary>
		/// Builds count item shells (count 0 or less means 1); the derived class fills their Data.
		/// </summary>
		protected DataQueuePool(int count, bool bIntelligentMgr)
		{
			count = count <= 0 ? 1 : count;
			m_bIntelligentMgr = bIntelligentMgr;
			UpperBound = count;
			IncSacale = 0.5;
			_BackupList = new List<DataQueueItem<T>>(count);
			for (int i = 0; i < count; i++)
			{
				DataQueueItem<T> item = new DataQueueItem<T>(this);
				item._bFree = true;
				_BackupList.Add(item);
				m_FreeItems.Enqueue(item);
			}
		}

		/// <summary>
		/// Gives the data of a new item shell; false drops the shell.
		/// </summary>
		protected abstract bool AllocateItemData(DataQueueItem<T> itemShell);

		/// <summary>
		/// Returns a free item, or null when none is free and the pool may not grow.
		/// </summary>
		public DataQueueItem<T> Get()
		{
			if (_bDisposing || _bDisposed) return null;
			_Sync.WaitOne();
			try
			{
				if (m_FreeItems.Count <= 0 && m_bIntelligentMgr && Size < UpperBound)
				{
					int nAdd = Math.Min(Math.Max(1, (int)(Size * IncSacale)), UpperBound - Size);
					for (int i = 0; i < nAdd; i++)
					{
						DataQueueItem<T> item = new DataQueueItem<T>(this);
						if (!AllocateItemData(item)) break;
						item._bFree = true;
						_BackupList.Add(item);
						m_FreeItems.Enqueue(item);
					}
				}
				if (m_FreeItems.Count <= 0) return null;
				DataQueueItem<T> ret = m_FreeItems.Dequeue();
				ret._bFree = false;
				return ret;
			}
			finally
			{
				_Sync.Release();
			}
		}

		internal void PutBack(DataQueueItem<T> item)
		{
			if (_bDisposing || _bDisposed) return;
			_Sync.WaitOne();
			try
			{
				if (!item._bFree)
				{
					item._bFree = true;
					m_FreeItems.Enqueue(item);
				}
			}
			finally
			{
				_Sync.Release();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the data of every item made, once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_bDisposing || _bDisposed) return;
			_bDisposing = true;
			_Sync.WaitOne();
			try
			{
				for (int i = 0; i < _BackupList.Count; i++)
				{
					IDisposable d = _BackupList[i].Data as IDisposable;
					if (d != null) d.Dispose();
				}
				_BackupList.Clear();
				m_FreeItems.Clear();
			}
			finally
			{
				_Sync.Release();
			}
			_bDisposed = true;
			_bDisposing = false;
		}
	}
}
