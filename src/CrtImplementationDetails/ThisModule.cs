namespace CrtImplementationDetails
{
	/// <summary>
	/// Marks this module: Module1 takes its module handle from this type.
	/// </summary>
	internal class ThisModule
	{
	}
}
