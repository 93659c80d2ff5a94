using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

using BITSInterop;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// The table of download jobs, keyed by URL, with the requests of each job.  It is saved and
	/// loaded as the XML of an XmlBDTMJobList.
	/// </summary>
	public class BDTMTable {
		private static readonly XmlSerializer theSerializer = new XmlSerializer(typeof(XmlBDTMJobList));

		private Hashtable myJobs = new Hashtable();

		public BDTMTable() {
		}

		/// <summary>
		/// Loads the table saved in file.
		/// </summary>
		public BDTMTable(String file) {
			using (FileStream input = File.OpenRead(file)) {
				foreach (BDTMDownloadJob job in (XmlBDTMJobList)theSerializer.Deserialize(input)) {
					myJobs[job.URL] = job;
				}
			}
		}

		public void save(String file) {
			using (FileStream output = File.Create(file)) {
				theSerializer.Serialize(output, getJobList());
			}
		}

		/// <summary>
		/// A new list of the jobs, which the table does not change.
		/// </summary>
		public XmlBDTMJobList getJobList() {
			XmlBDTMJobList list = new XmlBDTMJobList();
			foreach (BDTMDownloadJob job in myJobs.Values) {
				list.Add(job);
			}
			return list;
		}

		public ICollection getDownloadURLList() {
			return myJobs.Keys;
		}

		public void addJob(String URL, Guid bitsJobID, String serviceDestination, BG_JOB_PRIORITY priority, bool overrideProxy) {
			BDTMDownloadJob job = new BDTMDownloadJob();
			job.URL = URL;
			job.BITSJobID = bitsJobID;
			job.ServiceDestination = serviceDestination;
			job.JobPriority = priority;
			job.OverrideProxy = overrideProxy;
			myJobs[URL] = job;
		}

		/// <summary>
		/// Removes the job for URL.
		/// </summary>
		/// <returns>The job removed, or null when there was none.</returns>
		public BDTMDownloadJob removeJob(String URL) {
			BDTMDownloadJob job = findJob(URL);
			myJobs.Remove(URL);
			return job;
		}

		public BDTMDownloadJob findJob(String URL) {
			return (BDTMDownloadJob)myJobs[URL];
		}

		public BDTMDownloadJob findJobByBITSJobID(Guid bitsJobID) {
			foreach (BDTMDownloadJob job in myJobs.Values) {
				if (job.BITSJobID == bitsJobID) {
					return job;
				}
			}
			return null;
		}

		public void setBITSJobID(BDTMDownloadJob job, Guid bitsJobID) {
			job.BITSJobID = bitsJobID;
		}

		/// <summary>
		/// Adds a new request to the job for URL.
		/// </summary>
		/// <returns>The new request's id.</returns>
		public Guid addRequest(String URL) {
			BDTMFileRequest request = new BDTMFileRequest();
			request.ReqID = Guid.NewGuid();
			request.StartTime = DateTime.Now;
			findJob(URL).Requests.Add(request);
			return request.ReqID;
		}

		public BDTMDownloadJob findJobByRequestID(Guid reqID) {
			foreach (BDTMDownloadJob job in myJobs.Values) {
				if (findRequest(job, reqID) != null) {
					return job;
				}
			}
			return null;
		}

		public BDTMFileRequest findRequest(Guid reqID) {
			BDTMDownloadJob job = findJobByRequestID(reqID);
			return job == null ? null : findRequest(job, reqID);
		}

		/// <summary>
		/// Removes a request from its job; the job stays in the table.
		/// </summary>
		/// <returns>The request removed, or null when there was none.</returns>
		public BDTMFileRequest removeRequest(Guid reqID) {
			BDTMDownloadJob job = findJobByRequestID(reqID);
			if (job == null) {
				return null;
			}
			BDTMFileRequest request = findRequest(job, reqID);
			job.Requests.Remove(request);
			return request;
		}

		private static BDTMFileRequest findRequest(BDTMDownloadJob job, Guid reqID) {
			foreach (BDTMFileRequest request in job.Requests) {
				if (request.ReqID == reqID) {
					return request;
				}
			}
			return null;
		}
	}
}
