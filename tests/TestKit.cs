/*
 * Shared helpers and step methods for all test classes. TestSteps are the steps taught to
 * sequences; they find the batch in the first earlier result, and Inspect stores what it saw in
 * the static Batches list, which tests read through Seen(). Because Batches, Gate and Entered are
 * static and reset by NewFlow, test parallelization is disabled for the assembly. Images are W x H
 * 8-bit, built by Image, pinned by Pinned only for the length of one call, and waited on with
 * WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CALDAZA.VCF35.ResourceMgr;
using CALDAZA.VCF35.Sequence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What an inspection step saw of one batch.
/// </summary>
public class Seen
{
	/// <summary>
	/// Mean per image, in slot order.
	/// </summary>
	public double[] Means;
	/// <summary>
	/// One "sequence:step=code" entry per preprocessing sequence that ran.
	/// </summary>
	public string[] Preprocessed;
}

/// <summary>
/// The tests' step classes: the caller's part of a sequence.
/// </summary>
public class TestSteps
{
	/// <summary>
	/// Written from inspection threads under a lock on the list.
	/// </summary>
	public static List<Seen> Batches = new List<Seen>();
	/// <summary>
	/// Starts open; tests reset it to hold Inspect and set it to release it.
	/// </summary>
	public static ManualResetEvent Gate = new ManualResetEvent(true);
	/// <summary>
	/// Counts Inspect calls that have started, including those still held at Gate.
	/// </summary>
	public static int Entered;

	public static MTProcessedImages Batch(List<PrevSequenceInfo> prev)
	{
		return (MTProcessedImages)prev[0].ResultHistory[0].Data[0].Data;
	}

	public static byte[] Pixels(MTProcessedImgBuffer img)
	{
		byte[] px = new byte[img.Buffer.Width * img.Buffer.Height * img.Buffer.Bits / 8];
		Marshal.Copy(img.Buffer.Buffer, px, 0, px.Length);
		return px;
	}

	public SeqBasicDataItem[] AddTen(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
	{
		foreach (MTProcessedImgBuffer img in Batch(prev).Images)
		{
			// Adds 10 without clamping, so values above 245 wrap as the byte cast drops the carry;
			// tests use much smaller values.
			byte[] px = Pixels(img).Select(b => (byte)(b + 10)).ToArray();
			Marshal.Copy(px, 0, img.Buffer.Buffer, px.Length);
		}
		return null;
	}

	public SeqBasicDataItem[] Sum(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
	{
		// Sums only the first image, as a long.
		long sum = Pixels(Batch(prev).Images[0]).Sum(b => (long)b);
		return new SeqBasicDataItem[] { new SeqBasicDataItem(sum, typeof(long)) };
	}

	public SeqBasicDataItem[] Twice(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
	{
		// Reads the first step's result from this same sequence, so Twice must follow a step that
		// returned a long.
		long first = (long)seq.ResultHistory[0].Data[0].Data;
		return new SeqBasicDataItem[] { new SeqBasicDataItem(first * 2, typeof(long)) };
	}

	public SeqBasicDataItem[] Throw(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
	{
		throw new InvalidOperationException("step failed");
	}

	public SeqBasicDataItem[] Inspect(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
	{
		// Counted before the gate so tests can see the call has started while it is held.
		Interlocked.Increment(ref Entered);
		Gate.WaitOne();
		MTProcessedImages batch = Batch(prev);
		Seen seen = new Seen
		{
			Means = batch.Images.Select(i => Pixels(i).Average(b => (double)b)).ToArray(),
			Preprocessed = batch.ResultBuffers.Select(r => string.Format("{0}:{1}={2}", r.SeqName, r.Steps[0], r.Results[0])).ToArray(),
		};
		lock (Batches) Batches.Add(seen);
		return null;
	}
}

public static class TestKit
{
	/// <summary>
	/// Every test image is 8 x 4 pixels at 8 bits.
	/// </summary>
	public const int W = 8, H = 4;

	public static string TempDir()
	{
		// A fresh folder per call, so tests never share files.
		string dir = Path.Combine(Path.GetTempPath(), "vcf35tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// A flow of W x H 8-bit images with an inspection pool "insp" taught TestSteps.Inspect.
	/// </summary>
	public static AsyncDataFlowScenario1 NewFlow(string folder, List<string> log = null, string cfg = null)
	{
		// Clears the static step state left by an earlier test.
		lock (TestSteps.Batches) TestSteps.Batches.Clear();
		TestSteps.Gate.Set();
		TestSteps.Entered = 0;
		AsyncDataFlowScenario1 flow = new AsyncDataFlowScenario1(1, 2, 4, 0.5, W, H, 8, 1, 2, 4, 0.5, folder,
			msg => Log(log, msg), (l, msg) => Log(log, msg), (l, msg) => Log(log, msg));
		// Must succeed even before the file exists; the tests write it later through WriteParam or
		// ChangeFileFolderRoot.
		if (cfg != null) Assert.True(flow.ResetFromConfigFile(cfg, true, msg => Log(log, msg), (l, msg) => Log(log, msg), (l, msg) => Log(log, msg)));
		Assert.True(flow.InspectionCreateSequencePool("insp"));
		Assert.True(flow.InspectionTeachPool("insp", Seq("Inspect")));
		return flow;
	}

	private static void Log(List<string> log, string msg)
	{
		if (log != null) lock (log) log.Add(msg);
	}

	public static SeqStepsCallInfo Seq(params string[] methods)
	{
		SeqStepsCallInfo seq = new SeqStepsCallInfo("taught", null);
		foreach (string m in methods) seq.Add(new SeqClassCreatedStepCallInfo(typeof(TestSteps).FullName, m));
		return seq;
	}

	public static byte[] Image(byte value)
	{
		// Alternates value and value + 1, so every image has mean value + 0.5, e.g. Image(20)
		// gives 20.5.
		return Enumerable.Range(0, W * H).Select(i => (byte)(value + i % 2)).ToArray();
	}

	public static T Pinned<T>(byte[] px, Func<IntPtr, T> use)
	{
		GCHandle h = GCHandle.Alloc(px, GCHandleType.Pinned);
		// The pin lasts only for the call; callees must copy the pixels before returning.
		try { return use(h.AddrOfPinnedObject()); }
		finally { h.Free(); }
	}

	public static bool AddImage(AsyncDataFlowScenario1 flow, uint id, int index, byte value, SeqBasicDataItem ctx = null, SeqBasicDataItemResourceHandler fp = null)
	{
		return Pinned(Image(value), p => flow.PreprocessAddImage(id, index, ctx, fp, p, W, H, 8, 0));
	}

	public static void WaitUntil(Func<bool> cond, int ms = 10000)
	{
		// Polls every 10 ms; the final assert turns a timeout into a test failure.
		DateTime end = DateTime.Now.AddMilliseconds(ms);
		while (!cond() && DateTime.Now < end) Thread.Sleep(10);
		Assert.True(cond());
	}

	/// <summary>
	/// A context whose handler adds its name to freed.
	/// </summary>
	public static SeqBasicDataItem Ctx(string name)
	{
		// The name is the item's data, which Recorder casts back to a string.
		return new SeqBasicDataItem(name, typeof(string));
	}

	public static SeqBasicDataItemResourceHandler Recorder(List<string> freed)
	{
		// Locks because handlers run on the flow's worker threads.
		return c => { lock (freed) freed.Add((string)c.Data); };
	}

	public static bool Has(List<string> list, params string[] items)
	{
		// True only when every given name has been recorded.
		lock (list) return items.All(list.Contains);
	}

	public static Seen[] Seen()
	{
		lock (TestSteps.Batches) return TestSteps.Batches.ToArray();
	}
}
