// Stand-in for the Windows call kernel32.dll!MoveFileEx, here only with MOVEFILE_DELAY_UNTIL_REBOOT
// as FileUtilities.MoveFileOnNextBoot calls it.  Windows keeps each such move in its list of renames
// for the next boot; this records each one as a line "source<TAB>target" in
// PendingFileRenameOperations.txt beside the assembly, where a run can read it.
using System;
using System.IO;
using System.Reflection;

namespace org.fentetix.cmcf.bdtm.utilities {
	internal static class Kernel32 {
		public static bool MoveFileEx(String lpExistingFileName, String lpNewFileName, int dwFlags) {
			String list = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PendingFileRenameOperations.txt");
			try {
				File.AppendAllText(list, Path.GetFullPath(lpExistingFileName) + "\t" + Path.GetFullPath(lpNewFileName) + Environment.NewLine);
				return true;
			} catch (Exception) {
				return false;
			}
		}
	}
}
