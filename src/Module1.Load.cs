using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    // Static variables of the module's load and unload
    internal static int loadCount;

    internal static bool processInitialized;

    internal static bool nativeInitialized;

    internal static bool nativeStartedHere;

    internal static unsafe void** __onexitbegin_m;

    internal static unsafe void** __onexitend_m;

    internal static uint __exit_list_size;

    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    internal static __enative_startup_state __native_startup_state;

    internal static object exitListLock;

    /// <summary>
    /// The module's start: the first use of any member loads the module. A failing step reaches the
    /// caller as the exception ThrowLoadError raises, with the message of that step.
    /// </summary>
    static unsafe Module1()
    {
        CrtImplementationDetails.LanguageSupport languageSupport;
        Module1.ConstructSupport(&languageSupport);
        try
        {
            Module1.InitializeModule(&languageSupport);
        }
        finally
        {
            Module1.DestroySupport(&languageSupport);
        }
    }

    /// <summary>
    /// Runs the parts of the load in order: the default domain when it still needs it, the native
    /// part, the per-process part, the per-app-domain part, then the unload events. Each part sets
    /// its message first, so a failure is reported with the part it happened in.
    /// </summary>
    internal static unsafe void InitializeModuleParts(CrtImplementationDetails.LanguageSupport* t)
    {
        if (Module1.NeedsCleanup())
        {
            Module1.InitializeDefaultDomain(t);
        }
        if (Module1.HasNativePart())
        {
            Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load during native initialization.\n");
            nativeState = CrtImplementationDetails.Progress.State.Started;
            if (!Module1.CanInitialize())
            {
                throw new InvalidOperationException("The native part of the module can't be initialized under the loader lock.");
            }
            __native_startup_state = __enative_startup_state.__initialized;
            nativeStartedHere = true;
            nativeInitialized = true;
            nativeState = CrtImplementationDetails.Progress.State.Finished;
        }
        if (Module1.HasProcessPart())
        {
            Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load during process initialization.\n");
            processState = CrtImplementationDetails.Progress.State.Started;
            Module1._initatexit_m();
            processInitialized = true;
            processState = CrtImplementationDetails.Progress.State.Finished;
        }
        Module1.SetMessage((MessageRoot*)t, "The C++ module failed to load during appdomain initialization.\n");
        appDomainState = CrtImplementationDetails.Progress.State.Started;
        Module1._initatexit_app_domain();
        Module1.RegisterExitHandler();
        appDomainReady = true;
        appDomainState = CrtImplementationDetails.Progress.State.Finished;
        isInitialized = 1;
        Module1.RegisterUnloadEvents(t);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasProcessPart()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativePart()
    {
        return true;
    }

    // Mono gives this process one domain, so the default domain's work runs here directly.
    internal static unsafe void KeepDefaultDomainAlive()
    {
        Module1.KeepAliveCallback(null);
    }

    internal static unsafe void CleanupDefaultDomain()
    {
        if (processInitialized || nativeInitialized)
        {
            Module1.UninitializeDefaultDomain(null);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ExitListLockExists()
    {
        return exitListLock != null;
    }

    internal static void CreateExitListLock()
    {
        Interlocked.CompareExchange(ref exitListLock, new object(), null);
    }

    /// <summary>
    /// Appends f to the app-domain exit list. The list's size counts 4-byte slots, as the lists
    /// were made, so it grows to twice its bytes before an entry would pass its end.
    /// </summary>
    internal static unsafe int _atexit_m_appdomain(delegate*<void> f)
    {
        lock (exitListLock)
        {
            long used = (byte*)__onexitend_app_domain - (byte*)__onexitbegin_app_domain;
            if (used + sizeof(void*) > __exit_list_size_app_domain * 4L)
            {
                __exit_list_size_app_domain *= 2u;
                __onexitbegin_app_domain = (void**)Marshal.ReAllocHGlobal((IntPtr)__onexitbegin_app_domain, (IntPtr)(__exit_list_size_app_domain * 4L)).ToPointer();
                __onexitend_app_domain = (void**)((byte*)__onexitbegin_app_domain + used);
            }
            *__onexitend_app_domain = (void*)f;
            __onexitend_app_domain++;
        }
        return 0;
    }

    internal static unsafe void _app_exit_callback()
    {
        Module1.RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal static unsafe void _exit_callback()
    {
        Module1.RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    /// <summary>
    /// Runs an exit list newest first, then frees it; a list already run is gone, so it runs once.
    /// </summary>
    internal static unsafe void RunExitList(ref void** begin, ref void** end)
    {
        if (begin == null)
        {
            return;
        }
        for (void** entry = end - 1; entry >= begin; entry--)
        {
            ((delegate*<void>)(*entry))();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        begin = null;
        end = null;
    }

    /// <summary>
    /// At unload, releases the shared queue block and its handle when no NAHP_UnInit did.
    /// </summary>
    internal static unsafe void ReleaseQueueAtExit()
    {
        if (g_pQueue != null)
        {
            IntPtr intPtr = new IntPtr(*(int*)g_pQueue);
            GCHandle gcHandle = (GCHandle)intPtr;
            gcHandle.Free();
            *(int*)g_pQueue = 0;
            Module1.delete(g_pQueue);
            g_pQueue = null;
            g_bQueue = 0;
        }
    }
}
