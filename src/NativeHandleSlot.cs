using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native layout; its first word holds a GCHandle.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeHandleSlot
{
	private long data;
}
