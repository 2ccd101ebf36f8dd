/*
 * Runs a two-stage image pipeline. Camera buffers go into a multithreaded preprocessing stage, and
 * its completion handler passes finished buffers to a multithreaded inspection stage that draws
 * working memory from its own buffer pool. Both stages, that pool and a camera-image file-name
 * manager are built from one settings store, filled either from constructor arguments or from an
 * XML configuration file, and ResetFromConfigFile tears them all down and rebuilds them. Most
 * public members are guards that check the disposal flags and that the target stage exists, then
 * forward to it. An optional background thread waits for both stages to go idle and reports to
 * named callbacks registered through RegAsyncDoneCall. Static helpers read and write flat XML
 * values under one root element and pass files to SecureFile.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.FileIO;
using CALDAZA.VCF35.Camera;
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
	public class AsyncDataFlowScenario1 : IDisposable
	{
		/// <summary>
		/// Set only while Dispose runs, and read without a lock by the guard at the top of most
		/// members, so calls made during teardown return early instead of touching stages being
		/// released.
		/// </summary>
		private bool m_bDisposing = false;
		private bool m_bDisposed = false;
		//
		private object m_hSyncDispose = new object();
		//
		private MTConcurrBuffProcess m_ImagePreprocess = null;
		/// <summary>
		/// Consumer stage: its InspectImages method is handed to the preprocessing stage as the
		/// done handler, so it must exist before m_ImagePreprocess is built.
		/// </summary>
		private MTInspections m_Inspections = null;
		/// <summary>
		/// Buffer pool owned here and lent to m_Inspections; it is released after both stages in
		/// FreeResource because the inspection stage uses it.
		/// </summary>
		private LocMemBufferPool m_InspUsedMemPool = null;
		//
		private ResourceTmpStore m_ConfFromFile = new ResourceTmpStore();
		//
		public int PreprocessingThreads { get { return m_ConfFromFile.nPreprocThreads; } set { m_ConfFromFile.nPreprocThreads = value; } }
		/// <summary>
		/// These setters only change the stored settings. The live pools are built only in the
		/// constructors and in ResetFromConfigFile, so changing a value here does not resize
		/// anything already running; WriteParam persists the new values.
		/// </summary>
		public int PreprocessingMemPoolMin { get { return m_ConfFromFile.nPreprocMemPoolMin; } set { m_ConfFromFile.nPreprocMemPoolMin = value; } }
		public int PreprocessingMemPoolMax { get { return m_ConfFromFile.nPreprocMemPoolMax; } set { m_ConfFromFile.nPreprocMemPoolMax = value; } }
		public double PreprocessingMemPoolInc { get { return m_ConfFromFile.dfPreprocMemPoolInc; } set { m_ConfFromFile.dfPreprocMemPoolInc = value; } }
		//
		public int ImageWidth { get { return m_ConfFromFile.imgw; } set { m_ConfFromFile.imgw = value; } }
		public int ImageHeight { get { return m_ConfFromFile.imgh; } set { m_ConfFromFile.imgh = value; } }
		public int ImageFormat { get { return m_ConfFromFile.imgf; } set { m_ConfFromFile.imgf = value; } }
		//
		public int InspectionThreads { get { return m_ConfFromFile.nInspThreads; } set { m_ConfFromFile.nInspThreads = value; } }
		public int InspectionMemPoolMin { get { return m_ConfFromFile.nInspMemPoolMin; } set { m_ConfFromFile.nInspMemPoolMin = value; } }
		public int InspectionMemPoolMax { get { return m_ConfFromFile.nInspMemPoolMax; } set { m_ConfFromFile.nInspMemPoolMax = value; } }
		public double InspectionMemPoolInc { get { return m_ConfFromFile.dfInspMemPoolInc; } set { m_ConfFromFile.dfInspMemPoolInc = value; } }
		//
		public string DefaultFolderPath
		{
			get { return m_ConfFromFile.strDefFolderPath; }
			// An empty or null value is stored as null. This changes only the stored setting,
			// while ChangeFileFolderRoot is what moves the active file-name manager to a new root.
			set { m_ConfFromFile.strDefFolderPath = string.IsNullOrEmpty(value) ? null : (string)value.Clone(); }
		}

		/// <summary>
		/// Builds everything directly from arguments without reading a file, so m_strConfFilePath
		/// stays null and WriteParam and ReadParam have no file path to work with.
		/// </summary>
		public AsyncDataFlowScenario1(int nPreprocThreads, int nPreprocMemPoolMin, int nPreprocMemPoolMax, double dfPreprocMemPoolInc,
		int imgw, int imgh, int imgf, int nInspThreads, int nInspMemPoolMin, int nInspMemPoolMax, double dfInspMemPoolInc,
		string strDefFolderPath, LogNormalHandler normLog, LogWarningHandler warnLog, LogErrorHandler errLog)
		{
			m_ConfFromFile.nPreprocThreads = nPreprocThreads;
			m_ConfFromFile.nPreprocMemPoolMin = nPreprocMemPoolMin;
			m_ConfFromFile.nPreprocMemPoolMax = nPreprocMemPoolMax;
			m_ConfFromFile.dfPreprocMemPoolInc = dfPreprocMemPoolInc;
			m_ConfFromFile.imgw = imgw;
			m_ConfFromFile.imgh = imgh;
			m_ConfFromFile.imgf = imgf;
			m_ConfFromFile.nInspThreads = nInspThreads;
			m_ConfFromFile.nInspMemPoolMin = nInspMemPoolMin;
			m_ConfFromFile.nInspMemPoolMax = nInspMemPoolMax;
			m_ConfFromFile.dfInspMemPoolInc = dfInspMemPoolInc;
			// The stored copy is normalized to null, but the DirFileNameMgr below receives the raw
			// argument.
			m_ConfFromFile.strDefFolderPath = string.IsNullOrEmpty(strDefFolderPath) ? null : (string)strDefFolderPath.Clone();
			//inspections used mem pool setting:
			m_InspUsedMemPool = new LocMemBufferPool(imgw, imgh, imgf, nInspMemPoolMin, true);
			// The pool starts with nInspMemPoolMin buffers of imgw by imgh in format imgf and may
			// grow by the IncSacale factor up to UpperBound.
			m_InspUsedMemPool.UpperBound = nInspMemPoolMax;
			m_InspUsedMemPool.IncSacale = dfInspMemPoolInc;
			//
			m_Inspections = new MTInspections("AsyncDataFlowScenario1", m_InspUsedMemPool, nInspThreads, normLog, warnLog, errLog);
			// Built last because it needs the inspection stage's InspectImages delegate; that
			// delegate is the only link from preprocessing to inspection.
			m_ImagePreprocess = new MTConcurrBuffProcess("AsyncDataFlowScenario1", nPreprocThreads, nPreprocMemPoolMin, nPreprocMemPoolMax, dfPreprocMemPoolInc,
			imgw, imgh, imgf, new MTPreprocBuffersDoneHandler(m_Inspections.InspectImages), normLog, warnLog, errLog);
			//file path name manage class:
			m_FilePathMgr = new DirFileNameMgr(strDefFolderPath, true);
			// Registers the camera-image subfolder. The extension is added and the access index is
			// cached only when Add succeeds, so on failure m_nFilePathAccIndex stays -1 and
			// GetNewFilePath passes -1 to the manager.
			if (m_FilePathMgr.Add(m_strCamImgFolderName))
			{
				m_FilePathMgr.AddAppendExtName(m_strCamImgFolderName, m_strCamImgExtName);
				m_nFilePathAccIndex = m_FilePathMgr.QueryIndex(m_strCamImgFolderName);
			}
			//
			m_evtActivePolling = new ManualResetEvent(false);
		}

		/// <summary>
		/// Delegates all construction to ResetFromConfigFile with bUsingDefault true, so a missing
		/// or unreadable file still builds the pipeline from whatever the settings store already
		/// holds.
		/// </summary>
		public AsyncDataFlowScenario1(string paramFilePath, string defImgPath,
		LogNormalHandler normLog, LogWarningHandler warnLog, LogErrorHandler errLog)
		{
			// An empty defImgPath keeps the store's existing folder; otherwise the argument is
			// placed in the store before the file is read, and the read may replace it.
			m_ConfFromFile.strDefFolderPath = (string.IsNullOrEmpty(defImgPath) ? m_ConfFromFile.strDefFolderPath : defImgPath);
			ResetFromConfigFile(paramFilePath, true, normLog, warnLog, errLog);
		}
		
		/// <summary>
		/// Serializes FreeResource itself, because it can be reached from both Dispose and
		/// ResetFromConfigFile.
		/// </summary>
		private object m_hSyncFreeRes = new object();
		
		/// <summary>
		/// Teardown order matters. The event is set first so a polling thread blocked in WaitOne
		/// wakes and sees the disposing or reset flags. It is joined before the event is closed so it never
		/// waits on a closed handle. The pools and the memory pool are released last.
		/// </summary>
		private void FreeResource()
		{
			// Each released member is nulled after release, so a second call finds nothing left to
			// free and only takes and drops the lock.
			Monitor.Enter(m_hSyncFreeRes);
			try
			{
				if (null != m_evtActivePolling)
				{
					m_evtActivePolling.Set();
				}
				//
				if (null != m_PollingAllJobDoneT)
				{
					// Join returns only once PollingJobDone has left its loop, which depends on
					// the caller having set m_bDisposing or m_bReset before calling here.
					m_PollingAllJobDoneT.Join();
					m_PollingAllJobDoneT = null;
				}
				if (null != m_evtActivePolling)
				{
					m_evtActivePolling.Close();
					m_evtActivePolling = null;
				}
				//
				if (null != m_Inspections)
				{
					// The inspection stage is disposed before the preprocessing stage that feeds
					// it.
					m_Inspections.Dispose();
					m_Inspections = null;
				}
				if (null != m_ImagePreprocess)
				{
					m_ImagePreprocess.Dispose();
					m_ImagePreprocess = null;
				}
				//
				if (null != m_InspUsedMemPool)
				{
					m_InspUsedMemPool.Dispose();
					m_InspUsedMemPool = null;
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncFreeRes);
			}
		}

		/// <summary>
		/// The unlocked m_bDisposing check makes a call that arrives while Dispose is running
		/// return at once. m_bDisposed then turns later calls into a no-op that only takes the
		/// lock.
		/// </summary>
		public void Dispose()
		{
			if (m_bDisposing)
				return;
			Monitor.Enter(m_hSyncDispose);
			try
			{
				// Raised before FreeResource so the polling thread's loop condition fails once the
				// event wakes it, and so every guarded member returns early during release.
				m_bDisposing = true;
				if (!m_bDisposed)
				{
					FreeResource();
				}
				m_bDisposed = true;
				m_bDisposing = false;
			}
			finally
			{
				Monitor.Exit(m_hSyncDispose);
			}
		}

		/// <summary>
		/// Held only by TryEnter with a zero timeout, so two concurrent resets never queue; the
		/// second one fails immediately.
		/// </summary>
		private object m_hSyncReset = new object();
		/// <summary>
		/// True only while ResetFromConfigFile is tearing down. It makes the polling loop exit and
		/// makes a reset that overlaps it return true at once.
		/// </summary>
		private bool m_bReset = false;
		//
		private string m_strConfFilePath = null;
		public bool ResetFromConfigFile(string filePath, bool bUsingDefault,
		LogNormalHandler normLog, LogWarningHandler warnLog, LogErrorHandler errLog)
		{
			bool bRst = false;
			// The path is recorded before the existence check, so even a call that returns false
			// here retargets later WriteParam and ReadParam calls.
			m_strConfFilePath = string.IsNullOrEmpty(filePath) ? null : (string)filePath.Clone();
			if (!File.Exists(filePath) && !bUsingDefault)
			{
				return bRst;
			}
			if (m_bReset)
				return true;
			// A zero timeout means a caller that races another reset gets false back instead of
			// waiting.
			if (!Monitor.TryEnter(m_hSyncReset, 0))
				return bRst;
			try
			{
				bool bLoadCfg = false;
				// With bUsingDefault true, a failed read still leads to a rebuild that uses
				// whatever values the store held before the call.
				if (!m_ConfFromFile.Read(filePath))
				{
					bLoadCfg = (bUsingDefault ? true : false);
				}
				else
				{
					bLoadCfg = true;
				}
				//info loaded from xml and success
				if (bLoadCfg)
				{
					//release current resources; m_bReset lets the polling thread end
					m_bReset = true;
					// Setting m_bReset first is what ends the polling loop once FreeResource
					// signals the event; otherwise the woken thread would keep cycling and the
					// Join inside FreeResource would not return. The thread reference is cleared,
					// so EnablePollAllJobDone must be called again after a reset.
					FreeResource();
					m_bReset = false;
					//
					//inspections used mem pool setting:
					m_InspUsedMemPool = new LocMemBufferPool(m_ConfFromFile.imgw, m_ConfFromFile.imgh, m_ConfFromFile.imgf, m_ConfFromFile.nInspMemPoolMin, true);
					m_InspUsedMemPool.UpperBound = m_ConfFromFile.nInspMemPoolMax;
					m_InspUsedMemPool.IncSacale = m_ConfFromFile.dfInspMemPoolInc;
					//
					m_Inspections = new MTInspections("AsyncDataFlowScenario1", m_InspUsedMemPool, m_ConfFromFile.nInspThreads, normLog, warnLog, errLog);
					// Same build order as the first constructor: pool, then inspection stage, then
					// the preprocessing stage that takes the inspection stage's handler.
					m_ImagePreprocess = new MTConcurrBuffProcess("AsyncDataFlowScenario1", m_ConfFromFile.nPreprocThreads, m_ConfFromFile.nPreprocMemPoolMin, m_ConfFromFile.nPreprocMemPoolMax, m_ConfFromFile.dfPreprocMemPoolInc,
					m_ConfFromFile.imgw, m_ConfFromFile.imgh, m_ConfFromFile.imgf, new MTPreprocBuffersDoneHandler(m_Inspections.InspectImages), normLog, warnLog, errLog);
					//file path name manage class:
					m_FilePathMgr = new DirFileNameMgr(m_ConfFromFile.strDefFolderPath, true);
					if (m_FilePathMgr.Add(m_strCamImgFolderName))
					{
						m_FilePathMgr.AddAppendExtName(m_strCamImgFolderName, m_strCamImgExtName);
						m_nFilePathAccIndex = m_FilePathMgr.QueryIndex(m_strCamImgFolderName);
					}
					//
					m_evtActivePolling = new ManualResetEvent(false);
					//
					bRst = true;
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncReset);
			}
			return bRst;
		}

		//group votes to preprocessing
		public void PreprocessHandleCamImageAsync(int index, ECamImgStatus imgMode, IntPtr pBuff, int w, int h, int f, int aline)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null == m_ImagePreprocess)
				return;
			m_ImagePreprocess.HandleCamImageAsync(index, imgMode, pBuff, w, h, f, aline);
		}
		public void PreprocessHandleCamImageSync(int index, int status, IntPtr pBuffer, int w, int h, int f, int line)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null == m_ImagePreprocess)
				return;
			m_ImagePreprocess.HandleCamImageSync(index, status, pBuffer, w, h, f, line);
		}
		public void PreprocessHandleCamImageHw(int index, int status, IntPtr pBuffer, int w, int h, int f, int line)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null == m_ImagePreprocess)
				return;
			m_ImagePreprocess.HandleCamImageHw(index, status, pBuffer, w, h, f, line);
		}
		/// <summary>
		/// A new preprocessing sequence is refused while any preprocessing job is still pending,
		/// and this returns false in that case.
		/// </summary>
		public bool PreprocessNewSeq(SeqStepsCallInfo seq, string name)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			//not allow to add preprocess seq. before all jobs finished!
			if (!m_ImagePreprocess.AllJobsDone())
				return false;
			return m_ImagePreprocess.NewSeq(seq, name);
		}
		public bool PreprocessRemoveSeq(string name)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			// Returns true whenever the guards pass; whether a sequence of that name existed is
			// not reported.
			m_ImagePreprocess.RmvSeq(name);
			return true;
		}

		public bool PreprocessCreateImageSession(SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, int nNumberGrab,
		string strDoneExecSeq, bool bWriteFile, bool bWriteFree, string inspSeqNm, ref uint nRetID)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			// GetNewFilePath is passed as the file-name callback, so images the session writes go
			// under the CamImg folder with the dat extension. The new session id comes back
			// through nRetID.
			return m_ImagePreprocess.GetRegist(dat, fpHandleDat, nNumberGrab, strDoneExecSeq, bWriteFile, bWriteFree,
			new MTPreprocDoneGetFileNameHandler(GetNewFilePath), inspSeqNm, ref nRetID);
		}
		public bool PreprocessCreateImageSession(SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, int nNumberGrab,
		bool bWriteFile, bool bWriteFree, string[] strPreprocSeqs, string[] strInspSeqs, ref uint nRetID)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.GetRegist(dat, fpHandleDat, nNumberGrab, bWriteFile, bWriteFree,
				new MTPreprocDoneGetFileNameHandler(GetNewFilePath), strPreprocSeqs, strInspSeqs, ref nRetID);
		}
		public bool PreprocessActiveSession(uint id, bool bEnable)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.ActiveSection(id, bEnable);
		}
		public bool PreprocessSetImageInfo(int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.SetCurrInfo(nArrIdx, dat, fpHandleDat);
		}
		public bool PreprocessSetCurrImageIndex(int nWhichIdx)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.ConfigCurrentGrab(nWhichIdx);
		}
		public bool PreprocessAddImage(uint id, int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat,
		IntPtr pBuff, int w, int h, int f, int aline)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.AddImage(id, nArrIdx, dat, fpHandleDat, pBuff, w, h, f, aline);
		}
		public bool PreprocessAddImage(uint id, int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat,
		DataQueueItem<LocMemBuffer> buff, bool bHandleBuff)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			return m_ImagePreprocess.AddImage(id, nArrIdx, dat, fpHandleDat, buff, bHandleBuff);
		}
		public bool PreprocessAddImageDone(uint id)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			// Like PreprocessDeleteSession, this returns true once the call is forwarded, without
			// checking whether the id was known.
			m_ImagePreprocess.AddDone(id);
			return true;
		}
		public bool PreprocessDeleteSession(uint id)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_ImagePreprocess)
				return false;
			m_ImagePreprocess.RmvRegist(id);
			return true;
		}

		//group votes to inspections
		public bool InspectionCreateSequencePool(string name)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_Inspections)
				return false;
			//not allow to create seq. pool during inspections handle images.
			if (!m_Inspections.AllJobsDone())
				return false;
			// Succeeds only when the stage returns a pool, and only when no inspection job is
			// running.
			SequencePool pool = m_Inspections.CreateSequence(name);
			if (null != pool)
			{
				return true;
			}
			return false;
		}
		public List<SequencePool> GetInspectionPoolList()
		{
			if (m_bDisposing || m_bDisposed)
				return null;
			if (null == m_Inspections)
				return null;
			return m_Inspections.Pools;
		}
		public SequencePool InspectionGetPool(string name)
		{
			if (m_bDisposing || m_bDisposed)
				return null;
			if (null == m_Inspections)
				return null;
			// Returns null both when no pool has that name and when inspection jobs are still
			// running, so callers cannot tell these cases apart.
			if (!m_Inspections.AllJobsDone())
				return null;
			return m_Inspections.GetSequence(name);
		}
		public bool InspectionRemovePool(string name)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_Inspections)
				return false;
			//not allow to create seq. pool during inspections handle images.
			if (!m_Inspections.AllJobsDone())
				return false;
			m_Inspections.DeleteSequence(name);
			return true;
		}
		public bool InspectionTeachPool(string name, SeqStepsCallInfo seq)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			if (null == m_Inspections)
				return false;
			//not allow to create seq. pool during inspections handle images.
			if (!m_Inspections.AllJobsDone())
				return false;
			return m_Inspections.TeachSequence(name, seq);
		}

		private DirFileNameMgr m_FilePathMgr = null;
		private string m_strCamImgFolderName = "CamImg";
		private string m_strCamImgExtName = "dat";
		/// <summary>
		/// -1 until the constructor or a reset registers the CamImg folder and caches its index
		/// here.
		/// </summary>
		private int m_nFilePathAccIndex = -1;
		public string[] GetCurrFolderPath()
		{
			if (m_bDisposing || m_bDisposed)
				return null;
			return m_FilePathMgr.GetFullPath(m_strCamImgFolderName);
		}
		public bool ChangeFileFolderRoot(string folderPath)
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			// The stored root and the config file change only when the manager accepts the new
			// root. An empty path is stored as "", which differs from the setter of
			// DefaultFolderPath, where empty becomes null.
			bool bRst = m_FilePathMgr.ConfRootPath(folderPath, true);
			if (bRst)
			{
				m_ConfFromFile.strDefFolderPath = string.IsNullOrEmpty(folderPath) ? "" : (string)folderPath.Clone();
				if (!string.IsNullOrEmpty(m_strConfFilePath))
				{
					m_ConfFromFile.Write(m_strConfFilePath);
				}
			}
			return bRst;
		}
		/// <summary>
		/// Called back from the preprocessing stage each time it needs a file name, so it runs on
		/// that stage's threads rather than the caller's.
		/// </summary>
		private string GetNewFilePath()
		{
			if (m_bDisposing || m_bDisposed)
				return null;
			return m_FilePathMgr.GetNewFileName(m_nFilePathAccIndex);
		}


		private Thread m_PollingAllJobDoneT = null;
		/// <summary>
		/// Manual-reset event that starts a polling round. It must be reset by hand in state 0, or
		/// WaitOne would keep returning at once and start rounds back to back.
		/// </summary>
		private ManualResetEvent m_evtActivePolling = null;
		//syncro. stop to polling job done or wait job done
		private object m_hSyncPoll = new object();
		/// <summary>
		/// True while the polling thread is in state 0, idle or waiting; DisablePollJobDone uses it
		/// to ignore stop requests when no round is running.
		/// </summary>
		private bool m_bPollJobDoneSuspend = true;
		private bool m_bStopPollingJobDone = false;
		/// <summary>
		/// Polling thread state machine. State 0 waits for the activation event, and the 5000 ms
		/// timeout lets the loop recheck the dispose and reset flags. State 1 polls every 100 ms until all
		/// jobs are done or a stop is requested, then reports through AsyncDoneCall and returns to
		/// state 0.
		/// </summary>
		private void PollingJobDone()
		{
			// Starts in state 0, so nothing is polled until EnablePollAllJobDone signals the
			// event.
			int nSts = 0;
			while (!m_bDisposing && !m_bDisposed && !m_bReset)
			{
				switch (nSts)
				{
				case 1:
					//checking the loop of all jobs done signal and check the break signal
					if (AllJobDone())
					{
						AsyncDoneCall(true, null);
						nSts = 0; //back to waiting event to start next loop
					}
					else
					{
						Monitor.Enter(m_hSyncPoll);
						try
						{
							// The stop flag is tested only after the jobs are found not done, so
							// if the jobs finish at the same moment a stop is requested, the round
							// reports success instead.
							if (m_bStopPollingJobDone)
							{
								nSts = 0; //back to waiting event to start next loop
								m_bStopPollingJobDone = false;
								AsyncDoneCall(false, "break by user!");
							}
						}
						finally
						{
							Monitor.Exit(m_hSyncPoll);
						}
						// With a 100 ms sleep, completion or a stop is noticed at most about 100
						// ms after it happens, plus the time of the AllJobDone check.
						Thread.Sleep(100);
					}
					break;
				case 0:
				default:
					Monitor.Enter(m_hSyncPoll);
					try
					{
						if (!m_bPollJobDoneSuspend)
							m_bPollJobDoneSuspend = true;
					}
					finally
					{
						Monitor.Exit(m_hSyncPoll);
					}
					//waiting event to start next loop
					if (m_evtActivePolling.WaitOne(5000, true))
					{
						m_evtActivePolling.Reset();
						// During Dispose the wakeup leaves the state at 0, so the loop condition
						// ends the thread. During a reset the state becomes 1, but the loop exits
						// before state 1 runs because m_bReset is still true.
						if (!m_bDisposing && !m_bDisposed)
						{
							nSts = 1; //start to check the loop of all jobs done signal
							Monitor.Enter(m_hSyncPoll);
							try
							{
								m_bPollJobDoneSuspend = false;
							}
							finally
							{
								Monitor.Exit(m_hSyncPoll);
							}
						}
					}
					break;
				}
			}
		}

		public bool AllJobDone()
		{
			// Reports true once disposal has started, which also ends the wait loop in ResetJobs.
			if (m_bDisposing || m_bDisposed)
				return true;
			return m_ImagePreprocess.AllJobsDone() && m_Inspections.AllJobsDone();
		}
		public bool EnablePollAllJobDone()
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			Monitor.Enter(m_hSyncPoll);
			try
			{
				// Clears any stop left over from an earlier DisablePollJobDone, so the new round
				// is not cancelled immediately.
				m_bStopPollingJobDone = false;
			}
			finally
			{
				Monitor.Exit(m_hSyncPoll);
			}
			//start the polling ted.
			if (null == m_PollingAllJobDoneT)
			{
				// The thread is created only when none exists, which means once per build of the
				// pipeline; a later call just signals the event.
				m_PollingAllJobDoneT = new Thread(new ThreadStart(PollingJobDone));
				m_PollingAllJobDoneT.Start();
			}
			if (null != m_evtActivePolling)
			{
				// If a round is already running, the event stays signaled, so after that round
				// reports, the state-0 wait returns at once and another round begins.
				m_evtActivePolling.Set();
			}
			return true;
		}
		public void DisablePollJobDone()
		{
			if (m_bDisposing || m_bDisposed)
				return;
			Monitor.Enter(m_hSyncPoll);
			try
			{
				// A stop is recorded only during an active round. A request made while the thread
				// is idle is dropped, so it cannot cancel a later round.
				if (!m_bPollJobDoneSuspend)
				{
					m_bStopPollingJobDone = true;
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncPoll);
			}
		}

		public bool GetCtrlPreprocessImgFlow()
		{
			if (m_bDisposing || m_bDisposed)
				return false;
			return (null != m_ImagePreprocess) && m_ImagePreprocess.HandleCamBuffer;
		}
		public void ControlPreprocessCamImageFlow(bool bEnable)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.HandleCamBuffer = bEnable;
			}
		}
		public void AddCtrlCamIndex(int index)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.AddAllowanceCamIndex(index);
			}
		}
		public void RmvCtrlCamIndex(int index)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.RmvAllowanceCamIndex(index);
			}
		}
		public void ResetCtrlCamIndex()
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.ResetAllowanceCamIndex();
			}
		}
		/// <summary>
		/// Order matters: camera intake is switched off and the allowed camera indices are cleared
		/// first, so no new work enters while sessions, queued jobs and file names are cleared.
		/// With bWait true, the call then checks AllJobDone every 50 ms until both stages are idle.
		/// </summary>
		public void ResetJobs(bool bWait)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.HandleCamBuffer = false;
				m_ImagePreprocess.ResetAllowanceCamIndex();
			}
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.ClearRegist();
				m_ImagePreprocess.ClearJobs();
			}
			if (null != m_Inspections)
				m_Inspections.ClearJobs();
			if (null != m_FilePathMgr)
				m_FilePathMgr.Reset();
			if (bWait)
			{
				while (true)
				{
					if (AllJobDone())
						break;
					Thread.Sleep(50);
				}
			}
		}

		public void LogCurrentInfo()
		{
			if (m_bDisposing || m_bDisposed)
				return;
			if (null != m_ImagePreprocess)
			{
				m_ImagePreprocess.LogInfo();
			}
			if (null != m_Inspections)
			{
				m_Inspections.LogInfo();
			}
		}

		public void WriteParam()
		{
			if (m_bDisposing || m_bDisposed)
				return;
			m_ConfFromFile.Write(m_strConfFilePath);
		}
		public void ReadParam()
		{
			if (m_bDisposing || m_bDisposed)
				return;
			m_ConfFromFile.Read(m_strConfFilePath);
		}


		private object m_hSyncDoneCalls = new object();
		private List<AsyncScenario1DoneCall> m_listExeDoneCalls = new List<AsyncScenario1DoneCall>();
		/// <summary>
		/// The name is the key. Registering an existing name replaces its handler and context in
		/// place and keeps its position in the list. An empty name or a null handler returns false.
		/// </summary>
		public bool RegAsyncDoneCall(string nm, SeqBasicDataItem contxt, MTJobAllDoneCallHandler fp)
		{
			if (m_bDisposing || m_bDisposed || (string.IsNullOrEmpty(nm)) || (null == fp))
				return false;
			Monitor.Enter(m_hSyncDoneCalls);
			try
			{
				AsyncScenario1DoneCall target = null;
				for (int i = 0; i < m_listExeDoneCalls.Count; i++)
				{
					if (null == m_listExeDoneCalls[i])
						continue;
					if (m_listExeDoneCalls[i]._strRegName == nm)
					{
						target = m_listExeDoneCalls[i];
						break;
					}
				}
				if (null != target)
				{
					target._fpDoneCall = fp;
					target._Context = contxt;
				}
				else
				{
					m_listExeDoneCalls.Add(new AsyncScenario1DoneCall(nm, contxt, fp));
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncDoneCalls);
			}
			return true;
		}
		public void UnregAsyncDoneCall(string nm)
		{
			if (m_bDisposing || m_bDisposed || (string.IsNullOrEmpty(nm)))
				return;
			Monitor.Enter(m_hSyncDoneCalls);
			try
			{
				for (int i = 0; i < m_listExeDoneCalls.Count; i++)
				{
					if (null == m_listExeDoneCalls[i])
						continue;
					if (m_listExeDoneCalls[i]._strRegName == nm)
					{
						// Reg never adds a second entry with the same name, so removing the first
						// match removes the only one.
						m_listExeDoneCalls.RemoveAt(i);
						break;
					}
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncDoneCalls);
			}
		}
		//all the other called that would call this handler after the mutex for it has been unlocked!
		private void AsyncDoneCall(bool bDone, string strMsg)
		{
			if (m_bDisposing || m_bDisposed)
				return;
			Monitor.Enter(m_hSyncDoneCalls);
			try
			{
				// Handlers run one by one in registration order on the polling thread while
				// m_hSyncDoneCalls is held, so a slow handler delays Reg and Unreg calls made from
				// other threads.
				for (int i = 0; i < m_listExeDoneCalls.Count; i++)
				{
					if (null == m_listExeDoneCalls[i])
						continue;
					if (null == m_listExeDoneCalls[i]._fpDoneCall)
						continue;
					m_listExeDoneCalls[i]._fpDoneCall(m_listExeDoneCalls[i]._Context, bDone, strMsg);
				}
			}
			finally
			{
				Monitor.Exit(m_hSyncDoneCalls);
			}
		}

		/// <summary>
		/// A missing path returns false without calling SecureFile; otherwise the result of
		/// SecureFile.Encrypt is returned.
		/// </summary>
		public static bool EncodeFile(string path)
		{
			if (!File.Exists(path))
				return false;
			return SecureFile.Encrypt(path);
		}
		public static bool DecodeFile(string path)
		{
			if (!File.Exists(path))
				return false;
			return SecureFile.Decrypt(path);
		}

		#region xml structure read/write implement
		/// <summary>
		/// Used both as the root element written by OpenXmlTxtWr and in the getters' XPath, so
		/// values written through these helpers can be read back by the getters.
		/// </summary>
		private static string _str1stEleName = "AsyncDataFlowScenario1";

		/// <summary>
		/// Builds an XPath such as //AsyncDataFlowScenario1/ImgW for name ImgW. It returns false
		/// and leaves val at def when there is no document, no node, or text that Convert.ToInt32
		/// rejects.
		/// </summary>
		public static bool GetVarInt32(XmlDocument doc, string name, ref int val, int def)
		{
			val = def;
			if (null == doc)
				return false;
			string str = string.Format("//{0}/{1}", _str1stEleName, name);
			XmlNode node = doc.SelectSingleNode(str);
			if (null == node)
				return false;
			bool bConvOk = true;
			try
			{
				val = Convert.ToInt32(node.InnerText);
			}
			catch
			{
				val = def;
				bConvOk = false;
			}
			return bConvOk;
		}
		public static bool GetVarString(XmlDocument doc, string name, ref string val, string def)
		{
			val = def;
			if (null == doc)
				return false;
			string str = string.Format("//{0}/{1}", _str1stEleName, name);
			XmlNode node = doc.SelectSingleNode(str);
			if (null == node)
				return false;
			// Returns true even for an empty element, and in that case val becomes null, not def.
			val = string.IsNullOrEmpty(node.InnerText) ? null : (string)node.InnerText.Clone();
			return true;
		}
		public static bool GetVarDouble(XmlDocument doc, string name, ref double val, double def)
		{
			val = def;
			if (null == doc)
				return false;
			string str = string.Format("//{0}/{1}", _str1stEleName, name);
			XmlNode node = doc.SelectSingleNode(str);
			if (null == node)
				return false;
			bool bConvOk = true;
			try
			{
				val = Convert.ToDouble(node.InnerText);
			}
			catch
			{
				val = def;
				bConvOk = false;
			}
			return bConvOk;
		}

		/// <summary>
		/// Writes the XML declaration and opens the root element. The caller writes values with
		/// SetVarString and must finish with EndXmlTxWr, which closes the root element.
		/// </summary>
		public static XmlTextWriter OpenXmlTxtWr(System.IO.FileStream fs)
		{
			if (null == fs)
				return null;
			XmlTextWriter tw = new XmlTextWriter(fs, System.Text.Encoding.UTF8);
			if (null == tw)
				return null;
			tw.Formatting = Formatting.Indented;
			tw.WriteStartDocument();
			tw.WriteStartElement(_str1stEleName);
			return tw;
		}
		public static bool SetVarString(XmlTextWriter tw, string name, string val)
		{
			if (null == tw)
				return false;
			tw.WriteElementString(name, val);
			return true;
		}
		public static void EndXmlTxWr(XmlTextWriter tw)
		{
			if (null == tw)
				return;
			// Closes the root element and then the document, flushes, and closes the writer, so
			// the writer cannot be used after this call.
			tw.WriteEndElement();
			tw.WriteEndDocument();
			tw.Flush();
			tw.Close();
		}
		#endregion
	}
}
