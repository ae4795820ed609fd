using System;

namespace CrtImplementationDetails
{
	/// <summary>
	/// Hands the module's unload handlers to the current domain's unload and process exit events;
	/// the handler itself lets only the first event through.
	/// </summary>
	internal class ModuleUninitializer
	{
		internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		internal void AddHandler(EventHandler handler)
		{
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}
	}
}
