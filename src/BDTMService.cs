using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// The console program that runs the BDTM service until Ctrl+C.
	/// </summary>
	public class BDTMService {
		private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void Main(String[] args) {
			log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()));
			ManualResetEvent stopRequested = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
				e.Cancel = true;
				stopRequested.Set();
			};

			BDTM bdtm = new BDTM();
			int port;
			TcpChannel channel = publish(bdtm, out port);
			bdtm.start();
			myLog.Info("BDTM service serving on port " + port + ".  Ctrl+C stops it.");

			stopRequested.WaitOne();
			myLog.Info("Stopping BDTM service.");
			bdtm.stop();
			ChannelServices.UnregisterChannel(channel);
		}

		/// <summary>
		/// Serves bdtm over .NET Remoting, as BDTM.rem on the first port of the service's range
		/// that can be bound on this machine.
		/// </summary>
		/// <returns>The channel, for unregistering.</returns>
		public static TcpChannel publish(BDTM bdtm, out int port) {
			for (port = BDTM.DEFAULT_BDTM_SERVICE_PORT; port <= BDTM.DEFAULT_BDTM_SERVICE_PORT + BDTM.DEFAULT_BDTM_PORT_RANGE; port++) {
				IDictionary channelProperties = new Hashtable();
				channelProperties["name"] = "BDTM " + port;
				channelProperties["port"] = port.ToString();
				channelProperties["bindTo"] = "127.0.0.1";
				try {
					TcpChannel channel = new TcpChannel(channelProperties, null, null);
					ChannelServices.RegisterChannel(channel, false);
					RemotingServices.Marshal(bdtm, "BDTM.rem");
					return channel;
				} catch (Exception e) {
					myLog.Debug("Cannot serve on port " + port + ": " + e.Message);
				}
			}
			throw new RemotingException("No free port for the BDTM service from " + BDTM.DEFAULT_BDTM_SERVICE_PORT
				+ " to " + (BDTM.DEFAULT_BDTM_SERVICE_PORT + BDTM.DEFAULT_BDTM_PORT_RANGE) + ".");
		}
	}
}
