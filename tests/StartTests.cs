/*
 * Starts the built BDTM.exe under mono and polls the remoting interface until it answers. It
 * checks that the reported build date is the exe's last write time. After killing the process it
 * expects the interface to be unavailable.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

namespace org.fentetix.cmcf.bdtm.tests {
	public class StartTests {
		[Fact]
		public void ClientFindsTheServiceWhileItRuns() {
			String service = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BDTM.exe");
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + service + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process process = Process.Start(start);
			// Standard output is redirected, so it is read asynchronously into an empty handler to
			// keep the child from blocking on a full pipe.
			process.OutputDataReceived += delegate { };
			process.BeginOutputReadLine();
			try {
				Assert.True(ServiceTest.waitUntil(delegate {
					try {
						return BDTMRemotingInterface.getInterface().isAlive();
					} catch (BDTMUnavailableException) {
						return false;
					}
				}));
				Assert.Equal(File.GetLastWriteTime(service), BDTMRemotingInterface.getInterface().bdtmBuildDate());
			} finally {
				// Killed in finally so the service does not outlive a failed assertion.
				process.Kill();
				process.WaitForExit();
			}
			Assert.Throws<BDTMUnavailableException>(() => BDTMRemotingInterface.getInterface().isAlive());
		}
	}
}
