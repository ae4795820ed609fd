/*
 * Declares the audiobridge and KERNEL32 entry points the audio bridge calls, and runs the module's
 * own load and unload. StartModule, run as the module initializer, gives LoadModuleOrFail an error
 * slot: a GCHandle whose string names the current step, so any failure becomes a
 * ModuleLoadException with that text. InitializeModule sets the startup flags, builds a process
 * at-exit table and an app-domain one, and registers OnUnloadEvent. On unload the app-domain list
 * runs first; the last module reference then runs the process list and resets the flags. Both
 * tables hold references on one GCHandle-backed lock object, counted in holderRefCount.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;
using std;

internal partial class Module1
{
	/// <summary>
	/// Encoded end of the app-domain at-exit list; equal to the begin pointer while the list is
	/// empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Capacity of the app-domain list in entries: 32, because the 256-byte table holds 32 entries
	/// of 8 bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Encoded start of the app-domain list; null means no list, and RunAtExitList then does
	/// nothing.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// No native DllMain call is under way here, so the reason is none of them.
	/// </summary>
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

	/// <summary>
	/// InitializeModule moves this from uninitialized to initialized only if it is still
	/// uninitialized. RunExitCallbacks puts it back only when this module made that move.
	/// </summary>
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	/// <summary>
	/// Set by InitializeModule and cleared by RunExitCallbacks; IsNativeStartupPending reads it.
	/// </summary>
	internal static bool vtablesInitialized;

	internal static bool initializersRun;

	/// <summary>
	/// Set as the last load step, so a load that throws earlier leaves it false.
	/// </summary>
	internal static bool startupComplete;

	/// <summary>
	/// True only when InitializeModule moved the native state itself; it decides whether
	/// RunExitCallbacks calls _cexit.
	/// </summary>
	internal static bool nativeStartupOwned;

	/// <summary>
	/// OnUnloadEvent ignores events while this is 0; it becomes 1 only after the handler is
	/// registered.
	/// </summary>
	internal static int unloadRegistered;

	/// <summary>
	/// The first unload event swaps this to 1, and any later event sees 1 and returns.
	/// </summary>
	internal static int unloadHandled;

	/// <summary>
	/// Raised by each load and lowered by each unload or failed load; the caller that brings it to
	/// 0 tears down the default domain.
	/// </summary>
	internal static int moduleRefCount;

	/// <summary>
	/// One count per successful TryAcquireHolder and one release per list freed by RunAtExitList;
	/// reaching 0 frees the lock object's handle.
	/// </summary>
	internal static int holderRefCount;

	/// <summary>
	/// The GCHandle of the lock object, 0 for none.
	/// </summary>
	internal static long managedValueHandle;

	/// <summary>
	/// Begin and end of the per-process at-exit list, both stored encoded.
	/// </summary>
	internal static unsafe delegate*<void>* atExitTable;

	/// <summary>
	/// Encoded end of the process list; equal to atExitTable while the list is empty.
	/// </summary>
	internal static unsafe delegate*<void>* atExitTableEnd;

	/// <summary>
	/// Process list capacity in entries, 32 after _initatexit_m.
	/// </summary>
	internal static ulong atExitListSize;

	/// <summary>
	/// Reverses EncodePointer, so RunAtExitList can get back the real table addresses.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* DecodePointer(void* _Ptr);

	/// <summary>
	/// Both at-exit tables keep their begin and end pointers only in this encoded form.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* EncodePointer(void* _Ptr);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ReleaseBuffer(NativeBuffer* p0, void* p1);

	/// <summary>
	/// StopStreamingCommon calls StopAudioStream(0) and then this; a return of 0 is read as
	/// available for streaming and any other value as not.
	/// </summary>
	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint DestroyAudioStream();

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint EnumerateDevices(_GUID p0, Int64Handle* p1, int* p2, int* p3, int* p4, uint* p5, uint* p6, uint* p7);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint StopAudioStream(int p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint ReadStreamBuffer(byte** p0, ulong* p1, uint* p2);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint GetStatusCode();

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint SetStreamFlags(ulong p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint GetAudioFormat(uint* p0, uint* p1, int* p2, ushort* p3, short* p4, short* p5);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrDestroy(void* p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[DllImport("audiobridge", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrCopy(void* p0, void* p1);

	[DllImport("audiobridge", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void SetBufferSize(void* p0, ulong p1);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SubscribeSpeechMode(_GUID p0, eIntcSpeechMode p1, void* p2);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void AssistantUnsubscribe(_GUID p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void GetApiVersion(uint* p0, uint* p1);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint RegisterPdt(_GUID p0, uint p1);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint AssistantSubscribe(_GUID p0, char* p1, uint p2);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint UnregisterPdt(_GUID p0);

	[DllImport("audiobridge", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[DllImport("audiobridge", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("audiobridge", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	/// <summary>
	/// The struct's contents belong to the native side, so destruction is passed on unchanged.
	/// </summary>
	internal unsafe static void ReleaseExceptionPointer(exception_ptr* t)
	{
		__ExceptionPtrDestroy(t);
	}

	/// <summary>
	/// Returns t so the assignment can be chained, as a C++ assignment operator does.
	/// </summary>
	[SpecialName]
	internal unsafe static exception_ptr* AssignExceptionPointer(exception_ptr* t, exception_ptr* _Rhs)
	{
		__ExceptionPtrCopy(t, _Rhs);
		return t;
	}

	/// <summary>
	/// Zeroes the first 8 bytes of t; A_0 is never read, so the copy starts with no link to A_0.
	/// </summary>
	[SpecialName]
	internal unsafe static _Container_base12* ClearContainerBase(_Container_base12* t, _Container_base12* A_0)
	{
		*(long*)t = 0L;
		return t;
	}

	/// <summary>
	/// A null parent leaves t unchanged; otherwise t takes the parent's first 8 bytes.
	/// </summary>
	internal unsafe static void CopyIteratorBase(_Iterator_base12* t, _Container_base12* _Parent)
	{
		if (_Parent != null)
		{
			*(long*)t = *(long*)_Parent;
		}
	}

	/// <summary>
	/// A stored value of 0 means no buffer, so ReleaseBuffer is only called for a non-zero pointer,
	/// with the slot and that pointer.
	/// </summary>
	internal unsafe static void ReleaseStringBuffer(Int64Handle* t)
	{
		long num = *(long*)t;
		if (num != 0)
		{
			ReleaseBuffer((NativeBuffer*)t, (void*)num);
		}
	}

	/// <summary>
	/// Only zeroes the slot and frees nothing, so a later release or dispose of t does nothing.
	/// </summary>
	internal unsafe static Int64Handle* ResetStringBuffer(Int64Handle* t)
	{
		*(long*)t = 0L;
		return t;
	}

	/// <summary>
	/// Same steps as ReleaseStringBuffer: a non-zero slot goes to ReleaseBuffer.
	/// </summary>
	internal unsafe static void DisposeStringBuffer(Int64Handle* t)
	{
		long num = *(long*)t;
		if (num != 0)
		{
			ReleaseBuffer((NativeBuffer*)t, (void*)num);
		}
	}

	/// <summary>
	/// These casts only reinterpret t; no data is read or copied.
	/// </summary>
	internal unsafe static NativeBuffer* AsNativeBuffer(Int64Cell* t)
	{
		return (NativeBuffer*)t;
	}

	/// <summary>
	/// Returns the stored 64-bit value as a char pointer, which is null when the slot holds 0.
	/// </summary>
	internal unsafe static char* GetStringData(Int64Handle* t)
	{
		return (char*)(*(long*)t);
	}

	internal unsafe static NativeBuffer* AsNativeReference(StringReference* t)
	{
		return (NativeBuffer*)t;
	}

	internal unsafe static char** AsStringPointerArray(Int64Cell* t)
	{
		return (char**)t;
	}

	internal unsafe static char** AsStringReferenceArray(StringReference* t)
	{
		return (char**)t;
	}

	/// <summary>
	/// Stores the address _Ptr itself in the slot.
	/// </summary>
	internal unsafe static Int64Cell* InitStringPointer(Int64Cell* t, char* _Ptr)
	{
		*(long*)t = (long)_Ptr;
		return t;
	}

	/// <summary>
	/// Copies the pointer that __unnamed001 points at, not the address __unnamed001; the tag
	/// argument is not used.
	/// </summary>
	internal unsafe static StringReference* InitStringReference(StringReference* t, _Zero_then_variadic_args_t __unnamed000, char** __unnamed001)
	{
		*(long*)t = *(long*)__unnamed001;
		return t;
	}

	internal unsafe static char** ForwardPointer(char** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Wraps the load failure and the exception raised while cleaning up after it into one
	/// exception.
	/// </summary>
	internal static void ThrowNestedLoadFailure(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// OnUnloadEvent is passed here by RegisterUnloadEvents.
	/// </summary>
	internal static void RegisterUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Any value above 1 counts as safe, so the initial uint.MaxValue gives true and the values 0
	/// and 1 give false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		return __scrt_native_dllmain_reason > 1u;
	}

	/// <summary>
	/// The cookie is not read, and the result is always 0.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int KeepAliveCookie(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// The module has its native half, so it has native vtables to set up.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNativeVtables()
	{
		return true;
	}

	/// <summary>
	/// The module has its native half, so it has native initializers to run.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNativeInitializers()
	{
		return true;
	}

	/// <summary>
	/// Since &amp;&amp; binds tighter than ||, this reads as (vtables pending) or (initializers
	/// pending and native state uninitialized). Before loading, vtablesInitialized is false and the
	/// result is true. After InitializeModule both flags are set and it is false.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupPending()
	{
		return HasNativeVtables() && !vtablesInitialized || HasNativeInitializers() && !initializersRun && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsStartupComplete()
	{
		return startupComplete;
	}

	/// <summary>
	/// The message is set first, so an exception from the step below reports this step.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static void ReportDefaultAppDomainFailure(LanguageSupport* t)
	{
		SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultAppDomain();
	}

	/// <summary>
	/// Runs the default domain's callback; there is one domain, so the call is direct.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultAppDomain()
	{
		KeepAliveCookie(null);
	}

	/// <summary>
	/// The null cookie is ignored by RunExitCallbacks.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void UninitializeDefaultDomain()
	{
		RunExitCallbacks(null);
	}

	/// <summary>
	/// Failures while adding the handler are reported with this message.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport* t)
	{
		SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUninitializer(OnUnloadEvent);
	}

	/// <summary>
	/// Runs the app-domain at-exit list; OnUnloadEvent and ReleaseLoadFailureHandle call this
	/// before the process-wide teardown.
	/// </summary>
	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the process at-exit list; reached only through RunExitCallbacks.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void _exit_callback()
	{
		RunAtExitList(ref atExitTable, ref atExitTableEnd, ref atExitListSize);
	}

	[SecurityCritical]
	internal unsafe static void _app_exit_callback()
	{
		RunAtExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	/// <summary>
	/// Where the list exists, calls its entries from the last to the first, frees its table,
	/// clears the three fields and releases the holder that its _initatexit call took.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void RunAtExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
	{
		if (begin != null)
		{
			// The fields hold encoded pointers, so both must be decoded before use.
			delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
			delegate*<void>* entry = (delegate*<void>*)DecodePointer(end);
			// Walks backwards, so the most recently added entry runs first. If end is first plus
			// 2, first[1] runs and then first[0]; an empty list makes zero calls.
			while (entry > first)
			{
				entry--;
				(*entry)();
			}
			// Frees the block allocated by the matching _initatexit call.
			Marshal.FreeHGlobal((IntPtr)first);
			// Nulling begin turns any further call on the same fields into a no-op.
			begin = null;
			end = null;
			size = 0uL;
			ReleaseHolderReference();
		}
	}

	/// <summary>
	/// Order: the process list runs first, then _cexit if this module owns native startup, and then
	/// the flags are reset so IsNativeStartupPending reports pending again.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int RunExitCallbacks(void* cookie)
	{
		_exit_callback();
		vtablesInitialized = false;
		if (nativeStartupOwned)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			nativeStartupOwned = false;
		}
		initializersRun = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[PrePrepareMethod]
	internal static void OnUnloadEvent(object sender, EventArgs e)
	{
		// The Interlocked.Exchange lets one event through, even if several fire at once.
		if (unloadRegistered != 0 && Interlocked.Exchange(ref unloadHandled, 1) == 0)
		{
			// The result of the decrement is taken before the app-domain list runs, and only the
			// reference that reaches 0 tears down the default domain.
			bool flag = Interlocked.Decrement(ref moduleRefCount) == 0;
			RunAppExitCallback();
			if (flag)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the reference taken in LoadModuleOrFail after a load failure. An error during this
	/// cleanup is raised together with the original one as a nested load exception.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void ReleaseLoadFailureHandle(LanguageSupport* t, Exception innerException)
	{
		try
		{
			bool flag = Interlocked.Decrement(ref moduleRefCount) == 0;
			RunAppExitCallback();
			if (flag)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception e)
		{
			ThrowNestedLoadFailure(innerException, e);
		}
		catch
		{
			ThrowNestedLoadFailure(innerException, null);
		}
	}

	/// <summary>
	/// The returned slot starts with an empty target; SetErrorMessage fills it in.
	/// </summary>
	[SecurityCritical]
	internal unsafe static LanguageSupport* AllocErrorSlot(LanguageSupport* t)
	{
		AllocGcHandle((NativeHandleSlot*)t);
		return t;
	}

	[SecurityCritical]
	internal unsafe static void FreeErrorSlot(LanguageSupport* t)
	{
		FreeGcHandle((NativeHandleSlot*)t);
	}

	/// <summary>
	/// The load steps in order; each first names itself in t's slot, so that a failure reports
	/// the step it happened in.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void InitializeModule(LanguageSupport* t)
	{
		// Each step below first writes its own message to the slot, so the slot always names the
		// step that was last started.
		ReportDefaultAppDomainFailure(t);

		SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load during native initialization.\n");
		// Both flags are set before the state check, so they end up true whether or not this
		// module takes ownership.
		vtablesInitialized = true;
		initializersRun = true;
		// Ownership is taken only from the uninitialized state, so a module that finds the state
		// already initialized never calls _cexit for it.
		if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
		{
			__scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
			nativeStartupOwned = true;
		}

		SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load during process initialization.\n");
		// The return values of both _initatexit calls are ignored.
		_initatexit_m();

		SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load during appdomain initialization.\n");
		_initatexit_app_domain();

		RegisterUnloadEvents(t);
		// Set only after the handler is registered, so an event that fires before then does
		// nothing.
		unloadRegistered = 1;
		startupComplete = true;
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void LoadModuleOrFail(LanguageSupport* t)
	{
		// Records whether the reference was taken, so a failure undoes it only in that case.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetErrorMessage((NativeHandleSlot*)t, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in the finally of a constrained region, so it and the flag are
			// set together and cannot be split by an asynchronous exception.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref moduleRefCount);
				flag = true;
			}
			InitializeModule(t);
		}
		catch (Exception innerLexc)
		{
			if (flag)
			{
				ReleaseLoadFailureHandle(t, innerLexc);
			}
			// The slot holds the message of the step that failed, and that becomes the exception's
			// text.
			ThrowModuleLoadException(GetErrorMessage((NativeHandleSlot*)t), innerLexc);
		}
		catch
		{
			if (flag)
			{
				ReleaseLoadFailureHandle(t, null);
			}
			ThrowModuleLoadException(GetErrorMessage((NativeHandleSlot*)t), null);
		}
	}

	/// <summary>
	/// Runs the module's load when the assembly loads; the error slot lives only as long as the load.
	/// </summary>
	[ModuleInitializer]
	[SecurityCritical]
	internal unsafe static void StartModule()
	{
		// The slot lives on the stack only for this call; the finally frees its handle whether the
		// load succeeds or throws.
		LanguageSupport languageSupport;
		AllocErrorSlot(&languageSupport);
		try
		{
			LoadModuleOrFail(&languageSupport);
		}
		finally
		{
			FreeErrorSlot(&languageSupport);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetErrorMessage(NativeHandleSlot* t)
	{
		// The first 8 bytes of t hold the GCHandle as an integer; its target is the current
		// message.
		IntPtr intPtr = new IntPtr(*(long*)t);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (string)gCHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static NativeHandleSlot* SetErrorMessage(NativeHandleSlot* t, string message)
	{
		// Keeps the same handle and only replaces its target, so no allocation happens per step.
		IntPtr intPtr = new IntPtr(*(long*)t);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = message;
		return t;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandle(NativeHandleSlot* t)
	{
		// After the free the slot is zeroed, so it no longer holds the released handle.
		IntPtr intPtr = new IntPtr(*(long*)t);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)t = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static NativeHandleSlot* AllocGcHandle(NativeHandleSlot* t)
	{
		// Allocates a normal handle with a null target and stores its value in the slot's first 8
		// bytes.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(long*)t = (long)handle.ToPointer();
		return t;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
	{
		// Widens the count to ulong and calls the main overload.
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	/// <summary>
	/// Destroys the count elements of size bytes from ptr, the last first.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
	{
		// Starts one element past the end. With size 16 and count 3, element begins at ptr+48 and
		// the destructor runs at ptr+32, ptr+16 and ptr+0. A count of 0 calls nothing.
		byte* element = (byte*)ptr + size * count;
		while (count-- > 0)
		{
			element -= size;
			destructor(element);
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType GetManagedValue()
	{
		if (managedValueHandle != null)
		{
			IntPtr intPtr = new IntPtr(managedValueHandle);
			return (ValueType)GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetManagedValue(object value)
	{
		// Called only from AddRefManagedHolder, when HasManagedValue is false.
		managedValueHandle = 0L;
		StoreManagedValue(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void StoreManagedValue(object value)
	{
		// A normal handle keeps the object alive, and it is stored as a 64-bit integer.
		managedValueHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToInt64();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static object GetManagedLock()
	{
		// 0 means no lock object exists.
		if (managedValueHandle == 0)
		{
			return null;
		}
		return GCHandle.FromIntPtr(new IntPtr(managedValueHandle)).Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void FreeManagedValue()
	{
		// Zeroing after the free makes GetManagedLock report none.
		GCHandle.FromIntPtr(new IntPtr(managedValueHandle)).Free();
		managedValueHandle = 0L;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasManagedValue()
	{
		return GetManagedLock() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddRefManagedHolder()
	{
		// The first holder creates the lock object and restarts the count. After two _initatexit
		// calls the count is 2; the first RunAtExitList brings it to 1 and the second to 0, which
		// frees the handle.
		if (!HasManagedValue())
		{
			SetManagedValue(new object());
			holderRefCount = 0;
		}
		holderRefCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void ReleaseManagedHolder()
	{
		holderRefCount--;
		if (holderRefCount == 0)
		{
			FreeManagedValue();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void EnterMonitorLock()
	{
		// Throws if no lock object exists; TryEnterLock checks HasManagedValue before calling
		// this.
		Monitor.Enter(GetManagedLock());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void ExitMonitorLock()
	{
		Monitor.Exit(GetManagedLock());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterLock()
	{
		// The result tells the caller whether the lock was taken, and so whether TryExitLock is
		// needed.
		bool result = false;
		if (HasManagedValue())
		{
			EnterMonitorLock();
			result = true;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		bool result = false;
		if (HasManagedValue())
		{
			ExitMonitorLock();
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryAcquireHolder()
	{
		// AddRefManagedHolder creates the lock object when needed, so this reports whether it now
		// exists.
		AddRefManagedHolder();
		return HasManagedValue();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseHolderReference()
	{
		ReleaseManagedHolder();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (TryAcquireHolder())
		{
			// 256 bytes gives room for 32 entries of 8 bytes; begin and end are stored encoded and
			// start equal, which marks an empty list.
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			atExitTable = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			atExitTableEnd = atExitTable;
			atExitListSize = 32uL;
			// Returns 1 only when the holder was acquired and the table made.
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (TryAcquireHolder())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		// Returns 1 even when no table is made.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		// Treats the pointer value as a metadata token, resolves it against this module and
		// returns the method's native entry point.
		return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
	}
}
