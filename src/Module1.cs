/*
 * Exposes a handle-based open, send and close interface from managed code, and manages the load
 * and unload state of the module that carries it. The class declares entry points in kernel32 and
 * the C and C++ runtime DLLs, and reads native objects through fields at fixed byte offsets.
 * Loading runs through InitializeModule: it raises loadCount, keeps an error text in a GCHandle
 * stored in native memory, and unwinds through CleanupAfterFailure if a step throws.
 * OnDomainUnload is hooked to both domain unload and process exit, and an interlocked guard lets
 * it undo that count only once. NAHP_Init allocates a CMain block whose address is the handle that
 * Open, SendCommand and Close take, and NAHP_UnInit tears that block down. Managed objects are
 * reached from native structures through GCHandle values stored as 32-bit ints, so the layouts
 * assume 4-byte pointers.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// SetLastError = true on these imports makes the marshaller save the Win32 last-error value
    /// after each call, so Marshal.GetLastWin32Error can read it afterwards.
    /// </summary>
    [DllImport("msvcr90.dll", EntryPoint = "_amsg_exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int rterrnum);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    // Static variables
    [FixedAddressValueType]
    internal static int isUninitialized;

    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address for the life of the
    /// application domain, so its address can be taken and passed to native code. ResetVtablesState
    /// puts this one back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State vtablesState;

    /// <summary>
    /// Cleared by ResetAppDomainReady.
    /// </summary>
    [FixedAddressValueType]
    internal static bool appDomainReady;

    /// <summary>
    /// Cleared to NotStarted by ResetNativeState.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State nativeState;

    /// <summary>
    /// OnDomainUnload does nothing while this is 0, and ResetInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int isInitialized;

    /// <summary>
    /// Cleared to NotStarted by ResetProcessState.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State processState;

    /// <summary>
    /// Cleared to NotStarted by ResetAppDomainState.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State appDomainState;

    /// <summary>
    /// Capacity of the app-domain exit list, counted in slots. _initatexit_app_domain sets it to 32
    /// because 128 bytes hold 32 four-byte pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Its first int is either 0 or a GCHandle value, and GetDomainHandle reads it that way.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.DomainHandleRoot domainHandle;

    // The exit lists hold function pointers as void*: Mono 6.8 fails to load a class that names a
    // pointer to a function pointer type.
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    /// <summary>
    /// After _initatexit_app_domain runs, this equals __onexitbegin_app_domain, which marks the
    /// list as empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint dwMilliseconds);

    /// <summary>
    /// Always throws. InitializeModule passes the most recent SetMessage text, with the exception
    /// it caught as the inner exception.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void ThrowLoadError(string message, Exception innerException)
    {
        throw new InvalidOperationException(message, innerException);
    }

    /// <summary>
    /// Same as the overload above, but with no inner exception.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void ThrowLoadError(string message)
    {
        throw new InvalidOperationException(message);
    }

    [DllImport("msvcm90.dll", EntryPoint = "ReportFatalError", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ReportFatalError();

    /// <summary>
    /// Array.FindAll removes the nulls. When CleanupAfterFailure is called with a null
    /// innerException and its cleanup throws a non-Exception object, both entries are null, and the
    /// AggregateException then has no inner exceptions.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void ThrowNestedLoadError(Exception innerException, Exception cleanupException)
    {
        // The load error stays first; a failure of the cleanup after it follows.
        throw new AggregateException("The C++ module failed to load, and its cleanup failed too.\n", Array.FindAll(new[] { innerException, cleanupException }, e => e != null));
    }

    /// <summary>
    /// The same handler is attached to both DomainUnload and ProcessExit, so it can run twice.
    /// OnDomainUnload relies on its isUninitialized exchange to make the second call do nothing.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void RegisterUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>
    /// UninitializeDefaultDomain calls this only when nativeStartedHere is set.
    /// </summary>
    [DllImport("msvcr90.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [DllImport("msvcr90.dll", EntryPoint = "?terminate@@YAXXZ", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [DllImport("msvcr90.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// ThisCall passes t as the this pointer. The caller supplies the storage for the object, and
    /// the import returns that same address.
    /// </summary>
    [DllImport("msvcp90.dll", EntryPoint = "??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@ABV01@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.basic_string* ConstructString(std.basic_string* t, std.basic_string* _Right);

    [DllImport("msvcp90.dll", EntryPoint = "??1?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroyString(std.basic_string* t);

    [DllImport("msvcp90.dll", EntryPoint = "?c_str@?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QBEPBDXZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* StringChars(std.basic_string* t);

    [DllImport("msvcp90.dll", EntryPoint = "??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@PBD@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.basic_string* ConstructString(std.basic_string* t, sbyte* _Ptr);

    [DllImport("msvcr90.dll", EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcr90.dll", EntryPoint = "__CxxQueryExceptionSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("msvcr90.dll", EntryPoint = "__CxxDetectRethrow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    /// <summary>
    /// These exception-support imports take untyped pointers, so their argument layouts depend on
    /// the native runtime and are not checked here.
    /// </summary>
    [DllImport("msvcr90.dll", EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("msvcr90.dll", EntryPoint = "__CxxExceptionFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("msvcr90.dll", EntryPoint = "??0exception@std@@QAE@ABV01@@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.exception* ConstructException(std.exception* t, std.exception* _Right);

    [DllImport("msvcr90.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* pExceptionObject, _s__ThrowInfo* pThrowInfo);

    [DllImport("msvcr90.dll", EntryPoint = "_invalid_parameter_noinfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _invalid_parameter_noinfo();

    [DllImport("kernel32.dll", EntryPoint = "GetLocalTime", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void GetLocalTime(_SYSTEMTIME* lpSystemTime);

    [DllImport("kernel32.dll", EntryPoint = "GetTickCount", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetTickCount();

    /// <summary>
    /// The handle and timeout are passed through unchanged; the uint result is the native wait
    /// status.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

    [DllImport("msvcr90.dll", EntryPoint = "atoi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int atoi(sbyte* str);

    [DllImport("msvcr90.dll", EntryPoint = "??0exception@std@@QAE@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.exception* ConstructException(std.exception* t);

    [DllImport("msvcr90.dll", EntryPoint = "??1exception@std@@UAE@XZ", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroyException(std.exception* t);

    [DllImport("msvcr90.dll", EntryPoint = "??_V@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void ReleaseObject(void* memory);

    [DllImport("msvcr90.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* memory);

    [DllImport("msvcr90.dll", EntryPoint = "??2@YAPAXI@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint size);

    /// <summary>
    /// ReleaseLock and DeleteCritSec are thin wrappers over these, and both cast a native object
    /// pointer to the critical-section layout.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LeaveCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    [DllImport("kernel32.dll", EntryPoint = "EnterCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    [DllImport("kernel32.dll", EntryPoint = "DeleteCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    [DllImport("kernel32.dll", EntryPoint = "InitializeCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    /// <summary>
    /// TerminateThread and GetExitCodeThread take a raw thread handle; the ints they return are
    /// native BOOL values.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "TerminateThread", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int TerminateThread(void* hThread, uint dwExitCode);

    [DllImport("kernel32.dll", EntryPoint = "GetExitCodeThread", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetExitCodeThread(void* hThread, uint* lpExitCode);

    [DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetEvent(void* hEvent);

    /// <summary>
    /// The int flags and the name pointer go to the native call unchanged. A null lpName passes no
    /// name.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateEventA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateEventA(_SECURITY_ATTRIBUTES* lpEventAttributes, int bManualReset, int bInitialState, sbyte* lpName);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* hObject);

    [DllImport("msvcr90.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* memblock);

    [DllImport("msvcr90.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    /// <summary>
    /// Returns true if __native_dllmain_reason is still uint.MaxValue or __native_vcclrit_reason
    /// has been set. Otherwise it returns true only when the dllmain reason is neither 0 nor 1. For
    /// example, a dllmain reason of 1 with a vcclrit reason of uint.MaxValue gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CanInitialize()
    {
        if (__native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Matches the shape of a callback that takes a void* cookie and returns int, and it returns 0
    /// on every call.
    /// </summary>
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when a process part exists but processInitialized is false. It is also true when a
    /// native part exists, nativeInitialized is false and the native startup state is still
    /// __uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsCleanup()
    {
        return HasProcessPart() && !processInitialized || HasNativePart() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    /// <summary>
    /// Each Reset method returns one piece of load state to 0, false or NotStarted. None of them
    /// takes a lock or uses an interlocked write.
    /// </summary>
    internal static void ResetInitialized()
    {
        Module1.isInitialized = 0;
    }

    internal static void ResetUninitialized()
    {
        Module1.isUninitialized = 0;
    }

    internal static void ResetAppDomainReady()
    {
        Module1.appDomainReady = false;
    }

    internal static void ResetProcessState()
    {
        Module1.processState = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetNativeState()
    {
        Module1.nativeState = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetAppDomainState()
    {
        Module1.appDomainState = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetVtablesState()
    {
        Module1.vtablesState = CrtImplementationDetails.Progress.State.NotStarted;
    }

    /// <summary>
    /// The message is stored before the step runs, so if KeepDefaultDomainAlive throws, the catch
    /// in InitializeModule reports this text.
    /// </summary>
    internal static unsafe void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* t)
    {
        Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        Module1.KeepDefaultDomainAlive();
    }

    /// <summary>
    /// Sets its failure text first, then attaches OnDomainUnload to both domain unload and process
    /// exit.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* t)
    {
        Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load during registration for the unload events.\n");
        Module1.RegisterUninitializer(OnDomainUnload);
    }

    /// <summary>
    /// Called from CleanupAfterFailure, so the app exit callback also runs when a load fails part
    /// way.
    /// </summary>
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// _cexit runs only if nativeStartedHere is set, and the startup state is reset with it so a later
    /// load can start over.
    /// </summary>
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        // The exit callback runs before the flags are cleared.
        _exit_callback();
        processInitialized = false;
        // When nativeStartedHere is false, _cexit is skipped and __native_startup_state keeps its
        // value; nativeInitialized is still cleared below.
        if (nativeStartedHere)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            nativeStartedHere = false;
        }
        nativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// PrePrepareMethod and the reliability contract let the method be prepared ahead of time, so
    /// it can run during unload without first needing to be compiled.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]    
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // Interlocked.Exchange returns the old value, so only the first caller after
        // initialisation gets 0 and runs the body, even though this handler is attached to two
        // events.
        if (isInitialized != 0 && System.Threading.Interlocked.Exchange(ref isUninitialized, 1) == 0)
        {
            // The decrement is read before the callback runs. For example, a loadCount of 2 drops
            // to 1, so only the app exit callback runs; a count of 1 drops to 0 and
            // CleanupDefaultDomain runs as well.
            bool v = System.Threading.Interlocked.Decrement(ref loadCount) == 0;
            _app_exit_callback();
            if (v)
            {
                CleanupDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Drops the count and runs the exit callbacks; the last remover (count reaching zero) also
    /// runs CleanupDefaultDomain. Any failure here is raised together with the original load error
    /// rather than hiding it.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void CleanupAfterFailure(CrtImplementationDetails.LanguageSupport* t, Exception innerException)
    {
        // The decrement pairs with the increment that InitializeModule made under its flag. That
        // is why this method is only reached when the flag was set.
        try
        {
            bool v = System.Threading.Interlocked.Decrement(ref loadCount) == 0;
            RunAppExitCallback();
            if (v)
            {
                CleanupDefaultDomain();
            }
        }
        catch (Exception ex2)
        {
            // ThrowNestedLoadError always throws, so a failed cleanup never returns normally to
            // InitializeModule.
            ThrowNestedLoadError(innerException, ex2);
        }
        catch
        {
            // Catches thrown objects that do not derive from Exception. The cleanup failure is
            // then passed as null and dropped by ThrowNestedLoadError.
            ThrowNestedLoadError(innerException, null);
        }
    }

    /// <summary>
    /// The first SetMessage text is what ThrowLoadError reports if initialisation fails. The empty
    /// try with work in finally makes sure the increment of loadCount and setting the flag cannot be
    /// split by an asynchronous abort, so cleanup runs only when the count really went up.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void InitializeModule(CrtImplementationDetails.LanguageSupport* t)
    {
        // Stays false until the finally block has raised loadCount. The catch blocks below read it
        // to decide whether CleanupAfterFailure should lower the count again.
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment and the flag set are kept together in this finally block, so
                // cleanup never decrements a count that was not raised.
                System.Threading.Interlocked.Increment(ref loadCount);
                flag = true;
            }
            Module1.InitializeModuleParts(t);
        }
        catch (Exception ex2)
        {
            // If the failure came before the increment, no cleanup runs, and the load error is
            // raised straight away.
            if (flag)
            {
                Module1.CleanupAfterFailure(t, ex2);
            }
            // GetMessage returns whichever text SetMessage stored most recently, so the error
            // names the step that failed.
            Module1.ThrowLoadError(GetMessage((MessageRoot*)t), ex2);
        }
        catch
        {
            if (flag)
            {
                Module1.CleanupAfterFailure(t, null);
            }
            Module1.ThrowLoadError(GetMessage((MessageRoot*)t), null);
        }
    }

    /// <summary>
    /// Must run before SetMessage or GetMessage, because both read the GCHandle from the first int
    /// that AllocMessageHandle writes here. DestroySupport releases it.
    /// </summary>
    internal static unsafe CrtImplementationDetails.LanguageSupport* ConstructSupport(CrtImplementationDetails.LanguageSupport* t)
    {
        Module1.AllocMessageHandle((MessageRoot*)t);
        return t;
    }

    internal static unsafe void DestroySupport(CrtImplementationDetails.LanguageSupport* t)
    {
        Module1.FreeMessageHandle((MessageRoot*)t);
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target and stores its value as a 32-bit int in the first
    /// field. IntPtr.ToInt32 throws OverflowException if the value does not fit, so this layout
    /// needs 4-byte pointers.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe MessageRoot* AllocMessageHandle(MessageRoot* t)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = intPtr.ToInt32();
        return t;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeMessageHandle(MessageRoot* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gcHandle = (GCHandle)intPtr;
        gcHandle.Free();
        *(int*)t = 0;
    }

    /// <summary>
    /// Replaces the handle's target, so only the latest message stays reachable through it. Returns
    /// t so calls can be chained.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe MessageRoot* SetMessage(MessageRoot* t, string message)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gcHandle = (GCHandle)intPtr;
        gcHandle.Target = message;
        return t;
    }

    /// <summary>
    /// Returns null if no message was ever set, since the handle starts with a null target.
    /// </summary>
    internal static unsafe string GetMessage(MessageRoot* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gcHandle = (GCHandle)intPtr;
        return (string)gcHandle.Target;
    }

    /// <summary>
    /// Passes the address of ReleaseQueueAtExit so that it runs when the app-domain exit list is
    /// processed.
    /// </summary>
    internal static unsafe void RegisterExitHandler()
    {
        _atexit_m_appdomain(&ReleaseQueueAtExit);
    }

    /// <summary>
    /// Creates the exit-list lock only if it is missing, then checks again. The result is false
    /// only if creation left no lock.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureReady()
    {
        if (!ExitListLockExists())
        {
            CreateExitListLock();
        }
        return ExitListLockExists();
    }

    /// <summary>
    /// 128 bytes give 32 four-byte slots, which is why __exit_list_size is 32. Begin and end point
    /// to the same place, so the list starts empty. Returns 0, and allocates nothing, when the lock
    /// is not ready.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (EnsureReady())
        {
            // Marshal.AllocHGlobal throws OutOfMemoryException on failure rather than returning
            // zero, so the pointer is not checked for null.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)intPtr.ToPointer();
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Unlike _initatexit_m, this returns 1 even when EnsureReady fails. In that case the list
    /// pointers and size keep their earlier values.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (EnsureReady())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)intPtr.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Reads the first int as unsigned. 0 means no handle and gives null; any other value comes
    /// back as a boxed GCHandle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType GetDomainHandle(CrtImplementationDetails.DomainHandleRoot* t)
    {
        uint num = (uint)(*(int*)t);
        if (num != 0)
        {
            IntPtr intPtr = new IntPtr(num);
            return GCHandle.FromIntPtr(intPtr);
        }
        return null;
    }

    /// <summary>
    /// Returns the handle of the module that defines the ThisModule type, which
    /// ResolveFunctionPointer uses to resolve method tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The pointer argument is really a metadata method token. Its low 32 bits are resolved in this
    /// module, and the result is the native entry point of that method.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        IntPtr intPtr;
        RuntimeMethodHandle runtimeMethodHandle;
        ModuleHandle moduleHandle = GetThisModuleHandle();
        runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        intPtr = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)intPtr.ToPointer();
    }

    /// <summary>
    /// Casts the CCritSec pointer straight to the critical section, so the section must be the
    /// object's first field.
    /// </summary>
    internal static unsafe void DeleteCritSec(CCritSec* t)
    {
        Module1.DeleteCriticalSection((_RTL_CRITICAL_SECTION*)t);
    }

    /// <summary>
    /// The first int of the lock object holds the address of the critical section to leave.
    /// </summary>
    internal static unsafe void ReleaseLock(CAutoLock* t)
    {
        Module1.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(*(int*)t));
    }

    /// <summary>
    /// Has the placement-delete shape and an empty body, so nothing is freed here.
    /// </summary>
    internal static unsafe void delete(void* t, void* place)
    {}

    /// <summary>
    /// The string object starts 12 bytes into the error object. The returned characters stay valid
    /// only while that error object is alive.
    /// </summary>
    internal static unsafe sbyte* GetErrorText(std.logic_error* t)
    {
        return Module1.StringChars((std.basic_string*)((byte*)t + 12));
    }

    /// <summary>
    /// Allocates a 4-byte slot that holds a GCHandle value. If GCHandle.Alloc throws, flag is still
    /// false, so the finally block frees the slot and g_pQueue is not assigned.
    /// </summary>
    internal static unsafe void CreateQueue()
    {
        QueueRoot* pPtr = (QueueRoot*)Module1.@new(4u);
        bool flag = false;
        QueueRoot* result;
        try
        {
            if (pPtr != null)
            {
                IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
                *(int*)pPtr = intPtr.ToInt32();
                result = pPtr;
            }
            else
            {
                // When @new returns null, g_pQueue becomes null and nothing needs freeing.
                result = null;
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                Module1.delete(pPtr);
            }
        }
        g_pQueue = result;
    }

    /// <summary>
    /// The first int of CMain is its started flag. A second call returns 0 at once and allocates
    /// nothing, and every path returns 0.
    /// </summary>
    internal static unsafe int InitMain(CMain* t)
    {
        if (*(int*)t != 0)
        {
            return 0;
        }
        WatchingServiceRoot* pPtr = (WatchingServiceRoot*)Module1.@new(4u);
        bool flag = false;
        WatchingServiceRoot* ptr;
        try
        {
            if (pPtr != null)
            {
                IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
                *(int*)pPtr = intPtr.ToInt32();
                ptr = pPtr;
            }
            else
            {
                ptr = null;
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                Module1.delete(pPtr);
            }
        }
        *(int*)((byte*)t + 2168) = (int)ptr;
        *(int*)t = 1;
        return 0;
    }

    /// <summary>
    /// Undoes InitMain. It first calls CloseMain if the int at offset 4 is nonzero, then frees the
    /// GCHandle and holder stored at offset 2168, and clears the started flag.
    /// </summary>
    internal static unsafe int UninitMain(CMain* t)
    {
        if (*(int*)((byte*)t + 4) != 0)
        {
            CloseMain(t);
        }
        WatchingServiceRoot* ptr = (WatchingServiceRoot*)(*(int*)((byte*)t + 2168));
        if (ptr != null)
        {
            IntPtr intPtr = new IntPtr(*(int*)ptr);
            GCHandle gcHandle = (GCHandle)intPtr;
            gcHandle.Free();
            *(int*)ptr = 0;
            Module1.delete(ptr);
            *(int*)((byte*)t + 2168) = 0;
        }
        *(int*)t = 0;
        // The shared queue is freed only when g_dwObjectCount is 1 or less. A count of 2 leaves it
        // for the other object, while 1 frees the handle and memory and clears g_bQueue.
        if (g_dwObjectCount <= 1u && g_pQueue != null)
        {
            IntPtr intPtr = new IntPtr(*(int*)g_pQueue);
            GCHandle gcHandle = (GCHandle)intPtr;
            gcHandle.Free();
            *(int*)g_pQueue = 0;
            Module1.delete(g_pQueue);
            g_pQueue = null;
            g_bQueue = 0;
        }
        return 0;
    }

    /// <summary>
    /// A null context means there is no CMain to hand to the loop, so the call does nothing.
    /// </summary>
    internal static unsafe void ThreadCallback(int* bRun, void* hWait, void* pUserContext)
    {
        if (pUserContext != null)
        {
            RunEventLoop((CMain*)pUserContext, bRun, hWait);
        }
    }

    /// <summary>
    /// Returns 1 when the reason has a mapping and writes both outputs. Reason 6 gives bPass 0 and
    /// code 4, while reason 20 gives bPass 1 and code 2.
    /// </summary>
    internal static unsafe int MapReason(CMain* t, int ReasonNo, int* bPass, uint* dwEventCode)
    {
        int result = 0;
        switch (ReasonNo)
        {
            // Granted events use host codes 1, 2, 3, 29 and 30; all other mapped reasons are
            // denials.
            case 1:
                *bPass = 1;
                *dwEventCode = 1u;
                result = 1;
                break;
            // These reasons return 0 and leave bPass and dwEventCode untouched, the same as any
            // reason not listed, such as 0 or 46. The outputs then keep whatever values they had
            // before.
            case 2:
            case 3:
            case 4:
            case 5:
            case 14:
            case 16:
            case 17:
            case 19:
            case 21:
            case 22:
            case 26:
            case 27:
            case 30:
            case 35:
            case 36:
                break;
            // The denial codes rise by one with each mapped denial reason taken in ascending
            // order. They run from 4 for reason 6 to 28 for reason 43, skipping the reasons that
            // are granted.
            case 6:
                *bPass = 0;
                *dwEventCode = 4u;
                result = 1;
                break;
            case 7:
                *bPass = 0;
                *dwEventCode = 5u;
                result = 1;
                break;
            case 8:
                *bPass = 0;
                *dwEventCode = 6u;
                result = 1;
                break;
            case 9:
                *bPass = 0;
                *dwEventCode = 7u;
                result = 1;
                break;
            case 10:
                *bPass = 0;
                *dwEventCode = 8u;
                result = 1;
                break;
            case 11:
                *bPass = 0;
                *dwEventCode = 9u;
                result = 1;
                break;
            case 12:
                *bPass = 0;
                *dwEventCode = 10u;
                result = 1;
                break;
            case 13:
                *bPass = 0;
                *dwEventCode = 11u;
                result = 1;
                break;
            case 15:
                *bPass = 0;
                *dwEventCode = 12u;
                result = 1;
                break;
            case 18:
                *bPass = 0;
                *dwEventCode = 13u;
                result = 1;
                break;
            case 20:
                *bPass = 1;
                *dwEventCode = 2u;
                result = 1;
                break;
            case 23:
                *bPass = 0;
                *dwEventCode = 14u;
                result = 1;
                break;
            case 24:
                *bPass = 0;
                *dwEventCode = 15u;
                result = 1;
                break;
            case 25:
                *bPass = 1;
                *dwEventCode = 3u;
                result = 1;
                break;
            case 28:
                *bPass = 0;
                *dwEventCode = 16u;
                result = 1;
                break;
            case 29:
                *bPass = 0;
                *dwEventCode = 17u;
                result = 1;
                break;
            case 31:
                *bPass = 0;
                *dwEventCode = 18u;
                result = 1;
                break;
            case 32:
                *bPass = 0;
                *dwEventCode = 19u;
                result = 1;
                break;
            case 33:
                *bPass = 0;
                *dwEventCode = 20u;
                result = 1;
                break;
            case 34:
                *bPass = 0;
                *dwEventCode = 21u;
                result = 1;
                break;
            case 37:
                *bPass = 0;
                *dwEventCode = 22u;
                result = 1;
                break;
            case 38:
                *bPass = 0;
                *dwEventCode = 23u;
                result = 1;
                break;
            case 39:
                *bPass = 0;
                *dwEventCode = 24u;
                result = 1;
                break;
            case 40:
                *bPass = 0;
                *dwEventCode = 25u;
                result = 1;
                break;
            case 41:
                *bPass = 0;
                *dwEventCode = 26u;
                result = 1;
                break;
            case 42:
                *bPass = 0;
                *dwEventCode = 27u;
                result = 1;
                break;
            case 43:
                *bPass = 0;
                *dwEventCode = 28u;
                result = 1;
                break;
            case 44:
                *bPass = 1;
                *dwEventCode = 29u;
                result = 1;
                break;
            case 45:
                *bPass = 1;
                *dwEventCode = 30u;
                result = 1;
                break;
        }
        return result;
    }

    /// <summary>
    /// The iterator holds the map's address at offset 0 and a node pointer at offset 4. That
    /// pointer is copied from the int at offset 4 of the map, the same field RootNode and
    /// RightmostNode start from.
    /// </summary>
    internal static unsafe std.map.iterator* GetHeadIterator(std.map* t, std.map.iterator* result)
    {
        *(int*)((byte*)result + 4) = *(int*)((byte*)t + 4);
        *(int*)result = (int)t;
        return result;
    }

    /// <summary>
    /// Casts the handle's target. The result is null if no target was set, and the cast throws
    /// InvalidCastException if the handle holds another type.
    /// </summary>
    internal static unsafe WG3000_COMM.Core.wgWatchingService GetWatchingService(WatchingServiceRoot* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gcHandle = (GCHandle)intPtr;
        return (WG3000_COMM.Core.wgWatchingService)gcHandle.Target;
    }

    /// <summary>
    /// Same pattern as GetWatchingService, for a different target type.
    /// </summary>
    internal static unsafe WG3000_COMM.Core.wgMjController GetController(ControllerRoot* t)
    {
        IntPtr intPtr = new IntPtr(*(int*)t);
        GCHandle gcHandle = (GCHandle)intPtr;
        return (WG3000_COMM.Core.wgMjController)gcHandle.Target;
    }

    /// <summary>
    /// Together these helpers define the node layout: left at 0, parent at 4, right at 8, key at
    /// 12, a color byte at 24 and an is-nil byte at 25.
    /// </summary>
    internal static unsafe uint* NodeKey(std._Tree_nod._Node* t)
    {
        return (uint*)((byte*)t + 12);
    }

    /// <summary>
    /// t is not read. Keys are compared as unsigned values, so 0xFFFFFFFF sorts after 1.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool KeyLess(std.less* t, uint* _Left, uint* _Right)
    {
        return *_Left < *_Right;
    }

    /// <summary>
    /// Both iterators must refer to the same non-null map, otherwise _invalid_parameter_noinfo is
    /// called. After that, only the node pointers at offset 4 are compared.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IteratorEquals(std.map.const_iterator* t, std.map.const_iterator* _Right)
    {
        if (*(int*)t == 0 || *(int*)t != *(int*)_Right)
        {
            Module1._invalid_parameter_noinfo();
        }
        return *(int*)((byte*)t + 4) == *(int*)((byte*)_Right + 4);
    }

    internal static unsafe std._Tree_nod._Node* IteratorNode(std.map.const_iterator* t)
    {
        return (std._Tree_nod._Node*)(*(int*)((byte*)t + 4));
    }

    internal static unsafe sbyte* NodeIsNil(std._Tree_nod._Node* t)
    {
        return (sbyte*)((byte*)t + 25);
    }

    internal static unsafe std._Tree_nod._Node** NodeLeft(std._Tree_nod._Node* t)
    {
        return (std._Tree_nod._Node**)t;
    }

    internal static unsafe std._Tree_nod._Node** NodeParent(std._Tree_nod._Node* t)
    {
        return (std._Tree_nod._Node**)((byte*)t + 4);
    }

    internal static unsafe std._Tree_nod._Node** NodeRight(std._Tree_nod._Node* t)
    {
        return (std._Tree_nod._Node**)((byte*)t + 8);
    }

    /// <summary>
    /// Reads the right field, at offset 8, of the node whose address is stored at offset 4 of the
    /// map.
    /// </summary>
    internal static unsafe std._Tree_nod._Node** RightmostNode(std.map* t)
    {
        return (std._Tree_nod._Node**)(*(int*)((byte*)t + 4) + 8);
    }

    /// <summary>
    /// The key is the first field of the pair, so the pair's address doubles as the key's address.
    /// </summary>
    internal static unsafe uint* KeyOfValue(std.pair* _Val)
    {
        return (uint*)_Val;
    }

    /// <summary>
    /// The count is not used, and each call releases exactly one node through delete.
    /// </summary>
    internal static unsafe void DeallocateNode(std.allocator* t, std._Tree_nod._Node* _Ptr, uint count)
    {
        Module1.delete(_Ptr);
    }

    /// <summary>
    /// Both stepping wrappers change the iterator in place and return the same pointer.
    /// </summary>
    internal static unsafe std.map.iterator* IteratorPrevious(std.map.iterator* t)
    {
        Module1.IteratorDecrement((std.map.const_iterator*)t);
        return t;
    }

    internal static unsafe std.map.iterator* IteratorNext(std.map.iterator* t)
    {
        Module1.IteratorIncrement((std.map.const_iterator*)t);
        return t;
    }

    internal static unsafe sbyte* NodeColor(std._Tree_nod._Node* t)
    {
        return (sbyte*)((byte*)t + 24);
    }

    internal static unsafe std._Tree_nod._Node** RootNode(std.map* t)
    {
        // Reads the parent field, at offset 4, of the node whose address is stored at offset 4 of
        // the map.
        return (std._Tree_nod._Node**)(*(int*)((byte*)t + 4) + 4);
    }

    /// <summary>
    /// Recurses into the right subtree and loops down the left side, deleting each real node.
    /// Recursion stops at any node whose is-nil byte is set, and such a node is never deleted here.
    /// For a root with only a left child, the nil right child is skipped, the root is freed, and
    /// the loop continues at the left child.
    /// </summary>
    internal static unsafe void EraseSubtree(std.map* t, std._Tree_nod._Node* _Rootnode)
    {
        std._Tree_nod._Node* next;
        if (*(sbyte*)((byte*)_Rootnode + 25) == 0)
        {
            do
            {
                Module1.EraseSubtree(t, (std._Tree_nod._Node*)(*(int*)((byte*)_Rootnode + 8)));
                next = (std._Tree_nod._Node*)(*(int*)_Rootnode);
                Module1.delete(_Rootnode);
                _Rootnode = next;
            } while (*(sbyte*)((byte*)next + 25) == 0);
        }
    }

    internal static unsafe void* NAHP_Init()
    {
        CMain* pMain;
        CMain* ptr = (CMain*)Module1.@new(2576u);
        bool flag = false;
        try
        {
            if (ptr != null)
            {
                pMain = Module1.ConstructMain(ptr);
            }
            else
            {
                pMain = null;
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                Module1.delete(ptr);
            }
        }
        if (pMain == null)
        {
            return null;
        }
        // The result of InitMain is ignored; it always returns 0.
        Module1.InitMain(pMain);
        // The CMain address is the device handle that the other NAHP functions take.
        return pMain;
    }

    /// <summary>
    /// Returns -1 for a null handle. Otherwise it runs UninitMain, DestroyMain and delete in that
    /// order, after which the handle must not be used again.
    /// </summary>
    internal static unsafe int NAHP_UnInit(void* hDeviceHandle)
    {
        if (hDeviceHandle == null)
        {
            return -1;
        }
        Module1.UninitMain((CMain*)hDeviceHandle);
        Module1.DestroyMain((CMain*)hDeviceHandle);
        Module1.delete(hDeviceHandle);
        return 0;
    }

    /// <summary>
    /// Returns -1 for a null handle and -9 for a null device-info pointer, checked in that order.
    /// Otherwise it returns OpenMain's result unchanged.
    /// </summary>
    internal static unsafe int NAHP_Open(void* hDeviceHandle, tagNAHPDeviceInfo* pDevInfo)
    {
        if (hDeviceHandle == null)
        {
            return -1;
        }
        if (pDevInfo == null)
        {
            return -9;
        }
        return Module1.OpenMain((CMain*)hDeviceHandle, pDevInfo);
    }

    /// <summary>
    /// Returns -1 for a null handle, otherwise CloseMain's result.
    /// </summary>
    internal static unsafe int NAHP_Close(void* hDeviceHandle)
    {
        if (hDeviceHandle == null)
        {
            return -1;
        }
        return Module1.CloseMain((CMain*)hDeviceHandle);
    }

    internal static unsafe int NAHP_SendCommand(void* hDeviceHandle, tagNAHCommandInfo* pCommandInfo)
    {
        if (hDeviceHandle == null)
        {
            return -1;
        }
        int result;
        // The int at offset 4 of the handle is the same field UninitMain tests before calling
        // CloseMain. When it is 0, the result is -5 before the command pointer is even checked.
        if (*(int*)((byte*)hDeviceHandle + 4) == 0)
        {
            result = -5;
        }
        else if (pCommandInfo == null)
        {
            result = -11;
        }
        else if (*(int*)((byte*)pCommandInfo + 4) != 257)
        {
            result = -3;
        }
        else
        {
            // With 257 in place, a value of 1 or 2 at offset 8 gives -18, and any other value
            // gives -3. For example, 257 followed by 2 returns -18.
            switch (*(int*)((byte*)pCommandInfo + 8))
            {
                case 1:
                case 2:
                    result = -18;
                    break;
                default:
                    result = -3;
                    break;
            }
        }
        return result;
    }
}
