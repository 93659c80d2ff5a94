using System;
using System.Runtime.Serialization;
using System.Threading;

using BITSInterop;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// A download that BITS could not start or carry on.  It crosses Remoting to the client, so it
	/// keeps the job's state and the text of the BITS error, not the COM error object.
	/// </summary>
	[Serializable]
	public class BITSDownloadException : Exception {
		private BG_JOB_STATE myJobState;
		private String myErrorDescription;

		public BITSDownloadException(String message, BG_JOB_STATE jobState, IBackgroundCopyError error)
			: this(message, jobState, describe(error)) {
		}

		public BITSDownloadException(String message, BG_JOB_STATE jobState)
			: this(message, jobState, (String)null) {
		}

		public BITSDownloadException(BG_JOB_STATE jobState, IBackgroundCopyError error)
			: this("BITS job " + jobState + ".", jobState, describe(error)) {
		}

		private BITSDownloadException(String message, BG_JOB_STATE jobState, String errorDescription)
			: base(errorDescription == null ? message : message + " " + errorDescription) {
			myJobState = jobState;
			myErrorDescription = errorDescription;
		}

		protected BITSDownloadException(SerializationInfo info, StreamingContext context) : base(info, context) {
			myJobState = (BG_JOB_STATE)info.GetValue("JobState", typeof(BG_JOB_STATE));
			myErrorDescription = info.GetString("ErrorDescription");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
			info.AddValue("JobState", myJobState);
			info.AddValue("ErrorDescription", myErrorDescription);
		}

		public BG_JOB_STATE JobState {
			get {
				return myJobState;
			}
		}

		public String ErrorDescription {
			get {
				return myErrorDescription;
			}
		}

		private static String describe(IBackgroundCopyError error) {
			if (error == null) {
				return null;
			}
			String description;
			error.GetErrorDescription((uint)Thread.CurrentThread.CurrentUICulture.LCID, out description);
			return description;
		}
	}

	/// <summary>
	/// A download that could not be completed: still transferring, or lost by BITS.
	/// </summary>
	[Serializable]
	public class FailedToCompleteException : Exception {
		public FailedToCompleteException(String message) : base(message) {
		}

		public FailedToCompleteException(String message, Exception inner) : base(message, inner) {
		}

		protected FailedToCompleteException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}

	/// <summary>
	/// The spool file of a completed download is gone.
	/// </summary>
	[Serializable]
	public class CompletedFileLostException : Exception {
		public CompletedFileLostException(String message) : base(message) {
		}

		protected CompletedFileLostException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}

	/// <summary>
	/// A downloaded file could not be put at its destination.
	/// </summary>
	[Serializable]
	public class AccessRightsDeniedException : Exception {
		public AccessRightsDeniedException(String message, Exception inner) : base(message, inner) {
		}

		protected AccessRightsDeniedException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}

	/// <summary>
	/// The service's own files could not be set up for update.
	/// </summary>
	[Serializable]
	public class BDTMUpdateFailedException : Exception {
		public BDTMUpdateFailedException(String message) : base(message) {
		}

		public BDTMUpdateFailedException(String message, Exception inner) : base(message, inner) {
		}

		protected BDTMUpdateFailedException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}

	/// <summary>
	/// No BDTM service answers on the ports where it is looked for.
	/// </summary>
	[Serializable]
	public class BDTMUnavailableException : Exception {
		public BDTMUnavailableException(String message, Exception inner) : base(message, inner) {
		}

		protected BDTMUnavailableException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}
}
