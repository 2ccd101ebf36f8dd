using System;
using System.Collections.Generic;
using System.Threading;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;

namespace CALDAZA.VCF35.Sequence
{
	/// <summary>
	/// One image of a batch: its buffer (with the pool item it came from, if any), the file it was
	/// written to, and its context with the handler that frees it.
	/// </summary>
	public class MTProcessedImgBuffer
	{
		internal SeqBasicDataItemResourceHandler _fpHandleContxt;

		public int Index { get; private set; }
		public SeqBasicDataItem Context { get; private set; }
		public LocMemBuffer Buffer { get; set; }
		public DataQueueItem<LocMemBuffer> BufferOwner { get; set; }
		public string FilePath { get; set; }

		public MTProcessedImgBuffer()
		{
			Index = -1;
		}

		public MTProcessedImgBuffer(int index, SeqBasicDataItem ctx, SeqBasicDataItemResourceHandler fp,
			LocMemBuffer buffer, DataQueueItem<LocMemBuffer> owner)
		{
			Index = index;
			Context = ctx;
			_fpHandleContxt = fp;
			Buffer = buffer;
			BufferOwner = owner;
		}

		internal void Release()
		{
			if (_fpHandleContxt != null) _fpHandleContxt(Context);
			_fpHandleContxt = null;
			Context = null;
			if (BufferOwner != null) BufferOwner.Back2Owner();
			else if (Buffer != null) Buffer.Dispose();
			BufferOwner = null;
			Buffer = null;
		}
	}

	/// <summary>
	/// The step codes one sequence gave on a batch (see SeqStepsCallInfo.ExecSequenceEx).
	/// </summary>
	public class MTSeqResultBuffer
	{
		public int SeqIndex { get; private set; }
		public string SeqName { get; private set; }
		public string[] Steps { get; private set; }
		public byte[] Results { get; private set; }

		internal MTSeqResultBuffer(int seqIndex, string seqName, string[] steps, byte[] results)
		{
			SeqIndex = seqIndex;
			SeqName = seqName;
			Steps = steps;
			Results = results;
		}
	}

	/// <summary>
	/// A batch of images on its way through preprocessing and inspection. Dispose runs once.
	/// </summary>
	public class MTProcessedImages : IDisposable
	{
		private SeqBasicDataItem m_Context;
		private SeqBasicDataItemResourceHandler m_fpHandleContxt;
		private bool m_bDisposed = false;
		private object m_hSync = new object();

		public MTProcessedImgBuffer[] Images { get; private set; }
		public string[] InspectionSequences { get; set; }
		public int CurrentExecSeqCount { get; set; }
		/// <summary>
		/// The preprocessing sequences' step codes, in the order they ran.
		/// </summary>
		public List<MTSeqResultBuffer> ResultBuffers { get; private set; }

		public MTProcessedImages(SeqBasicDataItem ctx, SeqBasicDataItemResourceHandler fp, int nImages)
		{
			m_Context = ctx;
			m_fpHandleContxt = fp;
			Images = new MTProcessedImgBuffer[nImages < 0 ? 0 : nImages];
			ResultBuffers = new List<MTSeqResultBuffer>();
		}

		public void ResetImage(int i, MTProcessedImgBuffer buf)
		{
			Images[i] = buf;
		}

		public void AddResultBuffer(int seqIndex, string seqName, string[] steps, byte[] results)
		{
			ResultBuffers.Add(new MTSeqResultBuffer(seqIndex, seqName, steps, results));
		}

		/// <summary>
		/// Frees each image's context and buffer, then the batch's context; later calls do nothing.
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
			for (int i = 0; i < Images.Length; i++)
			{
				if (Images[i] != null) Images[i].Release();
			}
			if (m_fpHandleContxt != null) m_fpHandleContxt(m_Context);
			m_fpHandleContxt = null;
			m_Context = null;
		}
	}
}
