using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

using BITSInterop;
using org.fentetix.cmcf.bdtm;
using Xunit;

// The service's files (table, spool, BITS jobs) lie beside the assembly and are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace org.fentetix.cmcf.bdtm.tests {
	/// <summary>
	/// Each test runs against a BDTM served as the service's Main serves it, reached as a client
	/// reaches it, with its downloads served on 127.0.0.1 by myServer.
	/// </summary>
	public class ServiceTest : IDisposable {
		protected const String HASH = "AQID";
		internal static readonly String ServiceDirectory = Path.GetDirectoryName(typeof(BDTM).Assembly.Location);

		protected readonly BDTM myService = new BDTM();
		protected readonly IBDTMServiceInterface myBDTM = BDTMRemotingInterface.getInterface();
		protected readonly TestServer myServer = new TestServer();
		private TcpChannel myChannel;
		private List<BDTMClientCallback> myCallbacks = new List<BDTMClientCallback>();

		public ServiceTest() {
			int port;
			myChannel = BDTMService.publish(myService, out port);
			myService.start();
		}

		public virtual void Dispose() {
			foreach (BDTMClientCallback callback in myCallbacks) {
				callback.disconnect();
			}
			myService.resetBDTM();
			myService.stop();
			RemotingServices.Disconnect(myService);
			ChannelServices.UnregisterChannel(myChannel);
			myServer.Dispose();
		}

		/// <summary>
		/// Hooks a new recorder to the request, as a client program hooks its callback.
		/// </summary>
		protected Recorder follow(Guid reqID) {
			Recorder recorder = new Recorder();
			BDTMClientCallback callback = new BDTMClientCallback();
			Assert.True(callback.registerClient(recorder, reqID));
			myCallbacks.Add(callback);
			Assert.True(myBDTM.setNotifyPort(reqID, callback.Port));
			return recorder;
		}

		/// <summary>
		/// The service's job for URL once it has been handed to BITS.
		/// </summary>
		protected BDTMDownloadJob queuedJob(String URL) {
			return awaitJob(myBDTM, URL, delegate(BDTMDownloadJob job) {
				return job.BITSJobID != Guid.Empty;
			});
		}

		internal static BDTMDownloadJob awaitJob(IBDTMServiceInterface service, String URL, Predicate<BDTMDownloadJob> condition) {
			BDTMDownloadJob found = null;
			Assert.True(waitUntil(delegate {
				foreach (BDTMDownloadJob job in service.getBDTMJobList()) {
					if (job.URL == URL && condition(job)) {
						found = job;
					}
				}
				return found != null;
			}));
			return found;
		}

		protected static IBackgroundCopyJob bitsJob(Guid bitsJobID) {
			IBackgroundCopyJob job;
			new BackgroundCopyManager().GetJob(ref bitsJobID, out job);
			return job;
		}

		internal static BG_JOB_STATE bitsState(Guid bitsJobID) {
			BG_JOB_STATE state;
			bitsJob(bitsJobID).GetState(out state);
			return state;
		}

		internal static bool waitUntil(Func<bool> condition) {
			DateTime deadline = DateTime.Now.AddSeconds(30);
			while (!condition()) {
				if (DateTime.Now > deadline) {
					return false;
				}
				Thread.Sleep(50);
			}
			return true;
		}
	}

	/// <summary>
	/// A client's IBDTMDownloadCallback that records what it hears.
	/// </summary>
	public class Recorder : IBDTMDownloadCallback {
		public readonly List<String> Events = new List<String>();
		public BITSDownloadException Error = null;

		public void OnDownloadStarted(Guid reqID) {
			add("started");
		}

		public void OnDownloadProgress(Guid reqID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal) {
			add("progress " + jobState + " " + bytesTransferred + "/" + bytesTotal);
		}

		public void OnDownloadCompleted(Guid reqID) {
			add("completed");
		}

		public void OnDownloadError(Guid reqID, BITSDownloadException downloadException) {
			Error = downloadException;
			add("error");
		}

		public void OnDownloadCancelled(Guid reqID) {
			add("cancelled");
		}

		private void add(String e) {
			lock (Events) {
				Events.Add(e);
			}
		}

		public bool heard(String e) {
			return ServiceTest.waitUntil(delegate {
				lock (Events) {
					return Events.Contains(e);
				}
			});
		}
	}

	/// <summary>
	/// A client program's recorder and callback, made in the AppDomain that this object is made in.
	/// </summary>
	public class ClientProgram : MarshalByRefObject {
		private Recorder myRecorder = new Recorder();
		private BDTMClientCallback myCallback = new BDTMClientCallback();

		public int follow(Guid reqID) {
			Assert.True(myCallback.registerClient(myRecorder, reqID));
			return myCallback.Port;
		}

		public void disconnect() {
			myCallback.disconnect();
		}

		public String[] events() {
			lock (myRecorder.Events) {
				return myRecorder.Events.ToArray();
			}
		}
	}

	/// <summary>
	/// Serves files over HTTP on 127.0.0.1, each response held until the gate opens; any other
	/// path answers 404.
	/// </summary>
	public class TestServer : IDisposable {
		public readonly ManualResetEvent Gate = new ManualResetEvent(false);
		private Dictionary<String, byte[]> myFiles = new Dictionary<String, byte[]>();
		private HttpListener myListener = new HttpListener();
		private String myPrefix;

		public TestServer() {
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			myPrefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			myListener.Prefixes.Add(myPrefix);
			myListener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Serves content as name and gives its URL.
		/// </summary>
		public String add(String name, byte[] content) {
			lock (myFiles) {
				myFiles[name] = content;
			}
			return myPrefix + name;
		}

		public String url(String name) {
			return myPrefix + name;
		}

		private void serve() {
			try {
				while (true) {
					HttpListenerContext context = myListener.GetContext();
					ThreadPool.QueueUserWorkItem(delegate {
						try {
							Gate.WaitOne(30000);
							byte[] content;
							lock (myFiles) {
								myFiles.TryGetValue(context.Request.Url.AbsolutePath.Substring(1), out content);
							}
							if (content == null) {
								context.Response.StatusCode = 404;
							} else {
								context.Response.ContentLength64 = content.Length;
								context.Response.OutputStream.Write(content, 0, content.Length);
							}
							context.Response.Close();
						} catch (Exception) {
							// The client went away.
						}
					});
				}
			} catch (Exception) {
				// Stopped.
			}
		}

		public void Dispose() {
			Gate.Set();
			myListener.Close();
		}
	}
}
