// Stand-in for the Windows BITS service behind the BackgroundCopyManager COM class: a small
// working BITS for machines without it.  Each job transfers its one file on a thread of its own
// through WebRequest (http, https and file URLs) into a temporary file beside its local name, and
// Complete() renames that file into place.  BITS is one service: every manager sees every job.
// The jobs are kept in bits_jobs.xml beside the assembly and loaded at first use, as BITS keeps its
// jobs across restarts; a transfer that stopped with the process starts again on Resume().
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;

namespace BITSInterop {
	public class BackgroundCopyManager : IBackgroundCopyManager {
		internal const int BG_E_NOT_FOUND = unchecked((int)0x80200001);
		internal const int BG_E_INVALID_STATE = unchecked((int)0x80200002);
		internal const int BG_E_EMPTY = unchecked((int)0x80200003);
		internal const int BG_E_ERROR_INFORMATION_UNAVAILABLE = unchecked((int)0x8020000F);

		private static readonly String theStoreFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bits_jobs.xml");
		private static readonly XmlSerializer theSerializer = new XmlSerializer(typeof(List<BackgroundCopyJob>));

		// Every job of the service; also the lock over the state of each job.
		internal static readonly List<BackgroundCopyJob> theJobs = load();

		public void CreateJob(String DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob) {
			BackgroundCopyJob job = new BackgroundCopyJob();
			job.Id = Guid.NewGuid();
			job.DisplayName = DisplayName;
			lock (theJobs) {
				theJobs.Add(job);
			}
			save();
			pJobId = job.Id;
			ppJob = job;
		}

		public void GetJob(ref Guid jobID, out IBackgroundCopyJob ppJob) {
			lock (theJobs) {
				foreach (BackgroundCopyJob job in theJobs) {
					if (job.Id == jobID) {
						ppJob = job;
						return;
					}
				}
			}
			throw new COMException("BITS job " + jobID + " not found.", BG_E_NOT_FOUND);
		}

		private static List<BackgroundCopyJob> load() {
			if (!File.Exists(theStoreFile)) {
				return new List<BackgroundCopyJob>();
			}
			List<BackgroundCopyJob> jobs;
			using (FileStream input = File.OpenRead(theStoreFile)) {
				jobs = (List<BackgroundCopyJob>)theSerializer.Deserialize(input);
			}
			// Their transfers stopped with the process that ran them.
			foreach (BackgroundCopyJob job in jobs) {
				if (job.State == BG_JOB_STATE.BG_JOB_STATE_CONNECTING || job.State == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING) {
					job.State = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
				}
			}
			return jobs;
		}

		internal static void save() {
			lock (theJobs) {
				using (FileStream output = File.Create(theStoreFile)) {
					theSerializer.Serialize(output, theJobs);
				}
			}
		}
	}

	public class BackgroundCopyJob : IBackgroundCopyJob {
		public Guid Id;
		public String DisplayName;
		public String Description;
		public String RemoteName;
		public String LocalName;
		public BG_JOB_STATE State = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
		public BG_JOB_PRIORITY Priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
		public BG_JOB_PROXY_USAGE ProxyUsage = BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_PRECONFIG;
		public long BytesTotal = -1;
		public long BytesTransferred = 0;
		public String ErrorDescription = null;
		public uint NotifyFlags = 0;
		public uint MinimumRetryDelay = 0;
		public uint NoProgressTimeout = 0;

		private IBackgroundCopyCallback myCallback = null;
		// The thread of the running transfer, null when none runs.
		private Thread myTransfer = null;
		private WebRequest myRequest = null;

		private String TemporaryName {
			get {
				return Path.Combine(Path.GetDirectoryName(LocalName), "BIT" + Id.ToString("N") + ".tmp");
			}
		}

		public void AddFile(String remoteUrl, String localName) {
			RemoteName = remoteUrl;
			LocalName = localName;
			BackgroundCopyManager.save();
		}

		public void Resume() {
			lock (BackgroundCopyManager.theJobs) {
				refuseWhenFinished();
				if (RemoteName == null) {
					throw new COMException("The BITS job has no file.", BackgroundCopyManager.BG_E_EMPTY);
				}
				if (State == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || myTransfer != null) {
					return;
				}
				State = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
				ErrorDescription = null;
				myTransfer = new Thread(new ThreadStart(transfer));
				myTransfer.Name = "BITS " + DisplayName;
				myTransfer.IsBackground = true;
				myTransfer.Start();
			}
			BackgroundCopyManager.save();
		}

		public void Suspend() {
			lock (BackgroundCopyManager.theJobs) {
				refuseWhenFinished();
				if (State == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
					return;
				}
				State = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
				stopTransfer();
			}
			BackgroundCopyManager.save();
		}

		public void Cancel() {
			lock (BackgroundCopyManager.theJobs) {
				refuseWhenFinished();
				State = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
				stopTransfer();
				BackgroundCopyManager.theJobs.Remove(this);
			}
			if (LocalName != null) {
				File.Delete(TemporaryName);
			}
			BackgroundCopyManager.save();
		}

		public void Complete() {
			lock (BackgroundCopyManager.theJobs) {
				if (State != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
					throw new COMException("The BITS job is " + State + ", not transferred.", BackgroundCopyManager.BG_E_INVALID_STATE);
				}
				if (File.Exists(LocalName)) {
					File.Delete(LocalName);
				}
				File.Move(TemporaryName, LocalName);
				State = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
				BackgroundCopyManager.theJobs.Remove(this);
			}
			BackgroundCopyManager.save();
		}

		public void GetId(out Guid pVal) {
			pVal = Id;
		}

		public void GetProgress(out BG_JOB_PROGRESS pVal) {
			lock (BackgroundCopyManager.theJobs) {
				pVal.BytesTotal = BytesTotal;
				pVal.BytesTransferred = BytesTransferred;
			}
		}

		public void GetState(out BG_JOB_STATE pVal) {
			pVal = State;
		}

		public void GetError(out IBackgroundCopyError ppError) {
			String description = ErrorDescription;
			if (description == null) {
				throw new COMException("The BITS job has no error.", BackgroundCopyManager.BG_E_ERROR_INFORMATION_UNAVAILABLE);
			}
			ppError = new BackgroundCopyError(description);
		}

		public void SetDescription(String Val) {
			Description = Val;
			BackgroundCopyManager.save();
		}

		public void SetPriority(BG_JOB_PRIORITY Val) {
			Priority = Val;
			BackgroundCopyManager.save();
		}

		public void GetPriority(out BG_JOB_PRIORITY pVal) {
			pVal = Priority;
		}

		public void SetNotifyFlags(uint Val) {
			NotifyFlags = Val;
			BackgroundCopyManager.save();
		}

		public void SetNotifyInterface(Object Val) {
			myCallback = (IBackgroundCopyCallback)Val;
		}

		public void SetMinimumRetryDelay(uint Seconds) {
			MinimumRetryDelay = Seconds;
			BackgroundCopyManager.save();
		}

		public void SetNoProgressTimeout(uint Seconds) {
			NoProgressTimeout = Seconds;
			BackgroundCopyManager.save();
		}

		public void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, String ProxyList, String ProxyBypassList) {
			this.ProxyUsage = ProxyUsage;
			BackgroundCopyManager.save();
		}

		private void refuseWhenFinished() {
			if (State == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || State == BG_JOB_STATE.BG_JOB_STATE_CANCELLED) {
				throw new COMException("The BITS job is " + State + ".", BackgroundCopyManager.BG_E_INVALID_STATE);
			}
		}

		private void stopTransfer() {
			myTransfer = null;
			if (myRequest != null) {
				myRequest.Abort();
				myRequest = null;
			}
		}

		// Runs on the transfer's own thread.
		private void transfer() {
			BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
			String error = null;
			long transferred = 0;
			long total = -1;
			try {
				WebRequest request = WebRequest.Create(RemoteName);
				if (ProxyUsage == BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_NO_PROXY) {
					request.Proxy = null;
				}
				myRequest = request;
				if (change(BG_JOB_STATE.BG_JOB_STATE_CONNECTING, 0, -1, null)) {
					using (WebResponse response = request.GetResponse())
					using (Stream input = response.GetResponseStream())
					using (FileStream output = File.Create(TemporaryName)) {
						total = response.ContentLength;
						byte[] buffer = new byte[64 * 1024];
						int count = 0;
						do {
							output.Write(buffer, 0, count);
							transferred += count;
						} while (change(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING, transferred, total, null) && (count = input.Read(buffer, 0, buffer.Length)) > 0);
					}
					total = transferred;
				}
			} catch (Exception e) {
				// A connection that can't be made yet is worth another try; anything else is an error.
				WebExceptionStatus status = (e is WebException) ? ((WebException)e).Status : WebExceptionStatus.UnknownError;
				state = (status == WebExceptionStatus.ConnectFailure || status == WebExceptionStatus.NameResolutionFailure
					|| status == WebExceptionStatus.Timeout || status == WebExceptionStatus.ConnectionClosed)
					? BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR : BG_JOB_STATE.BG_JOB_STATE_ERROR;
				error = e.Message;
			}
			if (!change(state, transferred, total, error)) {
				// Suspended or cancelled on the way: the transfer ends here.
				if (State == BG_JOB_STATE.BG_JOB_STATE_CANCELLED) {
					File.Delete(TemporaryName);
				}
				notify(State, null);
			}
		}

		// Records the progress of the transfer running on this thread and tells the callback;
		// false once the transfer has been stopped.
		private bool change(BG_JOB_STATE state, long transferred, long total, String error) {
			bool finished;
			lock (BackgroundCopyManager.theJobs) {
				if (myTransfer != Thread.CurrentThread) {
					return false;
				}
				State = state;
				BytesTransferred = transferred;
				BytesTotal = total;
				ErrorDescription = error;
				finished = state != BG_JOB_STATE.BG_JOB_STATE_CONNECTING && state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
				if (finished) {
					myTransfer = null;
					myRequest = null;
				}
			}
			if (finished) {
				BackgroundCopyManager.save();
			}
			notify(state, error);
			return true;
		}

		// Never called while holding the service's lock: the callback calls back into its jobs.
		private void notify(BG_JOB_STATE state, String error) {
			IBackgroundCopyCallback callback = myCallback;
			if (callback == null) {
				return;
			}
			if ((NotifyFlags & (uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_MODIFICATION) != 0) {
				callback.JobModification(this, 0);
			}
			if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED && (NotifyFlags & (uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_TRANSFERRED) != 0) {
				callback.JobTransferred(this);
			}
			if (state == BG_JOB_STATE.BG_JOB_STATE_ERROR && (NotifyFlags & (uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_ERROR) != 0) {
				callback.JobError(this, new BackgroundCopyError(error));
			}
		}
	}

	internal class BackgroundCopyError : IBackgroundCopyError {
		private String myDescription;

		internal BackgroundCopyError(String description) {
			myDescription = description;
		}

		public void GetErrorDescription(uint LanguageId, out String pErrorDescription) {
			pErrorDescription = myDescription;
		}
	}
}
