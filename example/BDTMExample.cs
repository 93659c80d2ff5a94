using System;
using System.Threading;

using BITSInterop;
using org.fentetix.cmcf.bdtm;
using org.fentetix.cmcf.bdtm.utilities;

// A client of the BDTM service: downloads a URL to a file through the service and prints what it
// hears of the download on the way.  Usage: mono BDTMExample.exe URL DESTINATION
class BDTMExample : IBDTMDownloadCallback {
	private ManualResetEvent myDone = new ManualResetEvent(false);
	private bool myCompleted = false;

	static int Main(String[] args) {
		if (args.Length != 2) {
			Console.Error.WriteLine("Usage: BDTMExample URL DESTINATION");
			return 2;
		}
		IBDTMServiceInterface bdtm = BDTMRemotingInterface.getInterface();
		Guid reqID = bdtm.request(args[0], FileHasher.hashString(args[0]), BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL);
		Console.WriteLine("Request " + reqID + " for " + args[0]);

		BDTMExample example = new BDTMExample();
		BDTMClientCallback callback = new BDTMClientCallback();
		if (!callback.registerClient(example, reqID)) {
			Console.Error.WriteLine("Could not listen for the BDTM service.");
			return 1;
		}
		if (!bdtm.setNotifyPort(reqID, callback.Port)) {
			Console.Error.WriteLine("The BDTM service no longer has request " + reqID + ": its download failed before this client was hooked to it.");
			return 1;
		}
		example.myDone.WaitOne();
		callback.disconnect();
		if (!example.myCompleted) {
			return 1;
		}
		bdtm.complete(reqID, args[1]);
		Console.WriteLine("Saved " + args[1]);
		return 0;
	}

	public void OnDownloadStarted(Guid reqID) {
		Console.WriteLine("Started");
	}

	public void OnDownloadProgress(Guid reqID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal) {
		Console.WriteLine(jobState + ": " + bytesTransferred + " of " + bytesTotal + " bytes");
	}

	public void OnDownloadCompleted(Guid reqID) {
		Console.WriteLine("Completed");
		myCompleted = true;
		myDone.Set();
	}

	public void OnDownloadError(Guid reqID, BITSDownloadException downloadException) {
		Console.WriteLine("Error: " + downloadException.Message);
		// A transient error is tried again by BITS.
		if (downloadException.JobState == BG_JOB_STATE.BG_JOB_STATE_ERROR) {
			myDone.Set();
		}
	}

	public void OnDownloadCancelled(Guid reqID) {
		Console.WriteLine("Cancelled");
		myDone.Set();
	}
}
