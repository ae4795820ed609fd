// Stand-in for the module's native half, built as libaudiobridge.so: the audio engine (a device,
// here a plain stand-in that holds one stream), the C++ runtime's exception_ptr calls and the C
// runtime calls that Module1 makes. Only what the managed code calls is exported.
#include <cstdio>
#include <cstdlib>
#include <exception>
#include <new>

namespace
{
	// The engine's one stream, running from the moment the library loads.
	bool streamCreated = true;
	bool streamRunning = true;

	const unsigned int NoStreamRunning = 1;
	const unsigned int NoStreamCreated = 2;
}

extern "C"
{
	unsigned int StopAudioStream(int)
	{
		if (!streamRunning)
		{
			return NoStreamRunning;
		}
		streamRunning = false;
		return 0;
	}

	unsigned int DestroyAudioStream()
	{
		if (!streamCreated)
		{
			return NoStreamCreated;
		}
		streamCreated = false;
		streamRunning = false;
		return 0;
	}

	// libstdc++ counts the references; the managed exception_ptr's 16 bytes hold one.
	void __ExceptionPtrCopy(void* destination, void* source)
	{
		new (destination) std::exception_ptr(*static_cast<std::exception_ptr*>(source));
	}

	void __ExceptionPtrDestroy(void* pointer)
	{
		static_cast<std::exception_ptr*>(pointer)->~exception_ptr();
	}

	void ReleaseBuffer(void*, void* buffer)
	{
		free(buffer);
	}

	// Flushes the C streams; the process goes on.
	void _cexit()
	{
		fflush(nullptr);
	}
}
