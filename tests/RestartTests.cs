/*
 * Builds what a stopped service leaves behind without running one: a BDTMTable saved as
 * bdtm_table.xml in the service directory, and BITS jobs made directly through
 * BackgroundCopyManager. A new BDTM is then constructed and used directly rather than through
 * remoting. The tests expect it to pick up the saved table and go on from there. Dispose resets
 * that service so its BITS jobs do not outlast the test.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using BITSInterop;
using Xunit;

namespace org.fentetix.cmcf.bdtm.tests {
	/// <summary>
	/// A service starting over what a stopped one left: its saved table and its unfinished BITS jobs.
	/// </summary>
	public class RestartTests : IDisposable {
		private static readonly byte[] CONTENT = Encoding.ASCII.GetBytes("a download across a restart");
		private readonly TestServer myServer = new TestServer();
		/// <summary>
		/// The table that a stopped service would have saved; leftUnfinished fills it.
		/// </summary>
		private BDTMTable myTable = new BDTMTable();
		private BDTM myRestarted = null;
		private String myDestination = Path.Combine(Path.GetTempPath(), "bdtm-test-" + Guid.NewGuid() + ".bin");

		public void Dispose() {
			myRestarted.resetBDTM();
			myServer.Dispose();
			File.Delete(myDestination);
		}

		[Fact]
		public void UnfinishedDownloadGoesOnInANewService() {
			String url = myServer.add("a.bin", CONTENT);
			Guid reqID = leftUnfinished(url);
			// Saved before the new service is built so that it finds the table when it starts. The
			// gate opens afterwards so the BITS job can finish.
			myTable.save(Path.Combine(ServiceTest.ServiceDirectory, "bdtm_table.xml"));
			myServer.Gate.Set();

			// Only constructed, not published or started as in ServiceTest; the test expects
			// construction alone to resume the job.
			myRestarted = new BDTM();
			// Waits up to 30 seconds for the job to reach TRANSFERRED before completing.
			ServiceTest.awaitJob(myRestarted, url, delegate(BDTMDownloadJob job) {
				return job.JobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
			});
			Assert.True(myRestarted.complete(reqID, myDestination));
			Assert.Equal(CONTENT, File.ReadAllBytes(myDestination));
		}

		[Fact]
		public void JobsIdleForThirtyDaysAreCulledAtStart() {
			String idle = myServer.add("idle.bin", CONTENT);
			Guid idleRequest = leftUnfinished(idle);
			Guid idleBITSJobID = myTable.findJob(idle).BITSJobID;
			// 31 days back is one beyond the thirty in the test's name. The fresh job keeps its
			// recent access time.
			myTable.findJob(idle).LastAccess = DateTime.Now.AddDays(-31);
			Guid freshRequest = leftUnfinished(myServer.add("fresh.bin", CONTENT));
			myTable.save(Path.Combine(ServiceTest.ServiceDirectory, "bdtm_table.xml"));

			myRestarted = new BDTM();
			// The gate stays shut, so a BITS lookup only fails once the new service has cancelled
			// the idle job.
			Assert.True(ServiceTest.waitUntil(delegate {
				try {
					ServiceTest.bitsState(idleBITSJobID);
					return false;
				} catch (COMException) {
					return true;
				}
			}));
			Assert.False(myRestarted.exists(idleRequest));
			Assert.True(myRestarted.exists(freshRequest));
		}

		// A download as a stopped service leaves it: in its table, and handed to BITS.
		private Guid leftUnfinished(String url) {
			Guid bitsJobID;
			IBackgroundCopyJob bitsJob;
			new BackgroundCopyManager().CreateJob("BDTM Job", BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out bitsJobID, out bitsJob);
			// A spool path under "spool" named by a new Guid, the layout DownloadTests checks.
			String spool = Path.Combine(ServiceTest.ServiceDirectory, "spool", Guid.NewGuid().ToString());
			bitsJob.AddFile(url, spool);
			myTable.addJob(url, bitsJobID, spool, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL, false);
			// The job must exist in the table before a request can be added for its URL.
			return myTable.addRequest(url);
		}
	}
}
