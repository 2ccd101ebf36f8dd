#pragma warning disable IDE0017
#pragma warning disable IDE0018
using System;

using System.IO;

using System.Threading;
using System.Collections.Generic;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Sequence;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Camera;

namespace CALDAZA.VCF35.ResourceMgr
{
	public class MTConcurrBuffProcess : IDisposable, IMTPoolAllDone
	{
		#region construtor/destructor implementation
		public MTConcurrBuffProcess (string strGivenName, int nNumberThreads, int nMinBufCnt, int nMaxBufCnt, double dfBufInc, int w, int h, int f,
			MTPreprocBuffersDoneHandler fpDoneCall, LogNormalHandler normLog, LogWarningHandler warnLog, LogErrorHandler errLog)
		{
			// The name is copied so later changes by the caller cannot reach this object; an empty
			// name is stored as null and "MT" is used in the dispatcher name instead.
			m_strGivenName = string.IsNullOrEmpty (strGivenName) ? null : string.Copy (strGivenName);
			// default number threads is one
			nNumberThreads = nNumberThreads <= 0 ? 1 : nNumberThreads;
			// create resources
			m_listSP = new List<SequencePool> ();
			m_TP = new MTProcessingThreadDispatcher (nNumberThreads, 0, true,
				string.Format ("[MTConcurrBuffProcess::{0}]", string.IsNullOrEmpty (m_strGivenName) ? "MT" : m_strGivenName));
			// The buffer pool starts at the minimum count and grows by the given scale up to the
			// maximum count; when it is full, Get returns null, which MakeCopy retries.
			m_BP = new LocMemBufferPool (w, h, f, nMinBufCnt, true);
			// setup pool	
			m_BP.IncSacale = dfBufInc;
			m_BP.UpperBound = nMaxBufCnt;
			// save 
			m_fpPreprocDoneCall = fpDoneCall;
			m_fpLogNormal = normLog;
			m_fpLogWarning = warnLog;
			m_fpLogError = errLog;
        }
		/// <summary>
		/// Release order matters: the dispatcher is disposed first so no worker job runs while
		/// sessions, buffers and sequence pools are freed. A second call, or one made while another
		/// thread holds the lock, returns at once.
		/// </summary>
		public void Dispose ()
		{
			// avoid re-enter
			if (m_bDisposing) return;
			// lock
			if (!Monitor.TryEnter (m_hSyncDispose, 0)) return;
			try
			{
				// start to free all resources
				if (!m_bDisposed)
				{
					// set the disposing flag
					m_bDisposing = true;
					// clear all done handlers
					this.m_RepoDoneDelgMgr?.Reset (bCopy: false);
					this.m_RepoDoneDelgMgr = null;
					// free ordered resource 
					if (m_TP != null) { m_TP.Dispose (); m_TP = null; }
					// free session info
					Monitor.Enter (m_hSyncSessions);
					try
					{
						for (int i = 0; i < m_listSessions.Count; i++)
						{
							if (m_listSessions[i] != null)
							{
								// context handler
								if (m_listSessions[i]._fpHandleContxt != null) m_listSessions[i]._fpHandleContxt (m_listSessions[i]._SessionContxt);
								if (m_listSessions[i]._arrImages != null)
								{
									for (int j = 0; j < m_listSessions[i]._arrImages.Length; j++)
									{
										if (m_listSessions[i]._arrImages[j] != null)
										{
											if (m_listSessions[i]._arrImages[j]._fpHandleContxt != null) m_listSessions[i]._arrImages[j]._fpHandleContxt (m_listSessions[i]._arrImages[j]._ImgContxt);
											if (m_listSessions[i]._arrImages[j]._PoolItem != null) m_listSessions[i]._arrImages[j]._PoolItem.Back2Owner ();
											else if (m_listSessions[i]._arrImages[j]._Buffer != null) m_listSessions[i]._arrImages[j]._Buffer.Dispose ();
										}
									}
								}
							}
						}
						m_listSessions.Clear ();
					}
					finally
					{
						Monitor.Exit (m_hSyncSessions);
					}
					// free pool
					if (m_BP != null) { m_BP.Dispose (); m_BP = null; }
					// free all sequence pool
					if (m_listSP != null)
					{
						for (int i = 0; i < m_listSP.Count; i++)
						{
							if (m_listSP[i] != null) { m_listSP[i].Dispose (); m_listSP[i] = null; }
						}
						m_listSP.Clear ();
						m_listSP = null;
					}
					// set the flag
					m_bDisposed = true;
				}
				// set state
				m_bDisposing = false;
			}
			finally
			{
				Monitor.Exit (m_hSyncDispose);
			}
		}
		#endregion
		#region IMTPoolAllDone interface implementation
		/// <summary>
		/// All of these return neutral values once dispose has started; IsAllDone reports true so
		/// waiters do not block on a disposed object.
		/// </summary>
		public uint AddRepoDelegate (MTRepoJobsDoneHandler fp)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return 0;
			// call sub-class function
			return m_RepoDoneDelgMgr.Add (fp, bCopy: true);
		}
		public void RemoveRepoDelegate (uint id)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// call sub-class function
			m_RepoDoneDelgMgr.Remove (id, bRemoveAll: true);
		}
		public void ClearRepoDelegates ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// call sub-class function
			m_RepoDoneDelgMgr.Reset (bCopy: true);
		}
		public bool IsAllDone ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return true;
			// call sub-class function
			return m_RepoDoneDelgMgr.IsAllDone ();
		}
		#endregion
		#region member variables
		private bool m_bDisposing;
		private bool m_bDisposed;

		private List<SequencePool> m_listSP;
		private MTProcessingThreadDispatcher m_TP;
		private LocMemBufferPool m_BP;

		private string m_strGivenName;
		private LogNormalHandler m_fpLogNormal;
		private LogWarningHandler m_fpLogWarning;
		private LogErrorHandler m_fpLogError;

		private bool m_bEnableHandleBuff;
		private uint m_nSessionSn;
		private MTCBPSessionDat m_ActiveSession;
		private SeqBasicDataItem m_CurrImgContxt;
		private SeqBasicDataItemResourceHandler m_CurrImgContxtHandler;
		private MTPreprocBuffersDoneHandler m_fpPreprocDoneCall;

		private object m_hSyncDispose = new object ();
		private object m_hSyncSP = new object ();
		private object m_hSyncRxIndex = new object ();
		private List<int> m_AllowanceRxIndex = new List<int> ();
		private int m_nNumberOfRetry = 3;
		private int m_nDelayMsOfEachRetry = 50;
		private object m_hSyncSessions = new object ();
		private List<MTCBPSessionDat> m_listSessions = new List<MTCBPSessionDat> ();
		private int m_nSessionImageFillIndex = -1;

		private MTRepoJobsDoneHandlerMgr m_RepoDoneDelgMgr = new MTRepoJobsDoneHandlerMgr ();
		#endregion
		#region properties
		public bool HandleCamBuffer
		{
			get { return m_bEnableHandleBuff; }
			set { m_bEnableHandleBuff = value; }
		}
		public int NumberOfRetries
		{
			get { return m_nNumberOfRetry; }
			// A negative value is clamped to zero, which for retries still leaves one attempt.
			set { m_nNumberOfRetry = value < 0 ? 0 : value; }
		}
		public int DelayMsOfEachRetry
		{
			get { return m_nDelayMsOfEachRetry; }
			set { m_nDelayMsOfEachRetry = value < 0 ? 0 : value; }
		}
		#endregion
		
		#region new sequence/buffer handling member functions
		// function to request new sequence pool info.
		public bool NewSeq (SeqStepsCallInfo seq, string name)
		{
#pragma warning disable IDE0045
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// simple check
			if (string.IsNullOrEmpty (name) || seq == null || seq.Steps == null || seq.Steps.Count <= 0) return false;
			// local variables
			bool bRet = false;
			// to lock sequence pool
			Monitor.Enter (m_hSyncSP);
			try
			{
				// try to check the sequence pool is existence or not
				SequencePool sp = null;
				// Names are unique: an existing pool with the same name is reloaded with the new
				// sequence instead of being added again.
				for (int i = 0; i < m_listSP.Count; i++)
				{
					if (m_listSP[i] != null && !string.IsNullOrEmpty (m_listSP[i].PoolName) && m_listSP[i].PoolName == name)
					{
						sp = m_listSP[i];
						break;
					}
				}
				// if not found, create a new one
				if (sp == null) sp = new SequencePool (name, m_TP.NumOfThreads, bIntelligentMgr: false, m_fpLogNormal, m_fpLogWarning, m_fpLogError);
				// copy sequence
				if (sp != null)
				{
					bRet = sp.Copy (seq);
					if (bRet) bRet = sp.ApplyAllSequences ();
					// a new pool joins the list once it holds the sequence
					if (bRet && !m_listSP.Contains (sp)) m_listSP.Add (sp);
				}
				else bRet = false;
			}
			finally
			{
				Monitor.Exit (m_hSyncSP);
			}
			// return state
			return bRet;
#pragma warning restore IDE0045
		}
        /// <summary>
        /// Disposes and removes the first pool with the given name; sessions that already resolved
        /// this pool keep their reference to it.
        /// </summary>
        public void RmvSeq (string name)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// simple check
			if (string.IsNullOrEmpty (name)) return;
			// to lock sequence pool
			Monitor.Enter (m_hSyncSP);
			try
			{
				for (int i = 0; i < m_listSP.Count; i++)
				{
					if (m_listSP[i] != null && !string.IsNullOrEmpty (m_listSP[i].PoolName) && m_listSP[i].PoolName == name)
					{
						m_listSP[i].Dispose ();
						m_listSP[i] = null;
						// remove zero entry
						m_listSP.RemoveAt (i);
						break;
					}
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSP);
			}
		}
		private DataQueueItem<LocMemBuffer> MakeCopy (bool bRetry, int index, IntPtr pBuff, int w, int h, int f, int aline)
		{
			// decide try count
			int nTryCount = bRetry ? this.m_nNumberOfRetry + 1 : 1;
			// try to allocate new buffer and copy memory content for saving
			DataQueueItem<LocMemBuffer> tItem =  null;
			for (int retry = 0; retry < nTryCount; retry++)
			{
				// try to get new one
				tItem = m_BP.Get ();
				if (tItem == null) 
				{
					// check to need sleeping or not
					if (bRetry) Thread.Sleep (this.m_nDelayMsOfEachRetry);
					// retry again
					continue;
				}
				// topmost check
				if (tItem.Data == null)
				{
					if (m_fpLogWarning != null) m_fpLogWarning (0, string.Format ("[{0}::MakeCopy] got empty buffer item data in rx ch {1}.", this.m_strGivenName, index));
					break;
				}
				// try to copy memory content
				if (tItem.Data.Copy (pBuff, (uint)w, (uint)h, (uint)aline, (uint)f)) break;
				else
				{
					// log
					if (m_fpLogWarning != null) m_fpLogWarning (50, string.Format ("[{0}::MakeCopy] copy src image fail in rx ch {1}.", this.m_strGivenName, index));
					// free
					tItem.Back2Owner ();
					tItem = null;
					// quit
					break;
				}
			}
			return tItem;
		}
#pragma warning restore IDE0045
		#endregion
		#region buffer receiving & dispatching member functions
		/// <summary>
		/// Stores a buffer in one slot of a session and reports whether every slot now holds a
		/// ready buffer. Any older entry in that slot is closed first, so a slot that is filled
		/// twice keeps only the newest image.
		/// </summary>
		private bool FillInfo (MTCBPSessionDat session, int nWhichIdx, int nCamIdx, SeqBasicDataItem contxt, SeqBasicDataItemResourceHandler fpHandContxt, DataQueueItem<LocMemBuffer> buff, out bool bAllDone)
		{
			bAllDone = false;
			// A false return means the caller still owns the buffer and must hand it back.
			if (session == null || buff == null || buff.Data == null) return false;
			if (session._arrImages == null || nWhichIdx < 0 || nWhichIdx >= session._arrImages.Length) return false;
			Monitor.Enter (session._hSyncAnImage);
			try
			{
				// free old resource
				if (session._arrImages[nWhichIdx] != null)
				{
					session._arrImages[nWhichIdx].Close ();
					session._arrImages[nWhichIdx] = null;
				}
				// save information
				session._arrImages[nWhichIdx] = new MTCBPImageDat (nCamIdx, contxt, fpHandContxt);
				session._arrImages[nWhichIdx]._PoolItem = buff;
				session._arrImages[nWhichIdx]._Buffer = buff.Data;
				session._arrImages[nWhichIdx]._bReady = true;
				// check all done or not
				bAllDone = true;
				for (int i = 0; i < session._arrImages.Length; i++)
				{
					if (session._arrImages[i] == null || !session._arrImages[i]._bReady || session._arrImages[i]._Buffer == null)
					{
						bAllDone = false;
						break;
					}
				}
				// check done to fetch sequence 
				if (bAllDone)
				{
					// Pools are resolved each time every slot is ready, and only when a first
					// preprocessing name is given.
					if (session._PreprocSeqPools != null && session._PreprocSequenceNames != null && !string.IsNullOrEmpty (session._PreprocSequenceNames[0]))
					{
						Monitor.Enter (m_hSyncSP);
						try
						{
							// The dispose flags are tested again under the sequence pool lock
							// because Dispose clears and nulls the pool list without taking this
							// lock.
							if (m_listSP != null && !this.m_bDisposing && !this.m_bDisposed && session._PreprocSequenceNames != null && session._PreprocSeqPools != null)
							{
								for (int j = 0; j < session._PreprocSequenceNames.Length; j++)
								{
									for (int i = 0; i < m_listSP.Count; i++)
									{
										if (m_listSP[i] != null && m_listSP[i].PoolName == session._PreprocSequenceNames[j])
										{
											// The slot is chosen by the position of the name.
											if (j >= session._PreprocSeqPools.Length) break;
											session._PreprocSeqPools[j] = m_listSP[i];
											break;
										}
									}
								}
							}
						}
						finally
						{
							Monitor.Exit (m_hSyncSP);
						}
					}
				}
			}
			finally
			{
				Monitor.Exit (session._hSyncAnImage);
			}
			return true;
		}
		/// <summary>
		/// Returns true without storing anything when buffer handling is off or the camera index is
		/// not allowed, so the caller treats such frames as handled and not as errors.
		/// </summary>
		private bool CameraImageIncoming (int index, bool bRetry, IntPtr pBuff, int w, int h, int f, int aline)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// check to handle camera buffer or not
			if (!m_bEnableHandleBuff) return true;
			// check the camera index is allowed or not
			bool bAllowed = false;
			Monitor.Enter (m_hSyncRxIndex);
			try
			{
				bAllowed = m_AllowanceRxIndex.Contains (index);
			}
			finally
			{
				Monitor.Exit (m_hSyncRxIndex);
			}
			if (!bAllowed) return true;
			// check resources
			if (m_BP == null || m_ActiveSession == null) return false;
			if (m_fpPreprocDoneCall == null) return false;
			// local variables
			bool bRet = false;
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// A frame is stored only if a valid active session exists and a fill index has
				// been armed inside its image array range.
				if (!this.m_bDisposing && !this.m_bDisposed && m_ActiveSession != null && !m_ActiveSession._bInvalid &&
					m_nSessionImageFillIndex >= 0 && m_nSessionImageFillIndex < m_ActiveSession._arrImages.Length)
				{
					// try to allocate new buffer and copy memory content for saving
					DataQueueItem<LocMemBuffer> tItem = MakeCopy (bRetry, index, pBuff, w, h, f, aline);
					if (tItem != null && !this.m_bDisposing && !this.m_bDisposed && !m_ActiveSession._bInvalid)
					{
						// fill information to session context
						bool bAllDone = false;
						// On success the buffer now belongs to the session slot, and the context
						// and its handler belong to the image entry, so the fields are cleared and
						// none of them is freed twice.
						if (FillInfo (m_ActiveSession, m_nSessionImageFillIndex, index, m_CurrImgContxt, m_CurrImgContxtHandler, tItem, out bAllDone))
						{
							// release its ownership
							tItem = null;
							m_CurrImgContxt = null;
							m_CurrImgContxtHandler = null;
							// all images are collected
							if (bAllDone)
							{
								// The session's images are moved out before the session is closed,
								// so Close does not hand the buffers that now belong to the job
								// back to the pool.
								MTProcessedImages images = MTCBPSessionDat.ConvertThenResetSrc (m_ActiveSession);
								SequencePool[] pools = m_ActiveSession._PreprocSeqPools;
								bool bWriteFile = m_ActiveSession._bWriteFile;
								bool bWriteFree = m_ActiveSession._bWriteFree;
								MTPreprocDoneGetFileNameHandler fpFileGetName = m_ActiveSession._fpGetFileName;
								// remove from list
								m_listSessions.Remove (m_ActiveSession);
								m_ActiveSession.Close ();
								m_ActiveSession = null;
								// append new job
								if (!this.m_bDisposing && !this.m_bDisposed)
								{
									// With no first pool and no file writing, the completion
									// callback runs right here on the camera thread; a false
									// return leaves ownership with this method, and the images are
									// disposed below.
									if ((pools == null || pools[0] == null) && !bWriteFile)
									{
										if (this.m_fpPreprocDoneCall (images)) images = null;
									}
									else
									{
										MTPreprocJobContext context = new MTPreprocJobContext (images, pools, bWriteFile, bWriteFree, fpFileGetName);
										MTProcessingJob job = new MTProcessingJob (
											null, ExecPreprocessBuffer, ExecPreprocessBufferDone,
											HandlePreprocessBufferResource, context, null
										);
										// The images belong to the job only when it is queued; on
										// any other return code they are disposed below.
										if (m_TP.AddJob (job) == MTProcAddJobRetCode.Success) images = null;
									}
									// save return state
									bRet = true;
								}
								// free if failed
								if (images != null)
								{
									images.Dispose ();
									images = null;
								}
							}
						}
					}
					// check remained resource
					if (tItem != null)
					{
						tItem.Back2Owner ();
						tItem = null;
					}
				}
				// free current image context
				if (m_CurrImgContxtHandler != null) m_CurrImgContxtHandler (m_CurrImgContxt);
				m_CurrImgContxt = null;
				m_CurrImgContxtHandler = null;
				m_nSessionImageFillIndex = -1;
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// return state
			return bRet;
		}
		public void HandleCamImageAsync (int index, ECamImgStatus imgMode, IntPtr pBuff, int w, int h, int f, int aline)
		{
			CameraImageIncoming (index, true, pBuff, w, h, f, aline);
		}
		public void HandleCamImageSync (int index, int status, IntPtr pBuffer, int w, int h, int f, int line)
		{
			CameraImageIncoming (index, true, pBuffer, w, h, f, line);
		}
		public void HandleCamImageHw (int index, int status, IntPtr pBuffer, int w, int h, int f, int line)
		{
			CameraImageIncoming (index, true, pBuffer, w, h, f, line);
		}
		public void AddAllowanceCamIndex (int index)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			Monitor.Enter (m_hSyncRxIndex);
			try
			{
				if (!m_AllowanceRxIndex.Contains (index)) m_AllowanceRxIndex.Add (index);
			}
			finally
			{
				Monitor.Exit (m_hSyncRxIndex);
			}
		}
		public void RmvAllowanceCamIndex (int index)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			Monitor.Enter (m_hSyncRxIndex);
			try
			{
				if (m_AllowanceRxIndex.Contains (index)) m_AllowanceRxIndex.Remove (index);
			}
			finally
			{
				Monitor.Exit (m_hSyncRxIndex);
			}
		}
		public void ResetAllowanceCamIndex ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			Monitor.Enter (m_hSyncRxIndex);
			try
			{
				m_AllowanceRxIndex.Clear ();
			}
			finally
			{
				Monitor.Exit (m_hSyncRxIndex);
			}
		}
		#endregion

		#region session manipulation member functions
		public void ClearRegist ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// clear sessions
			Monitor.Enter (m_hSyncSessions);
			try
			{
				m_ActiveSession = null;
				m_nSessionImageFillIndex = -1;
				if (m_listSessions != null)
				{
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						if (m_listSessions[i] != null)
						{
							m_listSessions[i].Close ();
							m_listSessions[i] = null;
						}
					}
					m_listSessions.Clear ();
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
		}
	  public bool GetRegist (SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, int nNumberGrab, string strDoneExecSeq, bool bWriteFile, bool bWriteFree,
			MTPreprocDoneGetFileNameHandler fpGetFileName, string inspSeqNm, ref uint nRetID)
		{
#pragma warning disable IDE0017
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// local variables
			bool bRet = false;
			// get new one
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// generate id
				uint id = m_nSessionSn;
				// Session ids wrap from uint.MaxValue back to 0, so after a wrap an id can match
				// an old session that is still registered.
				m_nSessionSn = m_nSessionSn == uint.MaxValue ? 0 : m_nSessionSn + 1;
				// append to session list
				if (m_listSessions != null)
				{
					MTCBPSessionDat item = new MTCBPSessionDat (dat, fpHandleDat, nNumberGrab, strDoneExecSeq, bWriteFile, bWriteFree, fpGetFileName, inspSeqNm);
					item._nID = id;
					m_listSessions.Add (item);
					bRet = true;
				}
				// save to argument
				nRetID = id;
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// return state
			return bRet;
#pragma warning restore IDE0017
		}
		public bool GetRegist (SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, int nNumberGrab, bool bWriteFile, bool bWriteFree,
		   MTPreprocDoneGetFileNameHandler fpGetFileName, string[] strPreprocSeqs, string[] strInspSeqs, ref uint nRetID)
		{
#pragma warning disable IDE0017
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// local variables
			bool bRet = false;
			// get new one
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// generate id
				uint id = m_nSessionSn;
				m_nSessionSn = m_nSessionSn == uint.MaxValue ? 0 : m_nSessionSn + 1;
				// append to session list
				if (m_listSessions != null)
				{
					MTCBPSessionDat item = new MTCBPSessionDat (dat, fpHandleDat, nNumberGrab, bWriteFile, bWriteFree, fpGetFileName, strPreprocSeqs, strInspSeqs);
					item._nID = id;
					m_listSessions.Add (item);
					bRet = true;
				}
				// save to return
				nRetID = id;
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// return state
			return bRet;
#pragma warning restore IDE0017
		}
		public void RmvRegist (uint id)
		{
#pragma warning disable IDE0017
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// find and remove the session object by the given id
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// find it
				if (m_listSessions != null)
				{
					MTCBPSessionDat session = null;
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						// This loop reads each entry's id without a null check, unlike the other
						// lookups.
						if (m_listSessions[i]._nID == id)
						{
							session = m_listSessions[i];
							m_listSessions.RemoveAt (i);
							break;
						}
					}
					// free
					if (session != null)
					{
						// check is working item
						if (session == m_ActiveSession) 
						{
							m_ActiveSession = null;
							m_nSessionImageFillIndex = -1;
							// free context
							if (m_CurrImgContxtHandler != null) m_CurrImgContxtHandler (m_CurrImgContxt);
							m_CurrImgContxtHandler = null;
							m_CurrImgContxt = null;
						}
						// free resource
						session.Close ();
						session = null;
					}
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
#pragma warning restore IDE0017
        }
		/// <summary>
		/// Activating a session resets the fill index, so a slot must be armed again after
		/// switching; an unknown id leaves the current active session in place and returns false.
		/// </summary>
		public bool ActiveSection (uint id, bool bEnable)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// local variables
			bool bRet = false;
			// mask
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// enable or disable section
				if (bEnable)
				{
					// activate the session by the given id
					if (m_listSessions != null)
					{
						for (int i = 0; i < m_listSessions.Count; i++)
						{
							if (m_listSessions[i] != null && m_listSessions[i]._nID == id)
							{
								m_ActiveSession = m_listSessions[i];
								m_nSessionImageFillIndex = -1;
								// save return state
								bRet = true;
								break;
							}
						}
					}
				}
				else
				{
					// deactivate the current session
					m_ActiveSession = null;
					m_nSessionImageFillIndex = -1;
					// save return state
					bRet = true;
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// save return state
			return bRet;
		}
		/// <summary>
		/// The index is stored without a range check; CameraImageIncoming checks it against the
		/// active session before using it.
		/// </summary>
		public bool SetCurrInfo (int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// mask
			Monitor.Enter (m_hSyncSessions);
			try
			{
				// free old one
				if (m_CurrImgContxtHandler != null) m_CurrImgContxtHandler (m_CurrImgContxt);
				m_CurrImgContxt = null;
				m_CurrImgContxtHandler = null;
				// save new one 
				m_CurrImgContxt = dat;
				m_CurrImgContxtHandler = fpHandleDat;
				m_nSessionImageFillIndex = nArrIdx;
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// return okay
			return true;
		}
		public bool ConfigCurrentGrab (int nWhichIdx)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return false;
			// local variables
			bool bRet = false;
			// mask
			Monitor.Enter (m_hSyncSessions);
			try
			{
				if (m_ActiveSession != null && m_ActiveSession._arrImages != null && nWhichIdx >= 0 && nWhichIdx < m_ActiveSession._arrImages.Length)
				{
					// save new session index
					m_nSessionImageFillIndex = nWhichIdx;
					// save return state
					bRet = true;
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// return state
			return bRet;
		}
		/// <summary>
		/// Adds an image from raw memory to a session by id. The session is looked up under the
		/// lock, but the copy and fill run outside it, so a session removed meanwhile is caught
		/// only by the _bInvalid check.
		/// </summary>
		public bool AddImage (uint id, int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, IntPtr pBuff, int w, int h, int f, int aline)
		{
			// simple check
			if (this.m_bDisposing || this.m_bDisposed || pBuff == IntPtr.Zero || w <= 0 || h <= 0 || f <= 0) return false;
			// local variables
			bool bRet = false;
			// get the session
			MTCBPSessionDat session = null;
			Monitor.Enter (m_hSyncSessions);
			try
			{
				if (m_listSessions != null)
				{
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						if (m_listSessions[i] != null && !m_listSessions[i]._bInvalid && m_listSessions[i]._nID == id)
						{
							session = m_listSessions[i];
							break;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// check the session pointer
			if (session != null)
			{
				// decide try count
				// try to allocate new buffer and copy memory content for saving
				DataQueueItem<LocMemBuffer> tItem = MakeCopy (true, nArrIdx, pBuff, w, h, f, aline);
				if (tItem != null && !this.m_bDisposing && !this.m_bDisposed && !session._bInvalid) 
				{
					// fill information to session context
					bool bFlag = false;
					if (FillInfo (session, nArrIdx, -1, dat, fpHandleDat, tItem, out bFlag)) 
					{
						// release its ownership
						tItem = null;
						// save return state
						bRet = true;
					}
				}
				// check remained resource
				if (tItem != null)
				{
					// free
					tItem.Back2Owner ();
					tItem = null;
				}
			}
			return bRet;
		}
		/// <summary>
		/// When bHandleBuff is true the given pool item itself is stored and owned by the session
		/// on success; if that fails, the item stays with the caller. When it is false, the data is
		/// copied with a line value of 0.
		/// </summary>
		public bool AddImage (uint id, int nArrIdx, SeqBasicDataItem dat, SeqBasicDataItemResourceHandler fpHandleDat, DataQueueItem<LocMemBuffer> buff, bool bHandleBuff)
		{
			// simple check
			if (this.m_bDisposing || this.m_bDisposed || buff == null || buff.Data == null) return false;
			// local variables
			bool bRet = false;
			// get the session
			MTCBPSessionDat session = null;
			Monitor.Enter (m_hSyncSessions);
			try
			{
				if (m_listSessions != null)
				{
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						if (m_listSessions[i] != null && !m_listSessions[i]._bInvalid && m_listSessions[i]._nID == id)
						{
							session = m_listSessions[i];
							break;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// check the session pointer
			if (session != null)
			{
				// check to copy memory or not
				if (!bHandleBuff)
				{
					// decide try count
					// try to allocate new buffer and copy memory content for saving
					DataQueueItem<LocMemBuffer> tItem = MakeCopy (true, nArrIdx, buff.Data.Buffer, (int)buff.Data.Width, (int)buff.Data.Height, (int)buff.Data.Bits, 0);
					if (tItem != null && !this.m_bDisposing && !this.m_bDisposed && !session._bInvalid) 
					{
						// fill information to session context
						bool bFlag = false;
						if (FillInfo (session, nArrIdx, -1, dat, fpHandleDat, tItem, out bFlag)) 
						{
							// release its ownership
							tItem = null;
							// save return state
							bRet = true;
						}
					}
					// check remained resource
					if (tItem != null)
					{
						// free
						tItem.Back2Owner ();
						tItem = null;
					}
				}
				else
				{
					bool bFlag = false;
					if (FillInfo (session, nArrIdx, -1, dat, fpHandleDat, buff, out bFlag)) 
					{
						// save return state
						bRet = true;
					}			
				}
			}
			return bRet;
		}
		/// <summary>
		/// Finishes a session that has been filled manually: its images are moved out and then
		/// either handed straight to the completion callback or queued as a job. Unlike the camera
		/// path, this does not require every slot to be ready.
		/// </summary>
		public void AddDone (uint id)
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// local variables
			MTCBPSessionDat hSession = null;
			Monitor.Enter (m_hSyncSessions);
			try
			{
				if (m_listSessions != null)
				{
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						if (m_listSessions[i] != null && !m_listSessions[i]._bInvalid && m_listSessions[i]._nID == id)
						{
							hSession = m_listSessions[i];
							break;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// check the session state
			if (hSession == null) return;
			// session is invalid or object is in disposing state -> clear its resource only
			if (hSession._bInvalid || this.m_bDisposing || this.m_bDisposed)
			{
				Monitor.Enter (m_hSyncSessions);
				try
				{
					// a session Dispose already cleared from the list was released there
					if (m_listSessions != null && m_listSessions.Remove (hSession)) hSession.Close ();
				}
				finally
				{
					Monitor.Exit (m_hSyncSessions);
				}
				return;
			}
			// nornal action
			MTProcessedImages images = MTCBPSessionDat.ConvertThenResetSrc (hSession);
			SequencePool[] pools = hSession._PreprocSeqPools;
			bool bWriteFile = hSession._bWriteFile;
			bool bWriteFree = hSession._bWriteFree;
			MTPreprocDoneGetFileNameHandler fpFileGetName = hSession._fpGetFileName;
			// remove from list
			Monitor.Enter (m_hSyncSessions);
			try
			{
				m_listSessions.Remove (hSession);
				hSession.Close ();
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			// append new job
			if (!this.m_bDisposing && !this.m_bDisposed)
			{
				if ((pools == null || pools[0] == null) && !bWriteFile)
				{
					if (this.m_fpPreprocDoneCall (images)) images = null;
				}
				else
				{
					MTPreprocJobContext context = new MTPreprocJobContext (images, pools, bWriteFile, bWriteFree, fpFileGetName);
					MTProcessingJob job = new MTProcessingJob (
						null, ExecPreprocessBuffer, ExecPreprocessBufferDone,
						HandlePreprocessBufferResource, context, null
					);
					if (m_TP.AddJob (job) == MTProcAddJobRetCode.Success) images = null;
				}
			}
			// free if failed
			if (images != null)
			{
				images.Dispose ();
				images = null;
			}
		}
		#endregion
		#region MT job dispatch functions (core)
		/// <summary>
		/// Runs each session pool in order on a worker thread, passing earlier results forward
		/// through prevSeqInfo, whose entry i matches pool i. The first entry also carries
		/// the image set as input. Entries for null or failed pools are null.
		/// </summary>
		bool ExecPreprocessBuffer (string threadNm, string jobNm, object context)
		{
			MTPreprocJobContext ctx = context as MTPreprocJobContext;
			if (ctx == null || ctx._Images == null || this.m_bDisposing || this.m_bDisposed) return false;
			// pre-process image buffer
			int waitCount = 300;
			int waitPeriod = 50;
			if (ctx._SeqPools != null && ctx._SeqPools[0] != null)
			{
				// local variables
				bool bAbort = false;
				List<PrevSequenceInfo> prevSeqInfo = new List<PrevSequenceInfo> ();
				// local resource to back allocated sequence
				List<DataQueueItem<SeqStepsCallInfo>> buffSeqHandle = new List<DataQueueItem<SeqStepsCallInfo>> ();
				// execute sequences
				ctx._Images.CurrentExecSeqCount = 0;
				for (int i = 0; i < ctx._SeqPools.Length; i++)
				{
					if (ctx._SeqPools[i] == null) 
					{
						// first sequence must not be null
						if (i == 0)
						{
							prevSeqInfo.Add (new PrevSequenceInfo (false, new List<StepCallingResultInfo> 
								{ new StepCallingResultInfo (null, null, null, 0, new SeqBasicDataItem[] { new SeqBasicDataItem (ctx._Images, typeof (MTProcessedImages)) }) }));
						}
						else prevSeqInfo.Add (null);
					}
					else
					{
						// try to get desired pool item
						DataQueueItem<SeqStepsCallInfo> seq = null;
						bool bAlloc = false;
						// When the same pool appears more than once, the item already taken is
						// used again, so one job never holds two items from the same pool.
						for (int j = 0; j < buffSeqHandle.Count; j++)
						{
							if (ctx._SeqPools[i] == buffSeqHandle[j].Owner) 
							{
								seq = buffSeqHandle[j];
								break;
							}
						}
						if (seq == null)
						{
							for (int retry = 0; retry < waitCount; retry++)
							{
								seq = ctx._SeqPools[i].Get ();
								if (seq != null)
								{
									bAlloc = true;
									break;
								}
								Thread.Sleep (waitPeriod);
								// check module state
								if (this.m_bDisposing || this.m_bDisposed) 
								{
									// free resource
									if (ctx._Images != null) { ctx._Images.Dispose (); ctx._Images = null; }
									// set Skip Judgement Flag
									bAbort = true;
									break;
								}
							}
							// check to break or not
							if (bAbort) break;
						}
						// the first entry carries the images whether or not the first pool gave an item
						if (i == 0) prevSeqInfo.Add (new PrevSequenceInfo (false, new List<StepCallingResultInfo> 
							{ new StepCallingResultInfo (null, null, null, 0, new SeqBasicDataItem[] { new SeqBasicDataItem (ctx._Images, typeof (MTProcessedImages)) }) }));
						if (seq != null)
						{
							// execute it
							byte[] outList = null;
							if (seq.Data.ExecSequenceEx (ExecSeqSubfunction.NoneSubfunction, ref prevSeqInfo, false, ref outList) == SeqCallRetCode.Success)
							{
								prevSeqInfo.Add (new PrevSequenceInfo (false, seq.Data.ResultHistory, false, seq.Data.CarryingInfoHistory, false, seq.Data.DrawingHistory));
							} 
							else
							{
								prevSeqInfo.Add (null);
							}
							// back major info
							string[] strStepList = null;
							if (seq.Data != null && seq.Data.Steps != null)
							{
								strStepList = new string[seq.Data.Steps.Count];
								for (int j = 0; j < seq.Data.Steps.Count; j++) strStepList[j] = string.Format ("{0}::{1}", seq.Data.Steps[j].OwnerClassName, seq.Data.Steps[j].MethodName);
							}
							ctx._Images.AddResultBuffer (i, seq.Data.Name, strStepList, outList);
							// free item later
							if (bAlloc) buffSeqHandle.Add (seq);
						}
						else
						{
							if (this.m_fpLogWarning != null) m_fpLogWarning (50,
								string.Format ("[{0}::ExecPreprocessBuffer] thread {1} request a sequence {2} timeout.", 
									this.m_strGivenName, threadNm, i)
							);
							// a null entry keeps the later results at their pools' positions
							prevSeqInfo.Add (null);
						}
					}
					ctx._Images.CurrentExecSeqCount += 1;
				}
				// back resource
				for (int i = 0; i < buffSeqHandle.Count; i++)
				{
					if (buffSeqHandle[i] != null) buffSeqHandle[i].Back2Owner ();
				}
				buffSeqHandle.Clear ();
				buffSeqHandle = null;
				// free per-step step calling info.
				for (int i = 0; i < prevSeqInfo.Count; i++)
				{
					if (prevSeqInfo[i] != null) 
					{
						prevSeqInfo[i].Dispose ();
						prevSeqInfo[i] = null;
					}
				}
				prevSeqInfo.Clear ();
				prevSeqInfo = null;
				// back to process previous state
				if (bAbort) return false;
			}
			// check write file
			if (ctx._bWriteFile && ctx._fpGetName != null && ctx._Images != null && ctx._Images.Images != null)
			{
				for (int i = 0; i < ctx._Images.Images.Length; i++)
				{
					if (ctx._Images.Images[i] != null && ctx._Images.Images[i].Buffer != null)
					{
						ctx._Images.Images[i].FilePath = ctx._fpGetName ();
						ctx._Images.Images[i].Buffer.SaveBinData (ctx._Images.Images[i].FilePath);
						// free buffer memory resource if no need
						if (ctx._bWriteFreeBuff)
						{
							// clear resource
							if (ctx._Images.Images[i].BufferOwner != null) ctx._Images.Images[i].BufferOwner.Back2Owner ();
							else if (ctx._Images.Images[i].Buffer != null) ctx._Images.Images[i].Buffer.Dispose ();
							ctx._Images.Images[i].BufferOwner = null;
							ctx._Images.Images[i].Buffer = null;
						}
					}
				}
			}
			// call done call back 
			if (m_fpPreprocDoneCall == null)
			{
				if (m_fpLogWarning != null) m_fpLogWarning (50, 
					string.Format ("[{0}::ExecPreprocessBuffer] thread {1} exec call empty done function.", this.m_strGivenName, threadNm)
				);
			}
			else if (m_fpPreprocDoneCall (ctx._Images)) ctx._Images = null;
			// clear resource if not null
			if (ctx._Images != null)
			{
				// delete image file if it is exist and could alloc memory buffer failed
				if (ctx._Images.Images != null)
				{
					for (int i = 0; i < ctx._Images.Images.Length; i++)
					{
						if (ctx._Images.Images[i] != null && File.Exists (ctx._Images.Images[i].FilePath))
						{
							try
							{
								File.Delete (ctx._Images.Images[i].FilePath);
							}
							catch { }
						}
					}
				}
				// actual release resource
				ctx._Images.Dispose ();
				ctx._Images = null;
			}
			return true;
		}

		/// <summary>
		/// The done and resource handlers both free images that the job did not pass on, deleting
		/// their written files too; the job runner owns the choice of which one is called.
		/// </summary>
		void ExecPreprocessBufferDone (object context)
		{
			MTPreprocJobContext ctx = context as MTPreprocJobContext;
			if (ctx != null && ctx._Images != null)
			{
				// delete image file if it is exist and could alloc memory buffer failed
				if (ctx._Images.Images != null)
				{
					for (int i = 0; i < ctx._Images.Images.Length; i++)
					{
						if (ctx._Images.Images[i] != null && File.Exists (ctx._Images.Images[i].FilePath))
						{
							try
							{
								File.Delete (ctx._Images.Images[i].FilePath);
							}
							catch { }
						}
					}
				}
				// actual release resource
				ctx._Images.Dispose ();
				ctx._Images = null;
			}
		}

		void HandlePreprocessBufferResource (object context)
		{
			MTPreprocJobContext ctx = context as MTPreprocJobContext;
			if (ctx != null && ctx._Images != null)
			{
				// delete image file if it is exist and could alloc memory buffer failed
				if (ctx._Images.Images != null)
				{
					for (int i = 0; i < ctx._Images.Images.Length; i++)
					{
						if (ctx._Images.Images[i] != null && File.Exists (ctx._Images.Images[i].FilePath))
						{
							try
							{
								File.Delete (ctx._Images.Images[i].FilePath);
							}
							catch { }
						}
					}
				}
				// actual release resource
				ctx._Images.Dispose ();
				ctx._Images = null;
			}
			// sequence pool is constant
			if (ctx != null) ctx._SeqPools = null;
		}
		#endregion
		#region session status control member functions
		public void ClearJobs ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			// call sub-system function
			if (m_TP != null) m_TP.Reset ();
		}
		/// <summary>
		/// True only when the dispatcher is idle, its queue is empty and every registered
		/// repository handler reports done.
		/// </summary>
		public bool AllJobsDone ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return true;
			// call sub-system function
			return m_TP.JobAllDone () && m_TP.NumOfJobs <= 0 && this.IsAllDone ();
		}
		#endregion
		#region derbrief members
		public void LogInfo ()
		{
			// check the state
			if (this.m_bDisposing || this.m_bDisposed) return;
			if (m_fpLogNormal == null) return;
			// title
			m_fpLogNormal (string.Format ("+++ MTConcurrBuffProcess(Given Name = {0}) +++", m_strGivenName));
			// session info
			Monitor.Enter (m_hSyncSessions);
			try
			{
				m_fpLogNormal (string.Format ("[Preprocess]Session No = {0}", m_listSessions == null ? 0 : m_listSessions.Count));
				if (m_listSessions != null)
				{
					for (int i = 0; i < m_listSessions.Count; i++)
					{
						if (m_listSessions[i] != null)
						{
							m_fpLogNormal (string.Format (" [Preprocess]Session index = {0}{1}{2}", i,
								m_listSessions[i] == m_ActiveSession ? " <A>" : "", m_listSessions[i]._bInvalid ? " <NA>" : ""));
							m_fpLogNormal (string.Format ("  [Preprocess]ID = {0}/ Number of wanted images = {1}/ Write to file flag = {2}, Write delete file flag = {3}", 
								m_listSessions[i]._nID, m_listSessions[i]._nImages, m_listSessions[i]._bWriteFile.ToString (), m_listSessions[i]._bWriteFree.ToString ()));
							m_fpLogNormal (string.Format ("  [Preprocess]Context type = {0}", m_listSessions[i]._SessionContxt == null ? "null" : m_listSessions[i]._SessionContxt.DataType.ToString ()));
							if (m_listSessions[i]._PreprocSequenceNames != null)
							{
								for (int j = 0; j < m_listSessions[i]._PreprocSequenceNames.Length; j++)
								{
									if (!string.IsNullOrEmpty (m_listSessions[i]._PreprocSequenceNames[j])) m_fpLogNormal (
										string.Format ("  [Preprocess]Exec pre-processing seq {0} = {1}", j, m_listSessions[i]._PreprocSequenceNames[j])
									);
								}
							}
							if (m_listSessions[i]._InspSequenceNames != null)
							{
								for (int j = 0; j < m_listSessions[i]._InspSequenceNames.Length; j++)
								{
									if (!string.IsNullOrEmpty (m_listSessions[i]._InspSequenceNames[j])) m_fpLogNormal (
										string.Format ("  [Preprocess]Exec inspection seq {0} = {1}", j, m_listSessions[i]._InspSequenceNames[j])
									);
								}
							}
							if (m_listSessions[i]._arrImages != null)
							{
								Monitor.Enter (m_listSessions[i]._hSyncAnImage);
								try
								{
									for (int j = 0; j < m_listSessions[i]._arrImages.Length; j++)
									{
										if (m_listSessions[i]._arrImages[j] == null) m_fpLogNormal (string.Format ("   [Preprocess]Image {0} info = null", j));
										else
										{
											m_fpLogNormal (string.Format ("   [Preprocess]Image {0}{1}", j, m_listSessions[i]._arrImages[j]._bReady ? " <R>" : ""));
											m_fpLogNormal (string.Format ("    [Preprocess]Context type = {0}", m_listSessions[i]._arrImages[j]._ImgContxt == null ? "null" : m_listSessions[i]._arrImages[j]._ImgContxt.DataType.ToString ()));
											m_fpLogNormal (string.Format ("    [Preprocess]Camera index = {0}", m_listSessions[i]._arrImages[j]._nIndex));
											m_fpLogNormal (string.Format ("    [Preprocess]Image info = W:{0}, H:{1}, F:{2}", 
												m_listSessions[i]._arrImages[j]._Buffer == null ? 0 : m_listSessions[i]._arrImages[j]._Buffer.Width, 
												m_listSessions[i]._arrImages[j]._Buffer == null ? 0 : m_listSessions[i]._arrImages[j]._Buffer.Height, 
												m_listSessions[i]._arrImages[j]._Buffer == null ? 0 : m_listSessions[i]._arrImages[j]._Buffer.Bits));
										}
									}
								}
								finally
								{
									Monitor.Exit (m_listSessions[i]._hSyncAnImage);
								}
							}
						}
					}
				}
				// thread pool
				if (m_TP != null)
				{
					m_fpLogNormal (string.Format ("[Preprocess]Thread Pool: {0}", m_TP.GivenName));
					m_fpLogNormal (string.Format (" [Preprocess]Create count = {0}/ Idle count = {1}", m_TP.NumOfThreads, m_TP.IdleThreads));
					m_fpLogNormal (string.Format (" [Preprocess]Number jobs = {0}", m_TP.NumOfJobs));
				}
				// sequence pool
				if (m_listSP != null)
				{
					m_fpLogNormal (string.Format ("[Preprocess]Sequence pool count = {0}", m_listSP.Count));
					for (int i = 0; i < m_listSP.Count; i++)
					{
						if (m_listSP[i] != null)
						{
							m_fpLogNormal (string.Format (" [Preprocess]Pool {0} {1}", i, m_listSP[i].PoolName));
							m_fpLogNormal (string.Format ("  [Preprocess]Create count = {0}/ Free count = {1}/ Inc rate = {2:F2}", m_listSP[i].Size, m_listSP[i].FreeCount, m_listSP[i].IncSacale));
						}
					}
				}
				// buffer pool
				if (m_BP != null)
				{
					m_fpLogNormal (string.Format ("[Preprocess]Buffer Pool: alloc count = {0}/ free count = {1}", m_BP.Size, m_BP.FreeCount));
				}
				// retry count
				m_fpLogNormal (string.Format ("[Preprocess]Alloc Retry count = {0}/ Alloc timeout MS = {1}", m_nNumberOfRetry, m_nDelayMsOfEachRetry));
				// The allowed camera index list is read under the session lock, not its own lock.
				if (m_AllowanceRxIndex.Count > 0)
				{
					m_fpLogNormal ("[Preprocess]Allowance camera index");
					for (int i = 0; i < m_AllowanceRxIndex.Count; i++) m_fpLogNormal (string.Format (" [Preprocess]Camera index={0}", m_AllowanceRxIndex[i]));
				}
			}
			finally
			{
				Monitor.Exit (m_hSyncSessions);
			}
			m_fpLogNormal (string.Format ("--- MTConcurrBuffProcess(Given Name = {0}) ---", m_strGivenName));
		}
		#endregion
	}
}
#pragma warning restore IDE0017
#pragma warning restore IDE0018
