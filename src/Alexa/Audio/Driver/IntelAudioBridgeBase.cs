using System;
using System.Runtime.InteropServices;
using System.Threading;
using Alexa.Audio.Interface;

namespace Alexa.Audio.Driver
{
    public partial class IntelAudioBridgeBase
    {
        /// <summary>
        /// Overwritten by each engine call in StopStreamingCommon, so after a stop it holds the
        /// result of the destroy call, not of the stop call.
        /// </summary>
        protected volatile AudioBridgeStatus status;

        /// <summary>
        /// Tags whether audio is streaming
        /// </summary>
        protected volatile bool streaming;

        /// <summary>
        /// Tags whether the keyPhraseStream is waitting for the detection 
        /// </summary>
        protected bool waitingForKeyPhraseDetection;

        protected KeyPhraseMetadata currentKeyPhraseMetadata;

        /// <summary>
        /// Used to stop waiting for WakeWord Detection
        /// </summary>
        protected ManualResetEvent wakeWordCancellationHandle;

        /// <summary>
        /// Executes the provided logging function
        /// </summary>
        protected Action<string> logger;

        /// <summary>
        /// Stops the stream.
        /// </summary>
        public void StopStreamingCommon()
        {
            if (streaming == false)
            {
                return;
            }

            logger("Stopping Streaming");
            uint engineResult = Module1.StopAudioStream(0);
            status = GetAudioBridgeStatusFromIntelResponse(engineResult);

            if (status == AudioBridgeStatus.NotAvailableForStreaming)
            {
                logger("AudioBridgeStatus becomes not available after stopping audio stream. ResponseCode: " + engineResult);
            }

            // Cleared before destruction and whatever the stop result was, so a failed stop cannot
            // make later calls retry it.
            streaming = false;
            currentKeyPhraseMetadata = null;

            logger("Destroying audio stream");
            engineResult = Module1.DestroyAudioStream();
            status = GetAudioBridgeStatusFromIntelResponse(engineResult);
            if (status == AudioBridgeStatus.NotAvailableForStreaming)
            {
                logger("AudioBridgeStatus becomes not available after destroying audio stream followed by stopping streaming. ResponseCode: " + engineResult);
            }

            logger("Streaming stopped.");
        }

        /// <summary>
        /// 0, the engine's success, leaves the bridge available for streaming; any other response
        /// code makes it unavailable.
        /// </summary>
        protected AudioBridgeStatus GetAudioBridgeStatusFromIntelResponse(uint intelResponse)
        {
            if (intelResponse == 0)
            {
                return AudioBridgeStatus.AvailableForStreaming;
            }
            return AudioBridgeStatus.NotAvailableForStreaming;
        }

        protected KeyPhraseMetadata CurrentKeyPhraseMetadata
        {
            set
            {
                currentKeyPhraseMetadata = value;
            }
        }

        /// <summary>
        /// Copies from unmanaed memory to managed memory.
        /// </summary>
        protected unsafe byte[] SafelyCopy(byte* address, ulong size)
        {
            var result = new byte[(int)size];
            IntPtr source = new IntPtr((void*)address);
            Marshal.Copy(source, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Returns how far the key phrase start lies beyond 8000; anything at or below 8000 gives
        /// 0. For example, 12000 gives 4000 and 5000 gives 0. The check comes first because
        /// unsigned subtraction would otherwise wrap.
        /// </summary>
        protected ulong CalculateFramesToDiscard(uint keyPhraseStartIndex)
        {
            if (keyPhraseStartIndex > 8000u)
            {
                return keyPhraseStartIndex - 8000u;
            }
            return 0;
        }
    }
}
