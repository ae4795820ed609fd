using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
	/// <summary>
	/// Native layout; Module1 casts it to the NativeHandleSlot that holds the module's load error message.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct LanguageSupport
	{
		private long data;
	}
}
