using System;

namespace CrtImplementationDetails
{
	/// <summary>
	/// Thrown when undoing a failed load fails too; it keeps the exception of the undo beside the
	/// one that caused the load to fail.
	/// </summary>
	public class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		public Exception NestedException { get; }

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}
	}
}
