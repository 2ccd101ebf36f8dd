/*
 * Runs one small batch end to end through AsyncDataFlowScenario1. Two 64 x 48 8-bit images are
 * added by hand to a session, brightened by the Brighten step of sequence "prep", then measured by
 * the Mean step of pool "insp". Both steps reach the batch through the first result of the first
 * earlier sequence. Mean writes to the shared Report list from worker threads, which is why it
 * takes locks. Main creates the pool and sequence before the session that names them, waits on a
 * done callback once polling is enabled, prints the report and the written files, and returns 0
 * only for a finished run with three report lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CALDAZA.VCF35.ResourceMgr;
using CALDAZA.VCF35.Sequence;

namespace Example
{
	/// <summary>
	/// Step methods of the example: a preprocessing step that brightens each image and an
	/// inspection step that measures each image's mean value.
	/// </summary>
	public class ExampleSteps
	{
		/// <summary>
		/// Filled by Mean on the flow's worker threads and read by Main after the done event; every
		/// writer locks the list itself.
		/// </summary>
		public static List<string> Report = new List<string>();

		private static byte[] Pixels(MTProcessedImgBuffer img)
		{
			// Bytes to copy out of the unmanaged buffer are width times height times bits over
			// eight, e.g. 64 * 48 * 8 / 8 = 3072.
			byte[] px = new byte[img.Buffer.Width * img.Buffer.Height * img.Buffer.Bits / 8];
			Marshal.Copy(img.Buffer.Buffer, px, 0, px.Length);
			return px;
		}

		private static MTProcessedImages Batch(List<PrevSequenceInfo> prev)
		{
			// The batch travels as the data of the first item of the first result of the first
			// earlier sequence; a list of another shape throws here on the index or the cast.
			return (MTProcessedImages)prev[0].ResultHistory[0].Data[0].Data;
		}

		public SeqBasicDataItem[] Brighten(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
		{
			foreach (MTProcessedImgBuffer img in Batch(prev).Images)
			{
				byte[] px = Pixels(img);
				// Adds 10 and clamps at 255, so a pixel of 250 becomes 255 instead of wrapping.
				for (int i = 0; i < px.Length; i++) px[i] = (byte)Math.Min(255, px[i] + 10);
				// Writes the changed bytes back into the same unmanaged buffer, which is how the
				// change reaches the inspection step; the step itself returns no data.
				Marshal.Copy(px, 0, img.Buffer.Buffer, px.Length);
			}
			return null;
		}

		public SeqBasicDataItem[] Mean(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq)
		{
			MTProcessedImages batch = Batch(prev);
			foreach (MTSeqResultBuffer r in batch.ResultBuffers)
				lock (Report) Report.Add(string.Format("preprocessing {0}: {1} gave code {2}", r.SeqName, r.Steps[0], r.Results[0]));
			foreach (MTProcessedImgBuffer img in batch.Images)
			{
				double sum = 0;
				foreach (byte b in Pixels(img)) sum += b;
				// Divides by the pixel count, which equals the byte count for 8-bit images. Image
				// 0 (50 + i % 8, mean 53.5) gives 63.5 after Brighten.
				lock (Report) Report.Add(string.Format("image {0}: mean {1:F2}", Path.GetFileName(img.FilePath), sum / (img.Buffer.Width * img.Buffer.Height)));
			}
			return null;
		}
	}

	public static class Program
	{
		public static int Main()
		{
			string folder = Path.Combine(Path.GetTempPath(), "Scenario1Example");
			// Removes files left by an earlier run so the listing at the end shows only this run's
			// files.
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
			// Arguments in the order the tests map them to properties: 1 preprocessing thread with
			// pool 4 to 8 and increment 0.5, 64 x 48 8-bit images, 1 inspection thread with the
			// same pool values, then the folder and the three log callbacks.
			AsyncDataFlowScenario1 flow = new AsyncDataFlowScenario1(1, 4, 8, 0.5, 64, 48, 8, 1, 4, 8, 0.5, folder,
				msg => Console.WriteLine(msg), (l, msg) => Console.WriteLine("warning: " + msg), (l, msg) => Console.WriteLine("error: " + msg));

			SeqStepsCallInfo insp = new SeqStepsCallInfo("insp", null);
			insp.Add(new SeqClassCreatedStepCallInfo(typeof(ExampleSteps).FullName, "Mean"));
			// A pool must exist before it can be taught, and both the pool and the preprocessing
			// sequence must exist before a session names them.
			flow.InspectionCreateSequencePool("insp");
			flow.InspectionTeachPool("insp", insp);
			SeqStepsCallInfo prep = new SeqStepsCallInfo("prep", null);
			prep.Add(new SeqClassCreatedStepCallInfo(typeof(ExampleSteps).FullName, "Brighten"));
			flow.PreprocessNewSeq(prep, "prep");

			ManualResetEvent done = new ManualResetEvent(false);
			// Only a done report sets the event; a break reports false and leaves Main to time
			// out.
			flow.RegAsyncDoneCall("example", null, (ctx, bDone, msg) => { if (bDone) done.Set(); });

			uint id = 0;
			// Session of two images naming "prep" for preprocessing and "insp" for inspection; its
			// id comes back through ref.
			flow.PreprocessCreateImageSession(null, null, 2, true, false, new string[] { "prep" }, new string[] { "insp" }, ref id);
			for (int n = 0; n < 2; n++)
			{
				byte[] px = new byte[64 * 48];
				// Image n holds (n + 1) * 50 + i % 8, so 50..57 for the first image and 100..107
				// for the second.
				for (int i = 0; i < px.Length; i++) px[i] = (byte)((n + 1) * 50 + i % 8);
				GCHandle h = GCHandle.Alloc(px, GCHandleType.Pinned);
				// The handle is freed right after this call, which relies on the flow copying the
				// pixels before it returns, as the tests' Pinned helper does too. The trailing 0
				// is what the tests pass for rows without padding.
				flow.PreprocessAddImage(id, n, null, null, h.AddrOfPinnedObject(), 64, 48, 8, 0);
				h.Free();
			}
			// Marks the session complete so the batch can move on.
			flow.PreprocessAddImageDone(id);
			// The done callback only fires once polling is enabled; the wait below gives up after
			// 10 seconds.
			flow.EnablePollAllJobDone();
			bool bFinished = done.WaitOne(10000);

			foreach (string line in ExampleSteps.Report) Console.WriteLine(line);
			foreach (string f in Directory.GetFiles(flow.GetCurrFolderPath()[0]))
				Console.WriteLine("written: {0} ({1} bytes)", f, new FileInfo(f).Length);
			flow.Dispose();
			// Expects one preprocessing line and two image lines.
			return bFinished && ExampleSteps.Report.Count == 3 ? 0 : 1;
		}
	}
}
