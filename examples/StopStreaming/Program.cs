using System;
using Alexa.Audio.Driver;
using Alexa.Audio.Interface;

namespace StopStreaming
{
	/// <summary>
	/// A bridge as its callers write one: it logs to the console and is streaming, as a stream
	/// start leaves it.
	/// </summary>
	internal class ConsoleAudioBridge : IntelAudioBridgeBase
	{
		public ConsoleAudioBridge()
		{
			logger = Console.WriteLine;
			streaming = true;
		}

		public AudioBridgeStatus Status
		{
			get { return status; }
		}

		public ulong FramesToDiscard(uint keyPhraseStartIndex)
		{
			return CalculateFramesToDiscard(keyPhraseStartIndex);
		}
	}

	internal static class Program
	{
		private static void Main(string[] args)
		{
			var bridge = new ConsoleAudioBridge();
			foreach (string keyPhraseStartIndex in args)
			{
				Console.WriteLine("Key phrase start " + keyPhraseStartIndex + ": " + bridge.FramesToDiscard(uint.Parse(keyPhraseStartIndex)) + " frames to discard");
			}

			bridge.StopStreamingCommon();
			Console.WriteLine("Status: " + bridge.Status);

			// Nothing is streaming now, so this stop does nothing.
			bridge.StopStreamingCommon();
		}
	}
}
