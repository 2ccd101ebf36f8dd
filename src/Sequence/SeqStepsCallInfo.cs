using System;
using System.Collections.Generic;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.ResourceMgr;

namespace CALDAZA.VCF35.Sequence
{
	/// <summary>
	/// A sequence of steps run in order on one thread, with the histories of its last run.
	/// </summary>
	public class SeqStepsCallInfo : IDisposable
	{
		private string m_strName = null;
		private object m_Owner = null;

		public int ID { get; private set; }
		public List<SeqClassCreatedStepCallInfo> Steps { get; private set; }
		public LogNormalHandler NorLog { get; set; }
		public LogWarningHandler WrnLog { get; set; }
		public LogErrorHandler ErrLog { get; set; }
		/// <summary>
		/// "Class::Method" of the step that failed in the last run, else null.
		/// </summary>
		public string ErrMethod { get; private set; }
		public List<StepCallingResultInfo> ResultHistory { get; private set; }
		public List<SeqBasicDataItem> CarryingInfoHistory { get; private set; }
		public List<SeqBasicDataItem> DrawingHistory { get; private set; }

		/// <summary>
		/// The given name, or for a sequence pool's item the pool's name.
		/// </summary>
		public string Name
		{
			get
			{
				DataQueueItem<SeqStepsCallInfo> item = m_Owner as DataQueueItem<SeqStepsCallInfo>;
				SequencePool pool = item == null ? null : item.Owner as SequencePool;
				return m_strName ?? (pool == null ? null : pool.PoolName);
			}
		}

		public SeqStepsCallInfo(string name, object owner)
			: this(-1, owner)
		{
			m_strName = name;
		}

		public SeqStepsCallInfo(int id, object owner)
		{
			ID = id;
			m_Owner = owner;
			Steps = new List<SeqClassCreatedStepCallInfo>();
			ResultHistory = new List<StepCallingResultInfo>();
			CarryingInfoHistory = new List<SeqBasicDataItem>();
			DrawingHistory = new List<SeqBasicDataItem>();
		}

		public void Add(SeqClassCreatedStepCallInfo step)
		{
			if (step != null) Steps.Add(step);
		}

		public void Clear()
		{
			Steps.Clear();
		}

		/// <summary>
		/// Runs the steps in order; the first failing step stops the run unless bContinueOnError,
		/// and with bLogError it is logged through ErrLog. Returns the first failure's code.
		/// </summary>
		public SeqCallRetCode ExecSequence(bool bLogError, ref List<PrevSequenceInfo> prev, bool bContinueOnError)
		{
			return Run(prev, bLogError, bContinueOnError, null);
		}

		/// <summary>
		/// Runs as ExecSequence and gives each step's SeqCallRetCode in outList, one byte a step.
		/// </summary>
		public SeqCallRetCode ExecSequenceEx(ExecSeqSubfunction sub, ref List<PrevSequenceInfo> prev, bool bContinueOnError, ref byte[] outList)
		{
			outList = new byte[Steps.Count];
			return Run(prev, false, bContinueOnError, outList);
		}

		private SeqCallRetCode Run(List<PrevSequenceInfo> prev, bool bLogError, bool bContinueOnError, byte[] outList)
		{
			ResultHistory.Clear();
			CarryingInfoHistory.Clear();
			DrawingHistory.Clear();
			ErrMethod = null;
			SeqCallRetCode ret = SeqCallRetCode.Success;
			for (int i = 0; outList != null && i < outList.Length; i++) outList[i] = (byte)SeqCallRetCode.NotExecuted;
			for (int i = 0; i < Steps.Count; i++)
			{
				SeqBasicDataItem[] data;
				string msg;
				SeqCallRetCode rc = Steps[i].Call(prev, this, out data, out msg);
				ResultHistory.Add(new StepCallingResultInfo(Steps[i].OwnerClassName, Steps[i].MethodName, this, (int)rc, data, msg));
				if (outList != null) outList[i] = (byte)rc;
				if (rc == SeqCallRetCode.Success) continue;
				if (ret == SeqCallRetCode.Success)
				{
					ret = rc;
					ErrMethod = string.Format("{0}::{1}", Steps[i].OwnerClassName, Steps[i].MethodName);
				}
				if (bLogError && ErrLog != null)
					ErrLog(0, string.Format("[SeqStepsCallInfo::{0}] step {1}::{2} gave {3} {4}", Name, Steps[i].OwnerClassName, Steps[i].MethodName, rc, msg));
				if (!bContinueOnError) break;
			}
			return ret;
		}

		public void Dispose()
		{
			Steps.Clear();
			ResultHistory.Clear();
			CarryingInfoHistory.Clear();
			DrawingHistory.Clear();
		}
	}
}
