using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	/// <summary>
	/// Native layout; Module1 reads and writes its first word, the parent's proxy pointer.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct _Container_base12
	{
		private long data;
	}
}
