/*
 * Holds the state of one download job as a serializable record: the source URL, the service-side
 * destination, the BITS job ID, its state, priority, byte counts, last access time, a proxy flag
 * and the requests attached to it. The XmlElement attributes fix the element names XmlSerializer
 * writes and reads. The [Serializable] mark lets the same object be copied by value, for example
 * inside the job list the service returns over remoting.
 */
using System;
using org.fentetix.cmcf.bdtm;
using System.Xml.Serialization;

namespace org.fentetix.cmcf.bdtm
{
	/// <summary>
	/// This class represents a "Download Job", which contains all information
	/// for a particular download except the access information (callbacks, requestID)
	/// </summary>
    [Serializable]
	public class BDTMDownloadJob
	{
        [XmlElement("url")]
        public string URL
		{
			get 
			{
				return myURL;
			}
			set 
			{
				myURL = value;
			}
		}

        [XmlElement("destination")]
        public string ServiceDestination
		{
			get 
			{
				return myServiceDestination;
			}
			set 
			{
				myServiceDestination = value;
			}
		}

        [XmlElement("bitsJob")]
		public Guid BITSJobID
		{
			get 
			{
				return myBITSJobID;
			}
			set 
			{
				myBITSJobID = value;
			}
		}

        [XmlElement("completed")]
		public bool Completed
		{
			get 
			{
				return myCompleted;
			}
			set 
			{
				myCompleted = value;
			}
		}

 
        [XmlElement("state")]
        public BITSInterop.BG_JOB_STATE JobState
		{
			get 
			{
				return myJobState;
			}
			set 
			{
				myJobState = value;
			}
		}

        [XmlElement("priority")]
        public BITSInterop.BG_JOB_PRIORITY JobPriority
		{
			get 
			{
				return myJobPriority;
			}
			set 
            {
				myJobPriority = value;
			}
		}
 
        /// <summary>
        /// Each request's client callback is marked NonSerialized and has no setter, so a copied or
        /// XML-written job carries request IDs and start times but no callbacks.
        /// </summary>
        [XmlElement("requests")]
        public BDTMRequestList Requests
		{
			get 
			{
				return myRequests;
			}
			set 
			{
				myRequests = value;
			}
		}
 
        [XmlElement("bytesTransferred")]
		public long BytesTransferred
		{
			get 
			{
				return myBytesTransferred;
			}
			set 
			{
				myBytesTransferred = value;
			}
		}

        [XmlElement("bytesTotal")]
        public long BytesTotal
		{
			get 
			{
				return myBytesTotal;
			}
			set 
			{
				myBytesTotal = value;
			}
		}

 
        [XmlElement("lastAccess")]
        public DateTime LastAccess
		{
			get 
			{
				return myLastAccess;
			}
			set 
			{
				myLastAccess = value;
			}
		}
 
        [XmlElement("overrideProxy")]
        public bool OverrideProxy
		{
			get 
			{
				return myoverrideProxy;
			}
			set 
			{
				myoverrideProxy = value;
			}
		}

        /// <summary>
        /// These defaults describe a job not yet handed to BITS: an empty job ID, not completed,
        /// queued state and unspecified priority.
        /// </summary>
        private string myServiceDestination = null;
		private string myURL = null;
		private Guid   myBITSJobID = Guid.Empty;
		private bool   myCompleted = false;
		private BITSInterop.BG_JOB_STATE myJobState = BITSInterop.BG_JOB_STATE.BG_JOB_STATE_QUEUED;
		private BITSInterop.BG_JOB_PRIORITY myJobPriority = BITSInterop.BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED;
		/// <summary>
		/// Starts as an empty list so requests can be added at once, though the setter can still
		/// replace it with null.
		/// </summary>
		private BDTMRequestList myRequests = new BDTMRequestList();
		private long myBytesTransferred = 0;
		/// <summary>
		/// Starts at -1 rather than 0, unlike the transferred count.
		/// </summary>
		private long myBytesTotal = -1;
		private DateTime myLastAccess = DateTime.MinValue;
        private bool myoverrideProxy=false;
	}

}
