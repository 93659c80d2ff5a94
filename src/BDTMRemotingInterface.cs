/*
 * Forwards every service call to a remoting proxy of the BDTM service on the local machine, shared
 * through one lazily created instance. Each forwarded call first goes through getProxy, which
 * pings the cached proxy with isAlive. If that ping fails, or no proxy exists yet, getProxy probes
 * a fixed range of local TCP ports until one answers. The proxy it finds is cached for later
 * calls, so a service that restarts on another port in the range is picked up on the next call.
 */
using System;
using System.Reflection;

using log4net;

namespace org.fentetix.cmcf.bdtm
{
	/// <summary>
	/// Gives access to the BDTM service through .NET Remoting.
	/// </summary>
	public class BDTMRemotingInterface : IBDTMServiceInterface
	{
        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared instance handed out by getInterface, created on first request and kept for the
        /// life of the process.
        /// </summary>
        private static IBDTMServiceInterface myBDTMInterfaceInstance = null;

        /// <summary>
        /// Last proxy that answered isAlive, reused until a ping through it throws.
        /// </summary>
        private IBDTMServiceInterface myServiceProxy = null;

        private BDTMRemotingInterface()
        {
        }

        public static IBDTMServiceInterface getInterface()
        {
            if (myBDTMInterfaceInstance==null)
                myBDTMInterfaceInstance = new BDTMRemotingInterface();   

            return myBDTMInterfaceInstance;
        }

        private IBDTMServiceInterface getProxy()
        {
            IBDTMServiceInterface proxy = myServiceProxy;

            if(proxy != null)
            {
                try
                {
                    // A ping through the cached proxy detects a stopped or moved service; any
                    // exception drops the proxy and falls through to the port search.
                    proxy.isAlive();
                }
                catch (System.Exception e)
                {
                    myLog.Warn("Lost remoting connection to BDTM Service.");
                    myLog.Warn(e.Message);
                    myLog.Debug(e);

                    proxy = null;
                }
            }

            // We need to find the proxy
            int testPort = BDTM.DEFAULT_BDTM_SERVICE_PORT;

            while (proxy == null)
            {
                try
                {
                    Type type = typeof(BDTM);
                    string host = "localhost";

                    string URL = string.Format("tcp://{0}:{1}/{2}.rem", host, testPort, type.Name);
                    
                    // Activator.GetObject only builds a transparent proxy for the URL without
                    // contacting the port, so the isAlive call below is what proves a service is
                    // listening there.
                    proxy = (BDTM)Activator.GetObject(type,URL);

                    myLog.Debug("Trying isAlive on port " + testPort);

                    proxy.isAlive();

                    myLog.Debug("Acquired BDTM service proxy on port " + testPort);
                }
                catch (System.Exception e)
                {
                    myLog.Debug("Cannot communicate with service object on port " + testPort);
                    myLog.Debug(e.GetType().Name + ": " + e.Message);

                    proxy = null;

                    testPort++;

                    // Ports from the default up to default plus range are tried, both ends
                    // included: with a range of 2 the tries are default, +1 and +2, and the
                    // exception is thrown once testPort reaches default + 3, wrapping the last
                    // failure.
                    if (testPort>BDTM.DEFAULT_BDTM_SERVICE_PORT + BDTM.DEFAULT_BDTM_PORT_RANGE)
                    {
                        // We reached the end of our range of search ports.
                        throw new BDTMUnavailableException("Could not connect to BDTM Service.  In most cases the BDTM service is not running and needs to be started.  For assistance contact your agency administrator or the FenteTix Help Desk at 555-010-0142 or 1-800-555-0199.", e);
                    }
                }
            }

            myServiceProxy = proxy;

            return myServiceProxy;
        }

        #region IBDTMServiceInterface Members

        public Guid request(string URL, string hash, BITSInterop.BG_JOB_PRIORITY priority)
        {
            // Every forwarded call costs an isAlive round trip in getProxy before the real call,
            // so isAlive on this class pings the service twice.
            return getProxy().request(URL, hash, priority);
        }

        public Guid request(string URL, string hash, BITSInterop.BG_JOB_PRIORITY priority, bool overrideProxy)
        {
            return getProxy().request(URL, hash, priority, overrideProxy);
        }

        public bool complete(Guid reqID, string destinationFilePath)
        {
            return getProxy().complete(reqID, destinationFilePath);
        }

        public bool cancel(Guid reqID)
        {
            return getProxy().cancel(reqID);
        }

        public bool suspend(Guid reqID)
        {
            return getProxy().suspend(reqID);
        }

        public bool resume(Guid reqID)
        {
            return getProxy().resume(reqID);
        }

        public bool exists(Guid reqID)
        {
            return getProxy().exists(reqID);
        }

        public bool disconnect(Guid reqID)
        {
            return getProxy().disconnect(reqID);
        }

        public bool setNotifyPort(Guid reqID, int port)
        {
            return getProxy().setNotifyPort(reqID, port);
        }

        public bool setPriority(Guid reqID, BITSInterop.BG_JOB_PRIORITY newPriority)
        {
            return getProxy().setPriority(reqID, newPriority);
        }

        public bool isAlive()
        {
            return getProxy().isAlive();
        }

        public void resetBDTM()
        {
            getProxy().resetBDTM();
        }

        public org.fentetix.cmcf.bdtm.XmlBDTMJobList getBDTMJobList()
        {
            return getProxy().getBDTMJobList();
        }

        public bool updateBDTMFromDirectory(string manifestPath, string directoryOfFiles)
        {
            return getProxy().updateBDTMFromDirectory(manifestPath, directoryOfFiles);
        }

        public DateTime bdtmBuildDate()
        {
            return getProxy().bdtmBuildDate();
        }

        #endregion
    }
}
