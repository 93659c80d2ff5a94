using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace org.fentetix.cmcf.bdtm.utilities {
	/// <summary>
	/// SHA-256 digests, written in base64.
	/// </summary>
	public class FileHasher {
		/// <summary>
		/// The digest of the string's UTF-8 bytes.
		/// </summary>
		public static String hashString(String s) {
			using (SHA256 sha = SHA256.Create()) {
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
			}
		}

		/// <summary>
		/// Whether the digest of the file at path is hash.
		/// </summary>
		public static bool compareHash(String path, String hash) {
			using (SHA256 sha = SHA256.Create())
			using (FileStream input = File.OpenRead(path)) {
				return Convert.ToBase64String(sha.ComputeHash(input)) == hash;
			}
		}
	}
}
