using System;

using BITSInterop;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// Implemented by a client program to hear, through BDTMClientCallback, how its download goes.
	/// </summary>
	public interface IBDTMDownloadCallback {
		void OnDownloadStarted(Guid reqID);
		void OnDownloadProgress(Guid reqID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal);
		void OnDownloadCompleted(Guid reqID);
		void OnDownloadError(Guid reqID, BITSDownloadException downloadException);
		void OnDownloadCancelled(Guid reqID);
	}
}
