using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native layout; its first word holds a string pointer.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Int64Cell
{
	private long data;
}
