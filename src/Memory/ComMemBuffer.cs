using System;
using System.Runtime.InteropServices;

namespace CALDAZA.VCF35.Memory
{
	/// <summary>
	/// A LocMemBuffer whose memory comes from the COM task allocator.
	/// </summary>
	public class ComMemBuffer : LocMemBuffer
	{
		public ComMemBuffer(uint w, uint h, uint bits)
			: base(w, h, bits)
		{
		}

		protected override IntPtr AllocMem(int nBytes)
		{
			return Marshal.AllocCoTaskMem(nBytes);
		}

		protected override void FreeMem(IntPtr p)
		{
			Marshal.FreeCoTaskMem(p);
		}
	}
}
