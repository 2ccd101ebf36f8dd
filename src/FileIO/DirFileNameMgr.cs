using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CALDAZA.VCF35.FileIO
{
	/// <summary>
	/// Names new files in folders under a root path, each folder with its own extension. An empty
	/// root means the working folder.
	/// </summary>
	public class DirFileNameMgr
	{
		private string m_strRoot;
		private bool m_bCreateFolder;
		private List<string> m_listFolders = new List<string>();
		private List<string> m_listExtNames = new List<string>();
		private uint m_nSerial = 0;
		private object m_hSync = new object();

		/// <summary>
		/// With bCreateFolder, folders are made when missing.
		/// </summary>
		public DirFileNameMgr(string rootPath, bool bCreateFolder)
		{
			m_strRoot = rootPath ?? "";
			m_bCreateFolder = bCreateFolder;
		}

		/// <summary>
		/// Adds a folder; false when it is known already or the name is empty.
		/// </summary>
		public bool Add(string folderName)
		{
			if (string.IsNullOrEmpty(folderName)) return false;
			Monitor.Enter(m_hSync);
			try
			{
				if (m_listFolders.Contains(folderName)) return false;
				m_listFolders.Add(folderName);
				m_listExtNames.Add(null);
				return true;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// Sets the extension that the folder's new file names get.
		/// </summary>
		public bool AddAppendExtName(string folderName, string ext)
		{
			int index = QueryIndex(folderName);
			if (index < 0) return false;
			m_listExtNames[index] = ext;
			return true;
		}

		public int QueryIndex(string folderName)
		{
			Monitor.Enter(m_hSync);
			try
			{
				return m_listFolders.IndexOf(folderName);
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// A new file path under the folder of that index, or null for an unknown index.
		/// </summary>
		public string GetNewFileName(int index)
		{
			Monitor.Enter(m_hSync);
			try
			{
				if (index < 0 || index >= m_listFolders.Count) return null;
				string folder = Path.Combine(m_strRoot, m_listFolders[index]);
				if (m_bCreateFolder && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
				string ext = string.IsNullOrEmpty(m_listExtNames[index]) ? "" : "." + m_listExtNames[index];
				string path;
				do
				{
					path = Path.Combine(folder, string.Format("{0:yyyyMMdd_HHmmssfff}_{1:D6}{2}", DateTime.Now, m_nSerial++, ext));
				} while (File.Exists(path));
				return path;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}

		/// <summary>
		/// The folder's full path, or null for an unknown folder.
		/// </summary>
		public string[] GetFullPath(string folderName)
		{
			if (QueryIndex(folderName) < 0) return null;
			return new string[] { Path.GetFullPath(Path.Combine(m_strRoot, folderName)) };
		}

		/// <summary>
		/// Moves the root; with bCreateFolder it is made when missing, and false when that fails.
		/// </summary>
		public bool ConfRootPath(string path, bool bCreateFolder)
		{
			path = path ?? "";
			try
			{
				if (bCreateFolder && path.Length > 0) Directory.CreateDirectory(path);
			}
			catch (Exception)
			{
				return false;
			}
			Monitor.Enter(m_hSync);
			try
			{
				m_strRoot = path;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
			return true;
		}

		/// <summary>
		/// Starts the numbering of new file names over.
		/// </summary>
		public void Reset()
		{
			Monitor.Enter(m_hSync);
			try
			{
				m_nSerial = 0;
			}
			finally
			{
				Monitor.Exit(m_hSync);
			}
		}
	}
}
