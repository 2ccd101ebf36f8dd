/*
 * Owns two buffer pools built from the same w, h and f arguments and hands out their buffers as
 * raw pointers. Open must run before any buffer can be obtained, and Close disposes both pools.
 * Each obtain call returns a pointer, its sizes and a context object. That context has to go back
 * through the matching release call, which returns the item to its pool.
 */
using System;

using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;

namespace CALDAZA.VCF35.ResourceMgr
{
	public class BufferResourceCenter
	{
		private bool _bOpened = false;
		/// <summary>
		/// These two flags guard against re-entry: a call that finds one set returns at once, and
		/// Open then reports true.
		/// </summary>
		private bool _bOpening = false;
		private bool _bClosing = false;

		private LocMemBufferPool _LocMem;
		private ComMemBufferPool _ComMem;
		
		private LogNormalHandler _LogNormal = null;
		private LogWarningHandler _LogWarning = null;
		private LogErrorHandler _LogError = null;

		public LocMemBufferPool LocalMemPool
		{
			get { return _LocMem; }
		}
		public ComMemBufferPool ComMemPool
		{
			get { return _ComMem; }
		}

		public BufferResourceCenter(int nLocMemSz, int nLocMemMax, bool bLocMemIntelligent,
			int nComMemSz, int nComMemMax, bool bComMemIntelligent, int w, int h, int f)
		{ 
			_LocMem = new LocMemBufferPool(
				w, h, f, nLocMemSz,
				bLocMemIntelligent);
			_LocMem.UpperBound = nLocMemMax;
			
			_ComMem = new ComMemBufferPool(w, h, f, nComMemSz, 
				bComMemIntelligent);
			_ComMem.UpperBound = nComMemMax;
		}

		public bool Open()
		{
			if (_bOpening) return true;
			_bOpening = true;

			// An open center is left as it is.
			if (_bOpened) { _bOpening = false; return true; }

			// Opening only sets the flag, because the pools already exist from the constructor.
			_bOpened = true;

			_bOpening = false;

			return _bOpened;
		}
		public void Close()
		{
			if (_bClosing) return;
			_bClosing = true;
			
			// The pools are nulled after disposal, so a later Open sets the flag again but every
			// obtain call still returns IntPtr.Zero.
			if (_LocMem != null) { _LocMem.Dispose(); _LocMem = null; }
			if (_ComMem != null) { _ComMem.Dispose(); _ComMem = null; }

			_bOpened = false;

			_bClosing = false;
		}

		public IntPtr ObtainLocMem(ref UInt32 w, ref UInt32 h, ref UInt32 unitBitCount, ref object context) 
		{
			// The outputs are cleared first, so any failure leaves zero sizes, a null context and
			// IntPtr.Zero.
			w = h = unitBitCount = 0;
			context = null;

			if (_LocMem == null || _bClosing || !_bOpened) return IntPtr.Zero;

			DataQueueItem<LocMemBuffer> item = _LocMem.Get();
			if (item == null) 
			{
				return IntPtr.Zero;
			}

			LocMemBuffer buf = item.Data;
			w = buf.Width;
			h = buf.Height;
			unitBitCount = buf.Bits;
			// The queue item itself serves as the context, and passing it to ReleaseLocMem gives
			// the buffer back to the local pool.
			context = item;
			
			return buf.Buffer;
		}
		public void ReleaseLocMem(object context)
		{
			// While closing or not open the call does nothing, so the item is not returned.
			if (context == null || _bClosing || !_bOpened) return;
			DataQueueItem<LocMemBuffer> item = context as DataQueueItem<LocMemBuffer>;
			if (item == null)
			{
				// A context of any other type is disposed if it can be, and a warning is logged
				// when a handler is set.
				IDisposable d = context as IDisposable;
				if (d != null) d.Dispose();
				if (_LogWarning != null)
					_LogWarning(0,
						"[BufferResourceCenter::ReleaseLocMem] get invalid type and try to free from dispose function.");
				return;
			}

			item.Back2Owner();
		}

		public IntPtr ObtainComMem(ref UInt32 w, ref UInt32 h, ref UInt32 unitBitCount,
			ref object context)
		{
			w = h = unitBitCount = 0;
			context = null;

			if (_ComMem == null || _bClosing || !_bOpened) return IntPtr.Zero;

			DataQueueItem<ComMemBuffer> item = _ComMem.Get();
			if (item == null) return IntPtr.Zero;

			ComMemBuffer buf = item.Data;
			w = buf.Width;
			h = buf.Height;
			unitBitCount = buf.Bits;
			context = item;
			
			return buf.Buffer;
		}
		public void ReleaseComMem(object context)
		{
			if (context == null || _bClosing || !_bOpened) return;
			DataQueueItem<ComMemBuffer> item = context as DataQueueItem<ComMemBuffer>;
			if (item == null)
			{
				IDisposable d = context as IDisposable;
				if (d != null) d.Dispose();
				if (_LogWarning != null)
					_LogWarning(0,
						"[BufferResourceCenter::ReleaseComMem] get invalid type and try to free from dispose function.");
				return;
			}

			item.Back2Owner();
		}
	}
}
