namespace Alexa.Audio.Interface
{
    /// <summary>
    /// Whether the audio bridge can stream.
    /// </summary>
    public enum AudioBridgeStatus
    {
        AvailableForStreaming,
        NotAvailableForStreaming
    }
}
