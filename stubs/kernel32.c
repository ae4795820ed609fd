/* Stand-in for the pointer-encoding calls of Windows' KERNEL32.dll, built as libKERNEL32.dll.so,
   the name the runtime probes for "KERNEL32.dll". A pointer is encoded by XOR with a secret that
   is chosen once, when the library loads. */
#include <stdint.h>
#include <sys/random.h>

static uintptr_t secret;

__attribute__((constructor)) static void ChooseSecret(void)
{
	while (getrandom(&secret, sizeof secret, 0) != sizeof secret || secret == 0)
	{
	}
}

void *EncodePointer(void *pointer)
{
	return (void *)((uintptr_t)pointer ^ secret);
}

void *DecodePointer(void *pointer)
{
	return (void *)((uintptr_t)pointer ^ secret);
}
