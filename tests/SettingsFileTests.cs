/*
 * Covers the settings file of AsyncDataFlowScenario1: WriteParam and ReadParam on a live flow,
 * building a flow from the file, the static XML writer and the EncodeFile and DecodeFile pair, and
 * ResetFromConfigFile on a flow whose done polling is running.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using CALDAZA.VCF35.ResourceMgr;
using Xunit;
using static TestKit;

/// <summary>
/// The encrypted settings file: writing, reading, building and resetting from it.
/// </summary>
public class SettingsFileTests
{
	[Fact]
	public void Settings_WrittenAreReadBackAndBuildANewFlow()
	{
		string dir = TempDir(), cfg = Path.Combine(dir, "flow.cfg");
		using (AsyncDataFlowScenario1 flow = NewFlow(dir, cfg: cfg))
		{
			flow.WriteParam();
			// The stored file is encoded, so the plain class name does not appear in it.
			Assert.DoesNotContain("AsyncDataFlowScenario1", File.ReadAllText(cfg));
			flow.ImageWidth = 99;
			// ReadParam puts back the written width, undoing the change to 99.
			flow.ReadParam();
			Assert.Equal(W, flow.ImageWidth);
		}
		using (AsyncDataFlowScenario1 flow = new AsyncDataFlowScenario1(cfg, null, null, null, null))
		{
			// The pool sizes 2 and 4 and the folder come from NewFlow's values written above.
			Assert.Equal(new object[] { W, H, 2, 4, dir }, new object[] { flow.ImageWidth, flow.ImageHeight, flow.InspectionMemPoolMin, flow.InspectionMemPoolMax, flow.DefaultFolderPath });
			Assert.True(flow.InspectionCreateSequencePool("insp"));
		}
	}

	[Fact]
	public void PlainXmlFile_IsReadOnceEncodedAndDecodesBack()
	{
		string dir = TempDir(), cfg = Path.Combine(dir, "plain.cfg");
		using (FileStream fs = File.Create(cfg))
		{
			// Writes a plain, unencoded XML file with only two values.
			var wr = AsyncDataFlowScenario1.OpenXmlTxtWr(fs);
			AsyncDataFlowScenario1.SetVarString(wr, "imgw", "12");
			AsyncDataFlowScenario1.SetVarString(wr, "strDefFolderPath", dir);
			AsyncDataFlowScenario1.EndXmlTxWr(wr);
		}
		byte[] plain = File.ReadAllBytes(cfg);
		using (AsyncDataFlowScenario1 flow = NewFlow(dir))
		{
			// A plain file is refused, and so is a missing one; the flow keeps its width.
			Assert.False(flow.ResetFromConfigFile(cfg, false, null, null, null));
			Assert.False(flow.ResetFromConfigFile(Path.Combine(dir, "missing.cfg"), false, null, null, null));
			Assert.Equal(W, flow.ImageWidth);

			Assert.True(AsyncDataFlowScenario1.EncodeFile(cfg));
			// A file that is already encoded is not encoded again.
			Assert.False(AsyncDataFlowScenario1.EncodeFile(cfg));
			Assert.True(flow.ResetFromConfigFile(cfg, false, null, null, null));
			Assert.Equal(12, flow.ImageWidth);
			// Values missing from the file leave the current ones as they were.
			Assert.Equal(H, flow.ImageHeight);
		}
		Assert.True(AsyncDataFlowScenario1.DecodeFile(cfg));
		// Decoding restores the exact original bytes, and a second decode or a missing file fails.
		Assert.Equal(plain, File.ReadAllBytes(cfg));
		Assert.False(AsyncDataFlowScenario1.DecodeFile(cfg));
		Assert.False(AsyncDataFlowScenario1.DecodeFile(Path.Combine(dir, "missing.cfg")));
	}

	[Fact]
	public void ResetWhilePolling_ReturnsAndPollingWorksAgain()
	{
		string dir = TempDir(), cfg = Path.Combine(dir, "flow.cfg");
		List<string> calls = new List<string>();
		using (AsyncDataFlowScenario1 flow = NewFlow(dir, cfg: cfg))
		{
			flow.WriteParam();
			Assert.True(flow.RegAsyncDoneCall("a", null, (c, done, msg) => { lock (calls) calls.Add(done + ":" + msg); }));
			Assert.True(flow.EnablePollAllJobDone());
			WaitUntil(() => { lock (calls) return calls.Count == 1; });
			bool bReset = false;
			// Runs on its own thread so that a reset hanging on active polling fails the join
			// after 10 seconds instead of blocking the test.
			System.Threading.Thread reset = new System.Threading.Thread(() => bReset = flow.ResetFromConfigFile(cfg, false, null, null, null)) { IsBackground = true };
			reset.Start();
			Assert.True(reset.Join(10000) && bReset);
			// Polling must work again after the reset and report done.
			Assert.True(flow.EnablePollAllJobDone());
			WaitUntil(() => { lock (calls) return calls.Count == 2; });
			Assert.Equal("True:", calls[1]);
		}
	}
}
