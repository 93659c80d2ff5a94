/*
 * Runs a download service that hands URL downloads to the Windows Background Intelligent Transfer
 * Service (BITS) and tracks them in a job table that is saved as XML next to the assembly. A
 * client's request either joins the existing job for the same URL or creates a new table entry,
 * which a separate queuer thread later turns into a BITS job. BITS then calls back through
 * JobModification, JobTransferred and JobError, which update the table and pass events on to each
 * request's remoting callback. complete moves or copies the finished spool file to the client's
 * path, while cancel, suspend, resume and setPriority act on the BITS job behind a request. Most
 * entry points lock myJobTable first and the job second, and start() must be called before queued
 * jobs can reach BITS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using BITSInterop;

using org.fentetix.cmcf.bdtm.utilities;
using org.fentetix.cmcf.bdtm.manifest;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// One instance serves every remoting client, because it is marshalled by reference. It also
	/// implements the BITS callback interface, so the same object receives BITS notifications for
	/// the jobs it creates or reconnects.
	/// </summary>
	public class BDTM : MarshalByRefObject, IBackgroundCopyCallback, IBDTMServiceInterface, IDisposable {
		private const double MS_PER_SECOND = 1000;
		private const double SECONDS_PER_MINUTE = 60;
		private const double MINUTES_PER_HOUR = 60;
		private const double HOURS_PER_DAY = 24;
		/// <summary>
		/// 60 * 60 * 24 = 86,400 seconds. MS_PER_DAY is 86,400,000, which is the interval of the
		/// daily cleanup timer.
		/// </summary>
		private const double SECONDS_PER_DAY = SECONDS_PER_MINUTE * MINUTES_PER_HOUR * HOURS_PER_DAY;
		private const double MS_PER_DAY = SECONDS_PER_DAY * MS_PER_SECOND;
		/// <summary>
		/// 5 * 60 * 1000 = 300,000 ms between timestamp-driven saves.
		/// </summary>
		private const double MIN_INTERVAL_BETWEEN_TIMESTAMP_SAVES = 5 * SECONDS_PER_MINUTE * MS_PER_SECOND;	// 5 minutes
		private readonly TimeSpan INACTIVITY_PERIOD_FOR_CULLING = TimeSpan.FromDays(30);	// 30 days
		private const double DEFAULT_CLEANUP_INTERVAL = MS_PER_DAY; // 1 day
		private const String DEFAULT_SAVEFILE = "bdtm_table.xml";
		/// <summary>
		/// Passed in seconds to SetMinimumRetryDelay on every BITS job the queuer creates.
		/// </summary>
		private const UInt32 DEFAULT_MIN_RETRY_DELAY = 60;	// 60 seconds
		/// <summary>
		/// 20 * 86,400 = 1,728,000 seconds, passed to SetNoProgressTimeout.
		/// </summary>
		private const UInt32 DEFAULT_NO_PROGRESS_TIMEOUT = (UInt32)(20 * SECONDS_PER_DAY); // 20 days
		private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static readonly int DEFAULT_BDTM_SERVICE_PORT = 17345;
		public static readonly int DEFAULT_BDTM_PORT_RANGE = 5;
		
		/// <summary>
		/// Null until load() runs in the constructor. load falls back to an empty table on failure,
		/// so the field is set by the time any method locks on it.
		/// </summary>
		private BDTMTable myJobTable = null;
		private UInt32 myMinRetryDelay = DEFAULT_MIN_RETRY_DELAY;
		private UInt32 myNoProgressTimeout = DEFAULT_NO_PROGRESS_TIMEOUT;

		// Path for local download spool
		private String myDownloadDirectory = ".";

		// Timer intervals for recurring events
		private System.Timers.Timer myCleanupTimer = new System.Timers.Timer(DEFAULT_CLEANUP_INTERVAL);	// default to every day

		// Set this to true when we save jobs, indicating that a timestamp needs to be saved.
		volatile bool myTimestampDirtyBit = false;
		/// <summary>
		/// AutoReset is left at its default, so this fires every five minutes. It only saves when
		/// myTimestampDirtyBit is set.
		/// </summary>
		System.Timers.Timer myTimestampSaverTimer = new System.Timers.Timer(MIN_INTERVAL_BETWEEN_TIMESTAMP_SAVES);		// 5 minutes

		// Job Queuer members
		private ArrayList myJobsToBeStarted = new ArrayList();
		/// <summary>
		/// FIFO of jobs that are stored in the table but have no BITS job yet, guarded by its
		/// SyncRoot. asyncQueueJobToBITS appends, bitsJobQueuer removes from the front, and cancel
		/// takes out jobs that lost all their requests.
		/// </summary>
		private Thread myQueuerThread = null;
		/// <summary>
		/// Checked only when the queuer wakes and finds the queue empty, so jobs already queued are
		/// still processed after stop().
		/// </summary>
		private bool myStopQueuerThread = false;
		/// <summary>
		/// Manual-reset event that asyncQueueJobToBITS and stop() set. The queuer resets it itself
		/// after each wake-up.
		/// </summary>
		private ManualResetEvent myJobQueued = new ManualResetEvent(false);

		/// <summary>
		/// Order matters. The spool directory is set first, load() then builds the table and starts
		/// the reconnect thread, and only after that are the timers started, so their handlers
		/// never lock a null table.
		/// </summary>
		public BDTM() {
			#region Set up Download Directory
			// On failure the path keeps its last value: "." if the assembly location could not be
			// read, otherwise the spool path even if creating it failed.
			try {
				String dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				myDownloadDirectory = Path.Combine(dir, "spool");
				if (!Directory.Exists(myDownloadDirectory)) {
					Directory.CreateDirectory(myDownloadDirectory);
				}
				myLog.Debug("Using " + myDownloadDirectory + " as temporary download directory.");
			} catch (Exception ex) {
				myLog.Error("Failed to get temporary directory.");
				myLog.Debug(ex);
			}
			#endregion

			#region Load Save File
			// The table must exist before the timers start, because runCleanup and save lock on
			// it.
			load();
			#endregion

			#region Set up Timers
			// Register cleanup handler and start the timer
			myCleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler(myCleanupTimer_Elapsed);
			myCleanupTimer.Start();

			myTimestampSaverTimer.Elapsed += new System.Timers.ElapsedEventHandler(myTimestampSaverTimer_Elapsed);
			myTimestampSaverTimer.Start();

			// Logs exceptions left unhandled on any thread in this AppDomain. Dispose detaches the
			// handler.
			Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(BDTM_UnhandledException);
			#endregion
		}
		
		private void BDTM_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			myLog.Error("Unhandled AppDomain exception.  IsTerminating = " + e.IsTerminating);
			myLog.Error(e.ExceptionObject.ToString());
		}

		public void start() {
			#region Start up queuer thread.
			// Start Queuer Thread
			ThreadStart ts = new ThreadStart(this.bitsJobQueuer);
			// A new Thread is a foreground thread by default, so the queuer keeps the process
			// alive until stop() lets it leave its loop.
			myQueuerThread = new Thread(ts);
			myQueuerThread.Name = "BDTM Queuer";
			myQueuerThread.Start();
			#endregion
		}
		
		/// <summary>
		/// The flag is set before the event is signalled, so a queuer woken by this Set sees the
		/// flag once it finds the queue empty.
		/// </summary>
		public void stop() {
			myStopQueuerThread = true;
			myJobQueued.Set();
		}

		/// <summary>
		/// Decodes the base64 text and writes each byte as two uppercase hex digits. For example,
		/// bytes 0x0A, 0xFF become "0AFF": "X" gives "A", and PadLeft turns it into "0A". Throws
		/// FormatException if the input is not base64.
		/// </summary>
		private String makeHashFilenameCompatable(String hash) {
			// Strip any characters in a b64 hash to produce filename safe version
			byte[] hashAsBytes = Convert.FromBase64String(hash);
			StringBuilder hashAsFilename = new StringBuilder();
			foreach (byte b in hashAsBytes) {
				hashAsFilename.Append(b.ToString("X").PadLeft(2, '0'));
			}
			return hashAsFilename.ToString();
		}

		#region Interface Implementation
		#region IBDTMServiceInterface Implementation
		
		#region request
		// Request an update for a URL, with a hash.
		// Returns:  An Id for later referencing.
		public Guid request(String URL, String hash, BG_JOB_PRIORITY priority, bool overrideProxy) {
			#region Logging
			// Both overloads end here. The whole lookup-or-create step below runs under the table
			// lock, so two concurrent requests for one URL cannot create two jobs.
			myLog.Debug("request( " + URL + ", " + hash + ", " + priority + ", " + overrideProxy + " )");
			#endregion
			// The table holds one job per URL, and every call adds a new request Guid to that job,
			// whether the job is new, in progress or already completed.
			lock (myJobTable) {
				#region Check for BDTMDownloadJob already in table.
				BDTMDownloadJob job = myJobTable.findJob(URL);
				if (job == null) {
					#region Create destination file name
					String filename = Path.GetFileName(URL.Split('?')[0]);
					// Append the (hash + URL)
					Convert.FromBase64String(hash);
					String hashString = FileHasher.hashString(hash + URL); 
					// A hex form of a hash over (hash + URL) is appended, so the same file name
					// from different URLs or hashes gets its own spool path.
					String filepath = Path.Combine(myDownloadDirectory, filename + makeHashFilenameCompatable(hashString));
					#endregion

					#region Add job to table.
					// Guid.Empty marks a job that has not reached BITS yet. cancel, suspend,
					// resume, setPriority, reconnectJobs and cleanOutUnconnectedJobs all test for
					// it.
					myJobTable.addJob(URL, Guid.Empty, filepath, priority, overrideProxy);
					Guid reqID = myJobTable.addRequest(URL);
					myLog.Debug("Generated request for " + URL + " with id " + reqID );
					// Save now, since we don't know how long before we'll be able to initiate on BITS.
					save();
					#endregion

					#region Asynchronously create future BITS job and correlation event.
					// The BITS job is created on the queuer thread, so request returns without
					// waiting on COM. The stored job object is fetched again so the same instance
					// is queued.
					asyncQueueJobToBITS(myJobTable.findJob(URL));
					#endregion

					#region Return request Guid
					/////////////////////////////
					return reqID;
					/////////////////////////////
					#endregion
				} else {
					#region There's an existing job
					/////////////////////////////
					Guid r = myJobTable.addRequest(URL);
					save();
					return r;
					/////////////////////////////
					#endregion
				}
				#endregion
			}
		}

		public Guid request(String URL, String hash, BG_JOB_PRIORITY priority) {
			myLog.Debug("Called without proxy setting.  Default to false");
			return request(URL, hash, priority, false);
		}
		#endregion

		#region bitsJobQueuer
		/// <summary>
		/// Appends under SyncRoot, then signals the queuer. The item is already visible in the list
		/// by the time the event is set.
		/// </summary>
		private void asyncQueueJobToBITS(BDTMDownloadJob job) {
			lock (myJobsToBeStarted.SyncRoot) {
				myJobsToBeStarted.Add(job);
			}
			myJobQueued.Set();
		}

		/// <summary>
		/// Consumer loop: it takes one job at a time off the front of the queue, creates and
		/// configures its BITS job, and starts it. On a failure it drops the job from the table and
		/// reports the error to every request. The loop ends only on the stop path described at
		/// stop().
		/// </summary>
		private void bitsJobQueuer() {
			while (true) {
				// Check for more work on the queue
				#region Wait for more jobs to be queued
				if (myJobsToBeStarted.Count == 0) {
					myLog.Debug("Queuer:  Waiting for notification of new job to queue.");
					// Resetting after the wait can swallow a Set that arrives in between. The
					// queued item is already in the list, so the next Count check still finds it.
					myJobQueued.WaitOne();
					myJobQueued.Reset();
					myLog.Debug("Queuer:  Got notification of new job to queue.");
				}
				#endregion

				#region Remove job from queue.
				BDTMDownloadJob job = null;
				lock (myJobsToBeStarted.SyncRoot) {
					if (myJobsToBeStarted.Count > 0) {
						job = myJobsToBeStarted[0] as BDTMDownloadJob;
						myJobsToBeStarted.RemoveAt(0);
					} else {
						// Happens when the event was set without a new item, as stop() does. job
						// then stays null and the stop flag is checked below.
						myLog.Warn("Queuer:  Expected to find queued job, but it's not in queue.");
					}
				}
				#endregion

				#region If it's null, bail out
				if (job == null) {
					myLog.Error("Queuer:  Found null job in queue.");
					if (myStopQueuerThread) {
						break;
					}
				} else {
				#endregion

				IBackgroundCopyManager bits = null;
				IBackgroundCopyJob newJob = null;
				bool clientsNotified = false;

				myLog.Debug("Queuer:  Found job queued for " + job.URL);
				try {
					// Holding the job lock keeps cancel, setPriority and the BITS callbacks from
					// acting on the job while it is only half configured.
					lock (job) {
						if (job.Requests.Count == 0) {
							myLog.Debug("Queuer:  Job for " + job.URL + " was cancelled before it reached BITS.");
							// Every request was cancelled while the job waited in the queue.
							// continue still runs the finally, but it skips the save at the
							// bottom.
							continue;
						}
						bits = (IBackgroundCopyManager)new BackgroundCopyManager();

						#region Get filename from URL
						// Unlike request, the query string is kept here. The name is only used as
						// the BITS job's display name.
						String filePart = Path.GetFileName(job.URL);
						#endregion
						#region Create job w/name=filename and description
						
						String jobName = "BDTM Job " + filePart;
						myLog.Debug("Creating BITS Job for " + job.URL + ", named " + jobName);

						Guid bitsJobID;
						bits.CreateJob(jobName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out bitsJobID, out newJob);
						if (newJob != null) {
							#region Everything worked.  Continue normally.
							myLog.Debug("Created Job with ID " + bitsJobID);

							// The BITS ID is recorded straight away, so getDownloadJobFromBITSJob
							// can match later callbacks to this job and other entry points stop
							// treating it as not yet sent.
							myJobTable.setBITSJobID(job, bitsJobID);
							
							String description = "BDTM Download of " + job.URL;
							newJob.SetDescription(description);
							newJob.SetMinimumRetryDelay(myMinRetryDelay);
							newJob.SetNoProgressTimeout(myNoProgressTimeout);
							newJob.SetPriority(job.JobPriority);
							// This instance receives error, modification and transferred
							// notifications for the job. These arrive in JobError, JobModification
							// and JobTransferred.
							newJob.SetNotifyInterface(this);
							newJob.SetNotifyFlags(
								(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_ERROR | 
								(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_MODIFICATION | 
								(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_TRANSFERRED);
							
							#region Set proxy overrides if need be
							if (job.OverrideProxy == true) {
								myLog.Debug("Overriding proxy.  Turning it off");
								newJob.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_NO_PROXY, null, null); 
							}
							#endregion

							#region Add file w/URL and destination file and resume job.
							myLog.Debug("Attempting to add file " + job.URL + " with destination " + job.ServiceDestination);
							newJob.AddFile(job.URL, job.ServiceDestination);
							// BITS creates jobs suspended, and nothing transfers until Resume is
							// called.
							newJob.Resume();
							#endregion
						}
							#endregion
						#endregion
					}
				} catch (COMException ce) {
					// On a COM failure the job leaves the table and is saved first. The code then
					// tries to fetch BITS error details, cancel the BITS job and report those
					// details to each request.
					lock (myJobTable) {
						job = myJobTable.removeJob(job.URL);
						save();
					}
					
					myLog.Debug(ce);

					#region Try to get COM information on error
					if (newJob != null) {
						#region Get error/state
						try {
							IBackgroundCopyError bitsError;
							newJob.GetError(out bitsError);
							BG_JOB_STATE bitsJobState;
							newJob.GetState(out bitsJobState);

							newJob.Cancel();

							#region Inform subscribed clients through callback, if any...
							foreach (BDTMFileRequest r in job.Requests) {
								OnDownloadError(r, new BITSDownloadException("Failed to create BITS job on new BDTM request.", bitsJobState, bitsError));
							}
							// Keeps the loop below from sending a second, less detailed error to
							// the same requests.
							clientsNotified = true;
							#endregion

						} catch (Exception bitsError) {
							myLog.Warn("Could not get BITS error information.");
							myLog.Debug(bitsError);
						}
						#endregion
					}
					#endregion

					#region Disconnect callbacks, if any...

					// Fallback notification using the stored job state when the BITS error details
					// could not be read.
					foreach (BDTMFileRequest r in job.Requests) {
						if (!clientsNotified) {
							OnDownloadError(r, new BITSDownloadException("Failed to create BITS job on new BDTM request.", job.JobState));
						}
					}
					#endregion

				} catch (Exception e) {
					// Same cleanup for non-COM failures. The message sent to clients includes the
					// exception type and message.
					lock (myJobTable) {
						job = myJobTable.removeJob(job.URL);
						save();
					}
					
					myLog.Error("Could not initiate request for " + job.URL);
					myLog.Error(e.Message);
					myLog.Debug(e);

					if (newJob != null) {
						try {
							newJob.Cancel();
						} catch (Exception ce) {
							myLog.Info("Could not cancel BITS job for failed download request.");
							myLog.Debug(ce);
						}
					}

					#region Disconnect callbacks, if any...
					foreach (BDTMFileRequest r in job.Requests) {
						OnDownloadError(r, new BITSDownloadException("Failed to create BITS job on new BDTM request." + Environment.NewLine + e.GetType().ToString() + ": " + e.Message, job.JobState));
					}
					#endregion
				} finally {
					// Runs on every path, including the continue above, so each COM reference this
					// pass obtained is released exactly once.
					if (bits != null) {
						System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
					}
					if (newJob != null) {
						System.Runtime.InteropServices.Marshal.ReleaseComObject(newJob);
					}
				}

				#region Save state after job queueing is finished.
				// Persists the BITS ID recorded at setBITSJobID, so a restart can reconnect the
				// job.
				save();
				#endregion
				}
			}
		}
		#endregion

		#region complete
		/// <summary>
		/// Finishes one request. If the job has not been completed yet, the BITS job is completed
		/// first. The spool file is then moved or copied to destinationFile, and the request is
		/// dropped. Returns false when no job matches the ID or BITS has no job for the stored ID.
		/// Other failures throw FailedToCompleteException, CompletedFileLostException or
		/// AccessRightsDeniedException.
		/// </summary>
		public Boolean complete(Guid reqID, String destinationFile) {
			#region Logging
			myLog.Debug("complete( " + reqID + ", " + destinationFile + " )");
			#endregion

			lock (myJobTable) {
				#region Get job from request
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				#endregion
				if (job != null) {
					#region Complete BITS job if not already completed
					// Completed means BITS has already finalized the job. Later requests for the
					// same URL skip BITS and go straight to the file step.
					if (!job.Completed) {
						IBackgroundCopyManager bits = null;
						IBackgroundCopyJob bitsJob = null;
						try {
							bits = (IBackgroundCopyManager)new BackgroundCopyManager();

							Guid bitsJobID = job.BITSJobID;
							bits.GetJob(ref bitsJobID, out bitsJob);
							 if (bitsJob != null) {
								#region Assert job state is TRANSFERRED
								// If job.complete is called on a job that isn't in the TRANSFERRED State, BITS will throw...
								BG_JOB_STATE jobState;
								bitsJob.GetState(out jobState);
								if (jobState != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
									// Thrown inside the try, so the general catch below wraps it
									// in a second FailedToCompleteException that carries this one
									// as its inner exception.
									throw new FailedToCompleteException("Completion command failed on job still in progress.  Job state is " + jobState);
								}
								#endregion
								bitsJob.Complete();
								myLog.Debug("Completed job " + reqID + " with BITS ID " + job.BITSJobID);
							} else {
								return false;
							}
							// Set only after BITS Complete succeeds, and saved right away so a
							// restart does not try to complete the job again.
							job.Completed = true;
							save();
						} catch (COMException ce) {
							myLog.Debug(ce);
							#region Try to get COM information on error
							
							if (bitsJob != null) {
								#region Get error/state
								try {
									IBackgroundCopyError bitsError;
									bitsJob.GetError(out bitsError);
									BG_JOB_STATE bitsJobState;
									bitsJob.GetState(out bitsJobState);

									// This is caught by the catch just below and only logged.
									throw new BITSDownloadException("Could not find BITS download job.", bitsJobState, bitsError);
								} catch (Exception bitsError) {
									myLog.Warn("Could not get BITS error information.");
									myLog.Debug(bitsError);
								}
								#endregion
							}
							// The inner block catches and logs its own exceptions, so callers see
							// this exception for any COM failure during completion.
							throw new FailedToCompleteException("Could not find BITS download job.");
							#endregion
						} catch (Exception e) {
							myLog.Error("Could not complete BITS job for " + job.URL);
							myLog.Error(e.Message);
							myLog.Debug(e);
							throw new FailedToCompleteException("Could not find BITS download job.", e);
						} finally {
							if (bits != null) {
								System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
							}
							if (bitsJob != null) {
								System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
							}
						}
					}
					#endregion

					#region Check job file for destination file existence
					// The spool file is gone, so no request can be served. Every request is told
					// it was cancelled, the job is removed and saved, and the caller gets
					// CompletedFileLostException.
					if (!File.Exists(job.ServiceDestination)) {
						myLog.Warn("File for completed job " + job.ServiceDestination + " not found.  Deleting job.");
						// Notify and cleanup all requests
						foreach (BDTMFileRequest r in job.Requests) {
							OnDownloadCancelled(r);
						}
						// Cleanup job
						job = myJobTable.removeJob(job.URL);
						save();

						myLog.Error("Failed to find file for completed job at " + job.ServiceDestination);
						throw new CompletedFileLostException("Download job intermediate file " + job.ServiceDestination + " deleted.  Job cannot be completed.");
					}
					#endregion

					#region Move file to requested destination
					DirectoryInfo dir = new DirectoryInfo(new FileInfo(destinationFile).DirectoryName);
					try {
						if (!dir.Exists) {
							dir.Create();
						}
						// One remaining request means this is the last use of the spool file, so
						// it is moved. With more requests the file is copied so the others can
						// still claim it. With two requests, the first complete copies and the
						// second moves.
						if (job.Requests.Count == 1) {
							// If the destination already exists, then delete it so we can do a File.Move.
							if (File.Exists(destinationFile)) {
								// File.Move throws if the destination exists, so an existing file
								// is deleted first.
								File.Delete(destinationFile);
							}
							File.Move(job.ServiceDestination, destinationFile);
							myLog.Info("Moved local copy of " + job.URL + " (@ " + job.ServiceDestination + ") to " + destinationFile);
						} else {
							File.Copy(job.ServiceDestination, destinationFile, true);
							myLog.Info("Saved local copy of " + job.URL + " (@ " + job.ServiceDestination + ") to " + destinationFile);
						}
					} catch (Exception e) {
						myLog.Error("Failed to copy " + job.ServiceDestination + " to " + destinationFile);
						myLog.Error(e.GetType().Name + ": " + e.Message);
						myLog.Debug(e);
						// Any failure here, including creating the directory, reaches the caller
						// as AccessRightsDeniedException. The request stays in the table and can
						// be completed again.
						throw new AccessRightsDeniedException("Failed to copy " + job.ServiceDestination + " to " + destinationFile, e);
					}
					#endregion

					#region Remove request from job, and job from list, if requests list is empty and job is complete
					// The request is removed only after the file step succeeded. The job goes when
					// its last request is gone.
					BDTMFileRequest req = myJobTable.removeRequest(reqID);
					if (req != null && job.Requests.Count == 0) {
						myJobTable.removeJob(job.URL);
					}
					save();
					#endregion
					
					return true;
				}
				return false;
			}
		}
		#endregion

		#region cancel
		/// <summary>
		/// Tells the request's client it was cancelled, then removes the request. When the job has
		/// no requests left, the job leaves the queue and the table, and then either its BITS job
		/// is cancelled or, if it was completed, its spool file is deleted. Returns true whenever a
		/// job is found for the ID. Returns false when there is no job or the BITS cancel fails.
		/// </summary>
		public Boolean cancel(Guid reqID) {
			#region Logging
			myLog.Debug("cancel( " + reqID + " )");
			#endregion
			lock (myJobTable) {
				#region Find job for request
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				#endregion
				if (job != null) {
					#region Find request
					BDTMFileRequest r = myJobTable.findRequest(reqID);
					#endregion
					if (r != null) {
						#region Call client with notification to cancel request
						// The client is notified before the request is removed, all under the
						// table lock.
						OnDownloadCancelled(r);
						#endregion
						#region Remove request from job.
						lock (job) {
							myJobTable.removeRequest(reqID);
						}
						#endregion
						#region If job is empty, remove job from table and cancel with BITS service
						if (job.Requests.Count == 0) {
							#region Check to see whether we haven't sent job to BITS yet
							lock (myJobsToBeStarted.SyncRoot) {
								// A job with no BITS ID may still be waiting in the queue. Taking
								// it out keeps the queuer from creating a BITS job for it. The
								// queuer's own Requests.Count check covers a job it has already
								// dequeued.
								if (job.BITSJobID == Guid.Empty) {
									if (myJobsToBeStarted.Contains(job)) {
										myLog.Debug("Found cancelled job in jobs to be queued to BDTM list, removing...");
										myJobsToBeStarted.Remove(job);
									}
								}
							}
							#endregion
							#region Remove job from jobs table, save
							// Removed and saved before BITS is contacted, so a failed BITS cancel
							// that returns false still leaves the job out of the table.
							myJobTable.removeJob(job.URL);
							save();
							#endregion
							#region If job hasn't completed, kill it on BITS end.
							if (!job.Completed) {
								IBackgroundCopyManager bits = null;
								IBackgroundCopyJob bitsJob = null;
								try {
									lock(job) {
										// Checked again under the job lock, because the queuer may
										// have given the job a BITS ID since the check above.
										if (job.BITSJobID != Guid.Empty) {
											bits = (IBackgroundCopyManager)new BackgroundCopyManager();
											Guid bitsJobID = job.BITSJobID;
											bits.GetJob(ref bitsJobID, out bitsJob);
											if (bitsJob != null) {
												bitsJob.Cancel();
												myLog.Info("Cancelled incomplete job for " + job.URL + " (BITS ID: " + job.BITSJobID + ")");
											}
										}
									}
								} catch (Exception e) {
									myLog.Error("Could not cancel BITS job for " + job.URL);
									myLog.Error(e.Message);
									myLog.Debug(e);
									return false;
								} finally {
									if (bits != null) {
										System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
									}
									if (bitsJob != null) {
										System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
									}
								}
							}
							#endregion
							#region If job is complete, delete destination file
							else {
								try {
									// A completed job has nothing left in BITS, only the spool
									// file. A failure to delete it is only logged.
									File.Delete(job.ServiceDestination);
									myLog.Info("Deleted completed job for " + job.URL);
								} catch (Exception e) {
									myLog.Info("Could not delete BDTM destination file " + job.ServiceDestination);
									myLog.Debug(e.GetType().Name + ": " + e.Message);
									myLog.Debug(e);
								}
							}
							#endregion
							return true;
						}
						#endregion
						// The job still has other requests. This persists the removal of this one.
						save();
					}
					return true;
				}
				return false;
			}
		}
		#endregion

		#region suspend
		/// <summary>
		/// Suspends the BITS job behind a request. Returns false if the job has no BITS ID yet or
		/// BITS reports a failure. Returns true for completed jobs without doing anything, and true
		/// when BITS has no job for the ID. The suspension affects every request that shares the
		/// URL's job.
		/// </summary>
		public Boolean suspend(Guid reqID) {
			#region Logging
			myLog.Debug("suspend( " + reqID + " )");
			#endregion
			lock (myJobTable) {
				#region Find job for request
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				#endregion
				if (job != null) {
					#region Validate request
					BDTMFileRequest r = myJobTable.findRequest(reqID);
					#endregion
					if (r != null) {
						#region Suspend with BITS service, if it's not job is not completed.
						if (!job.Completed) {
							#region Call BITS service to suspend transfer
							IBackgroundCopyManager bits = null;
							IBackgroundCopyJob bitsJob = null;
							try {
								// Unlike resume, a job that is still queued cannot be suspended,
								// and the caller gets false.
								if (job.BITSJobID == Guid.Empty) {
									myLog.Debug("Job does not have a BITS ID yet, skipping suspend.");
									return false;
								}

								bits = (IBackgroundCopyManager)new BackgroundCopyManager();
								Guid bitsJobID = job.BITSJobID;
								bits.GetJob(ref bitsJobID, out bitsJob);
								if (bitsJob != null) {
									bitsJob.Suspend();
									myLog.Info("Suspended download for " + job.URL + " (BITS ID: " + job.BITSJobID + ")");
								}
							} catch (COMException ce) {
								myLog.Debug(ce);
								#region Try to get COM information on error
								if (bitsJob != null) {
									#region Get error/state
									try {
										IBackgroundCopyError bitsError;
										bitsJob.GetError(out bitsError);
										BG_JOB_STATE bitsJobState;
										bitsJob.GetState(out bitsJobState);

										BITSDownloadException e = new BITSDownloadException("Recieved error from BITS on job suspend command.", bitsJobState, bitsError);
										myLog.Error(e.Message, e);
									} catch (Exception bitsError) {
										myLog.Warn("Could not get BITS error information.");
										myLog.Debug(bitsError);
									}
									#endregion
								}
								myLog.Warn("Could not find BITS job on suspend command.");
								#endregion
								return false;
							} catch (Exception e) {
								myLog.Error("Could not suspend BITS job for " + job.URL);
								myLog.Error(e.Message);
								myLog.Debug(e);
								return false;
							} finally {
								if (bits != null) {
									System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
								}
								if (bitsJob != null) {
									System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
								}
							}
							#endregion
						}
						#endregion
						return true;
					}
					return true;
				}
				return false;
			}
		}
		#endregion

		#region resume
		/// <summary>
		/// Resumes the BITS job behind a request. For a completed job it instead sends this
		/// request's client a completion event again.
		/// </summary>
		public Boolean resume(Guid reqID) {
			#region Logging
			myLog.Debug("resume( " + reqID + " )");
			#endregion
			lock (myJobTable) {
				#region Find job for request
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				#endregion
				if (job != null) {
					#region Validate request
					BDTMFileRequest r = myJobTable.findRequest(reqID);
					#endregion
					if (r != null) {
						myLog.Debug("Got resume request for job " + job.URL);
						#region Send resume command to BITS
						if (!job.Completed) {
							#region Call BITS service to resume transfer
							IBackgroundCopyManager bits = null;
							IBackgroundCopyJob bitsJob = null;
							try {
								// A queued job needs no resume: the queuer calls Resume on the
								// BITS job when it creates it.
								if (job.BITSJobID == Guid.Empty) {
									myLog.Debug("Job does not have a BITS ID yet, skipping resume.");
									return true;
								}

								bits = (IBackgroundCopyManager)new BackgroundCopyManager();

								Guid bitsJobID = job.BITSJobID;
								bits.GetJob(ref bitsJobID, out bitsJob);
								if (bitsJob != null) {
									bitsJob.Resume();
									myLog.Info("Resuming download for " + job.URL + " (BITS ID: " + job.BITSJobID + ")");
								}
							} catch (COMException ce) {
								myLog.Debug(ce);
								#region Try to get COM information on error
								if (bitsJob != null) {
									#region Get error/state
									try {
										IBackgroundCopyError bitsError;
										bitsJob.GetError(out bitsError);
										BG_JOB_STATE bitsJobState;
										bitsJob.GetState(out bitsJobState);
										
										BITSDownloadException e = new BITSDownloadException("Recieved error from BITS on job resume command.", bitsJobState, bitsError);
										myLog.Error(e.Message, e);
									} catch (Exception bitsError) {
										myLog.Warn("Could not get BITS error information.");
										myLog.Debug(bitsError);
									}
									#endregion
								}
								myLog.Error("Could not find BITS job on resume command.");
								#endregion
								return false;
							} catch (Exception e) {
								myLog.Error("Could not resume BITS job for " + job.URL);
								myLog.Error(e.Message);
								myLog.Debug(e);
								return false;
							} finally {
								if (bits != null) {
									System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
								}
								if (bitsJob != null) {
									System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
								}
							}
							#endregion
						} else {
							myLog.Debug("Completed job to resume is in state " + job.JobState);
							// Only this request is notified, not the other requests that share the
							// job.
							OnDownloadCompleted(r);
						}
						#endregion
						return true;
					}
					return true;
				}
				return false;
			}
		}
		#endregion
		
		#region exists
		/// <summary>
		/// Reads the table without its lock. true means the request ID is still known.
		/// </summary>
		public Boolean exists(Guid reqID) {
			BDTMFileRequest req = myJobTable.findRequest(reqID);
			myLog.Debug("exists( " + reqID + " ) returns " + (req != null));
			return (req != null);
		}
		#endregion
		
		#region disconnect
		/// <summary>
		/// Drops only the remoting callback, after telling the client through it. The request and
		/// its download stay in the table, and setNotifyPort can attach a new callback later.
		/// </summary>
		public Boolean disconnect(Guid reqID) {
			myLog.Debug("disconnect( " + reqID + " )");
			BDTMFileRequest req = myJobTable.findRequest(reqID);
			if (req != null) {
				BDTMClientCallback client = req.Client;
				if (client != null) {
					myLog.Debug("Disconnecting client callback for request " + reqID);
					try {
						client.disconnect();
					} catch (Exception e) {
						myLog.Info("Link to client dead on disconnect:  Resetting client callback to null.");
						myLog.Debug(e);
					}
					req.setCallback(null);
				}
				return true;
			}
			return false;
		}
		#endregion
		
		#region setNotifyPort
		/// <summary>
		/// Attaches a client's remoting callback to a request, then replays the job's current state
		/// to that client. Returns false if the job or request is unknown or the proxy cannot be
		/// created.
		/// </summary>
		public Boolean setNotifyPort(Guid reqID, int port) {
			myLog.Debug("setNotifyPort( " + reqID + ", " + port + " )");

			lock (myJobTable) {
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				if (job != null) {
					lock (job) {
						BDTMFileRequest r = myJobTable.findRequest(reqID);

						if (r != null) {
							#region Set Client Callback
							DateTime start = DateTime.Now;
							try {
								Type cbType = typeof(BDTMClientCallback);
								String URI = String.Format("tcp://localhost:{0}/{1} {2}.rem", port, cbType.Name, reqID);

								BDTMClientCallback cb = (BDTMClientCallback)Activator.GetObject(cbType, URI);
								r.setCallback(cb);
								myLog.Debug("Configured callback object for request " + reqID + " on port " + port);
								DateTime end = DateTime.Now;
								myLog.Debug("setNotifyPort:  remoting object registration took " + (end - start).TotalMilliseconds + " ms.");
							} catch (Exception e) {
								myLog.Debug("Cannot communicate with client object on port " + port);
								myLog.Debug(e.GetType().Name + ": " + e.Message);
								r.setCallback(null);
								return false;
							}
							#endregion

							#region Update client callback with very first notification.
							myLog.Info("Hooking up request " + reqID + " to BITS job " + job.BITSJobID + ", which is currently " + job.JobState.ToString());
							#region Custom response based on job state
							// Replays the state at once, so a client that connects after
							// completion, cancellation or an error still learns of it. Other
							// states wait for the next JobModification.
							if (job.Completed) {
								OnDownloadCompleted(r);
							} else {
								switch (job.JobState) {
									case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
										OnDownloadCancelled(r);
										break;
									case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
										OnDownloadCompleted(r);
										break;
									case BG_JOB_STATE.BG_JOB_STATE_ERROR:
									case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
										IBackgroundCopyManager bits = null;
										IBackgroundCopyJob bitsJob = null;
										try {
											// The current BITS error is fetched again so the
											// client gets its details, not just the stored state.
											if (job.BITSJobID != Guid.Empty) {
												bits = (IBackgroundCopyManager)new BackgroundCopyManager();
												Guid bitsJobID = job.BITSJobID;
												bits.GetJob(ref bitsJobID, out bitsJob);
												if (bitsJob != null) {
													IBackgroundCopyError error;
													bitsJob.GetError(out error);
													OnDownloadError(r, new BITSDownloadException(job.JobState, error));
												}
											} else { 
												myLog.Error("Job in transient error state does not have associated BITS ID.  BITS ID lost?");
											}
										} catch (Exception e) {
											myLog.Error("Failed to get BITS job error.");
											myLog.Debug(e);
										} finally {
											if (bits != null) {
												System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
											}
											if (bitsJob != null) {
												System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
											}
										}
										break;
									default: break;							
								}
							}
							#endregion
							#endregion
							// Counts as activity for runCleanup's 30-day culling. Only the dirty
							// bit is set, and the five-minute timer writes the timestamp to disk.
							job.LastAccess = DateTime.Now;
							if (!myTimestampDirtyBit) {
								myTimestampDirtyBit = true;
								myLog.Debug("setNotifyPort: Setting timestamp dirty bit.");
							}
							return true;
						} else {
							myLog.Error("Could not find request in job table with id " + reqID);
						}
					}
				} else {
					myLog.Error("Could not find job for request " + reqID);
				}
				return false;
			}
		}
		#endregion
		
		#region setPriority
		/// <summary>
		/// Can only raise a job's priority. In BITS a lower enum value means a higher priority, so
		/// for a job at NORMAL (2), a request for HIGH (1) is applied and one for LOW (3) is
		/// ignored, yet both return true. The job is shared by all requests for the URL, so the
		/// highest requested priority wins.
		/// </summary>
		public Boolean setPriority(Guid reqID, BG_JOB_PRIORITY newPriority) {
			myLog.Debug("setPriority( " + reqID + ", " + newPriority + " )");
			IBackgroundCopyManager bits = null;
			IBackgroundCopyJob bitsJob = null;

			lock (myJobTable) {
				BDTMDownloadJob job = myJobTable.findJobByRequestID(reqID);
				if (job != null) {
					lock(job) {
						try {
							#region Get data on inprocess download.

							if (job.BITSJobID == Guid.Empty) {
								myLog.Debug("Job does not yet have BITS ID, setting priority in data structure.");
								// A queued job only has its stored priority changed. The queuer
								// passes it to SetPriority when the BITS job is created.
								if (newPriority < job.JobPriority) {
									job.JobPriority = newPriority;
								}
								return true;
							}

							bits = (IBackgroundCopyManager)new BackgroundCopyManager();
							Guid bitsJobID = job.BITSJobID;
							bits.GetJob(ref bitsJobID, out bitsJob);
							if (bitsJob != null) {
								BG_JOB_PRIORITY bitsPriority;
								bitsJob.GetPriority(out bitsPriority);
								// The stored priority is first synced from BITS before the
								// comparison.
								job.JobPriority = bitsPriority;

								if (newPriority < bitsPriority) {
									bitsJob.SetPriority(newPriority);
									job.JobPriority = newPriority;
								}
								return true;
							}
							#endregion
						} catch (COMException ce) {
							myLog.Debug(ce);
							#region Try to get COM information on error
							if (bitsJob != null) {
								#region Get error/state
								try {
									IBackgroundCopyError bitsError;
									bitsJob.GetError(out bitsError);
									BG_JOB_STATE bitsJobState;
									bitsJob.GetState(out bitsJobState);
									
									// Rethrown by the catch below. Exceptions thrown from this COM
									// handler are not caught by the general catch, so a COM
									// failure reaches the caller as an exception.
									throw new BITSDownloadException("Could not set BITS job priority.", bitsJobState, bitsError);
								} catch (Exception bitsError) {
									if (bitsError is BITSDownloadException) {
										throw;
									}
									myLog.Warn("Failed to get BITS error information.");
									myLog.Debug(bitsError);
								}
								#endregion
								throw new Exception("Could not set BITS job priority.");
							}
							throw new Exception("Could not find BITS job while executing set priority command.");
							#endregion
						} catch (Exception e) {
							myLog.Error("Failed to set priority for BITS job for " + job.URL);
							myLog.Error(e.Message);
							myLog.Debug(e);
						} finally {
							if (bits != null) {
								System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
							}
							if (bitsJob != null) {
								System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
							}
						}
					}
				}
				// Also reached when BITS has no job for the stored ID.
				return false;
			}
		}
		#endregion
		#region isAlive
		public Boolean isAlive() {
			return true;
		}
		#endregion

		#region resetBDTM
		/// <summary>
		/// Cancels the BITS job of every table entry and empties the table. Entries are removed
		/// even when their BITS cancel fails, and the table is saved once at the end.
		/// </summary>
		public void resetBDTM() {
			myLog.Debug("resetBDTM()");
			IBackgroundCopyManager bits = (IBackgroundCopyManager)new BackgroundCopyManager();

			lock (myJobTable) {
				try {
					ICollection al = myJobTable.getDownloadURLList();
					// The URLs are copied into an array so entries can be removed while the loop
					// runs.
					String[] ds = new String[al.Count];
					al.CopyTo(ds, 0);
		
					foreach (String dl in ds) {
						IBackgroundCopyJob bitsJob = null;
						try {
							BDTMDownloadJob job = myJobTable.findJob(dl);
							myLog.Info("Clearing entry in BDTM table for " + dl + "  BITS ID: " + job.BITSJobID);
							if (job != null) {
								lock (job) {
									try {
										if (job.BITSJobID != Guid.Empty) {
											Guid bitsJobID = job.BITSJobID;
											bits.GetJob(ref bitsJobID, out bitsJob);
											bitsJob.Cancel();
										} else {
											myLog.Warn("Job does not have an associated BITS Job yet, cannot stop.");
										}
									} catch (Exception e) {
										myLog.Error("Failed to stop BITS job " + job.BITSJobID);
										myLog.Error(e.Message);
									}
								}
							}
							myJobTable.removeJob(dl);
						} finally {
							if (bitsJob != null) {
								System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
							}
						}
					}
				} finally {
					if (bits != null) {
						System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
					}
				}
				save();
			}
		}
		#endregion

		#region getBDTMJobList
		/// <summary>
		/// The job list is built under the table lock, so it reflects one consistent moment.
		/// </summary>
		public XmlBDTMJobList getBDTMJobList() {
			lock (myJobTable) {
				return myJobTable.getJobList();
			}
		}
		#endregion

		#region updateBDTMFromDirectory
		/// <param name="manifestPath">Path to an already prepared manifest file</param>
		/// <param name="directoryOfFiles">Path to a directory where the update files can be found.  Will only search and update files in the manifest.</param>
		/// <exception cref="BDTMUpdateFailedException">throw if the path does not exist or isn't a directory.</exception>
		public Boolean updateBDTMFromDirectory(String manifestPath, String directoryOfFiles) {
			// The first check catches a path that is a file. The second catches one that does not
			// exist at all.
			myLog.Debug("updateBDTMFromDirectory( " + manifestPath + ", " + directoryOfFiles + " )");
			if (File.Exists(directoryOfFiles) && !Directory.Exists(directoryOfFiles)) {
				throw new BDTMUpdateFailedException("Directory to install files is not valid.",
					new DirectoryNotFoundException("Path " + directoryOfFiles + " does not point to a directory."));
			}
			if (!Directory.Exists(directoryOfFiles)) {
				throw new BDTMUpdateFailedException("Directory to install files does not exist.",
					new DirectoryNotFoundException("Directory " + directoryOfFiles + " not found."));
			} 
			String bdtmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			myLog.Debug("Loading manifest passed to BDTM by updateBDTMFromDirectory.");
			SimplifiedManifest m = SignedManifestManagerBase.loadLocalSimplifiedManifest(manifestPath);
			myLog.Debug("Loaded manifest version " + m.Version + " to install updates.");
			// Targets are resolved against the directory of the running assembly.
			return InstallUpdateFiles(bdtmDir, directoryOfFiles, m);
		}

		/// <summary>
		/// Checks which manifest files need replacing and verifies their update copies. Only after
		/// every file passes does it schedule them to replace the installed files on next boot.
		/// Returns false when nothing needs updating. Throws on a missing or mismatched update
		/// file.
		/// </summary>
		private Boolean InstallUpdateFiles(String bdtmDirectory, String sourceDirectory, SimplifiedManifest manifest) {
			DirectoryInfo dir = new DirectoryInfo(sourceDirectory);
			List<String> upgradeList = new List<string>();

			String bdtmDirName = dir.Name;
			foreach (FileEntry file in manifest.UpdateList.Files) {
				if (file.Name.StartsWith(bdtmDirName, StringComparison.InvariantCultureIgnoreCase)) {
					String relativeFilePath = file.finalName().Substring(bdtmDirName.Length + 1);
					myLog.Debug("Adding " + relativeFilePath + " to list of update files to install on next boot.");
					String updateFilePath = Path.Combine(sourceDirectory, relativeFilePath);
					String targetFilePath = Path.Combine(bdtmDirectory, relativeFilePath);

					#region Look for and check hashes of local file
					// Entries with no hash are skipped, and so are files not installed yet. Only
					// files that already exist in the install directory are replaced.
					if (file.finalHash() == String.Empty || !File.Exists(targetFilePath)) {
						continue;
					}
					#region Let's see if the local file needs to be updated.
					// The installed file already matches the manifest hash, so it is left alone.
					if (FileHasher.compareHash(targetFilePath, file.finalHash())) {
						#region Hashes match, skip updating.
						// Continue to next file to see if it needs to be updated.
						continue;
						#endregion
					}
					#endregion
					#endregion

					#region Check file existance and take control over it to prevent tampering.
					if (!File.Exists(updateFilePath)) {
						throw new FileNotFoundException("Could not find BDTM update file " + updateFilePath + ".");
					}
					myLog.Debug("Taking sole control over file " + updateFilePath + " to prevent tampering.");
					try {
						myLog.Debug("Before:" + Environment.NewLine + FileUtilities.GetACLMessage(updateFilePath));
						// Access is restricted before the hash check, so the content that gets
						// verified is the content now protected. A failure here is only logged.
						FileUtilities.SetCurrentPlusAdminstratorsAccess(updateFilePath);
						myLog.Debug("After:" + Environment.NewLine + FileUtilities.GetACLMessage(updateFilePath));
					} catch (Exception e) {
						myLog.Error("Error setting sole control on file " + updateFilePath, e);
					}
					#endregion

					#region Compare hash with manifest
					if (file.finalHash() != String.Empty && !FileHasher.compareHash(updateFilePath, file.finalHash())) {
						// Throws before any move is scheduled, because scheduling happens in the
						// second loop. A single bad file therefore stops the whole update.
						throw new FileNotFoundException("BDTM update file at " + updateFilePath + " failed hash check.");
					}
					myLog.Debug("Update file " + updateFilePath + " passed hash check, adding install list.");
					#endregion

					upgradeList.Add(relativeFilePath);
				}
			}

			#region Check for files to update
			if (upgradeList.Count == 0) {
				return false;
			}
			#endregion

			foreach (String relativeFilePath in upgradeList) {
				String updateFilePath = Path.Combine(sourceDirectory, relativeFilePath);
				String targetFilePath = Path.Combine(bdtmDirectory, relativeFilePath);
				// A false result aborts with BDTMUpdateFailedException. Files handled in earlier
				// iterations stay scheduled.
				if (!FileUtilities.MoveFileOnNextBoot(updateFilePath, targetFilePath)) {
					myLog.Error("Failed to set up " + relativeFilePath + " for copy after reboot.");
					throw new BDTMUpdateFailedException("Failed to set up " + relativeFilePath + " for copy after reboot." + Environment.NewLine +
						"Was attempting to move \"" + updateFilePath + "\" to \"" + targetFilePath + "\".");
				} else {
					myLog.Error("Set up " + relativeFilePath + " to be copied after reboot.");
				}
			}
			return true;
		}
		#endregion

		#region bdtmBuildDate
		/// <summary>
		/// Returns the last write time of the entry assembly's file, or DateTime.MinValue if it
		/// cannot be read.
		/// </summary>
		public DateTime bdtmBuildDate() {
			try {
				myLog.Debug("bdtmBuildDate()");
				FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
				return fi.LastWriteTime;
			} catch (Exception e) {
				myLog.Error("Could not get BDTM build date.", e);
				return DateTime.MinValue;
			}
		}
		#endregion

		#endregion

		#region Disable object expiration.
		/// <summary>
		/// A null lease makes this remoting object live as long as the process, so clients never
		/// lose it to lease expiry.
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}
		#endregion
		#endregion

		#region Event Broadcasters
		/// <summary>
		/// Each broadcaster locks the request, so a remote call and the clearing of its callback
		/// cannot interleave with other events for that request. After a failed call the callback
		/// is set to null, so later events skip that client until setNotifyPort attaches a new one.
		/// </summary>
		private static void OnDownloadStarted(BDTMFileRequest request) {
			lock (request) {
				if (request.Client != null) {
					try {
						request.Client.OnDownloadStarted(request.ReqID);
					} catch (Exception e) {
						myLog.Info("Link to client dead on OnDownloadStarted:  Resetting client callback to null.");
						myLog.Debug(e);
						request.setCallback(null);
					}
				}  else {
					myLog.Debug("Got DownloadStarted event on unconnected request " + request.ReqID);
				}
			}
		}

		private static void OnDownloadProgress(BDTMFileRequest request, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal) {
			lock (request) {
				if (request.Client != null) {
					try {
						request.Client.OnDownloadProgress(request.ReqID, jobState, bytesTransferred, bytesTotal);
					} catch (Exception e) {
						myLog.Info("Link to client dead on OnDownloadProgress:  Resetting client callback to null.");
						myLog.Debug(e);
						request.setCallback(null);
					}
				}  else {
					myLog.Debug("Got DownloadProgress event on unconnected request " + request.ReqID);
				}
			}
		}

		private static void OnDownloadCompleted(BDTMFileRequest request) {
			lock (request) {
				if (request.Client != null) {
					try {
						myLog.Debug("Sending out completion notification for request " + request.ReqID);
						request.Client.OnDownloadCompleted(request.ReqID);
					} catch (Exception e) {
						myLog.Info("Link to client dead on OnDownloadCompleted:  Resetting client callback to null.");
						myLog.Debug(e);
						request.setCallback(null);
					}
				}  else {
					myLog.Debug("Recieved DownloadCompleted event for unconnected request " + request.ReqID);
				}
			}
		}

		private static void OnDownloadCancelled(BDTMFileRequest request) {
			lock (request) {
				if (request.Client != null) {
					try {
						request.Client.OnDownloadCancelled(request.ReqID);
					} catch (Exception e) {
						myLog.Info("Link to client dead on OnDownloadCancelled:  Resetting client callback to null.");
						myLog.Debug(e);
						request.setCallback(null);
					}
				}
			}
		}

		/// <summary>
		/// The error is logged even when no client is attached.
		/// </summary>
		private static void OnDownloadError(BDTMFileRequest request, BITSDownloadException downloadException) {
			myLog.Error("Download Error: " + downloadException.Message);
			myLog.Debug(downloadException);
			lock (request) {
				if (request.Client != null) {
					try {
						request.Client.OnDownloadError(request.ReqID, downloadException);
					} catch (Exception e) {
						myLog.Info("Link to client dead on OnDownloadError:  Resetting client callback to null.");
						myLog.Debug(e);
						request.setCallback(null);
					}
				}
			}
		}
		#endregion

		#region Job Tracking
		/// <summary>
		/// Maps a BITS callback job to its table entry through the BITS job ID. Returns null for
		/// jobs this table does not know.
		/// </summary>
		private BDTMDownloadJob getDownloadJobFromBITSJob(IBackgroundCopyJob pJob) { 
			if (pJob != null) { 
				Guid jobGuid;
				pJob.GetId(out jobGuid);
				return myJobTable.findJobByBITSJobID(jobGuid);
			} else {
				return null;
			}
		}

		/// <summary>
		/// BITS callback for any state or progress change. It updates the stored state and byte
		/// counts, then either cancels the job out of the table, reports a transient error, or
		/// sends completion, error and progress events to every request.
		/// </summary>
		public void JobModification(IBackgroundCopyJob pJob, Int32 dwReserved) {
			lock (myJobTable) {
				BDTMDownloadJob job = getDownloadJobFromBITSJob(pJob);
				if (job != null) {
					lock (job) {
						Boolean jobTransferredNotify = false;
						Boolean jobErrorNotify = false;
						try {
							BG_JOB_STATE newState;
							pJob.GetState(out newState);
							// ACKNOWLEDGED, ERROR and TRANSFERRED are kept once stored. Together
							// with the same checks in JobTransferred and JobError, this sends
							// completion or error notifications only once per job. For example, a
							// job stored as TRANSFERRED stays TRANSFERRED when BITS later reports
							// ACKNOWLEDGED after complete. The branches below still test the fresh
							// newState.
							if (job.JobState != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED && job.JobState != BG_JOB_STATE.BG_JOB_STATE_ERROR && job.JobState != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
								job.JobState = newState;
								if (newState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
									jobTransferredNotify = true;
								}
								if (newState == BG_JOB_STATE.BG_JOB_STATE_ERROR) {
									jobErrorNotify = true;
								}
							} else {
								myLog.Debug("Got progress event, but keeping job in state " + job.JobState);
							}
							
							BG_JOB_PROGRESS progress;
							pJob.GetProgress(out progress);

							myLog.Debug("Got BITS progress callback on job " + job.URL + " " + newState.ToString() + " (" + progress.BytesTransferred + "/" + progress.BytesTotal + ")");

							job.BytesTransferred = progress.BytesTransferred;
							job.BytesTotal = progress.BytesTotal;

							// A job cancelled on the BITS side leaves the table, and every request
							// is told it was cancelled.
							if (newState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED) {
								foreach (BDTMFileRequest r in job.Requests) {
									OnDownloadCancelled(r);
								}
								myJobTable.removeJob(job.URL);
								save();
							} else if (newState == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR) {
								if (pJob != null) {
									IBackgroundCopyError error = null;
									try {
										pJob.GetError(out error);
									} catch (Exception e) {
										myLog.Error("Failed to get BITS job error.");
										myLog.Debug(e);
									}
									// Not limited to one report: every modification in this state
									// reports the error again. error stays null if GetError
									// failed.
									BITSDownloadException ex = new BITSDownloadException("Recoverable download error detected.", newState, error);
									foreach (BDTMFileRequest r in job.Requests) {
										OnDownloadError(r, ex);
									}
								}
							} else {
								if (jobTransferredNotify) {
									foreach (BDTMFileRequest r in job.Requests) {
										OnDownloadCompleted(r);
									}
								}
								if (jobErrorNotify) {
									try {
										if (pJob != null) {
											IBackgroundCopyError error = null;
											pJob.GetError(out error);
											BITSDownloadException ex = new BITSDownloadException(BG_JOB_STATE.BG_JOB_STATE_ERROR, error);
											foreach (BDTMFileRequest r in job.Requests) {
												OnDownloadError(r, ex);
											}
										}
									} catch (Exception e) {
										myLog.Error("Failed to get BITS job error.");
										myLog.Debug(e);
									}
								}

								// Counted after each broadcast, so a client whose progress call
								// just failed, and lost its callback, is not counted.
								int jobsWithCallbacks = 0;
								foreach (BDTMFileRequest r in job.Requests) {
									myLog.Debug("Broadcasting progress event for request " + r.ReqID);
									OnDownloadProgress(r, newState, progress.BytesTransferred, progress.BytesTotal);
									if (r.Client != null) {
										jobsWithCallbacks++;
									}
								}
								myLog.Debug("Done broadcasting progress event.");

								// If there is some client's still listening to this transfer...
								if (jobsWithCallbacks > 0) {
									// The timestamp only moves while at least one client is
									// listening, so jobs nobody follows can still age out in
									// runCleanup.
									job.LastAccess = DateTime.Now;
									if (!myTimestampDirtyBit) {
										myTimestampDirtyBit = true;
										myLog.Debug("JobModification: Setting timestamp dirty bit.");
									}
								}
							}
						} catch (Exception e) {
							myLog.Error("JobModification: Could not retieve information on modified job.");
							myLog.Error(e.GetType().Name + ": " + e.Message);
							myLog.Debug(e);
						}
					}
				} else { 
					myLog.Debug("Got Job transferred callback for unknown job.");
				}
			}
		}

		/// <summary>
		/// Handles the BITS transferred callback. Only the first switch to TRANSFERRED notifies
		/// requests. If JobModification recorded the state first, nothing is sent here.
		/// </summary>
		public void JobTransferred(IBackgroundCopyJob pJob) {
			lock (myJobTable) {
				BDTMDownloadJob job = getDownloadJobFromBITSJob(pJob);
				if (job != null) {
					lock (job) {
						myLog.Debug("Got Job transferred callback for " + job.URL);
						if (job.JobState != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) {
							job.JobState = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
							foreach (BDTMFileRequest r in job.Requests) {
								OnDownloadCompleted(r);
							}
						}
					}
				} else { 
					myLog.Debug("Got Job transferred callback for unknown job.");
				}
			}
		}

		/// <summary>
		/// Handles the BITS fatal-error callback. Requests are notified only if ERROR was not
		/// already stored. The job is removed from the table and saved either way.
		/// </summary>
		public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError) {
			lock (myJobTable) {
				BDTMDownloadJob job = getDownloadJobFromBITSJob(pJob);
				if (job != null) {
					lock (job) {
						BITSDownloadException ex = new BITSDownloadException(BG_JOB_STATE.BG_JOB_STATE_ERROR, pError);
						if (job.JobState != BG_JOB_STATE.BG_JOB_STATE_ERROR) {
							job.JobState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
							foreach (BDTMFileRequest r in job.Requests) {
								OnDownloadError(r, ex);
							}
						}
					}

					job = myJobTable.removeJob(job.URL);
					if (job != null) {
						myLog.Debug("Removed job for " + job.URL + " on fatal error.");
					}
					save();
				}
			}
		}
		#endregion

		#region BDTM Load / Save
		/// <summary>
		/// Runs on the thread that load starts. Cleanup runs first, so stale jobs are cancelled
		/// before reconnecting. Each remaining uncompleted job with a BITS ID then gets this
		/// instance registered again as its notify interface and is resumed, including jobs a
		/// client had suspended. Jobs that cannot be reconnected are removed and their BITS jobs
		/// cancelled. Completed jobs whose spool file is missing are dropped.
		/// </summary>
		private void reconnectJobs() {
			try {
				myLog.Debug("reconnectJobs starting");
				// Get Intitial State
				runCleanup();

				lock (myJobTable) {
					// The URL list is snapshotted, because entries may be removed during the loop.
					String[] urlsForJobs = new String[myJobTable.getDownloadURLList().Count];
					myJobTable.getDownloadURLList().CopyTo(urlsForJobs, 0);
					foreach (String dl in urlsForJobs) {
						BDTMDownloadJob job = myJobTable.findJob(dl);
						if (job != null) {
							if (!job.Completed) {
								IBackgroundCopyManager bits = null;
								IBackgroundCopyJob bitsJob = null;
								try {
									if (job.BITSJobID != Guid.Empty) {
										bits = (IBackgroundCopyManager)new BackgroundCopyManager();
										Guid bitsJobID = job.BITSJobID;
										bits.GetJob(ref bitsJobID, out bitsJob);
										myLog.Debug("Loaded uncompleted job for " + job.URL + ", BITS ID: " + job.BITSJobID);
										bitsJob.SetNotifyInterface(this);
										bitsJob.SetNotifyFlags(
											(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_ERROR | 
											(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_MODIFICATION | 
											(uint)BackgroundCopy_NotifyFlags.BG_NOTIFY_JOB_TRANSFERRED);
										bitsJob.Resume();
									} else {
										myLog.Debug("Found job for " + job.URL  + " with no BITS ID while reconnecting jobs.");
									}
								} catch (COMException ce) {
									myLog.Error("BDTMTable Load: Could not reconnect BITS job for " + job.URL + " on table load (BITSID: " + job.BITSJobID + ").");
									job = myJobTable.removeJob(job.URL);
									save();
									myLog.Debug(ce);

									if (bitsJob != null) {
										#region Try to get COM information on error
										try {
											IBackgroundCopyError bitsError;
											bitsJob.GetError(out bitsError);
											BG_JOB_STATE bitsJobState;
											bitsJob.GetState(out bitsJobState);
											myLog.Debug(new BITSDownloadException(bitsJobState, bitsError));
										} catch (Exception e) {
											myLog.Debug("Failed to get error information from BITS job.");
											myLog.Debug(e);
										}
										#endregion
										try {
											bitsJob.Cancel();
										} catch (Exception cancelError) {
											myLog.Info("Could not cancel BITS job for failed reconnect on table load.");
											myLog.Debug(cancelError);
										}
									}
								} catch (Exception e) {
									job = myJobTable.removeJob(job.URL);
									save();
									myLog.Error("BDTMTable Load: Could not reconnect BITS job for " + job.URL + " on table load.");
									myLog.Error(e.Message);
									myLog.Debug(e);
									if (bitsJob != null) {
										try {
											bitsJob.Cancel();
										} catch (Exception cancelError) {
											myLog.Info("Could not cancel BITS job for failed reconnect on table load.");
											myLog.Debug(cancelError);
										}
									}
								} finally {
									if (bits != null) {
										System.Runtime.InteropServices.Marshal.ReleaseComObject(bits);
									}
									if (bitsJob != null) {
										System.Runtime.InteropServices.Marshal.ReleaseComObject(bitsJob);
									}
								}
							} else {
								if (job.Completed) {
									myLog.Debug("Loaded completed job for " + job.URL + ", location: " + job.ServiceDestination);
									if (!File.Exists(job.ServiceDestination)) {
										myLog.Warn("File for completed job " + job.ServiceDestination + " not found.  Deleting job.");
										job = myJobTable.removeJob(job.URL);
									}
								}
							}
						}
					}
					save();
				}
			} catch (Exception e) {
				// The whole body is wrapped, so this thread never ends with an unhandled
				// exception.
				myLog.Error("Exception in outermost code or in previous catch block of reconnectJobs.", e);
			}
		}

		/// <summary>
		/// Removes entries that never got a BITS ID, that is, requests saved before the queuer
		/// reached them. The queue lives only in memory, so after a restart nothing would ever
		/// start them. It runs during construction, before the timers or the reconnect thread
		/// exist.
		/// </summary>
		private void cleanOutUnconnectedJobs() {
			myLog.Debug("Cleaning unconnected jobs");
			XmlBDTMJobList jobs = myJobTable.getJobList();
			if (jobs != null) {
				myLog.Debug("Job list size:" + jobs.Count);
			}
			foreach (BDTMDownloadJob j in jobs) {
				myLog.Debug("Found job without BITS ID for " + j.URL);
				if (j.BITSJobID == Guid.Empty) {
					myJobTable.removeJob(j.URL);
				}
			}
		}

		/// <summary>
		/// The table file sits next to the executing assembly, for example C:\svc\bdtm_table.xml
		/// for an assembly in C:\svc. Any exception, including one from cleanOutUnconnectedJobs
		/// after the file loaded, leaves an empty table in its place.
		/// </summary>
		private void load() {
			try {
				myLog.Debug("Loading BDTMTable save file " + DEFAULT_SAVEFILE);
				String saveDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				String f = Path.Combine(saveDir, DEFAULT_SAVEFILE);
				myLog.Debug("Instantiating table");
				myJobTable = new BDTMTable(f);
				cleanOutUnconnectedJobs();
				myLog.Debug("Starting reconnect Thread");
				ThreadStart ts = new ThreadStart(reconnectJobs);
				Thread t = new Thread(ts);
				t.Start();
				myLog.Debug("Finished load process");
			} catch (Exception e) {
				myLog.Warn("Could not read table storage file.");
				myLog.Debug(e);
				myJobTable = new BDTMTable();
			}
		}

		/// <summary>
		/// Errors are logged, not thrown, so callers carry on with the in-memory state. Callers
		/// that already hold the table lock can call this, because the lock is re-entrant.
		/// </summary>
		private void save() {
			String saveDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			String f = Path.Combine(saveDir, DEFAULT_SAVEFILE);
			try {
				lock (myJobTable) {
					myJobTable.save(f);
				}
				// The timestamps are written as part of the table, so any save satisfies the
				// pending timestamp save.
				if (myTimestampDirtyBit) {
					myTimestampDirtyBit = false;
					myLog.Debug("save(): Clearing timestamp dirty bit.");
				}
			} catch (Exception e) {
				myLog.Error("Could not write to table storage file " + f + ".");
				myLog.Debug(e);
			}
		}
		#endregion
	
		#region Periodic Tasks
		/// <summary>
		/// Culls jobs with no recorded access in 30 days. For example, a job last accessed 31 days
		/// ago has each of its requests cancelled, and the last cancel removes the job and cancels
		/// its BITS job or deletes its spool file. Runs daily from the timer and once from
		/// reconnectJobs.
		/// </summary>
		private void runCleanup() {
			try {
				ArrayList requestsToCancel = new ArrayList();

				lock (myJobTable) {
					myLog.Info("Running daily culling...");
					#region Accumulate list of jobs to cull
					String[] urlsForJobs = new String[myJobTable.getDownloadURLList().Count];
					myJobTable.getDownloadURLList().CopyTo(urlsForJobs, 0);
					foreach (String dl in urlsForJobs) {
						BDTMDownloadJob job = myJobTable.findJob(dl);
						if (job != null) {
							#region If job is older than the inactivity period, start buffering requests for cancellation.
							// A job with no recorded access starts its 30-day clock now instead of
							// being culled at once.
							if (job.LastAccess != DateTime.MinValue) {
								TimeSpan sinceAccess = DateTime.Now - job.LastAccess;
								if (sinceAccess > INACTIVITY_PERIOD_FOR_CULLING) {
									myLog.Info("Found job from " + job.URL + " which hasn't been accessed for " + sinceAccess.TotalDays + " days.");
									#region Record request for cancellation
									foreach (BDTMFileRequest r in job.Requests) {
										requestsToCancel.Add(r);
									}
									#endregion
								}
							} else {
								myLog.Debug("Found job without valid access time, setting to current time.");
								job.LastAccess = DateTime.Now;
							}
							#endregion
						}
					}
					#endregion
				}
				#region Cancel job requests without locking myJobTable.
				// The requests are collected first and cancelled afterwards. cancel takes the
				// table lock itself and changes the table, which would upset the URL loop above.
				foreach (BDTMFileRequest r in requestsToCancel) {
					cancel(r.ReqID);
				}
				#endregion
			} catch (Exception e) {
				myLog.Error("runCleanup() produced exception.", e);
			}
		}

		private void myCleanupTimer_Elapsed (object sender, System.Timers.ElapsedEventArgs e) {
			runCleanup();
		}

		private void myTimestampSaverTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			myLog.Debug("Timestamp saver timer elapsed");
			// Saves only when something set the dirty bit, so access timestamps cause at most one
			// save per five minutes.
			if (myTimestampDirtyBit) {
				myLog.Debug("Timestamp dirty bit is set, saving table...");
				save();
			}
		}
		#endregion

		/// <summary>
		/// Stops the queuer and both timers and detaches the AppDomain handler. A new delegate for
		/// the same method and target removes the one added in the constructor. The table is not
		/// saved here.
		/// </summary>
		public void Dispose() {
			stop();
			myCleanupTimer.Dispose();
			myTimestampSaverTimer.Dispose();
			Thread.GetDomain().UnhandledException -= new UnhandledExceptionEventHandler(BDTM_UnhandledException);
		}
	}
}
