namespace Alexa.Audio.Interface
{
    /// <summary>
    /// Describes the key phrase of the current stream.
    /// </summary>
    public class KeyPhraseMetadata
    {
    }
}
