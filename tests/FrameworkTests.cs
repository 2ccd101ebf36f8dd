/*
 * Checks the building blocks without a data flow: the buffer center and pools that lend memory,
 * the job dispatcher and inspection thread pool, repository delegates that hold completion, buffer
 * copying and file round trips, step sequences, and the disposal of image sets. Jobs are held with
 * a local gate or a CPU threshold so that queued and running states can be told apart. Buffers use
 * TestKit's W x H 8-bit size unless a test shrinks one on purpose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CALDAZA.VCF35.Async;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.ResourceMgr;
using CALDAZA.VCF35.Sequence;
using Xunit;
using static TestKit;

/// <summary>
/// The framework parts the data flow rests on: pools, buffers, job threads and sequences.
/// </summary>
public class FrameworkTests
{
	[Fact]
	public void BufferResourceCenter_LendsUpToEachMaximumBetweenOpenAndClose()
	{
		// As the asserts show, this center lends at most three local buffers and one common
		// buffer.
		BufferResourceCenter center = new BufferResourceCenter(1, 3, true, 1, 1, true, W, H, 8);
		uint w = 0, h = 0, bits = 0;
		object ctx = null;
		// Nothing is lent before Open.
		Assert.Equal(IntPtr.Zero, center.ObtainLocMem(ref w, ref h, ref bits, ref ctx));
		Assert.True(center.Open());
		// Each loan returns its own context, which is kept for the release below.
		var lent = Enumerable.Range(0, 3).Select(i => { object c = null; Assert.NotEqual(IntPtr.Zero, center.ObtainLocMem(ref w, ref h, ref bits, ref c)); return c; }).ToList();
		Assert.Equal(new uint[] { W, H, 8 }, new[] { w, h, bits });
		// A fourth loan fails and leaves ctx untouched.
		Assert.Equal(IntPtr.Zero, center.ObtainLocMem(ref w, ref h, ref bits, ref ctx));
		Assert.Null(ctx);
		// Releasing one context makes room for one more loan.
		center.ReleaseLocMem(lent[0]);
		Assert.NotEqual(IntPtr.Zero, center.ObtainLocMem(ref w, ref h, ref bits, ref ctx));

		Assert.NotEqual(IntPtr.Zero, center.ObtainComMem(ref w, ref h, ref bits, ref ctx));
		object none = null;
		Assert.Equal(IntPtr.Zero, center.ObtainComMem(ref w, ref h, ref bits, ref none));
		center.ReleaseComMem(ctx);
		Assert.NotEqual(IntPtr.Zero, center.ObtainComMem(ref w, ref h, ref bits, ref ctx));
		center.Close();
		// After Close, loans fail again.
		Assert.Equal(IntPtr.Zero, center.ObtainComMem(ref w, ref h, ref bits, ref ctx));
	}

	[Fact]
	public void SequencePool_WithoutGrowthHandsOutExactlyItsSize()
	{
		// Size 2 with growth off, so a third Get returns null.
		using (SequencePool pool = new SequencePool("p", 2, false, null, null, null))
		{
			var a = pool.Get();
			Assert.NotNull(pool.Get());
			Assert.Null(pool.Get());
			a.Back2Owner();
			// A second Back2Owner for the same item does not return it twice; FreeCount stays 1.
			a.Back2Owner();
			Assert.Equal(1, pool.FreeCount);
			Assert.Same(a, pool.Get());
			// Items carry a sequence named after the pool.
			Assert.Equal("p", a.Data.Name);
			Assert.Equal(2, pool.Size);
		}
	}

	[Fact]
	public void Dispatcher_RunsJobsOnWorkersAndFreesDroppedOnesOnce()
	{
		List<string> ran = new List<string>(), freed = new List<string>();
		ManualResetEvent gate = new ManualResetEvent(false);
		// Each job blocks on gate, then records thread/job/context; its free handler records only
		// the context.
		MTProcessingJob Job(string name) => new MTProcessingJob(name,
			(thread, job, ctx) => { gate.WaitOne(); lock (ran) ran.Add(thread + "/" + job + "/" + ctx); return true; },
			ctx => { lock (ran) ran.Add("done " + ctx); },
			ctx => { lock (freed) freed.Add((string)ctx); }, name + "ctx");
		// One worker; thread names are the dispatcher name plus "#" and an index.
		MTProcessingThreadDispatcher tp = new MTProcessingThreadDispatcher(1, 0, true, "tp");
		Assert.Equal(MTProcAddJobRetCode.Success, tp.AddJob(Job("a")));
		// Job a is now running and blocked, so b only queues.
		WaitUntil(() => tp.IdleThreads == 0);
		Assert.Equal(MTProcAddJobRetCode.Success, tp.AddJob(Job("b")));
		Assert.False(tp.JobAllDone());
		// Reset frees the queued b but leaves the running a alone.
		tp.Reset();
		Assert.Equal(new[] { "bctx" }, freed);
		Assert.Equal(MTProcAddJobRetCode.Success, tp.AddJob(Job("c")));
		gate.Set();
		WaitUntil(() => tp.JobAllDone());
		// b never ran; a and c each ran and then reported done.
		Assert.Equal(new[] { "tp#0/a/actx", "done actx", "tp#0/c/cctx", "done cctx" }, ran);

		gate.Reset();
		tp.AddJob(Job("d"));
		WaitUntil(() => tp.IdleThreads == 0);
		tp.AddJob(Job("e"));
		new Thread(() => { Thread.Sleep(100); gate.Set(); }).Start();
		// d is running and e is queued. Dispose frees e and returns only after d finishes, once
		// the helper thread opens the gate after 100 ms.
		tp.Dispose();
		tp.Dispose();
		Assert.Equal(new[] { "bctx", "ectx" }, freed);
		Assert.Contains("done dctx", ran);
		// A disposed dispatcher refuses new jobs without freeing them.
		Assert.Equal(MTProcAddJobRetCode.Terminated, tp.AddJob(Job("f")));
		Assert.Equal(2, freed.Count);
	}

	[Fact]
	public void InspectionPool_HoldsJobsWhileLoadIsOverThreshold()
	{
		bool ran = false;
		using (LocMemBufferPool mp = new LocMemBufferPool(W, H, 8, 1, false))
		using (ExecImageInspectionThreadPool tp = new ExecImageInspectionThreadPool(mp, 1, "insp", null, null, null))
		{
			// A threshold of double.MinValue means every load reading counts as too high, so
			// dispatching holds the job.
			tp.CPUUtilizationThreshold = double.MinValue;
			tp.PollingCpuLoadInterval = 20;
			tp.PollingCpuLoadCount = 2;
			tp.DispatchingIdleTimeout = 50;
			MTProcessedImages imgs = new MTProcessedImages(null, null, 1);
			imgs.ResetImage(0, new MTProcessedImgBuffer(0, null, null, new LocMemBuffer(W, H, 8), null));
			Assert.Equal(MTProcAddJobRetCode.NoError, tp.AddJob(new MTProcessingJob(null, (t, j, c) => ran = true, null, null, imgs)));
			Thread.Sleep(300);
			Assert.False(ran);
			Assert.Equal(1, tp.NumOfJobs);
			// Ignoring the dispatching control lets the held job run.
			tp.IgnoreDispatchingCtrl = true;
			WaitUntil(() => ran && tp.JobAllDone());
		}
	}

	[Fact]
	public void RepositoryHandlers_HoldAllDoneUntilTheyAreDoneOrRemoved()
	{
		bool busy = true;
		using (MTConcurrBuffProcess prep = new MTConcurrBuffProcess("p", 1, 1, 1, 0.5, W, H, 8, null, null, null, null))
		using (LocMemBufferPool mp = new LocMemBufferPool(W, H, 8, 1, false))
		using (MTInspections insp = new MTInspections("i", mp, 1, null, null, null))
		{
			// A null delegate is refused with id 0.
			Assert.Equal(0u, prep.AddRepoDelegate(null));
			uint id = prep.AddRepoDelegate(() => !busy);
			Assert.NotEqual(0u, id);
			Assert.False(prep.AllJobsDone());
			busy = false;
			// AllJobsDone is true only once every registered delegate returns true.
			Assert.True(prep.AllJobsDone());
			busy = true;
			prep.RemoveRepoDelegate(id);
			Assert.True(prep.AllJobsDone());
			prep.AddRepoDelegate(() => !busy);
			prep.ClearRepoDelegates();
			Assert.True(prep.IsAllDone());

			insp.AddRepoDelegate(() => !busy);
			Assert.False(insp.IsAllDone());
			insp.ClearRepoDelegates();
			Assert.True(insp.IsAllDone());
		}
	}

	[Fact]
	public void LocMemBuffer_CopiesPaddedRowsAndRoundTripsThroughFiles()
	{
		string dir = TempDir();
		// Source rows have a 12-byte pitch, 4 bytes more than W.
		byte[] padded = Enumerable.Range(0, 12 * H).Select(i => (byte)i).ToArray();
		using (LocMemBuffer a = new LocMemBuffer(W, H, 8))
		using (LocMemBuffer b = new LocMemBuffer(W, H, 8))
		using (LocMemBuffer small = new LocMemBuffer(W, H - 1, 8))
		{
			Assert.True(Pinned(padded, p => a.Copy(p, W, H, 12, 8)));
			byte[] px = new byte[W * H];
			System.Runtime.InteropServices.Marshal.Copy(a.Buffer, px, 0, px.Length);
			// Only the first W bytes of each source row land in the packed buffer.
			Assert.Equal(Enumerable.Range(0, H).SelectMany(y => padded.Skip(y * 12).Take(W)), px);
			// A buffer one row short refuses an H-row copy, and a zero pointer is refused too.
			Assert.False(Pinned(padded, p => small.Copy(p, W, H, 12, 8)));
			Assert.False(a.Copy(IntPtr.Zero, W, H, 0, 8));

			string file = Path.Combine(dir, "a.dat");
			Assert.True(a.SaveBinData(file));
			Assert.True(b.LoadBinData(file));
			byte[] back = new byte[W * H];
			System.Runtime.InteropServices.Marshal.Copy(b.Buffer, back, 0, back.Length);
			Assert.Equal(px, back);
			// Loading fails into a buffer of another size and from a missing file.
			Assert.False(small.LoadBinData(file));
			Assert.False(b.LoadBinData(Path.Combine(dir, "missing.dat")));
		}
	}

	[Fact]
	public void Sequence_PassesResultsOnAndStopsAtTheFirstFailingStep()
	{
		MTProcessedImages imgs = new MTProcessedImages(null, null, 1);
		LocMemBuffer buf = new LocMemBuffer(W, H, 8);
		Pinned(Image(1), p => buf.Copy(p, W, H, 0, 8));
		imgs.ResetImage(0, new MTProcessedImgBuffer(0, null, null, buf, null));
		// Built in the shape the flow uses: the batch is the first data item of the first result
		// of the first earlier sequence.
		List<PrevSequenceInfo> prev = new List<PrevSequenceInfo> { new PrevSequenceInfo(false, new List<StepCallingResultInfo>
			{ new StepCallingResultInfo(null, null, null, 0, new[] { new SeqBasicDataItem(imgs, typeof(MTProcessedImages)) }) }) };
		using (SeqStepsCallInfo seq = Seq("Sum", "Twice"))
		{
			byte[] codes = null;
			Assert.Equal(SeqCallRetCode.Success, seq.ExecSequenceEx(ExecSeqSubfunction.NoneSubfunction, ref prev, false, ref codes));
			Assert.Equal(new byte[] { 0, 0 }, codes);
			// Image(1) has 16 pixels of 1 and 16 of 2, so Sum gives 48 and Twice doubles it to 96.
			Assert.Equal(96L, seq.ResultHistory[1].Data[0].Data);
			Assert.Null(seq.ErrMethod);
		}
		List<string> errors = new List<string>();
		using (SeqStepsCallInfo seq = Seq("Sum", "Throw", "Twice"))
		{
			seq.ErrLog = (l, m) => errors.Add(m);
			// The run stops at Throw, leaving results for Sum and Throw only, and logs the
			// exception message once.
			Assert.Equal(SeqCallRetCode.CallException, seq.ExecSequence(true, ref prev, false));
			Assert.Equal("TestSteps::Throw", seq.ErrMethod);
			Assert.Equal(2, seq.ResultHistory.Count);
			Assert.Contains("step failed", errors.Single());
		}
		using (SeqStepsCallInfo seq = Seq("Missing", "Sum"))
		{
			byte[] codes = null;
			Assert.Equal(SeqCallRetCode.MethodNotFound, seq.ExecSequenceEx(ExecSeqSubfunction.NoneSubfunction, ref prev, false, ref codes));
			// Steps after the failing one report NotExecuted.
			Assert.Equal(new[] { (byte)SeqCallRetCode.MethodNotFound, (byte)SeqCallRetCode.NotExecuted }, codes);
			Assert.Equal("TestSteps::Missing", seq.ErrMethod);
		}
		imgs.Dispose();
	}

	[Fact]
	public void ImageSet_DisposedTwiceFreesEachContextAndBufferOnce()
	{
		List<string> freed = new List<string>();
		using (LocMemBufferPool pool = new LocMemBufferPool(W, H, 8, 1, false))
		{
			MTProcessedImages imgs = new MTProcessedImages(Ctx("set"), Recorder(freed), 3);
			var item = pool.Get();
			LocMemBuffer own = new LocMemBuffer(W, H, 8);
			imgs.ResetImage(0, new MTProcessedImgBuffer(0, Ctx("img0"), Recorder(freed), item.Data, item));
			imgs.ResetImage(1, new MTProcessedImgBuffer(1, Ctx("img1"), Recorder(freed), own, null));
			// An empty slot is allowed and frees nothing.
			imgs.ResetImage(2, new MTProcessedImgBuffer());
			imgs.Dispose();
			imgs.Dispose();
			// Slot contexts are freed before the set's own; the second Dispose frees nothing more.
			Assert.Equal(new[] { "img0", "img1", "set" }, freed);
			Assert.Equal(1, pool.FreeCount);
			// The pooled buffer goes back to its pool, while the buffer without a pool item is
			// released.
			Assert.Equal(IntPtr.Zero, own.Buffer);
		}
	}
}
