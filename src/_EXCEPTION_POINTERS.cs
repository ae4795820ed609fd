using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native layout of the exception and context record pointers.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
	private long data;
}
