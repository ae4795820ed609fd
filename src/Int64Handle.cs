using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native layout; its first word holds a buffer pointer, 0 when none is owned.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Int64Handle
{
	private long data;
}
