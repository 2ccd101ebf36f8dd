/*
 * Runs image inspection jobs on a thread pool against sequence pools looked up by name. Callers
 * create pools by name and teach them step lists, then queue image sets with InspectImages. Each
 * queued job runs ExecInspectionImages on a worker, which borrows one item per distinct sequence
 * name, passes each sequence the entries gathered so far, and then gives the items back. The
 * sequence list is shared with the workers and guarded by m_hSyncSeqs, while Dispose is serialized
 * by m_hSyncDispose. Once disposing starts, most public calls return early with neutral values.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
	public class MTInspections : IDisposable, IMTPoolAllDone
	{
		private bool m_bDisposing = false;
		private bool m_bDisposed = false;

		private string m_strGivenName;
		private ExecImageInspectionThreadPool m_Dispatcher;
		private LocMemBufferPool m_refMemPool;
		private List<SequencePool> m_Sequences;

		private LogNormalHandler m_fpLogNormal;
		private LogWarningHandler m_fpLogWarning;
		private LogErrorHandler m_fpLogError;

		public List<SequencePool> Pools { get { return m_Sequences; } }

		public MTInspections(string name, LocMemBufferPool memPool, int nThreads,
			LogNormalHandler logNorm, LogWarningHandler logWarn, LogErrorHandler logErr)
		{
			// An empty name is stored as null, which string.Format renders as empty, so the
			// dispatcher name becomes "::MT".
			m_strGivenName = (string.IsNullOrEmpty(name)) ? null : string.Copy(name); 
			m_Sequences = new List<SequencePool>();

			m_Dispatcher = new ExecImageInspectionThreadPool(memPool, nThreads,
				string.Format("{0}::MT", m_strGivenName), logNorm, logWarn, logErr);

			m_refMemPool = memPool;
			
			m_fpLogNormal = logNorm;
			m_fpLogWarning = logWarn;
			m_fpLogError = logErr;
		}
		public void Dispose()
		{
			if (m_bDisposing) return;
			// A zero timeout means a second concurrent Dispose returns at once instead of waiting
			// for the first to finish.
			if (!Monitor.TryEnter(m_hSyncDispose, 0)) return;
			try
			{
				m_bDisposing = true;

				if (m_RepoDoneDelgMgr != null)
				{
					m_RepoDoneDelgMgr.Reset(false);
					m_RepoDoneDelgMgr = null;
				}
				if (!m_bDisposed)
				{
					if (m_Dispatcher != null)
					{
						m_Dispatcher.Dispose();
						m_Dispatcher = null;
					}
				}
				// Holding the sequence lock here makes a worker that is searching the list wait
				// until the list is cleared and set to null, after which it finds no pools.
				Monitor.Enter(m_hSyncSeqs);
				try
				{
					if (m_Sequences != null)
					{
						for (Int32 i = 0; i < m_Sequences.Count; i++)
						{
							if (m_Sequences[i] != null)
							{
								m_Sequences[i].Dispose();
								m_Sequences[i] = null;
							}
						}
						m_Sequences.Clear();
						m_Sequences = null;
					}
				}
				finally { Monitor.Exit(m_hSyncSeqs); }

				// m_bDisposing goes back to false but m_bDisposed stays true, so the guarded
				// methods keep treating the object as gone.
				m_bDisposed = true;

				m_bDisposing = false;
			}
			finally { Monitor.Exit(m_hSyncDispose); }
		}

		private object m_hSyncDispose = new object();
		private object m_hSyncSeqs = new object();

		private MTRepoJobsDoneHandlerMgr m_RepoDoneDelgMgr = new MTRepoJobsDoneHandlerMgr();

		/// <summary>
		/// Returns 0 once disposing has started; otherwise it returns the manager's id, which is
		/// what RemoveRepoDelegate takes.
		/// </summary>
		public UInt32 AddRepoDelegate(MTRepoJobsDoneHandler fp)
		{
			if (m_bDisposing || m_bDisposed) return 0;
			return m_RepoDoneDelgMgr.Add(fp, true);
		}
		public void RemoveRepoDelegate(UInt32 id)
		{
			if (m_bDisposing || m_bDisposed) return;
			m_RepoDoneDelgMgr.Remove(id, true);
		}
		public void ClearRepoDelegates()
		{
			if (m_bDisposing || m_bDisposed) return;
			m_RepoDoneDelgMgr.Reset(true);
		}
		public bool IsAllDone()
		{
			if (m_bDisposing || m_bDisposed) return true;
			return m_RepoDoneDelgMgr.IsAllDone();
		}

		/// <summary>
		/// Does a linear, exact-match search on PoolName without taking any lock, so callers must
		/// hold m_hSyncSeqs, as every caller here does.
		/// </summary>
		private SequencePool QuerySeqByName(string name)
		{
			if (m_bDisposing || m_bDisposed || m_Sequences == null) return null;
			for (Int32 i = 0; i < m_Sequences.Count; i++)
			{
				if (m_Sequences[i] != null && m_Sequences[i].PoolName == name) return m_Sequences[i];
			}
			return null;
		}
		public SequencePool CreateSequence(string name)
		{
			if (m_bDisposing || m_bDisposed || string.IsNullOrEmpty(name)) return null;
			SequencePool p = null;
			Monitor.Enter(m_hSyncSeqs);
			try
			{
				// An existing pool with the same name is returned as it is, which keeps names
				// unique in the list; a new pool is built with the dispatcher's thread count.
				p = QuerySeqByName(name);
				if (p == null)
				{
					p = new SequencePool(name, m_Dispatcher.NumOfThreads, false, m_fpLogNormal, 
						m_fpLogWarning, m_fpLogError);
					if (p != null) m_Sequences.Add(p);
				}
			}
			finally { Monitor.Exit(m_hSyncSeqs); }
			return p;
		}
		public SequencePool GetSequence(string name)
		{
			if (m_bDisposing || m_bDisposed || string.IsNullOrEmpty(name)) return null;
			SequencePool p = null;
			Monitor.Enter(m_hSyncSeqs);
			try
			{
				p = QuerySeqByName(name);
			}
			finally { Monitor.Exit(m_hSyncSeqs); }
			return p;
		}
		public void DeleteSequence(string name)
		{
			if (m_bDisposing || m_bDisposed || string.IsNullOrEmpty(name)) return;
			Monitor.Enter(m_hSyncSeqs);
			try
			{
				SequencePool p = QuerySeqByName(name);
				if (p != null) m_Sequences.Remove(p);
			}
			finally { Monitor.Exit(m_hSyncSeqs); }
		}

		public bool TeachSequence(string name, SeqStepsCallInfo seq)
		{
			if (m_bDisposing || m_bDisposed || string.IsNullOrEmpty(name) ||
				seq == null || seq.Steps == null || seq.Steps.Count <= 0) return false;

			bool bRet = false;
			Monitor.Enter(m_hSyncSeqs);
			try
			{
				SequencePool p = QuerySeqByName(name);
				if (p != null)
				{
					// ApplyAllSequences runs only if Copy succeeds, and bRet is false if the name
					// is unknown or either step fails.
					if (bRet = p.Copy(seq)) bRet = p.ApplyAllSequences();
				}
			}
			finally { Monitor.Exit(m_hSyncSeqs); }
			return bRet;
		}

		public bool InspectImages(MTProcessedImages imgs)
		{
			if (m_bDisposing || m_bDisposed) return false;
			// The image set travels as the job context, and all three handlers dispose it on their
			// normal path.
			MTProcessingJob vjob = new MTProcessingJob(null, 
				new MTProcExecJobHandler(ExecInspectionImages), 
				new MTProcJobDoneHandler(ExecInspectionImagesDone), 
				new MTProcJobContHandler(HandleImages), 
				imgs);
			if (m_Dispatcher.AddJob(vjob, -1) != MTProcAddJobRetCode.NoError)
			{
				if (m_fpLogWarning != null)
					m_fpLogWarning(50, "[MTInspections::InspectImages] add images to thread pool fail.");
				return false;
			}
			return true;
		}
		private bool ExecInspectionImages(string threadNm, string jobNm, object context)
		{
			MTProcessedImages imgs = context as MTProcessedImages;
			// A non-image context, or an object that is being disposed, makes this return false
			// without disposing the context.
			if (imgs == null || m_bDisposing || m_bDisposed) return false;

			bool bFailed = false;

			// The chain runs only when the first name is set; with a null list or an empty first
			// name, the images are simply disposed and true is returned.
			if (imgs.InspectionSequences != null && !string.IsNullOrEmpty(imgs.InspectionSequences[0]))
			{
				List<PrevSequenceInfo> vc = new List<PrevSequenceInfo>();
				List<DataQueueItem<SeqStepsCallInfo>> vdsi = new List<DataQueueItem<SeqStepsCallInfo>>();

				// CurrentExecSeqCount counts the indexes handled so far, empty names included, so
				// a failure at index 2 leaves it at 2.
				imgs.CurrentExecSeqCount = 0;

				for (Int32 i = 0; i < imgs.InspectionSequences.Length; i++)
				{
					// An empty name after the first still adds a null entry, which keeps each
					// later result exactly one place after its index in vc.
					if (string.IsNullOrEmpty(imgs.InspectionSequences[i]))
					{
						if (i == 0)
                        {
                            List<StepCallingResultInfo> v = new List<StepCallingResultInfo>();
                            v.Add(new StepCallingResultInfo(null, null, null, 0, new SeqBasicDataItem[] 
                                { new SeqBasicDataItem(imgs, typeof(MTProcessedImages)) }, null));
						    vc.Add(new PrevSequenceInfo(false, v, false, null, false, null));
                        }
                        else vc.Add(null);
					}
					else
					{
						SeqStepsCallInfo seq = null;
						DataQueueItem<SeqStepsCallInfo> dsi = null;
						bool bExisted = false;

						// A sequence already borrowed earlier in this job is reused from vdsi, so
						// a name listed twice runs on the same item instead of taking a second one
						// from its pool.
						for (Int32 j = 0; j < vdsi.Count; j++)
						{
							if (imgs.InspectionSequences[i] == vdsi[j].Data.Name)
							{ dsi = vdsi[j]; if (dsi == null) break; seq = dsi.Data; break; }
						}
						// The pool list is searched under the sequence lock, so no other thread
						// changes or clears it meanwhile.
						Monitor.Enter(m_hSyncSeqs);
						try
						{
							if (dsi == null && m_Sequences != null && m_Sequences.Count > 0)
							{
								for (Int32 j = 0; j < m_Sequences.Count; j++)
								{
									if (m_Sequences[j] != null && m_Sequences[j].PoolName == imgs.InspectionSequences[i])
									{
										// If no pool has a free item, or the item holds no data,
										// seq stays null and the job ends as failed; an empty item
										// is returned to its pool first.
										if ((dsi = m_Sequences[j].Get()) == null) break;
										if (dsi.Data == null) { dsi.Back2Owner(); break; }
										bExisted = true;
										seq = dsi.Data; break;
									}
								}
							}
						}
						finally { Monitor.Exit(m_hSyncSeqs); }
						if (seq == null)
						{
							if (m_fpLogWarning != null)
								m_fpLogWarning(0,
									string.Format("[MTInspections::ExecInspectionImages] cannot get sequence {0}.", 
									imgs.InspectionSequences[i]));
							bFailed = true;
							break;
						}

						// Before the first sequence runs, a seed entry wrapping the image set is
						// added. For names A and B, this method's appends mean A is called with
						// [seed] and B with [seed, A's entry].
						if (i == 0)
                        {
                            List<StepCallingResultInfo> v = new List<StepCallingResultInfo>();
                            v.Add(new StepCallingResultInfo(null, null, null, 0, new SeqBasicDataItem[] 
                                { new SeqBasicDataItem(imgs, typeof(MTProcessedImages)) }, null));
						    vc.Add(new PrevSequenceInfo(false, v, false, null, false, null));
                        }

						SeqCallRetCode rt = seq.ExecSequence(true, ref vc, false);
						if (rt != SeqCallRetCode.NoError)
						{
							if (m_fpLogWarning != null)
								m_fpLogWarning(50,
									string.Format("[MTInspections::ExecInspectionImages] call {0} with error {1} in method {2}.", 
										imgs.InspectionSequences[i], rt.ToString(), seq.ErrMethod));
                            // A failed call still adds an entry, null, so later indexes stay
                            // aligned, and the chain goes on with the next name.
                            vc.Add(null);
                        }
                        else vc.Add(new PrevSequenceInfo(false, seq.ResultHistory,
                            false, seq.CarryingInfoHistory,
                            false, seq.DrawingHistory
                            ));

						// Only items newly taken from a pool are recorded here, so each borrowed
						// item is handed back exactly once at the end.
						if (bExisted) 
						{
							vdsi.Add(dsi);
						}
					}
					
					imgs.CurrentExecSeqCount++;
				}
				//release all the sequence in pools
				for (Int32 i = 0; i < vc.Count; i++)
				{
					if (vc[i] != null) { vc[i].Dispose(); vc[i] = null; }
				}
				vc.Clear();
				vc = null;
				// The entries in vc are disposed before the borrowed items go back to their pools.
				for (Int32 i = 0; i < vdsi.Count; i++) { if (vdsi[i] != null) vdsi[i].Back2Owner(); }
				vdsi.Clear();
				vdsi = null;
			}
			// The image set is disposed whether or not a sequence failed, as long as the method
			// got past its first check.
			imgs.Dispose();

			return !bFailed;
		}
		/// <summary>
		/// This handler and HandleImages both dispose the context, using the MTProcessedImages
		/// Dispose first and falling back to any IDisposable.
		/// </summary>
		private void ExecInspectionImagesDone(object context)
		{
			MTProcessedImages imgs = context as MTProcessedImages;
			IDisposable d = context as IDisposable;
			if (imgs != null) imgs.Dispose();
			else if (d != null) d.Dispose();
		}
		private void HandleImages(object context)
		{
			MTProcessedImages imgs = context as MTProcessedImages;
			IDisposable d = context as IDisposable;
			if (imgs != null) imgs.Dispose();
			else if (d != null) d.Dispose();
		}

		public void ClearJobs()
		{
			if (m_bDisposing || m_bDisposed) return;

			if (m_Dispatcher != null) m_Dispatcher.Reset();
		}
		public bool AllJobsDone()
		{
			if (m_bDisposing || m_bDisposed) return true;
			// Returns true only when the dispatcher reports all done and its job count is zero or
			// less; during or after Dispose it always returns true.
			return (m_Dispatcher.JobAllDone() && m_Dispatcher.NumOfJobs <= 0);
		}

		public void LogInfo()
		{
			if (m_bDisposing || m_bDisposed) return;
			// Nothing is logged without a normal-log handler; otherwise the report sits between
			// +++ and --- lines that name this instance.
			if (m_fpLogNormal == null) return;

			m_fpLogNormal(string.Format("+++ MTInspections {0} +++", m_strGivenName));
			if (m_Dispatcher != null)
			{
				m_fpLogNormal(string.Format("[Insp]Thread Pool: {0}", m_Dispatcher.GivenName));
				m_fpLogNormal(string.Format(" [Insp]Create count = {0}/ Idle count = {1}", 
					m_Dispatcher.NumOfThreads, m_Dispatcher.IdleThreads));
				m_fpLogNormal(string.Format(" [Insp]Number jobs = {0}", m_Dispatcher.NumOfJobs));
			}
			if (m_Sequences != null)
			{
				m_fpLogNormal(string.Format("[Insp]Sequence pool count = {0}", m_Sequences.Count));
				for (Int32 i = 0; i < m_Sequences.Count; i++)
				{
					if (m_Sequences[i] != null)
					{
						m_fpLogNormal(string.Format(" [Insp]Pool {0} {1}", i, m_Sequences[i].PoolName));
						m_fpLogNormal(string.Format("  [Insp]Create count = {0}/ Free count = {1}/ Inc rate = {2:F2}", 
							m_Sequences[i].Size, m_Sequences[i].FreeCount, m_Sequences[i].IncSacale));
					}
				}
			}
			if (m_refMemPool != null)
			{
				m_fpLogNormal(string.Format("[Insp]Mem Pool: alloc count = {0}/ free count = {1}.", 
					m_refMemPool.Size, m_refMemPool.FreeCount));
			}
			m_fpLogNormal(string.Format("--- MTInspections {0} ---", m_strGivenName));
		}
	}
}
