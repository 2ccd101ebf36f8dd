using System;

namespace CALDAZA.VCF35.Sequence
{
	/// <summary>
	/// Frees a context handed over with a SeqBasicDataItem.
	/// </summary>
	public delegate void SeqBasicDataItemResourceHandler(SeqBasicDataItem context);
	/// <summary>
	/// Told when all jobs are done (bDone true) or the wait was broken (bDone false, with msg).
	/// </summary>
	public delegate void MTJobAllDoneCallHandler(SeqBasicDataItem context, bool bDone, string msg);

	/// <summary>
	/// A value and the type it is to be read as.
	/// </summary>
	public class SeqBasicDataItem
	{
		public object Data { get; private set; }
		public Type DataType { get; private set; }

		public SeqBasicDataItem(object data, Type type)
		{
			Data = data;
			DataType = type;
		}
	}
}
