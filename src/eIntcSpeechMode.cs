/// <summary>
/// The engine's speech mode; no value of it is read here.
/// </summary>
internal enum eIntcSpeechMode
{
}
