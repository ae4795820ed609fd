/// <summary>
/// Whether the module's native startup has run.
/// </summary>
internal enum __scrt_native_startup_state
{
	uninitialized = 0,
	initialized
}
