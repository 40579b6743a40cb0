using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
    [FixedAddressValueType]
    internal static bool InitializedPerProcess;

    [FixedAddressValueType]
    internal static bool UnloadCallbackRegistered;

    [FixedAddressValueType]
    internal static bool InitializedNative;

    [FixedAddressValueType]
    internal static int LiveStartCount;

    [FixedAddressValueType]
    internal static bool InitializedNativeByModule;

    [FixedAddressValueType]
    internal static uint __exit_list_size;

    // Mono 6.8 (32-bit) aborts on any pointer-to-function-pointer type: the lists are void**.
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_m;

    [FixedAddressValueType]
    internal static unsafe void** __onexitend_m;

    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    // The module has both parts: per-process (its exit list) and native (its start-up state).
    internal static bool HasPerProcessPart() => true;

    internal static bool HasNativePart() => true;

    // Outside the default domain: the default domain's part of the start.
    internal static void InitializeDefaultDomain()
    {
        StartNativeState();
        StartModuleExitList();
    }

    internal static unsafe void InitializeLanguageSupport(b.LanguageSupport* h)
    {
        if (AppDomain.CurrentDomain.IsDefaultAppDomain())
        {
            SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load during native initialization.\n");
            StartNativeState();
            SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load during process initialization.\n");
            StartModuleExitList();
        }
        else if (NeedsStartupCleanup())
        {
            FailAppDomainInit(h);
        }
        // The domain's exit list, set up again after each exit event (ResetAppDomainStartup resets UnloadProgress).
        SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load during appdomain initialization.\n");
        if (UnloadProgress == b.Progress.State.Uninitialized)
        {
            UnloadProgress = b.Progress.State.Started;
            _initatexit_app_domain();
            RegisterAppDomainAtexit();
            UnloadProgress = b.Progress.State.Completed;
        }
        if (ExitHandlersRegistered == 0)
        {
            RegisterUnloadEvents(h);
            ExitHandlersRegistered = 1;
            UnloadCallbackRegistered = true;
        }
    }

    // Native start-up state, once per process. Refused (R6031) while DllMain attaches or detaches.
    private static void StartNativeState()
    {
        StartupProgress = b.Progress.State.Started;
        if (!IsNativeShutdownPending())
        {
            throw new InvalidOperationException("R6031 - Attempt to initialize the CRT more than once.");
        }
        InitializedNative = true;
        if (__native_startup_state == __enative_startup_state.__uninitialized)
        {
            // No native initialisers run between: the module has none.
            __native_startup_state = __enative_startup_state.__initializing;
            __native_startup_state = __enative_startup_state.__initialized;
            InitializedNativeByModule = true;
        }
        StartupProgress = b.Progress.State.Completed;
    }

    // The module's exit list, once per process, with the module's cleanup as its first entry.
    private static void StartModuleExitList()
    {
        ShutdownProgress = b.Progress.State.Started;
        if (!InitializedPerProcess)
        {
            _initatexit_m();
            RegisterAtexitCleanup();
            InitializedPerProcess = true;
        }
        ShutdownProgress = b.Progress.State.Completed;
    }

    // The last live start: the module's list and native state, once unload handlers were registered.
    internal static unsafe void CleanupLastStart()
    {
        if (IsCallbackRegistered())
        {
            OnAppDomainUnloadCleanup(null);
        }
    }

    // The exit lists' lock: an object held by the GC handle in ExitListState.
    internal static unsafe void CreateExitListLock()
    {
        fixed (b.ExitList* slot = &ExitListState)
        {
            SetExitListValue(slot, new object());
        }
    }

    internal static bool HasExitListLock() => ExitListLock() != null;

    private static unsafe object ExitListLock()
    {
        fixed (b.ExitList* slot = &ExitListState)
        {
            ValueType handle = GetExitListValue(slot);
            return handle == null ? null : ((GCHandle)handle).Target;
        }
    }

    // The domain's cleanup: its start-up state as before a first start, so a later start works.
    internal static void ResetAppDomainStartup()
    {
        ResetExitHandlersRegistered();
        ResetAppExitEntered();
        ResetStartupProgress();
        ResetShutdownProgress();
        ResetUnloadProgress();
    }

    // The module's cleanup: frees the lock; the next _initatexit_m sets up a new one.
    internal static unsafe void FreeExitListLock()
    {
        fixed (b.ExitList* slot = &ExitListState)
        {
            FreeGCHandle((HandleSlot*)slot);
        }
    }

    // The slot's handle gets the value; a slot holding 0 gets a new handle.
    internal static unsafe void StoreExitListValue(b.ExitList* h, object value)
    {
        if (*(int*)h == 0)
        {
            *(int*)h = (int)GCHandle.ToIntPtr(GCHandle.Alloc(value));
            return;
        }
        GCHandle handle = (GCHandle)GetExitListValue(h);
        handle.Target = value;
    }

    internal static unsafe int _atexit_m(delegate*<void> func) => AppendExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size, func);

    internal static unsafe int _atexit_m_appdomain(delegate*<void> func) =>
        AppendExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain, func);

    internal static unsafe void _app_exit_callback() =>
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);

    internal static unsafe void _exit_callback() => RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);

    // Appends func, encoded; a full block doubles. -1 when the list is not set up.
    private static unsafe int AppendExitList(ref void** begin, ref void** end, ref uint size, delegate*<void> func)
    {
        if (size == 0U)
        {
            return -1;
        }
        lock (ExitListLock())
        {
            void** first = (void**)_decode_pointer(begin);
            int count = (int)((void**)_decode_pointer(end) - first);
            if (count == size)
            {
                first = (void**)Marshal.ReAllocHGlobal((IntPtr)first, (IntPtr)(2 * size * sizeof(void*)));
                begin = (void**)_encode_pointer(first);
                size *= 2U;
            }
            first[count] = _encode_pointer(func);
            end = (void**)_encode_pointer(first + count + 1);
        }
        return 0;
    }

    // Last registered first; each entry leaves the list before it runs. Then the block is freed.
    private static unsafe void RunExitList(ref void** begin, ref void** end, ref uint size)
    {
        if (size == 0U)
        {
            return;
        }
        void** last;
        while ((last = (void**)_decode_pointer(end)) != _decode_pointer(begin))
        {
            end = (void**)_encode_pointer(last - 1);
            ((delegate*<void>)_decode_pointer(last[-1]))();
        }
        Marshal.FreeHGlobal((IntPtr)_decode_pointer(begin));
        begin = end = (void**)_encode_pointer(null);
        size = 0U;
    }

    // A failed stage: its message, and the cause.
    public static void ThrowModuleLoadException(string message, Exception innerException) => throw new FileLoadException(message, innerException);

    public static void ThrowModuleLoadException(string message) => throw new FileLoadException(message);

    // The cleanup after a failed start failed too: both exceptions.
    public static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException) => throw new AggregateException(
        "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);

    // Runs the handler when the domain unloads or the process exits.
    public static void RegisterModuleUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }
}
