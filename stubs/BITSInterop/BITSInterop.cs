// Stand-in for the COM interop declarations of the Windows Background Intelligent Transfer
// Service (BITS), which these machines lack: the enums, the progress structure and the
// interfaces that BDTM calls, spelled as BDTM spells them.  BackgroundCopyManager.cs beside
// this file is a small working BITS behind them.
using System;

namespace BITSInterop {
	public enum BG_JOB_TYPE {
		BG_JOB_TYPE_DOWNLOAD
	}

	public enum BG_JOB_STATE {
		BG_JOB_STATE_QUEUED,
		BG_JOB_STATE_CONNECTING,
		BG_JOB_STATE_TRANSFERRING,
		BG_JOB_STATE_SUSPENDED,
		BG_JOB_STATE_ERROR,
		BG_JOB_STATE_TRANSIENT_ERROR,
		BG_JOB_STATE_TRANSFERRED,
		BG_JOB_STATE_ACKNOWLEDGED,
		BG_JOB_STATE_CANCELLED
	}

	// A lower value is a higher priority.
	public enum BG_JOB_PRIORITY {
		BG_JOB_PRIORITY_FOREGROUND,
		BG_JOB_PRIORITY_HIGH,
		BG_JOB_PRIORITY_NORMAL,
		BG_JOB_PRIORITY_LOW,
		BG_JOB_PRIOIRTY_UNSPECIFIED
	}

	public enum BG_JOB_PROXY_USAGE {
		BG_JOB_PROXY_USAGE_PRECONFIG,
		BG_JOB_PROXY_USAGE_NO_PROXY
	}

	[Flags]
	public enum BackgroundCopy_NotifyFlags : uint {
		BG_NOTIFY_JOB_TRANSFERRED = 0x1,
		BG_NOTIFY_JOB_ERROR = 0x2,
		BG_NOTIFY_JOB_MODIFICATION = 0x8
	}

	public struct BG_JOB_PROGRESS {
		public long BytesTotal;
		public long BytesTransferred;
	}

	public interface IBackgroundCopyManager {
		void CreateJob(String DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob);
		void GetJob(ref Guid jobID, out IBackgroundCopyJob ppJob);
	}

	public interface IBackgroundCopyJob {
		void AddFile(String RemoteUrl, String LocalName);
		void Suspend();
		void Resume();
		void Cancel();
		void Complete();
		void GetId(out Guid pVal);
		void GetProgress(out BG_JOB_PROGRESS pVal);
		void GetState(out BG_JOB_STATE pVal);
		void GetError(out IBackgroundCopyError ppError);
		void SetDescription(String Val);
		void SetPriority(BG_JOB_PRIORITY Val);
		void GetPriority(out BG_JOB_PRIORITY pVal);
		void SetNotifyFlags(uint Val);
		void SetNotifyInterface(Object Val);
		void SetMinimumRetryDelay(uint Seconds);
		void SetNoProgressTimeout(uint Seconds);
		void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, String ProxyList, String ProxyBypassList);
	}

	public interface IBackgroundCopyError {
		void GetErrorDescription(uint LanguageId, out String pErrorDescription);
	}

	public interface IBackgroundCopyCallback {
		void JobTransferred(IBackgroundCopyJob pJob);
		void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError);
		void JobModification(IBackgroundCopyJob pJob, Int32 dwReserved);
	}
}
