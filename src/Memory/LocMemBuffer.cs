using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CALDAZA.VCF35.Memory
{
	/// <summary>
	/// An image of Width x Height units of Bits bits in unmanaged memory, with packed rows.
	/// </summary>
	public class LocMemBuffer : IDisposable
	{
		private IntPtr m_pBuffer = IntPtr.Zero;
		private bool m_bDisposed = false;

		public uint Width { get; private set; }
		public uint Height { get; private set; }
		public uint Bits { get; private set; }
		public IntPtr Buffer { get { return m_pBuffer; } }
		private uint Stride { get { return Width * Bits / 8; } }

		public LocMemBuffer(uint w, uint h, uint bits)
		{
			Width = w;
			Height = h;
			Bits = bits;
			m_pBuffer = AllocMem((int)(Stride * h));
		}

		protected virtual IntPtr AllocMem(int nBytes)
		{
			return Marshal.AllocHGlobal(nBytes);
		}

		protected virtual void FreeMem(IntPtr p)
		{
			Marshal.FreeHGlobal(p);
		}

		/// <summary>
		/// Copies an image whose rows are aline bytes apart (0: packed) into this buffer; false when
		/// src is zero or the image does not fit.
		/// </summary>
		public bool Copy(IntPtr src, uint w, uint h, uint aline, uint bits)
		{
			if (src == IntPtr.Zero || m_pBuffer == IntPtr.Zero) return false;
			if (w > Width || h > Height || bits != Bits) return false;
			int nRowBytes = (int)(w * bits / 8);
			int nSrcLine = aline == 0 ? nRowBytes : (int)aline;
			if (nSrcLine < nRowBytes) return false;
			byte[] row = new byte[nRowBytes];
			for (int y = 0; y < h; y++)
			{
				Marshal.Copy(IntPtr.Add(src, y * nSrcLine), row, 0, nRowBytes);
				Marshal.Copy(row, 0, IntPtr.Add(m_pBuffer, y * (int)Stride), nRowBytes);
			}
			return true;
		}

		/// <summary>
		/// Writes width, height, bits and the image bytes to the file.
		/// </summary>
		public bool SaveBinData(string path)
		{
			if (m_pBuffer == IntPtr.Zero || string.IsNullOrEmpty(path)) return false;
			byte[] data = new byte[Stride * Height];
			Marshal.Copy(m_pBuffer, data, 0, data.Length);
			using (BinaryWriter wr = new BinaryWriter(File.Open(path, FileMode.Create, FileAccess.Write)))
			{
				wr.Write(Width);
				wr.Write(Height);
				wr.Write(Bits);
				wr.Write(data);
			}
			return true;
		}

		/// <summary>
		/// Reads a file written by SaveBinData into this buffer; false when it is missing or holds an
		/// image of another size.
		/// </summary>
		public bool LoadBinData(string path)
		{
			if (m_pBuffer == IntPtr.Zero || !File.Exists(path)) return false;
			using (BinaryReader rd = new BinaryReader(File.OpenRead(path)))
			{
				if (rd.BaseStream.Length != 12 + Stride * Height) return false;
				if (rd.ReadUInt32() != Width || rd.ReadUInt32() != Height || rd.ReadUInt32() != Bits) return false;
				byte[] data = rd.ReadBytes((int)(Stride * Height));
				Marshal.Copy(data, 0, m_pBuffer, data.Length);
			}
			return true;
		}

		public void Dispose()
		{
			if (m_bDisposed) return;
			m_bDisposed = true;
			IntPtr p = m_pBuffer;
			m_pBuffer = IntPtr.Zero;
			if (p != IntPtr.Zero) FreeMem(p);
		}
	}
}
