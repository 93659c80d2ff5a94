using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace org.fentetix.cmcf.bdtm.manifest {
	/// <summary>
	/// A manifest of update files, each named with its folder and given with its hash:
	/// <code>
	/// &lt;manifest&gt;
	///   &lt;version&gt;1.1&lt;/version&gt;
	///   &lt;updateList&gt;
	///     &lt;file name="update/BDTM.exe" hash="(FileHasher digest, base64)" /&gt;
	///   &lt;/updateList&gt;
	/// &lt;/manifest&gt;
	/// </code>
	/// </summary>
	[XmlRoot("manifest")]
	public class SimplifiedManifest {
		private String myVersion = null;
		private UpdateList myUpdateList = new UpdateList();

		[XmlElement("version")]
		public String Version {
			get {
				return myVersion;
			}
			set {
				myVersion = value;
			}
		}

		[XmlElement("updateList")]
		public UpdateList UpdateList {
			get {
				return myUpdateList;
			}
			set {
				myUpdateList = value;
			}
		}
	}

	public class UpdateList {
		private List<FileEntry> myFiles = new List<FileEntry>();

		[XmlElement("file")]
		public List<FileEntry> Files {
			get {
				return myFiles;
			}
		}
	}

	public class FileEntry {
		private String myName = null;
		private String myHash = null;

		[XmlAttribute("name")]
		public String Name {
			get {
				return myName;
			}
			set {
				myName = value;
			}
		}

		[XmlAttribute("hash")]
		public String Hash {
			get {
				return myHash;
			}
			set {
				myHash = value;
			}
		}

		public String finalName() {
			return myName;
		}

		/// <returns>The entry's hash, empty where it has none.</returns>
		public String finalHash() {
			return myHash == null ? String.Empty : myHash;
		}
	}

	public class SignedManifestManagerBase {
		/// <summary>
		/// Reads the manifest in the XML file at path.
		/// </summary>
		public static SimplifiedManifest loadLocalSimplifiedManifest(String path) {
			using (FileStream input = File.OpenRead(path)) {
				return (SimplifiedManifest)new XmlSerializer(typeof(SimplifiedManifest)).Deserialize(input);
			}
		}
	}
}
