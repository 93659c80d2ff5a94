// Stand-in for mscorlib's System.Runtime.InteropServices.Marshal.ReleaseComObject, which BDTM
// calls on its BITS objects: under Mono it throws ArgumentException for any object that is not
// a COM object, as the BITS stand-in's are not.  A source type of the same name in this assembly
// takes the place of mscorlib's here (warning CS0436, expected).
namespace System.Runtime.InteropServices {
	internal static class Marshal {
		// Returns the count of references left, as the real one does: none are held here.
		public static int ReleaseComObject(Object o) {
			return 0;
		}
	}
}
