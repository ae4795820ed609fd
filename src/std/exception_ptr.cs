/*
 * Holds a 16-byte native exception_ptr as an opaque value; copying and destroying it are passed on
 * to the audiobridge library's native routines.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct exception_ptr
	{
		private long data;

		[SpecialName]
		public unsafe static void CopyExceptionPointer(exception_ptr* A_0, exception_ptr* A_1)
		{
			Module1.__ExceptionPtrCopy(A_0, A_1);
		}

		[SpecialName]
		public unsafe static void DestroyExceptionPointer(exception_ptr* A_0)
		{
			Module1.__ExceptionPtrDestroy(A_0);
		}
	}
}
