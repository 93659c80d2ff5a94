/*
 * Tests the service's download handling through the remoting interface myBDTM inherited from
 * ServiceTest, fetching from myServer, whose responses wait until its Gate is set. Most tests make
 * a request and wait through queuedJob until its job has a BITS job ID. They hook a Recorder with
 * follow, then open the gate and wait for the events they expect. Requests for one URL are
 * expected to share one job, and the tests check completing, cancelling, suspending, priority and
 * reset against that job and its BITS job.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using BITSInterop;
using Xunit;

namespace org.fentetix.cmcf.bdtm.tests {
	public class DownloadTests : ServiceTest {
		private static readonly byte[] CONTENT = Encoding.ASCII.GetBytes("the file that BITS fetched");
		/// <summary>
		/// A fresh Guid keeps each test's folder apart. Nothing here creates it: the tests expect
		/// complete to create it.
		/// </summary>
		private String myDestination = Path.Combine(Path.GetTempPath(), "bdtm-test-" + Guid.NewGuid());

		public override void Dispose() {
			// The base teardown runs first: it disconnects callbacks and resets and stops the
			// service before the folder goes.
			base.Dispose();
			// Tests that never complete leave no folder, and Directory.Delete throws on a missing
			// one.
			if (Directory.Exists(myDestination)) {
				Directory.Delete(myDestination, true);
			}
		}

		[Fact]
		public void RequestsForOneUrlShareOneJobSpooledBesideTheService() {
			String url = myServer.add("shared.bin", CONTENT);
			Guid first = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			// The second request for the same URL gets its own ID but is expected to join the
			// first one's job.
			Guid second = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL, true);

			Assert.NotEqual(first, second);
			BDTMDownloadJob job = queuedJob(url);
			Assert.Single(myBDTM.getBDTMJobList());
			Assert.Equal(2, job.Requests.Count);
			// The job's spool file is expected in a "spool" folder under the directory that holds
			// the service assembly.
			Assert.Equal(Path.Combine(ServiceDirectory, "spool"), Path.GetDirectoryName(job.ServiceDestination));
		}

		[Fact]
		public void RequestRefusesAHashThatIsNotBase64() {
			// A space and '!' are outside the base64 alphabet, so the request must throw before
			// any job is added.
			Assert.Throws<FormatException>(() => myBDTM.request(myServer.add("a.bin", CONTENT), "not base64!", BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL));
			Assert.Empty(myBDTM.getBDTMJobList());
		}

		[Fact]
		public void ClientHearsProgressThenCompletesToItsDestination() {
			Guid reqID = myBDTM.request(myServer.add("a.bin", CONTENT), HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(reqID);
			// The gate opens only after the recorder is hooked, so no event can come before the
			// callback is in place.
			myServer.Gate.Set();

			// The Recorder writes progress as "progress STATE done/total". CONTENT is 26 ASCII
			// bytes, so this waits for "progress BG_JOB_STATE_TRANSFERRING 26/26".
			Assert.True(recorder.heard("progress BG_JOB_STATE_TRANSFERRING " + CONTENT.Length + "/" + CONTENT.Length));
			Assert.True(recorder.heard("completed"));
			String destination = Path.Combine(myDestination, "a.bin");
			Assert.True(myBDTM.complete(reqID, destination));
			Assert.Equal(CONTENT, File.ReadAllBytes(destination));
			// Completing the only request is expected to remove it.
			Assert.False(myBDTM.exists(reqID));
		}

		[Fact]
		public void ClientHearsTheErrorOfAUrlThatDoesNotExist() {
			// The URL is made without add, so TestServer answers 404 once the gate opens.
			String url = myServer.url("missing.bin");
			Guid reqID = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(reqID);
			myServer.Gate.Set();

			Assert.True(recorder.heard("error"));
			Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_ERROR, recorder.Error.JobState);
			Assert.Contains("404", recorder.Error.Message);
			Assert.False(myBDTM.exists(reqID));
		}

		[Fact]
		public void DisconnectedClientHearsNothingMore() {
			// The Gate is never set, so the download cannot finish while the client is connected.
			Guid reqID = myBDTM.request(myServer.add("a.bin", CONTENT), HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			// The client's callback in a domain of its own, reached over TCP as a client program is.
			AppDomain clientDomain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
			try {
				ClientProgram client = (ClientProgram)clientDomain.CreateInstanceAndUnwrap(typeof(ClientProgram).Assembly.FullName, typeof(ClientProgram).FullName);
				// follow runs in the other domain and returns its callback's port; the service is
				// told to notify that port.
				Assert.True(myBDTM.setNotifyPort(reqID, client.follow(reqID)));

				// Disconnecting before the cancel is what the test checks: the cancel's notice
				// must not reach the client.
				Assert.True(myBDTM.disconnect(reqID));
				Assert.True(myBDTM.cancel(reqID));
				Assert.DoesNotContain("cancelled", client.events());
				client.disconnect();
			} finally {
				// Unloading in finally removes the client's domain even when an assertion fails.
				AppDomain.Unload(clientDomain);
			}
		}

		[Fact]
		public void CompleteCopiesForEarlierRequestsAndMovesForTheLast() {
			String url = myServer.add("a.bin", CONTENT);
			Guid first = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Guid second = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(first);
			myServer.Gate.Set();
			Assert.True(recorder.heard("completed"));
			// The spool path is read after completion so it can be checked between the two
			// completes.
			String spool = queuedJob(url).ServiceDestination;

			Assert.True(myBDTM.complete(first, Path.Combine(myDestination, "first.bin")));
			// Completing an earlier request leaves the spool file for the request still waiting.
			Assert.True(File.Exists(spool));
			Assert.True(myBDTM.complete(second, Path.Combine(myDestination, "second.bin")));
			// The last request's complete is expected to take the spool file away, not copy it.
			Assert.False(File.Exists(spool));
			Assert.Equal(CONTENT, File.ReadAllBytes(Path.Combine(myDestination, "first.bin")));
			Assert.Equal(CONTENT, File.ReadAllBytes(Path.Combine(myDestination, "second.bin")));
			Assert.Empty(myBDTM.getBDTMJobList());
		}

		[Fact]
		public void CompleteFailsWhileTransferringAndWhenTheSpoolFileIsLost() {
			String url = myServer.add("a.bin", CONTENT);
			Guid first = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Guid second = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(first);
			// The gate is still shut, so the job is in BITS but cannot have finished, and complete
			// must throw.
			queuedJob(url);
			Assert.Throws<FailedToCompleteException>(() => myBDTM.complete(first, Path.Combine(myDestination, "a.bin")));

			myServer.Gate.Set();
			Assert.True(recorder.heard("completed"));
			Assert.True(myBDTM.complete(first, Path.Combine(myDestination, "a.bin")));
			// The spool file is removed after the first request completes, so the second has
			// nothing left to receive.
			File.Delete(queuedJob(url).ServiceDestination);
			Assert.Throws<CompletedFileLostException>(() => myBDTM.complete(second, Path.Combine(myDestination, "b.bin")));
			// A request whose file is lost is expected to be dropped.
			Assert.False(myBDTM.exists(second));
		}

		[Fact]
		public void CancelOfTheLastRequestCancelsTheBitsJob() {
			String url = myServer.add("a.bin", CONTENT);
			Guid first = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Guid second = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(first);
			// The BITS job ID is kept so the job can be looked up after the service drops its own
			// entry.
			Guid bitsJobID = queuedJob(url).BITSJobID;

			Assert.True(myBDTM.cancel(first));
			Assert.True(recorder.heard("cancelled"));
			Assert.False(myBDTM.exists(first));
			Assert.Single(queuedJob(url).Requests);
			// Reading the state throws if BITS no longer knows the job, so this checks the job
			// outlives the first cancel.
			bitsState(bitsJobID);

			Assert.True(myBDTM.cancel(second));
			Assert.Empty(myBDTM.getBDTMJobList());
			// Once the last request is cancelled, looking up the BITS job is expected to fail with
			// a COMException.
			Assert.Throws<COMException>(() => bitsState(bitsJobID));
		}

		[Fact]
		public void SuspendedDownloadGoesOnWhenResumed() {
			String url = myServer.add("a.bin", CONTENT);
			Guid reqID = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Recorder recorder = follow(reqID);
			Guid bitsJobID = queuedJob(url).BITSJobID;

			// Suspending before the gate opens keeps the job from finishing first.
			Assert.True(myBDTM.suspend(reqID));
			Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, bitsState(bitsJobID));
			// The server can answer now, but only resume is expected to let the transfer go on.
			myServer.Gate.Set();
			Assert.True(myBDTM.resume(reqID));
			Assert.True(recorder.heard("completed"));
			Assert.True(myBDTM.complete(reqID, Path.Combine(myDestination, "a.bin")));
			Assert.Equal(CONTENT, File.ReadAllBytes(Path.Combine(myDestination, "a.bin")));
		}

		[Fact]
		public void PriorityIsOnlyEverRaised() {
			String url = myServer.add("a.bin", CONTENT);
			Guid reqID = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_LOW);
			Guid bitsJobID = queuedJob(url).BITSJobID;
			BG_JOB_PRIORITY priority;

			// LOW to HIGH raises the priority, so it must reach the BITS job.
			Assert.True(myBDTM.setPriority(reqID, BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH));
			bitsJob(bitsJobID).GetPriority(out priority);
			Assert.Equal(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH, priority);
			// The call still returns true, but HIGH is expected to stay, both in BITS and in the
			// service's job.
			Assert.True(myBDTM.setPriority(reqID, BG_JOB_PRIORITY.BG_JOB_PRIORITY_LOW));
			bitsJob(bitsJobID).GetPriority(out priority);
			Assert.Equal(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH, priority);
			Assert.Equal(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH, queuedJob(url).JobPriority);
		}

		[Fact]
		public void LookUpsAnswerForTheRequests() {
			String url = myServer.add("a.bin", CONTENT);
			Guid reqID = myBDTM.request(url, HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);

			Assert.True(myBDTM.exists(reqID));
			Assert.False(myBDTM.exists(Guid.NewGuid()));
			// The job's first request is the one just made.
			Assert.Equal(reqID, queuedJob(url).Requests[0].ReqID);
		}

		[Fact]
		public void ResetCancelsEveryJob() {
			Guid first = myBDTM.request(myServer.add("a.bin", CONTENT), HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			Guid second = myBDTM.request(myServer.add("b.bin", CONTENT), HASH, BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
			// Waiting for b.bin's job makes sure it reached BITS, so its ID can be checked after
			// the reset.
			Guid bitsJobID = queuedJob(myServer.url("b.bin")).BITSJobID;

			myBDTM.resetBDTM();
			Assert.Empty(myBDTM.getBDTMJobList());
			Assert.False(myBDTM.exists(first));
			Assert.False(myBDTM.exists(second));
			Assert.Throws<COMException>(() => bitsState(bitsJobID));
		}
	}
}
