/*
 * Checks Module1's native helpers by writing raw words into the native layout structs through
 * pointers and reading them back. Buffer release is measured with glibc's mallinfo2, so these
 * tests need libc.so.6. A 16,777,216-byte block from NativeMemory.Alloc must cut heap use by more
 * than half its size when released, after a freshly reset handle has been released first. A static
 * list records element values so that destruction order can be checked.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using std;
using Xunit;

namespace AudioBridge.Tests
{
	public class InteropTests
	{
		private const int BufferSize = 16 << 20;

		private static readonly List<int> destroyed = new List<int>();

		[StructLayout(LayoutKind.Sequential)]
		private struct MallocInfo
		{
			public nuint arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
		}

		[DllImport("libc.so.6")]
		private static extern MallocInfo mallinfo2();

		/// <summary>
		/// The bytes that the C heap has handed out and not had back.
		/// </summary>
		private static long HeapBytesInUse()
		{
			MallocInfo info = mallinfo2();
			// uordblks counts bytes in use from the main heap and hblkhd counts bytes in mmapped
			// blocks; a large allocation can land in either, so both are summed.
			return (long)(info.uordblks + info.hblkhd);
		}

		private static unsafe void Destroy(void* element)
		{
			destroyed.Add(*(int*)element);
		}

		private static unsafe void AssertReleasesOwnedBufferOnly(delegate*<Int64Handle*, void> release)
		{
			Int64Handle buffer;
			Module1.ResetStringBuffer(&buffer);
			release(&buffer);

			*(long*)&buffer = (long)NativeMemory.Alloc(BufferSize);
			long inUse = HeapBytesInUse();
			release(&buffer);

			// Only half the size is demanded, so other allocations between the two readings cannot
			// fail the check.
			Assert.True(inUse - HeapBytesInUse() > BufferSize / 2);
		}

		[Fact]
		public unsafe void StringBuffersReleaseOwnedBuffersOnly()
		{
			AssertReleasesOwnedBufferOnly(&Module1.ReleaseStringBuffer);
			AssertReleasesOwnedBufferOnly(&Module1.DisposeStringBuffer);
		}

		[Fact]
		public unsafe void IteratorBaseCopiesANonNullParentOnly()
		{
			_Iterator_base12 iterator;
			_Container_base12 parent;
			*(long*)&iterator = 7;
			*(long*)&parent = 42;

			// A null parent leaves the iterator's first word at 7, and a non-null parent copies
			// its 42 in.
			Module1.CopyIteratorBase(&iterator, null);
			Assert.Equal(7L, *(long*)&iterator);

			Module1.CopyIteratorBase(&iterator, &parent);
			Assert.Equal(42L, *(long*)&iterator);
		}

		[Fact]
		public unsafe void ArrayDestructorDestroysTheLastElementFirst()
		{
			int* elements = stackalloc int[] { 1, 2, 3 };
			destroyed.Clear();

			Module1.__ehvec_dtor(elements, sizeof(int), 3, &Destroy);

			Assert.Equal(new[] { 3, 2, 1 }, destroyed);
		}

		[Fact]
		public unsafe void ResolvedMethodPointerCallsTheMethodItsTokenNames()
		{
			// The metadata token of GetThisModuleHandle goes in where a pointer is expected;
			// ResolveMethodPointer must turn it into a callable function pointer.
			int token = typeof(Module1).GetMethod(nameof(Module1.GetThisModuleHandle), BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;

			var method = (delegate*<System.ModuleHandle>)Module1.ResolveMethodPointer((delegate*<void*>)(nint)token);

			Assert.Equal(typeof(Module1).Module.ModuleHandle, method());
		}

		[Fact]
		public unsafe void EmptyExceptionPointerStaysEmptyWhenCopied()
		{
			exception_ptr empty = default;
			exception_ptr copy;
			*(long*)&copy = -1;

			exception_ptr.CopyExceptionPointer(&copy, &empty);

			Assert.Equal(0L, *(long*)&copy);
			exception_ptr.DestroyExceptionPointer(&copy);
			Module1.ReleaseExceptionPointer(&empty);
		}
	}
}
