namespace CALDAZA.VCF35.Async
{
	/// <summary>
	/// One item of a DataQueuePool; it goes back to its pool through Back2Owner.
	/// </summary>
	public class DataQueueItem<T> where T : class
	{
		private DataQueuePool<T> m_Owner;
		internal bool _bFree;

		public T Data { get; set; }
		public DataQueuePool<T> Owner { get { return m_Owner; } }

		internal DataQueueItem(DataQueuePool<T> owner)
		{
			m_Owner = owner;
		}

		/// <summary>
		/// Returns the item to its pool's free items; an item already free is left as it is.
		/// </summary>
		public void Back2Owner()
		{
			if (m_Owner != null) m_Owner.PutBack(this);
		}
	}
}
