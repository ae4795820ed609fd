/*
 * Tests the bridge's stop path and its helpers through a subclass that exposes the protected
 * state. The first test stops a streaming bridge and then stops it again, where the engine's
 * refusals leave the status not available. The second shows that a bridge that is not streaming is
 * left untouched. The third checks frame discarding and the copy of native bytes.
 */
using System.Collections.Generic;
using Alexa.Audio.Driver;
using Alexa.Audio.Interface;
using Xunit;

namespace AudioBridge.Tests
{
	/// <summary>
	/// A bridge as its callers write one, with a logger that keeps the lines.
	/// </summary>
	internal class LoggingAudioBridge : IntelAudioBridgeBase
	{
		public readonly List<string> Log = new List<string>();

		public LoggingAudioBridge(bool streaming)
		{
			// Every logged line lands in Log, so the tests compare the exact sequence of messages.
			logger = Log.Add;
			this.streaming = streaming;
			// Set here so the tests can see whether a stop clears it (null afterwards) or leaves
			// it (still present when nothing was streaming).
			CurrentKeyPhraseMetadata = new KeyPhraseMetadata();
		}

		public AudioBridgeStatus Status => status;

		public bool Streaming
		{
			get => streaming;
			set => streaming = value;
		}

		public KeyPhraseMetadata KeyPhraseMetadata => currentKeyPhraseMetadata;

		public ulong FramesToDiscard(uint keyPhraseStartIndex) => CalculateFramesToDiscard(keyPhraseStartIndex);

		public unsafe byte[] Copy(byte* address, ulong size) => SafelyCopy(address, size);
	}

	public class AudioBridgeTests
	{
		[Fact]
		public void StopStreamingStopsAndDestroysTheEngineStream()
		{
			var bridge = new LoggingAudioBridge(streaming: true);

			bridge.StopStreamingCommon();

			Assert.Equal(AudioBridgeStatus.AvailableForStreaming, bridge.Status);
			Assert.False(bridge.Streaming);
			Assert.Null(bridge.KeyPhraseMetadata);
			Assert.Equal(new[] { "Stopping Streaming", "Destroying audio stream", "Streaming stopped." }, bridge.Log);

			// The engine's one stream is gone now, so it refuses both calls.
			bridge.Log.Clear();
			// Streaming is forced back on because, as the next test shows, a stop with Streaming
			// false returns before logging anything.
			bridge.Streaming = true;
			bridge.StopStreamingCommon();

			Assert.Equal(AudioBridgeStatus.NotAvailableForStreaming, bridge.Status);
			Assert.Equal(new[]
			{
				"Stopping Streaming",
				"AudioBridgeStatus becomes not available after stopping audio stream. ResponseCode: 1",
				"Destroying audio stream",
				"AudioBridgeStatus becomes not available after destroying audio stream followed by stopping streaming. ResponseCode: 2",
				"Streaming stopped."
			}, bridge.Log);
		}

		[Fact]
		public void StopStreamingWithoutAStreamDoesNothing()
		{
			var bridge = new LoggingAudioBridge(streaming: false);

			bridge.StopStreamingCommon();

			Assert.Empty(bridge.Log);
			Assert.NotNull(bridge.KeyPhraseMetadata);
		}

		[Fact]
		public unsafe void HelpersDiscardFramesAndCopyNativeBytes()
		{
			var bridge = new LoggingAudioBridge(streaming: false);
			byte* native = stackalloc byte[] { 1, 2, 3 };

			// Expected counts are 4000 frames for a key phrase starting at 12000, and none for one
			// starting at 8000 or 5000.
			Assert.Equal(4000uL, bridge.FramesToDiscard(12000));
			Assert.Equal(0uL, bridge.FramesToDiscard(8000));
			Assert.Equal(0uL, bridge.FramesToDiscard(5000));
			Assert.Equal(new byte[] { 1, 2, 3 }, bridge.Copy(native, 3));
		}
	}
}
