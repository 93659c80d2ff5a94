using System;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Collections;
using System.Text.RegularExpressions;

using log4net;



namespace org.fentetix.cmcf.bdtm
{
    /// <summary>
    /// One instance serves one request: the service calls back into it through .NET Remoting, which
    /// is why it derives from MarshalByRefObject. Both the channel name and the object URI are
    /// built from the type name and the request ID.
    /// </summary>
    public class BDTMClientCallback : MarshalByRefObject, IDisposable
    {
        public delegate void DownloadStartedEventDelegate(Guid reqID);
        public delegate void DownloadProgressEventDelegate(Guid reqID, BITSInterop.BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal);
        public delegate void DownloadCompletedEventDelegate(Guid reqID);
        public delegate void DownloadErrorEventDelegate(Guid reqID, BITSDownloadException downloadException);
        public delegate void DownloadCancelledEventDelegate(Guid reqID);

        /// <summary>
        /// This constant specifies that the callback listener should select any free port below
        /// System.UInt16.MaxValue (the highest port number).
        /// </summary>
        public const int SELECT_ANY_FREE_PORT_PORT = 0;

        /// <summary>
        /// Notifies the client when a download has started.
        /// </summary>
        public event DownloadStartedEventDelegate DownloadStarted;

        /// <summary>
        /// Notifies the client of progress while downloading.
        /// </summary>
        public event DownloadProgressEventDelegate DownloadProgress;

        /// <summary>
        /// Notifies the client when the download completes.
        /// </summary>
        public event DownloadCompletedEventDelegate DownloadCompleted;

        /// <summary>
        /// Notifies the client when the download is cancelled.
        /// </summary>
        public event DownloadCancelledEventDelegate DownloadCancelled;

        /// <summary>
        /// Notifies the client if there is an error during the download.
        /// </summary>
        public event DownloadErrorEventDelegate DownloadError;

        /// <summary>
        /// Registers this callback object with a specific port. 
        /// </summary>
        /// <param name="myCallback">The object that implements the IBDTMDownloadCallback interface.</param>
        /// <param name="requestID">The request ID associated with this callback object.</param>
        /// <param name="port">The port number for listening.  Set to 0 to specify any port.</param>
        /// <returns>True if the client was registered, false otherwise.</returns>
        public bool registerClient(IBDTMDownloadCallback myCallback, Guid requestID, int port)
        {
            // The port is kept in the field, so later calls to the two-argument overload reuse it
            // instead of going back to any free port.
            myDefaultPort = port;

            return(this.registerClient(myCallback, requestID));
        }

        /// <summary>
        /// Registers this callback object with BITS.
        /// </summary>
        /// <param name="myCallback">The object that implements the IBDTMDownloadCallback interface.</param>
        /// <param name="requestID">The request ID associated with this callback object.</param>
        /// <returns>True if the client was registered, false otherwise.</returns>
        public bool registerClient(IBDTMDownloadCallback myCallback, Guid requestID)
        {
            // disconnect from any  prior connections
            this.disconnect();

            // Handlers from an earlier registration are dropped here, so re-registering never
            // stacks them. If the channel or marshal step then fails, all events stay null and the
            // On* methods do nothing.
            DownloadStarted = null;
            DownloadProgress = null;
            DownloadCompleted = null;
            DownloadError = null;
            DownloadCancelled = null;

            myChannel = null;
            myConnected = false;

            try
            {
                // Create a tcp channel that allows any open port on the local system
                string channelName = this.GetType().Name + " " + requestID.ToString();

                // The request ID in the channel name lets several callbacks hold channels at once,
                // because registering a second channel under an existing name throws. Port "0"
                // lets the system pick a free port, and rejectRemoteRequests limits connections to
                // the local machine.
                IDictionary channelProperty = new Hashtable();
                channelProperty["name"] = channelName;
                channelProperty["port"] = this.myDefaultPort.ToString();
                channelProperty["rejectRemoteRequests"] = "true"; // no external requests

                myChannel = new TcpChannel(channelProperty, null, null);
                ChannelServices.RegisterChannel(myChannel,false);

                myLog.Debug("Registered tcp channel " + channelName);
            }
            catch(Exception e)
            {
                // Registration failed, so the channel may still hold its port without being
                // registered; StopListening releases it.
                if(myChannel != null) myChannel.StopListening(null);

                myChannel = null;

                myLog.Error("BDTM could not get default port (port parameter = " + myDefaultPort + ")");
                myLog.Debug(e);
                return false;
            }

            // Register event delegates
            DownloadStarted      += new DownloadStartedEventDelegate     (myCallback.OnDownloadStarted);
            DownloadProgress     += new DownloadProgressEventDelegate    (myCallback.OnDownloadProgress);
            DownloadCompleted    += new DownloadCompletedEventDelegate   (myCallback.OnDownloadCompleted);
            DownloadError        += new DownloadErrorEventDelegate       (myCallback.OnDownloadError);
            DownloadCancelled    += new DownloadCancelledEventDelegate   (myCallback.OnDownloadCancelled);

            // Gives e.g. "BDTMClientCallback {request guid}.rem", with a space between the two
            // parts.
            string objURI = string.Format("{0} {1}.rem", this.GetType().Name, requestID);

            ObjRef objRef = null;

            // Expose the current instance (this) to the .NET Remoting Services framework (e.g. make it a remoting object)
            try
            {
                objRef = RemotingServices.Marshal(this, objURI);
            }
            catch(Exception e)
            {
                // Marshal did not succeed, so only the channel needs undoing here, not the
                // remoting object.
                if(myChannel != null) ChannelServices.UnregisterChannel(myChannel);
                
                myChannel = null;

                myLog.Error("Failed to marshal object for remoting:  " + this.GetType().Name + " " + requestID);
                myLog.Debug(e);
                return false;
            }

            // Get the port number that it was actually assigned.
            Regex regex = new Regex("[^:]+:([\\d]+)([^\\d])?.*");                
           
            string[] urls = myChannel.GetUrlsForUri(objRef.URI);
            
            Match m = regex.Match(urls[0]);
            string portStr = null;

            if (m.Success)
            {
                // The first match is the full URL, and the second match is the part we want, 
                // so port number string is at capture #1 of group #1
                portStr = m.Groups[1].Captures[0].Value;

                // Only digits are captured, so Parse gets a number. With port 0 this differs from
                // myDefaultPort.
                myPort = Int32.Parse(portStr);

                // This is the only place myConnected is set, so disconnect() does nothing after a
                // failed registration; each failure path does its own cleanup instead.
                myConnected = true;

                myLog.Info("Registered Client remoting object on port " + myPort);

                return true;
            }
            else
            {
                // unregister the object from remoting, and unregister the tcp channel
                RemotingServices.Disconnect(this);      
                    
                if(myChannel != null) ChannelServices.UnregisterChannel(myChannel);
                
                myChannel = null;

                myLog.Error("Failed to resolve port for " + this.GetType().Name + " " + requestID);            

                return false;
            }
        }

        /// <summary>
        /// Contains the current port used to connect for callbacks.  This value must not be considered 
        /// valid until after the registerClient() method has been called.
        /// </summary>
        public int Port
        {
            get
            {
                // -1 until the first successful registration. It is not reset on failure, so after
                // a failed re-registration it still holds the earlier port.
                return myPort;
            }
        }

        /// <summary>
        /// Unregisters the object with .NET Remoting and also unregisters any remoting channels created.
        /// </summary>
        public void disconnect()
        {
            // Only the first call after a successful registration does anything; repeated calls do
            // nothing.
            if(myConnected)
            {
                // Cleared first:  when the service calls this over the channel, unregistering the channel ends the call.
                myConnected = false;

                // Unregister this instance from the .NET Remoting Services framework
                RemotingServices.Disconnect(this);  

                // Unregister the channel
                if(myChannel != null) ChannelServices.UnregisterChannel(myChannel);
                
                myChannel = null;
            }
        }

        /// <summary>
        /// The service calls these through remoting, and each forwards to the handlers of the
        /// registered callback object.
        /// </summary>
        public void OnDownloadStarted(Guid reqID)
        {
            if (DownloadStarted!=null) DownloadStarted(reqID);
        }

        public void OnDownloadProgress(Guid reqID, BITSInterop.BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal)
        {
            if (DownloadProgress!=null) DownloadProgress(reqID, jobState, bytesTransferred, bytesTotal);
        }

        public void OnDownloadCompleted(Guid reqID)
        {
            if (DownloadCompleted!=null) DownloadCompleted(reqID);
        }

        public void OnDownloadCancelled(Guid reqID)
        {
            if (DownloadCancelled!=null) DownloadCancelled(reqID);
        }

        public void OnDownloadError(Guid reqID, BITSDownloadException downloadException)
        {
            if (DownloadError!=null) DownloadError(reqID, downloadException);
        }

        /// <summary>
        /// A null lease keeps the object alive until disconnect(); with the default lease,
        /// callbacks would fail once the lease expired.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Disconnects this object from the callback service.
        /// </summary>
        public void Dispose()
        {
            // Same effect as disconnect(), so it can be called after an explicit disconnect with
            // no effect.
            disconnect();
        }


        /// <summary>
        /// Logging object.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set to true after the client has been successfully registered.  
        /// If not initialized, or if there is an error, will be false.
        /// </summary>
        private bool myConnected = false;

        /// <summary>
        /// Contains a reference to the channel that this object is using to call back to the listener.
        /// Keeping a reference to it allows us to unregister the channel when we're done and to close
        /// the specific communications port listening port used by .NET.
        /// </summary>
        private TcpChannel myChannel = null;

        /// <summary>
        /// Contains the default port the client will use to listen for callbacks from BDTM.
        /// </summary>
        private int myDefaultPort = SELECT_ANY_FREE_PORT_PORT;

        /// <summary>
        /// Contains the current listening port of the client.
        /// </summary>
        private int myPort = -1;
    }
}
