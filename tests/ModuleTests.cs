using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

// The unload changes the module's global state, which the other tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioBridge.Tests
{
	public class ModuleTests
	{
		/// <summary>
		/// Loads another copy of the library, for which "KERNEL32.dll" cannot be found, as when
		/// its stand-in is missing from the folder.
		/// </summary>
		private class WithoutKernel32 : AssemblyLoadContext
		{
			protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
			{
				if (unmanagedDllName == "KERNEL32.dll")
				{
					throw new DllNotFoundException(unmanagedDllName);
				}
				return IntPtr.Zero;
			}
		}

		[Fact]
		public unsafe void LoadingTheAssemblyStartsTheModule()
		{
			Assert.True(Module1.IsStartupComplete());
			Assert.True(Module1.__scrt_is_safe_for_managed_code());
			Assert.False(Module1.IsNativeStartupPending());
			Assert.Equal(1, Module1.unloadRegistered);
			Assert.True(Module1.atExitTable != null);
			Assert.True(Module1.DecodePointer(Module1.atExitTable) == Module1.DecodePointer(Module1.atExitTableEnd));
			Assert.True(Module1.TryEnterLock());
			Assert.True(Module1.TryExitLock());
		}

		[Fact]
		public void LoadFailureNamesTheStepThatFailed()
		{
			Assembly library = new WithoutKernel32().LoadFromAssemblyPath(typeof(Module1).Assembly.Location);

			var error = Assert.Throws<TypeInitializationException>(() => RuntimeHelpers.RunModuleConstructor(library.ManifestModule.ModuleHandle));

			Assert.Equal("CrtImplementationDetails.ModuleLoadException", error.InnerException.GetType().FullName);
			Assert.Equal("The C++ module failed to load during process initialization.\n", error.InnerException.Message);
			Assert.IsType<DllNotFoundException>(error.InnerException.InnerException);
		}

		[Fact]
		public unsafe void UnloadEventRunsOnce()
		{
			Module1.OnUnloadEvent(null, EventArgs.Empty);

			Assert.True(Module1.atExitTable == null);
			Assert.True(Module1.__onexitbegin_app_domain == null);
			Assert.Null(Module1.GetManagedLock());
			Assert.False(Module1.nativeStartupOwned);
			Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
			Assert.True(Module1.IsNativeStartupPending());

			Module1.OnUnloadEvent(null, EventArgs.Empty);

			Assert.Equal(0, Module1.moduleRefCount);
			Assert.Equal(0, Module1.holderRefCount);

			// Starts the module again, as loading the assembly does, for the tests that find it started.
			Module1.StartModule();
		}
	}
}
