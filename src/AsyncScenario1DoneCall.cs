/*
 * Holds a registered name, a sequence data item used as context, and an all-done handler, all set
 * together by the second constructor.
 */
using CALDAZA.VCF35.Sequence;

namespace CALDAZA.VCF35.ResourceMgr
{
	internal class AsyncScenario1DoneCall
	{
		internal string _strRegName;
		internal SeqBasicDataItem _Context;
		internal MTJobAllDoneCallHandler _fpDoneCall;

		internal AsyncScenario1DoneCall()
		{
		}
		internal AsyncScenario1DoneCall(string nm, SeqBasicDataItem contxt, MTJobAllDoneCallHandler fp)
		{
			_strRegName = nm;
			_Context = contxt;
			_fpDoneCall = fp;
		}
	}
}
