using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native layout; its first word holds the pointer to a buffer on the C heap.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBuffer
{
	private long data;
}
