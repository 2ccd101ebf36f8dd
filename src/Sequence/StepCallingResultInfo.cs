/*
 * Records the outcome of one step call and groups the histories an earlier sequence hands to later
 * steps. StepCallingResultInfo is set once in its constructor and only read afterwards.
 * PrevSequenceInfo takes three lists, each with a flag saying whether it owns that list. Dispose
 * clears only the owned lists but drops its references to all three, so the properties read null
 * afterwards and a second Dispose does nothing.
 */
using System;
using System.Collections.Generic;

namespace CALDAZA.VCF35.Sequence
{
	/// <summary>
	/// What one step's call gave.
	/// </summary>
	public class StepCallingResultInfo
	{
		public string ClassName { get; private set; }
		public string MethodName { get; private set; }
		public object Owner { get; private set; }
		public int RetCode { get; private set; }
		/// <summary>
		/// Items the step returned; steps reach a batch through Data[0].Data of the first result.
		/// </summary>
		public SeqBasicDataItem[] Data { get; private set; }
		public string Message { get; private set; }

		public StepCallingResultInfo(string className, string methodName, object owner, int retCode,
			SeqBasicDataItem[] data, string message = null)
		{
			ClassName = className;
			MethodName = methodName;
			Owner = owner;
			RetCode = retCode;
			Data = data;
			Message = message;
		}
	}

	/// <summary>
	/// The histories of an earlier sequence; Dispose clears the lists it owns.
	/// </summary>
	public class PrevSequenceInfo : IDisposable
	{
		private bool m_bOwnResults, m_bOwnCarrying, m_bOwnDrawing;

		public List<StepCallingResultInfo> ResultHistory { get; private set; }
		public List<SeqBasicDataItem> CarryingInfoHistory { get; private set; }
		public List<SeqBasicDataItem> DrawingHistory { get; private set; }

		/// <summary>
		/// Only the result list is required; the carrying and drawing lists default to null and
		/// unowned.
		/// </summary>
		public PrevSequenceInfo(bool bOwnResults, List<StepCallingResultInfo> results,
			bool bOwnCarrying = false, List<SeqBasicDataItem> carrying = null,
			bool bOwnDrawing = false, List<SeqBasicDataItem> drawing = null)
		{
			m_bOwnResults = bOwnResults;
			m_bOwnCarrying = bOwnCarrying;
			m_bOwnDrawing = bOwnDrawing;
			ResultHistory = results;
			CarryingInfoHistory = carrying;
			DrawingHistory = drawing;
		}

		public void Dispose()
		{
			// A list passed without ownership stays intact for its other holders, as in the
			// sequence test that reuses one list across several runs.
			if (m_bOwnResults && ResultHistory != null) ResultHistory.Clear();
			if (m_bOwnCarrying && CarryingInfoHistory != null) CarryingInfoHistory.Clear();
			if (m_bOwnDrawing && DrawingHistory != null) DrawingHistory.Clear();
			ResultHistory = null;
			CarryingInfoHistory = null;
			DrawingHistory = null;
		}
	}
}
