/*
 * Holds the settings for the Preproc and Insp groups, the image values and a default folder, and
 * loads or saves them through an encrypted XML file. Fields start at their initializer values.
 * Read overwrites them from a file, and Write saves every field under a key named after it, so a
 * written file reads back into the same fields.
 */
using System;
using System.IO;
using System.Xml;

using CALDAZA.VCF35.FileIO;

namespace CALDAZA.VCF35.ResourceMgr
{
	internal class ResourceTmpStore
	{
		internal Int32 nPreprocThreads = 1;
		internal Int32 nPreprocMemPoolMin = 10;
		internal Int32 nPreprocMemPoolMax = 20;
		internal double dfPreprocMemPoolInc = 0.5;

		internal Int32 imgw = 2448;
		internal Int32 imgh = 2056;
		internal Int32 imgf = 8;

		internal Int32 nInspThreads = 1;
		internal Int32 nInspMemPoolMin = 10;
		internal Int32 nInspMemPoolMax = 20;
		internal double dfInspMemPoolInc = 0.5;

		internal string strDefFolderPath = @"d:\AsyncImgs";

		internal ResourceTmpStore()
		{
		}

		#region Methods
		/// <summary>
		/// Decrypts the file in place, parses it and encrypts it again; false means the path was
		/// empty, the file was missing or decryption failed, and in that case no field changes.
		/// </summary>
		internal bool Read(string filePath)
		{
			if (string.IsNullOrEmpty(filePath)) return false;
			if (!File.Exists(filePath)) return false;
			if (!SecureFile.Decrypt(filePath)) return false;

			XmlDocument doc = new XmlDocument();
			doc.Load(filePath);

			// Each field is passed by ref together with its own current value, in the same key
			// order that Write uses.
			AsyncDataFlowScenario1.GetVarInt32(doc, "nPreprocThreads",
				ref nPreprocThreads, nPreprocThreads);
			AsyncDataFlowScenario1.GetVarInt32(doc, "nPreprocMemPoolMin",
				ref nPreprocMemPoolMin, nPreprocMemPoolMin);
			AsyncDataFlowScenario1.GetVarInt32(doc, "nPreprocMemPoolMax",
				ref nPreprocMemPoolMax, nPreprocMemPoolMax);
			AsyncDataFlowScenario1.GetVarDouble(doc, "dfPreprocMemPoolInc",
				ref dfPreprocMemPoolInc, dfPreprocMemPoolInc);

			AsyncDataFlowScenario1.GetVarInt32(doc, "imgw", ref imgw, imgw);
			AsyncDataFlowScenario1.GetVarInt32(doc, "imgh", ref imgh, imgh);
			AsyncDataFlowScenario1.GetVarInt32(doc, "imgf", ref imgf, imgf);

			AsyncDataFlowScenario1.GetVarInt32(doc, "nInspThreads", ref nInspThreads, nInspThreads);
			AsyncDataFlowScenario1.GetVarInt32(doc, "nInspMemPoolMin",
				ref nInspMemPoolMin, nInspMemPoolMin);
			AsyncDataFlowScenario1.GetVarInt32(doc, "nInspMemPoolMax",
				ref nInspMemPoolMax, nInspMemPoolMax);
			AsyncDataFlowScenario1.GetVarDouble(doc, "dfInspMemPoolInc",
				ref dfInspMemPoolInc, dfInspMemPoolInc);

			AsyncDataFlowScenario1.GetVarString(doc, "strDefFolderPath",
				ref strDefFolderPath, strDefFolderPath);

			// The file is encrypted again before true is returned, leaving it in the state Read
			// found it.
			SecureFile.Encrypt(filePath);
			return true;
		}
		internal bool Write(string filePath)
		{
			if (string.IsNullOrEmpty(filePath)) return false;
			// FileMode.Create replaces any existing file, so each call writes every setting rather
			// than merging with old ones.
			using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write))
			{
				XmlTextWriter wr = AsyncDataFlowScenario1.OpenXmlTxtWr(fs);
				if (wr != null)
				{
					AsyncDataFlowScenario1.SetVarString(wr, "nPreprocThreads", nPreprocThreads.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "nPreprocMemPoolMin", nPreprocMemPoolMin.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "nPreprocMemPoolMax", nPreprocMemPoolMax.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "dfPreprocMemPoolInc", 
						dfPreprocMemPoolInc.ToString());

					AsyncDataFlowScenario1.SetVarString(wr, "imgw", imgw.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "imgh", imgh.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "imgf", imgf.ToString());
					
					AsyncDataFlowScenario1.SetVarString(wr, "nInspThreads", nInspThreads.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "nInspMemPoolMin", nInspMemPoolMin.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "nInspMemPoolMax", nInspMemPoolMax.ToString());
					AsyncDataFlowScenario1.SetVarString(wr, "dfInspMemPoolInc", dfInspMemPoolInc.ToString());

					// A null or empty path is written as an empty string.
					AsyncDataFlowScenario1.SetVarString(wr, "strDefFolderPath", 
						!string.IsNullOrEmpty(strDefFolderPath) ? strDefFolderPath : "");
					
					AsyncDataFlowScenario1.EndXmlTxWr(wr);
				}
			}
			// Encrypt runs after the using block has closed the stream, so the whole written file
			// has been flushed first.
			SecureFile.Encrypt(filePath);
			return true;
		}
		#endregion
	}
}
