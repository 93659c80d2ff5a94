/*
 * Tests updateBDTMFromDirectory against manifests written here, each entry naming a file under
 * "update/" with its base64 SHA-256 hash. A changed file is expected to be set to replace the
 * service's own copy on next boot. Kernel32.MoveFileEx records each such move as a
 * "source<TAB>target" line in PendingFileRenameOperations.txt beside the assembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Xunit;

namespace org.fentetix.cmcf.bdtm.tests {
	public class UpdateTests : ServiceTest {
		private static readonly String PENDING = Path.Combine(ServiceDirectory, "PendingFileRenameOperations.txt");
		private static readonly byte[] NEW_SERVICE = Encoding.ASCII.GetBytes("a new BDTM.exe");
		private String myFolder = Path.Combine(Path.GetTempPath(), "bdtm-test-" + Guid.NewGuid());
		private String myUpdate;

		public UpdateTests() {
			myUpdate = Path.Combine(myFolder, "update");
			Directory.CreateDirectory(myUpdate);
		}

		public override void Dispose() {
			base.Dispose();
			// Recursive delete of the manifest and update folder, after the base teardown.
			Directory.Delete(myFolder, true);
		}

		[Fact]
		public void OnlyChangedFilesAreSetUpToReplaceTheServicesOwnOnNextBoot() {
			File.WriteAllBytes(Path.Combine(myUpdate, "BDTM.exe"), NEW_SERVICE);
			// Hashing the service's own log4net.dll makes that entry unchanged. No copy of it is
			// written to the update folder.
			String unchanged = hash(File.ReadAllBytes(Path.Combine(ServiceDirectory, "log4net.dll")));
			// The pending file persists between tests and runs, so only the lines added after this
			// count are checked.
			int pending = File.Exists(PENDING) ? File.ReadAllLines(PENDING).Length : 0;

			Assert.True(myBDTM.updateBDTMFromDirectory(manifest("BDTM.exe", hash(NEW_SERVICE), "log4net.dll", unchanged), myUpdate));
			String[] lines = File.ReadAllLines(PENDING);
			Assert.Equal(pending + 1, lines.Length);
			// The new line is the update's BDTM.exe moving onto the one beside the service.
			Assert.Equal(Path.Combine(myUpdate, "BDTM.exe") + "\t" + Path.Combine(ServiceDirectory, "BDTM.exe"), lines[pending]);

			// With only an unchanged file listed, nothing is replaced and the call is expected to
			// return false.
			Assert.False(myBDTM.updateBDTMFromDirectory(manifest("log4net.dll", unchanged), myUpdate));
		}

		[Fact]
		public void UpdateRefusesAFileThatFailsItsHashAndAFolderThatIsMissing() {
			File.WriteAllText(Path.Combine(myUpdate, "BDTM.exe"), "tampered");

			// The file on disk does not match the manifest's hash; the test expects a
			// FileNotFoundException.
			Assert.Throws<FileNotFoundException>(() => myBDTM.updateBDTMFromDirectory(manifest("BDTM.exe", hash(NEW_SERVICE)), myUpdate));
			// A folder that does not exist is expected to fail with BDTMUpdateFailedException.
			Assert.Throws<BDTMUpdateFailedException>(() => myBDTM.updateBDTMFromDirectory(manifest("BDTM.exe", hash(NEW_SERVICE)), Path.Combine(myFolder, "missing")));
		}

		private static String hash(byte[] content) {
			using (SHA256 sha = SHA256.Create()) {
				return Convert.ToBase64String(sha.ComputeHash(content));
			}
		}

		// A manifest of files in the update folder, each given with its hash.
		private String manifest(params String[] namesAndHashes) {
			StringBuilder xml = new StringBuilder("<manifest><version>2</version><updateList>");
			// Arguments come in pairs, name then hash; an odd count would throw
			// IndexOutOfRangeException at i + 1.
			for (int i = 0; i < namesAndHashes.Length; i += 2) {
				xml.Append("<file name=\"update/" + namesAndHashes[i] + "\" hash=\"" + namesAndHashes[i + 1] + "\" />");
			}
			xml.Append("</updateList></manifest>");
			String path = Path.Combine(myFolder, "manifest.xml");
			File.WriteAllText(path, xml.ToString());
			return path;
		}
	}
}
