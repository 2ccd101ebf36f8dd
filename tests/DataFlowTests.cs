/*
 * Drives AsyncDataFlowScenario1 end to end with the TestSteps from TestKit. NewFlow gives each
 * test a fresh flow with pool "insp" taught Inspect, after clearing the shared Batches, Gate and
 * Entered. Batches are added by hand or as camera frames. Because steps run on worker threads,
 * completion is observed by polling Seen() or a freed list with WaitUntil. Gate lets a test hold
 * the inspection step to see what happens to running, queued and open work. Contexts made with Ctx
 * and Recorder record their names when the flow frees them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALDAZA.VCF35.Camera;
using CALDAZA.VCF35.Memory;
using CALDAZA.VCF35.ResourceMgr;
using CALDAZA.VCF35.Sequence;
using Xunit;
using static TestKit;

/// <summary>
/// The jobs of AsyncDataFlowScenario1: batches by hand and from a camera, pools, files, done calls.
/// </summary>
public class DataFlowTests
{
	[Fact]
	public void BuildFromArguments_GivesTheValuesBack()
	{
		string dir = TempDir();
		using (AsyncDataFlowScenario1 flow = new AsyncDataFlowScenario1(2, 3, 5, 0.25, 16, 8, 8, 3, 4, 6, 0.75, dir, null, null, null))
		{
			// Constructor arguments map in order onto these twelve properties.
			Assert.Equal(new object[] { 2, 3, 5, 0.25, 16, 8, 8, 3, 4, 6, 0.75, dir },
				new object[] { flow.PreprocessingThreads, flow.PreprocessingMemPoolMin, flow.PreprocessingMemPoolMax, flow.PreprocessingMemPoolInc,
					flow.ImageWidth, flow.ImageHeight, flow.ImageFormat, flow.InspectionThreads, flow.InspectionMemPoolMin,
					flow.InspectionMemPoolMax, flow.InspectionMemPoolInc, flow.DefaultFolderPath });
			// The current image folder is the CamImg subfolder of the default folder.
			Assert.Equal(Path.Combine(dir, "CamImg"), flow.GetCurrFolderPath()[0]);
		}
	}

	[Fact]
	public void InspectionPools_AreCreatedTaughtFoundAndRemoved()
	{
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			Assert.True(flow.InspectionCreateSequencePool("second"));
			// NewFlow already created "insp", so it is listed first.
			Assert.Equal(new[] { "insp", "second" }, flow.GetInspectionPoolList().Select(p => p.PoolName));
			SeqStepsCallInfo item = flow.InspectionGetPool("insp").GetFromID(0);
			// The pool's item is named after the pool, not after the "taught" name Seq gives the
			// sequence.
			Assert.Equal("insp", item.Name);
			Assert.Equal("Inspect", item.Steps.Single().MethodName);
			Assert.False(flow.InspectionTeachPool("unknown", Seq("Inspect")));
			// An empty sequence is rejected, as is a pool name that does not exist.
			Assert.False(flow.InspectionTeachPool("second", Seq()));
			Assert.True(flow.InspectionRemovePool("second"));
			Assert.Null(flow.InspectionGetPool("second"));
		}
	}

	[Fact]
	public void PreprocessingSequence_RunsBeforeInspectionUntilRemoved()
	{
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			// "other" is registered but is only named by the last session.
			Assert.True(flow.PreprocessNewSeq(Seq("Sum"), "other"));
			Assert.True(flow.PreprocessNewSeq(Seq("AddTen"), "prep"));
			// In round 1 "prep" runs AddTen, so Image(20) with mean 20.5 is seen as 30.5. After
			// "prep" is removed, round 2 names a missing sequence and its image is inspected
			// unchanged at 20.5.
			for (int n = 1; n <= 2; n++)
			{
				uint id = 0;
				Assert.True(flow.PreprocessCreateImageSession(null, null, 1, false, false, new[] { "prep" }, new[] { "insp" }, ref id));
				Assert.True(AddImage(flow, id, 0, 20));
				Assert.True(flow.PreprocessAddImageDone(id));
				WaitUntil(() => Seen().Length == n);
				Assert.True(flow.PreprocessRemoveSeq("prep"));
			}
			// Preprocessing records read "sequence:Class::Method=return code".
			Assert.Equal(new[] { "prep:TestSteps::AddTen=0" }, Seen()[0].Preprocessed);
			Assert.Equal(new[] { 30.5 }, Seen()[0].Means);
			Assert.Empty(Seen()[1].Preprocessed);
			Assert.Equal(new[] { 20.5 }, Seen()[1].Means);

			// a pool removed after the session resolved it times out; the next one still gets the images
			Assert.True(flow.PreprocessNewSeq(Seq("AddTen"), "prep"));
			uint id2 = 0;
			Assert.True(flow.PreprocessCreateImageSession(null, null, 2, false, false, new[] { "prep", "other" }, new[] { "insp" }, ref id2));
			Assert.True(AddImage(flow, id2, 0, 20));
			Assert.True(AddImage(flow, id2, 1, 40));
			// The session resolved "prep" when it was created, so removing it now makes that part
			// wait out a timeout, hence the 30-second wait below.
			Assert.True(flow.PreprocessRemoveSeq("prep"));
			Assert.True(flow.PreprocessAddImageDone(id2));
			WaitUntil(() => Seen().Length == 3, 30000);
			Assert.Equal(new[] { "other:TestSteps::Sum=0" }, Seen()[2].Preprocessed);
		}
	}

	[Fact]
	public void FailingPreprocessingStep_IsRecordedAndTheBatchStillInspected()
	{
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			Assert.True(flow.PreprocessNewSeq(Seq("Throw"), "prep"));
			uint id = 0;
			Assert.True(flow.PreprocessCreateImageSession(null, null, 1, "prep", false, false, "insp", ref id));
			Assert.True(AddImage(flow, id, 0, 20));
			Assert.True(flow.PreprocessAddImageDone(id));
			WaitUntil(() => Seen().Length == 1);
			// The exception becomes the CallException code in the record, yet the batch is still
			// inspected.
			Assert.Equal(new[] { "prep:TestSteps::Throw=" + (byte)SeqCallRetCode.CallException }, Seen()[0].Preprocessed);
		}
	}

	[Fact]
	public void HandAddedBatch_IsPreprocessedInspectedAndFreed()
	{
		List<string> freed = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		using (LocMemBufferPool own = new LocMemBufferPool(W, H, 8, 1, false))
		{
			Assert.True(flow.PreprocessNewSeq(Seq("AddTen"), "prep"));
			uint id = 0;
			Assert.True(flow.PreprocessCreateImageSession(Ctx("session"), Recorder(freed), 2, "prep", false, false, "insp", ref id));
			// Rows padded to W + 4 bytes; each W-byte row of Image(20) starts at y * (W + 4).
			byte[] padded = new byte[(W + 4) * H];
			for (int y = 0; y < H; y++) System.Array.Copy(Image(20), y * W, padded, y * (W + 4), W);
			// Passing W + 4 lets the flow skip the padding, so the image still reads as mean 20.5
			// before AddTen.
			Assert.True(Pinned(padded, p => flow.PreprocessAddImage(id, 0, Ctx("img0"), Recorder(freed), p, W, H, 8, W + 4)));
			var item = own.Get();
			Pinned(Image(40), p => item.Data.Copy(p, W, H, 0, 8));
			// A buffer taken from the test's own pool is handed over instead of raw pixels.
			Assert.True(flow.PreprocessAddImage(id, 1, Ctx("img1"), Recorder(freed), item, true));
			Assert.True(flow.PreprocessAddImageDone(id));
			WaitUntil(() => Has(freed, "session", "img0", "img1"));
			Assert.Equal(new[] { 30.5, 50.5 }, Seen().Single().Means);
			Assert.Equal(new[] { "prep:TestSteps::AddTen=0" }, Seen().Single().Preprocessed);
			// The borrowed buffer is back in its pool once the batch is done.
			Assert.Equal(1, own.FreeCount);

			// Reuses id for a second session that is deleted before completion.
			Assert.True(flow.PreprocessCreateImageSession(Ctx("dropped"), Recorder(freed), 1, "prep", false, false, "insp", ref id));
			Assert.True(AddImage(flow, id, 0, 20, Ctx("dropped0"), Recorder(freed)));
			Assert.True(flow.PreprocessDeleteSession(id));
			// Checked without waiting: deleting a session frees its contexts before the call
			// returns.
			Assert.True(Has(freed, "dropped", "dropped0"));
			// A deleted session accepts no more images.
			Assert.False(AddImage(flow, id, 0, 20));
			Assert.Single(Seen());
		}
	}

	[Fact]
	public void SessionWithEmptySlots_IsDroppedWithItsContextsFreed()
	{
		List<string> freed = new List<string>(), log = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir(), log))
		{
			uint id = 0;
			// Null preprocessing name, so only inspection is named.
			Assert.True(flow.PreprocessCreateImageSession(Ctx("session"), Recorder(freed), 2, null, false, false, "insp", ref id));
			Assert.True(AddImage(flow, id, 0, 20, Ctx("img0"), Recorder(freed)));
			// Index 2 is outside a session of two slots and is refused.
			Assert.False(AddImage(flow, id, 2, 20));
			// Completing with slot 1 empty leaves nothing to reload from, so the batch is dropped
			// with a log line, no inspection, and its contexts freed.
			Assert.True(flow.PreprocessAddImageDone(id));
			WaitUntil(() => Has(freed, "session", "img0"));
			Assert.Contains(log, m => m.Contains("cannot reload from file"));
			Assert.Empty(Seen());
		}
	}

	[Fact]
	public void CameraFrames_FillTheActiveSessionOnlyWhenAllowed()
	{
		List<string> freed = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			Assert.True(flow.PreprocessNewSeq(Seq("AddTen"), "prep"));
			uint id = 0;
			// Three-slot session that camera frames will fill.
			Assert.True(flow.PreprocessCreateImageSession(null, null, 3, false, false, new[] { "prep" }, new[] { "insp" }, ref id));
			Assert.True(flow.PreprocessActiveSession(id, true));
			// Only frames from registered camera indices are taken.
			flow.AddCtrlCamIndex(3);
			// Index 3 is past the last slot of a three-slot session.
			Assert.False(flow.PreprocessSetCurrImageIndex(3));
			Assert.True(flow.PreprocessSetCurrImageIndex(0));
			// Ignored, because camera image flow control is still off.
			Pinned(Image(200), p => { flow.PreprocessHandleCamImageAsync(3, ECamImgStatus.Normal, p, W, H, 8, 0); return 0; });
			Assert.False(flow.GetCtrlPreprocessImgFlow());
			flow.ControlPreprocessCamImageFlow(true);
			Assert.True(flow.GetCtrlPreprocessImgFlow());
			// Camera 5 is not registered, so this frame is ignored even with flow control on.
			Pinned(Image(200), p => { flow.PreprocessHandleCamImageAsync(5, ECamImgStatus.Normal, p, W, H, 8, 0); return 0; });
			// Fills slot 0: Image(20) plus AddTen gives 30.5.
			Pinned(Image(20), p => { flow.PreprocessHandleCamImageAsync(3, ECamImgStatus.Normal, p, W, H, 8, 0); return 0; });

			Assert.True(flow.PreprocessSetCurrImageIndex(1));
			flow.RmvCtrlCamIndex(3);
			// Ignored while camera 3 is unregistered; after it is added back, Image(40) fills slot
			// 1 and gives 50.5.
			Pinned(Image(200), p => { flow.PreprocessHandleCamImageSync(3, 0, p, W, H, 8, 0); return 0; });
			flow.AddCtrlCamIndex(3);
			Pinned(Image(40), p => { flow.PreprocessHandleCamImageSync(3, 0, p, W, H, 8, 0); return 0; });

			// Attaches a context to slot 2 before its frame arrives.
			Assert.True(flow.PreprocessSetImageInfo(2, Ctx("img2"), Recorder(freed)));
			flow.ResetCtrlCamIndex();
			// ResetCtrlCamIndex cleared every index, so this frame is dropped, and dropping it
			// frees no slot context.
			Pinned(Image(200), p => { flow.PreprocessHandleCamImageHw(3, 0, p, W, H, 8, 0); return 0; });
			Assert.Empty(freed);
			flow.AddCtrlCamIndex(3);
			// Fills slot 2: Image(60) gives 70.5, which completes the batch without
			// PreprocessAddImageDone.
			Pinned(Image(60), p => { flow.PreprocessHandleCamImageHw(3, 0, p, W, H, 8, 0); return 0; });

			WaitUntil(() => Seen().Length == 1);
			Assert.Equal(new[] { 30.5, 50.5, 70.5 }, Seen()[0].Means);
			Assert.Equal(new[] { "prep:TestSteps::AddTen=0" }, Seen()[0].Preprocessed);
			// The slot 2 context is freed only after the batch has been processed.
			WaitUntil(() => Has(freed, "img2"));
		}
	}

	[Fact]
	public void WrittenImages_AreKeptOnDiskAndReloadedForInspection()
	{
		string dir = TempDir(), cfg = Path.Combine(dir, "flow.cfg"), moved = Path.Combine(dir, "moved");
		using (AsyncDataFlowScenario1 flow = NewFlow(dir, cfg: cfg))
		{
			uint id = 0;
			// No preprocessing; images are written to disk and reloaded for inspection.
			Assert.True(flow.PreprocessCreateImageSession(null, null, 2, true, true, null, new[] { "insp" }, ref id));
			Assert.True(AddImage(flow, id, 0, 20));
			Assert.True(AddImage(flow, id, 1, 40));
			Assert.True(flow.PreprocessAddImageDone(id));
			WaitUntil(() => Seen().Length == 1);
			Assert.Equal(new[] { 20.5, 40.5 }, Seen()[0].Means);
			Assert.Equal(Path.Combine(dir, "CamImg"), flow.GetCurrFolderPath()[0]);
			// One .dat file per image in the CamImg folder.
			Assert.Equal(2, Directory.GetFiles(flow.GetCurrFolderPath()[0], "*.dat").Length);
			Assert.True(flow.ChangeFileFolderRoot(moved));
			Assert.Equal(Path.Combine(moved, "CamImg"), flow.GetCurrFolderPath()[0]);
		}
		// ChangeFileFolderRoot also stored the new root in the settings file, since a flow built
		// from cfg starts with it.
		using (AsyncDataFlowScenario1 again = new AsyncDataFlowScenario1(cfg, null, null, null, null))
			Assert.Equal(moved, again.DefaultFolderPath);
	}

	[Fact]
	public void DoneCalls_ReportDoneOrBreakToRegisteredNames()
	{
		List<string> calls = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			Assert.True(flow.RegAsyncDoneCall("a", Ctx("a"), (c, done, msg) => { lock (calls) calls.Add(c.Data + ":" + done + ":" + msg); }));
			// With Gate reset, Inspect blocks, so the job stays busy.
			TestSteps.Gate.Reset();
			uint id = 0;
			Assert.True(flow.PreprocessCreateImageSession(null, null, 1, null, false, false, "insp", ref id));
			Assert.True(AddImage(flow, id, 0, 20));
			Assert.True(flow.PreprocessAddImageDone(id));
			Assert.False(flow.AllJobDone());
			Assert.True(flow.EnablePollAllJobDone());
			// Disabling polling while the job is busy reports false with "break by user!" to each
			// registered name.
			WaitUntil(() => { flow.DisablePollJobDone(); lock (calls) return calls.Count == 1; });
			Assert.Equal("a:False:break by user!", calls[0]);

			TestSteps.Gate.Set();
			Assert.True(flow.EnablePollAllJobDone());
			WaitUntil(() => { lock (calls) return calls.Count == 2; });
			// After the gate opens, polling reports done with an empty message.
			Assert.Equal("a:True:", calls[1]);
			Assert.True(flow.AllJobDone());

			flow.UnregAsyncDoneCall("a");
			// Only "b" is called once "a" is unregistered.
			Assert.True(flow.RegAsyncDoneCall("b", Ctx("b"), (c, done, msg) => { lock (calls) calls.Add(c.Data + ":" + done + ":" + msg); }));
			Assert.True(flow.EnablePollAllJobDone());
			WaitUntil(() => { lock (calls) return calls.Count == 3; });
			Assert.Equal("b:True:", calls[2]);
		}
	}

	[Fact]
	public void ResetJobs_DropsSessionsAndQueuedBatches()
	{
		List<string> freed = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir()))
		{
			TestSteps.Gate.Reset();
			uint id = 0;
			// One inspection thread: batch0 enters Inspect and blocks, and batch1 waits in the
			// queue. In round 2, Entered is already 1, so the wait returns at once.
			for (int n = 0; n < 2; n++)
			{
				Assert.True(flow.PreprocessCreateImageSession(Ctx("batch" + n), Recorder(freed), 1, null, false, false, "insp", ref id));
				Assert.True(AddImage(flow, id, 0, 20));
				Assert.True(flow.PreprocessAddImageDone(id));
				WaitUntil(() => TestSteps.Entered == 1);
			}
			Assert.True(flow.PreprocessCreateImageSession(Ctx("open"), Recorder(freed), 1, null, false, false, "insp", ref id));
			// Frees the queued batch and the open session but not the batch still running.
			flow.ResetJobs(false);
			Assert.True(Has(freed, "batch1", "open"));
			Assert.False(Has(freed, "batch0"));
			// The open session is gone after the reset.
			Assert.False(AddImage(flow, id, 0, 20));
			TestSteps.Gate.Set();
			// By the time this call returns, the released batch has finished, so exactly one batch
			// was seen.
			flow.ResetJobs(true);
			Assert.True(flow.AllJobDone());
			Assert.Single(Seen());
		}
	}

	[Fact]
	public void LogCurrentInfo_DescribesBothStages()
	{
		List<string> log = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(TempDir(), log))
		{
			Assert.True(flow.PreprocessNewSeq(Seq("AddTen"), "prep"));
			flow.LogCurrentInfo();
			// Exact log lines naming both stages and each pool by index and name.
			Assert.Contains("+++ MTConcurrBuffProcess(Given Name = AsyncDataFlowScenario1) +++", log);
			Assert.Contains(" [Preprocess]Pool 0 prep", log);
			Assert.Contains(" [Insp]Pool 0 insp", log);
			Assert.Contains("--- MTInspections AsyncDataFlowScenario1 ---", log);
		}
	}

	[Fact]
	public void Dispose_FreesOpenSessionsAndLeavesCallsInert()
	{
		List<string> freed = new List<string>();
		AsyncDataFlowScenario1 flow = NewFlow(TempDir());
		uint id = 0;
		Assert.True(flow.PreprocessCreateImageSession(Ctx("session"), Recorder(freed), 2, null, false, false, "insp", ref id));
		Assert.True(AddImage(flow, id, 0, 20, Ctx("img0"), Recorder(freed)));
		// Disposing frees contexts of a session that was never completed.
		flow.Dispose();
		Assert.True(Has(freed, "session", "img0"));
		// A second Dispose is harmless; afterwards calls fail or return null, and AllJobDone
		// reports true.
		flow.Dispose();
		Assert.False(flow.PreprocessAddImageDone(id));
		Assert.Null(flow.InspectionGetPool("insp"));
		Assert.Null(flow.GetCurrFolderPath());
		Assert.False(flow.EnablePollAllJobDone());
		Assert.True(flow.AllJobDone());
	}
}
