/*
 * Bridges managed code and native memory: it declares native entry points in the CRT, kernel32,
 * user32 and oleaut32, keeps the start and unload bookkeeping of a module that mixes native and
 * managed code, and supplies many small routines that work on native structures through raw byte
 * offsets. Strings are reference-counted blocks with a 16-byte header in front of the characters.
 * Growable arrays hold 24-byte or 4-byte entries and are laid out as pointer, count and capacity.
 * Hash maps start with 17 buckets and draw entries from chained plex blocks. Managed objects are
 * reached through 4-byte slots that each hold a GCHandle, allocated, retargeted and freed by
 * matching helper pairs. Start-up goes through StartNativeModule and the LiveStartCount counter,
 * and OnAppDomainExit or ReleaseRefAndExit undo it, with the last holder running CleanupLastStart.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first OnAppDomainExit call that wins the Interlocked.Exchange, so later
    /// calls skip the exit work until ResetAppExitEntered puts it back to 0. FixedAddressValueType
    /// keeps this static at one address for its lifetime, so native code that holds its address
    /// stays valid.
    /// </summary>
    [FixedAddressValueType]
    internal static int AppExitEntered;

    /// <summary>
    /// Code shown here writes this field only in ResetStartupProgress, which sets it back to
    /// Uninitialized. The same holds for the other b.Progress.State fields below, each of which has
    /// its own Reset method.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress.State StartupProgress;

    /// <summary>
    /// Code shown here only clears this flag, in ClearCallbackPending. Nothing here reads it or
    /// sets it to true.
    /// </summary>
    [FixedAddressValueType]
    internal static bool CallbackPending;

    [FixedAddressValueType]
    internal static b.Progress.State ShutdownProgress;

    /// <summary>
    /// OnAppDomainExit does nothing while this is 0, so the exit work runs only after it becomes
    /// nonzero. ResetExitHandlersRegistered sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitHandlersRegistered;

    [FixedAddressValueType]
    internal static b.Progress.State ThreadProgress;

    [FixedAddressValueType]
    internal static b.Progress.State UnloadProgress;

    /// <summary>
    /// Capacity of the app-domain exit list in 4-byte slots. _initatexit_app_domain sets it to 32,
    /// which is its 128-byte block divided by 4.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static b.ExitList ExitListState;

    /// <summary>
    /// Start and end of the app-domain exit list, both stored through _encode_pointer.
    /// _initatexit_app_domain gives them the same value, and a list whose start equals its end
    /// holds no entries.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// Each DllImport below sets SetLastError, so the runtime saves the thread's last Win32 error
    /// after the call for Marshal.GetLastWin32Error. Most msvcrt entries use Cdecl and the system
    /// DLL entries use StdCall.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    /// <summary>
    /// Bound by name in the NativeStrings library itself rather than in a system DLL.
    /// </summary>
    [DllImport("NativeStrings", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void NativeHelper();

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wcsnicmp(char* p0, char* p1, uint p2);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* GetProcessHeap();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _com_issue_error(int p0);

    /// <summary>
    /// The parameters follow the CRT order: destination buffer, its size in wide characters, the
    /// most characters to write, the format, and the argument list.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _vsnwprintf_s(char* p0, uint p1, uint p2, char* p3, sbyte* p4);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLogicalDrives();

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindClose(void* p0);

    /// <summary>
    /// A search handle from FindFirstFileW is closed with FindClose, declared above, not with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* FindFirstFileW(char* p0, _WIN32_FIND_DATAW* p1);

    [DllImport("user32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetWindowTextW(HWND__* p0, char* p1, int p2);

    [DllImport("user32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* GetDesktopWindow();

    [DllImport("user32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* GetWindow(HWND__* p0, uint p1);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wtol(char* p0);

    /// <summary>
    /// The arguments are the handle count, the handle array, a wait-all flag passed as an int, and
    /// a timeout in milliseconds.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint WaitForMultipleObjects(uint p0, void** p1, int p2, uint p3);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ExitThread(uint p0);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint ResumeThread(void* p0);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetThreadPriority(void* p0, int p1);

    /// <summary>
    /// The two int parameters are the initial count and the maximum count of the semaphore. The
    /// last parameter is an optional name.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateSemaphoreW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, char* p3);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ReleaseSemaphore(void* p0, int p1, int* p2);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int vswprintf_s(char* p0, uint p1, char* p2, sbyte* p3);

    /// <summary>
    /// Returns how many wide characters the formatted text needs, not counting the terminator.
    /// GetFormattedLength passes this count on unchanged.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _vscwprintf(char* p0, sbyte* p1);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int HeapFree(void* p0, uint p1, void* p2);

    /// <summary>
    /// Allocates from the heap given as the first argument, such as the one from GetProcessHeap.
    /// The block must go back through HeapFree on that same heap.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* HeapAlloc(void* p0, uint p1, uint p2);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* p0);

    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void VariantInit(tagVARIANT* p0);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Takes a byte count, not a character count. AssignBstr and CopyBstr pair it with
    /// SysStringByteLen, so the copy has exactly the source's byte length.
    /// </summary>
    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SysAllocStringByteLen(sbyte* p0, uint p1);

    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SysStringByteLen(char* p0);

    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SysStringLen(char* p0);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wcsupr_s(char* p0, uint p1);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("oleaut32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SysAllocStringLen(char* p0, uint p1);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenW(char* p0);

    [DllImport("kernel32", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint FormatMessageW(uint p0, void* p1, uint p2, uint p3, char* p4, uint p5, sbyte** p6);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* wcsstr(char* p0, char* p1);

    /// <summary>
    /// uint.MaxValue serves as the unset value of __native_dllmain_reason. IsNativeShutdownPending
    /// combines this test with the 1 and 0 tests below.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasDllMainReason() => __native_dllmain_reason != uint.MaxValue;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainProcessAttach() => __native_dllmain_reason == 1;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainProcessDetach() => __native_dllmain_reason == 0;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasVcclritReason() => __native_vcclrit_reason != uint.MaxValue;

    /// <summary>
    /// True in three cases: no DllMain reason is recorded, a vcclrit reason is recorded, or the
    /// DllMain reason is neither 1 nor 0. For example, reason 2 with vcclrit unset gives true, and
    /// reason 1 with vcclrit unset gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeShutdownPending()
    {
        return __native_dllmain_reason == uint.MaxValue ||
               __native_vcclrit_reason != uint.MaxValue ||
               __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// Ignores cookie and returns 0. The GC.KeepAlive call only boxes a constant and affects
    /// nothing else.
    /// </summary>
    internal static unsafe int KeepAliveCookie(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsStartupCleanup()
    {
        return HasPerProcessPart() && !InitializedPerProcess ||
               HasNativePart() && !InitializedNative && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsCallbackRegistered() => UnloadCallbackRegistered;

    internal static void ResetExitHandlersRegistered() => ExitHandlersRegistered = 0;

    internal static void ResetAppExitEntered() => AppExitEntered = 0;

    internal static void ClearCallbackPending() => CallbackPending = false;

    internal static void ResetThreadProgress() => ThreadProgress = b.Progress.State.Uninitialized;

    internal static void ResetShutdownProgress() => ShutdownProgress = b.Progress.State.Uninitialized;

    internal static void ResetUnloadProgress() => UnloadProgress = b.Progress.State.Uninitialized;

    internal static void ResetStartupProgress() => StartupProgress = b.Progress.State.Uninitialized;

    /// <summary>
    /// Stores this stage's failure message in h's handle before any work starts. A caller that
    /// reads the handle target after a failure, as StartNativeModule's catch does, then gets the
    /// message of the last stage that was entered.
    /// </summary>
    internal static unsafe void FailAppDomainInit(b.LanguageSupport* h)
    {
        SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// Follows the same pattern as FailAppDomainInit: the message is stored first, then
    /// OnAppDomainExit is registered as the module uninitializer.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* h)
    {
        SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(OnAppDomainExit));
    }

    internal static void RunAppExitCallback() => _app_exit_callback();

    /// <summary>
    /// Runs _exit_callback before clearing InitializedPerProcess and InitializedNative, so the
    /// callback still sees the module as initialized. The cookie argument is unused and the result
    /// is always 0.
    /// </summary>
    internal static unsafe int OnAppDomainUnloadCleanup(void* cookie)
    {
        _exit_callback();
        InitializedPerProcess = false;
        if (InitializedNativeByModule)
        {
            // _cexit runs only if InitializedNativeByModule was set. The native startup state then returns to
            // uninitialized, so a later start sees it as not initialized.
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            InitializedNativeByModule = false;
        }
        InitializedNative = false;
        return 0;
    }

    /// <summary>
    /// Runs its body at most once between resets of AppExitEntered. Interlocked.Exchange returns
    /// the old value, so only the caller that changes it from 0 to 1 goes on. The reliability
    /// attributes let it run inside constrained regions during unload.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void OnAppDomainExit(object source, EventArgs arguments)
    {
        if (ExitHandlersRegistered != 0 && Interlocked.Exchange(ref AppExitEntered, 1) == 0)
        {
            // LiveStartCount counts live starts across StartNativeModule calls. Only the caller that brings it
            // to zero goes on to CleanupLastStart().
            bool lastReference = Interlocked.Decrement(ref LiveStartCount) == 0;
            _app_exit_callback();
            if (lastReference)
            {
                CleanupLastStart();
            }
        }
    }

    /// <summary>
    /// Undoes one LiveStartCount increment after a failed start. It runs the app-exit callback and,
    /// when this was the last live start, CleanupLastStart. If that cleanup throws,
    /// ThrowNestedModuleLoadException receives both innerException, the original start failure, and
    /// the new exception.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void ReleaseRefAndExit(b.LanguageSupport* h, Exception innerException)
    {
        try
        {
            bool lastReference = Interlocked.Decrement(ref LiveStartCount) == 0;
            RunAppExitCallback();
            if (lastReference)
            {
                CleanupLastStart();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void StartNativeModule(b.LanguageSupport* h)
    {
        bool initModuleTargetName = false;
        // The increment sits in the finally block of an empty try inside a constrained region, so
        // a thread abort cannot land between raising LiveStartCount and setting initModuleTargetName. The
        // catch then undoes the count only if it was really taken.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The message goes into h's handle before any work, so the catch below can report it
            // through GetGCHandleTarget even if the failure comes early.
            SetGCHandleTarget((HandleSlot*)h, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref LiveStartCount);
                initModuleTargetName = true;
            }
            InitializeLanguageSupport(h);
        }
        catch (Exception ex)
        {
            if (initModuleTargetName)
            {
                ReleaseRefAndExit(h, ex);
            }
            // Runs after any undo, whether or not the count was taken. It reports the message most
            // recently stored in h's handle together with ex, so the text names the stage that
            // failed.
            ThrowModuleLoadException(GetGCHandleTarget((HandleSlot*)h), ex);
        }
    }

    /// <summary>
    /// The slot starts out as a handle to null, and SetGCHandleTarget later fills in a string.
    /// FreeGCHandleRef must release it, because the garbage collector never frees a GCHandle by
    /// itself.
    /// </summary>
    internal static unsafe b.LanguageSupport* CreateGCHandleRef(b.LanguageSupport* h)
    {
        AllocGCHandle((HandleSlot*)h);
        return h;
    }

    internal static unsafe void FreeGCHandleRef(b.LanguageSupport* h) => FreeGCHandle((HandleSlot*)h);

    /// <summary>
    /// Writes the handle as a 32-bit int into the first 4 bytes of the slot. Every reader in this
    /// file rebuilds it with new IntPtr(*(int*)h), so the slot is one int wide.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe HandleSlot* AllocGCHandle(HandleSlot* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    /// <summary>
    /// Zeroes the slot after Free, so it no longer holds the released handle value.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void FreeGCHandle(HandleSlot* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    /// <summary>
    /// Changes the target of the existing handle in place. No handle is allocated, the slot value
    /// stays the same, and returning h allows calls to be chained.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe HandleSlot* SetGCHandleTarget(HandleSlot* h, string t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Target = t;
        return h;
    }

    /// <summary>
    /// Casts the target to string. The slot must hold null or a string set through
    /// SetGCHandleTarget, because any other target type makes the cast throw InvalidCastException.
    /// </summary>
    internal static unsafe string GetGCHandleTarget(HandleSlot* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (string)handle.Target;
    }

    /// <summary>
    /// Passes the address of ResetAppDomainStartup to _atexit_m_appdomain as a managed function
    /// pointer that takes no arguments and returns nothing.
    /// </summary>
    internal static unsafe void RegisterAppDomainAtexit()
    {
        _atexit_m_appdomain((delegate*<void>)(&ResetAppDomainStartup));
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureAtexitInitialized()
    {
        // CreateExitListLock runs only if HasExitListLock reports false, and the result is checked again afterwards.
        if (!HasExitListLock())
        {
            CreateExitListLock();
        }
        return HasExitListLock();
    }

    /// <summary>
    /// Allocates 128 bytes, room for 32 four-byte entries, and stores the encoded start pointer in
    /// both begin and end, so the list starts empty with capacity 32 in __exit_list_size. It
    /// returns 1 only when the lock exists. Otherwise nothing is allocated and it returns 0.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool flag = true;
        int result = 0;
        if (EnsureAtexitInitialized() == flag)
        {
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)_encode_pointer(block.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32U;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Does the same setup as _initatexit_m for the app-domain list. The result is 1 whether or not
    /// the lock exists, so it does not show whether the block was allocated.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        bool flag = true;
        if (EnsureAtexitInitialized() == flag)
        {
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)_encode_pointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    /// <summary>
    /// Zeroes the slot before StoreExitListValue runs, so that call finds an empty slot.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void SetExitListValue(b.ExitList* h, object value)
    {
        *(int*)h = 0;
        StoreExitListValue(h, value);
    }

    /// <summary>
    /// A zero slot gives null. A nonzero slot is turned back into a GCHandle with FromIntPtr and
    /// returned boxed as a ValueType; the handle is returned, not its target.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType GetExitListValue(b.ExitList* h)
    {
        uint value = (uint)*(int*)h;
        if (value != 0U)
        {
            IntPtr ptr = new IntPtr(value);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }
        return null;
    }

    /// <summary>
    /// typeof(b.ThisModule).Module is the module that contains this code, so tokens resolved
    /// through this handle refer to this module's metadata.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming function pointer carries a metadata token, not an address. Its low 32 bits are
    /// resolved against this module only, and the entry point from GetFunctionPointer is returned
    /// as a callable pointer.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        IntPtr ptr;
        RuntimeMethodHandle runtimeMethodHandle;
        ModuleHandle moduleHandle = GetThisModuleHandle();
        runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        ptr = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)ptr.ToPointer();
    }

    /// <summary>
    /// Forwards every argument unchanged to FormatMessageW. SendMessage and GetClassName below
    /// forward to the wide versions of their Win32 calls in the same way.
    /// </summary>
    internal static unsafe uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId,
        uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments)
    {
        return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }

    internal static unsafe int SendMessage(HWND__* hWnd, uint Msg, uint wParam, int lParam)
    {
        return SendMessageW(hWnd, Msg, wParam, lParam);
    }

    internal static unsafe int GetClassName(HWND__* hWnd, char* lpClassName, int nMaxCount)
    {
        return GetClassNameW(hWnd, lpClassName, nMaxCount);
    }

    /// <summary>
    /// Both counts are in wide characters and are doubled into bytes for memcpy_s. For example,
    /// copying 8 characters into a 10-character buffer passes 16 and 20. The shift wraps for counts
    /// of 2^31 or more.
    /// </summary>
    internal static unsafe int wmemcpy_s(char* _S1, uint _N1, char* _S2, uint _N)
    {
        return memcpy_s(_S1, _N1 << 1, _S2, _N << 1);
    }

    /// <summary>
    /// Multiplies in 64 bits so an overflow can be seen. For example, 70000 × 70000 = 4,900,000,000
    /// is above uint.MaxValue, so the negative failure code comes back and *piResult is left
    /// untouched. On success it returns 0.
    /// </summary>
    internal static unsafe int TryMultiplyUInt(uint* piResult, uint iLeft, uint iRight)
    {
        ulong product = (ulong)iLeft * (ulong)iRight;
        if (product > uint.MaxValue)
        {
            return -2147024809;
        }
        *piResult = (uint)product;
        return 0;
    }

    internal static unsafe void* AllocateMemory(uint nBytes)
    {
        return malloc(nBytes);
    }

    internal static unsafe void FreeMemory(void* p)
    {
        free(p);
    }

    /// <summary>
    /// Raises a structured exception with no arguments: the argument count is 0 and the array
    /// pointer is null.
    /// </summary>
    internal static unsafe void RaiseSehException(uint dwExceptionCode, uint dwExceptionFlags)
    {
        RaiseException(dwExceptionCode, dwExceptionFlags, 0U, null);
    }

    /// <summary>
    /// Writes hr into the first 4 bytes of the CAtlException and returns the same pointer, so calls
    /// can be chained.
    /// </summary>
    internal static unsafe NativeStrings.CAtlException* SetExceptionHResult(NativeStrings.CAtlException* h, int hr)
    {
        *(int*)h = hr;
        return h;
    }

    /// <summary>
    /// Passes CRT error numbers on to zk: 0 and 80 come back unchanged, 12 calls zk with two codes
    /// in turn, and 22 and 34 call zk once. Any other value calls zk with a general failure code
    /// and then returns 0. Each later line runs only if zk returns.
    /// </summary>
    internal static int ErrnoToHResult(int nError)
    {
        switch (nError)
        {
            case 0:
            case 80:
                return nError;

            case 12:
                zk(-2147024882);
                zk(-2147024809);
                return nError;

            case 22:
            case 34:
                zk(-2147024809);
                return nError;

            default:
                zk(-2147467259);
                return 0;
        }
    }

    /// <summary>
    /// Counts are in wide characters and are doubled into bytes. The memcpy_s result is sorted as
    /// in ErrnoToHResult, except that every error branch ends with a zk call carrying the general
    /// failure code.
    /// </summary>
    internal static unsafe void CopyCharsSafe(char* _S1, uint _N1, char* _S2, uint _N)
    {
        switch (memcpy_s(_S1, _N1 << 1, _S2, _N << 1))
        {
            case 0:
            case 80:
                break;

            case 12:
                zk(-2147024882);
                zk(-2147024809);
                zk(-2147467259);
                break;

            case 22:
            case 34:
                zk(-2147024809);
                zk(-2147467259);
                break;

            default:
                zk(-2147467259);
                break;
        }
    }

    /// <summary>
    /// Sizes here are already in bytes, unlike CopyCharsSafe. memmove_s allows the source and
    /// destination to overlap, which RemoveManifestEntry needs when it shifts entries down inside
    /// one buffer.
    /// </summary>
    internal static unsafe void MoveBytesSafe(void* _S1, uint _S1max, void* _S2, uint _N)
    {
        switch (memmove_s(_S1, _S1max, _S2, _N))
        {
            case 0:
            case 80:
                break;

            case 12:
                zk(-2147024882);
                zk(-2147024809);
                zk(-2147467259);
                break;

            case 22:
            case 34:
                zk(-2147024809);
                zk(-2147467259);
                break;

            default:
                zk(-2147467259);
                break;
        }
    }

    /// <summary>
    /// nMaxLength plays no part: any non-null pointer gives 1, even one to an empty string.
    /// </summary>
    internal static unsafe int IsNonNullString(char* psz, uint nMaxLength)
    {
        return (psz == null) ? 0 : 1;
    }

    /// <summary>
    /// The cast relies on the critical section sitting at offset 0 of the CComCriticalSection. The
    /// result is always 0.
    /// </summary>
    internal static unsafe int DeleteComCriticalSection(NativeStrings.CComCriticalSection* h)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)h);
        return 0;
    }

    /// <summary>
    /// String resources are stored in blocks of 16. id &gt;&gt; 4 picks the block and +1 makes the
    /// number 1-based, so id 35 looks in block 3. Both the block number and type 6 are passed as
    /// integer resource names, and GetStringResourceImage receives the found block together with
    /// the full id.
    /// </summary>
    internal static unsafe NativeStrings.ATLSTRINGRESOURCEIMAGE* LoadStringResourceImage(HINSTANCE__* hInstance, uint id)
    {
        HRSRC__* resource = FindResourceW(hInstance, (char*)(ushort)((id >> 4) + 1U), (char*)6);
        if (resource == null)
        {
            return null;
        }
        return GetStringResourceImage(hInstance, resource, id);
    }

    /// <summary>
    /// Uses the same block calculation with a language filter. FindResourceExW takes the type
    /// before the name, which is why the arguments come in a different order than in
    /// LoadStringResourceImage.
    /// </summary>
    internal static unsafe NativeStrings.ATLSTRINGRESOURCEIMAGE* LoadStringResourceImageLang(HINSTANCE__* hInstance, uint id, ushort wLanguage)
    {
        HRSRC__* resource = FindResourceExW(hInstance, (char*)6, (char*)(ushort)((id >> 4) + 1U), wLanguage);
        if (resource == null)
        {
            return null;
        }
        return GetStringResourceImage(hInstance, resource, id);
    }

    /// <summary>
    /// Makes an independent copy of src's BSTR with the same byte length, and a null source gives a
    /// null copy without error. A null copy from a non-null source means the allocation failed, and
    /// that is passed to zk with a code.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStrings.ComBstr* AssignBstr(NativeStrings.ComBstr* h, NativeStrings.ComBstr* src)
    {
        char* copy;
        uint bstr = (uint)*(int*)src;
        copy = (bstr == 0U) ? null : SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen((char*)bstr));

        *(int*)h = (int)copy;
        if (*(int*)src != 0 && copy == null)
        {
            zk(-2147024882);
        }
        return h;
    }

    /// <summary>
    /// Returns a new BSTR that the caller owns, or null for a null source. Unlike AssignBstr, a
    /// failed allocation is not reported.
    /// </summary>
    internal static unsafe char* CopyBstr(NativeStrings.ComBstr* h)
    {
        uint bstr = (uint)*(int*)h;
        return (bstr == 0U) ? null : SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen((char*)bstr));
    }

    /// <summary>
    /// Checks only the pointer, so a non-null BSTR of length 0 counts as not empty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBstrEmpty(NativeStrings.ComBstr* h)
    {
        return *(int*)h == 0;
    }

    /// <summary>
    /// Clears the 16-bit type tag at offset 0 before VariantCopy, so the destination counts as
    /// empty when VariantCopy clears it. On failure the tag is set to 10, the failure code is
    /// stored in the int at byte offset 8, and the code is then passed to zk.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStrings.CComVariant* AssignVariant(NativeStrings.CComVariant* h, NativeStrings.CComVariant* varSrc)
    {
        *(short*)h = 0;
        int result = VariantCopy((tagVARIANT*)h, (tagVARIANT*)varSrc);
        if (result < 0)
        {
            *(short*)h = 10;
            *((int*)h + 2) = result;
            zk(result);
        }
        return h;
    }

    /// <summary>
    /// Returns VariantCopy's HRESULT as is and leaves the destination untouched on failure.
    /// </summary>
    internal static unsafe int CopyVariant(NativeStrings.CComVariant* h, tagVARIANT* pSrc)
    {
        return VariantCopy((tagVARIANT*)h, pSrc);
    }

    /// <summary>
    /// Unlike AssignVariant, this does not clear the destination's type tag first. h must already
    /// hold a valid VARIANT, because VariantCopy clears the destination before copying.
    /// </summary>
    internal static unsafe void CopyVariantOrThrow(NativeStrings.CComVariant* h, tagVARIANT* pSrc)
    {
        int result = VariantCopy((tagVARIANT*)h, pSrc);
        if (result < 0)
        {
            *(short*)h = 10;
            *((int*)h + 2) = result;
            zk(result);
        }
    }

    /// <summary>
    /// Moves the handle from h to p. h is zeroed, so afterwards only p holds the value, and the
    /// slot p held before is overwritten.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStrings.CHandle* MoveHandleAssign(NativeStrings.CHandle* p, NativeStrings.CHandle* h)
    {
        int handle = *(int*)h;
        *(int*)h = 0;
        *(int*)p = handle;
        return p;
    }

    /// <summary>
    /// Stores the raw handle in the first 4 bytes of the CHandle without looking at the previous
    /// value.
    /// </summary>
    internal static unsafe void AttachHandle(NativeStrings.CHandle* p, void* h)
    {
        *(int*)p = (int)h;
    }

    /// <summary>
    /// Gives ownership back to the caller: the slot is zeroed and the former value is returned.
    /// </summary>
    internal static unsafe void* DetachHandle(NativeStrings.CHandle* h)
    {
        int handle = *(int*)h;
        *(int*)h = 0;
        return (void*)handle;
    }

    /// <summary>
    /// Returns h unchanged and sets up no state.
    /// </summary>
    internal static unsafe NativeStrings.CAtlReleaseManagedClassFactories* GetReleaseFactoriesGuard(NativeStrings.CAtlReleaseManagedClassFactories* h)
    {
        return h;
    }

    /// <summary>
    /// Passes the address of FreeExitListLock to _atexit_m.
    /// </summary>
    internal static unsafe void RegisterAtexitCleanup()
    {
        _atexit_m((delegate*<void>)(&FreeExitListLock));
    }

    /// <summary>
    /// Follows the same move pattern as MoveHandleAssign: the key slot is zeroed, so only h holds
    /// the registry handle afterwards.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStrings.CRegKey* MoveRegKeyAssign(NativeStrings.CRegKey* h, NativeStrings.CRegKey* key)
    {
        int handle = *(int*)key;
        *(int*)key = 0;
        *(int*)h = handle;
        return h;
    }

    /// <summary>
    /// Zeroes the slot and returns the former HKEY, so the caller now owns it.
    /// </summary>
    internal static unsafe HKEY__* DetachRegKey(NativeStrings.CRegKey* h)
    {
        int result = *(int*)h;
        *(int*)h = 0;
        return (HKEY__*)result;
    }

    internal static unsafe void AttachRegKey(NativeStrings.CRegKey* h, HKEY__* hKey)
    {
        *(int*)h = (int)hKey;
    }

    /// <summary>
    /// The characters follow a 16-byte header in the same block: the header is at h and the text
    /// starts at h + 16. Every StringBuffer here stores this character pointer, and code steps back
    /// 16 bytes to reach the header.
    /// </summary>
    internal static unsafe void* GetStringDataPointer(NativeStrings.CStringData* h)
    {
        return (void*)((byte*)h + 16);
    }

    /// <summary>
    /// The reference count is the int at byte offset 12 of the header. The increment is atomic, so
    /// holders on different threads can share one block.
    /// </summary>
    internal static unsafe void AddStringRef(NativeStrings.CStringData* h)
    {
        InterlockedIncrement((int*)h + 3);
    }

    /// <summary>
    /// A negative reference count marks the buffer as locked. GetBufferSetLength's test, 1 minus
    /// the count, stays positive for a locked buffer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsStringLocked(NativeStrings.CStringData* h)
    {
        return *((int*)h + 3) < 0;
    }

    /// <summary>
    /// Shared means more than one holder. GrowStringBuffer and EnsureUniqueString fork the data in
    /// that case before anything is written.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsStringShared(NativeStrings.CStringData* h)
    {
        return *((int*)h + 3) > 1;
    }

    /// <summary>
    /// Placement form: returns the given storage and ignores the size. The two-pointer delete below
    /// is its counterpart and does nothing.
    /// </summary>
    internal static unsafe void* PlacementNew(uint __unnamed000, void* _Where)
    {
        return _Where;
    }

    internal static unsafe void delete(void* h, void* p)
    {
    }

    internal static unsafe char* NextWideChar(char* psz)
    {
        return psz + 1;
    }

    /// <summary>
    /// Uses the CRT's iswspace, so which characters count as whitespace follows the CRT's current
    /// locale.
    /// </summary>
    internal static int IsWhitespaceChar([MarshalAs(UnmanagedType.U2)] char ch)
    {
        return iswspace(ch);
    }

    /// <summary>
    /// Moves only the pointer into B and reads A through a fixed byte offset from it. The loop goes
    /// on while A's unit is not below B's, so the first position where A is smaller leaves to -1.
    /// For example, with "ab" and "ac" the 'a's match, then 'b' &lt; 'c' returns -1.
    /// </summary>
    internal static unsafe int CompareWideStrings(char* pszA, char* pszB)
    {
        // Compares UTF-16 units read as unsigned shorts (ordinal), so units at 0x8000 and above
        // order above ASCII. Returns 1 or -1 at the first difference and 0 when both end together.
        // A shorter A counts as smaller, because its terminator reads as 0.
        ushort left = *(ushort*)pszA;
        ushort right = *(ushort*)pszB;
        char* current = pszB;
        if (left >= right)
        {
            // The offset is the distance in bytes from B to A, so current + offset reads A at the
            // same index as current reads B.
            int offset = (int)((byte*)pszA - (byte*)pszB);
            do
            {
                if (left > right)
                {
                    return 1;
                }

                if (left == 0)
                {
                    return 0;
                }

                current++;
                left = *(ushort*)((byte*)current + offset);
                right = *(ushort*)current;
            } while (left >= right);
        }
        return -1;
    }

    /// <summary>
    /// Returns a pointer into pszBlock at the first match, or null. The result points into
    /// pszBlock's storage and has no memory of its own.
    /// </summary>
    internal static unsafe char* FindSubstring(char* pszBlock, char* pszMatch)
    {
        return wcsstr(pszBlock, pszMatch);
    }

    /// <summary>
    /// The count leaves out the terminator, so a buffer for FormatIntoBuffer needs one more
    /// character. For example, "x=%d" with 42 gives 4 and needs a 5-character buffer.
    /// </summary>
    internal static unsafe int GetFormattedLength(char* pszFormat, sbyte* args)
    {
        return _vscwprintf(pszFormat, args);
    }

    /// <summary>
    /// nLength is the buffer size in wide characters, terminator included.
    /// </summary>
    internal static unsafe int FormatIntoBuffer(char* pszBuffer, uint nLength, char* pszFormat, sbyte* args)
    {
        return vswprintf_s(pszBuffer, nLength, pszFormat, args);
    }

    /// <summary>
    /// Counts 16-bit units up to the first zero, and an empty string gives 0 without entering the
    /// loop. pszSrc must not be null; callers such as AssignWideString check for null first.
    /// </summary>
    internal static unsafe int GetWideStringLength(char* pszSrc)
    {
        char* end = pszSrc;
        if (*(short*)pszSrc != 0)
        {
            do
            {
                end++;
            } while (*(short*)end != 0);
        }
        return (int)(end - pszSrc);
    }

    /// <summary>
    /// Returns nLength as given and never reads pszSrc.
    /// </summary>
    internal static unsafe int GetWideStringLengthOrCount(char* pszSrc, int nLength)
    {
        return nLength;
    }

    /// <summary>
    /// A source length of -1 means the string is measured, and the terminator is added. For
    /// example, "abc" copies 4 characters, 8 bytes. Both lengths are doubled into bytes, and the
    /// memcpy_s result is handled as in CopyCharsSafe.
    /// </summary>
    internal static unsafe void CopyWideString(char* pszDest, int nDestLength, char* pszSrc, int nSrcLength)
    {
        if (nSrcLength == -1)
        {
            nSrcLength = GetWideStringLength(pszSrc) + 1;
        }

        switch (memcpy_s(pszDest, (uint)(nDestLength << 1), pszSrc, (uint)(nSrcLength << 1)))
        {
            case 0:
            case 80:
                break;

            case 12:
                zk(-2147024882);
                zk(-2147024809);
                zk(-2147467259);
                break;

            case 22:
            case 34:
                zk(-2147024809);
                zk(-2147467259);
                break;

            default:
                zk(-2147467259);
                break;
        }
    }

    /// <summary>
    /// Writes nLength copies of ch and no terminator. A zero or negative nLength writes nothing.
    /// </summary>
    internal static unsafe void FillChars([MarshalAs(UnmanagedType.U2)] char ch, int nLength, char* psz)
    {
        for (int index = 0; index < nLength; index++)
        {
            psz[index] = ch;
        }
    }

    /// <summary>
    /// nDataLength counts wide characters, and SysAllocStringLen adds its own terminator after
    /// them.
    /// </summary>
    internal static unsafe char* AllocBstrFromChars(char* pchData, int nDataLength)
    {
        return SysAllocStringLen(pchData, (uint)nDataLength);
    }

    /// <summary>
    /// CData holds an HWND__* at byte offset 0 and a string handle at offset 4. This accessor and
    /// the next return the addresses of those fields.
    /// </summary>
    internal static unsafe HWND__** GetProxyDataHandles(CProxy.CData* h)
    {
        return (HWND__**)h;
    }

    internal static unsafe NativeStrings.CStringHandle* GetProxyDataString(CProxy.CData* h)
    {
        return (NativeStrings.CStringHandle*)((byte*)h + 4);
    }

    /// <summary>
    /// The list's count is the int at byte offset 4.
    /// </summary>
    internal static unsafe int GetProxyDataListCount(CProxy.CDataList* h)
    {
        return *(int*)((byte*)h + 4);
    }

    /// <summary>
    /// Runs the destructor, then frees the memory with delete only when bit 0 of p is set. h is
    /// returned either way, so after a delete the result must not be used. The other Destroy
    /// helpers below follow the same pattern.
    /// </summary>
    internal static unsafe void* DestroyProxyData(CProxy.CData* h, uint p)
    {
        DestructProxyData(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    internal static unsafe void* DestroyProxyBase(CProxy* h, uint p)
    {
        DestructProxy(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    internal static unsafe void SendData(char* szGUID, HWND__* hWnd, NativeStrings.CStringHandle* sData, CProxy.CDataList* pDataList)
    {
        DeliverData(szGUID, hWnd, sData, pDataList);
    }

    /// <summary>
    /// Copies the managed string into a new BSTR from Marshal.StringToBSTR, which the caller must
    /// release. A zero pointer is returned as null.
    /// </summary>
    internal static unsafe char* ToBstr(string m_String)
    {
        IntPtr intPtr = Marshal.StringToBSTR(m_String);
        return (intPtr != IntPtr.Zero) ? ((char*)intPtr.ToPointer()) : null;
    }

    /// <summary>
    /// Only negative HRESULTs, those with the high bit set, reach _com_issue_error. Success codes
    /// such as 1 pass through.
    /// </summary>
    internal static void ThrowIfFailed(int hr)
    {
        if (hr < 0)
        {
            _com_issue_error(hr);
        }
    }

    /// <summary>
    /// Shares the data block instead of copying it: the pointer is copied and the counter at byte
    /// offset 8 of the block is raised atomically. A null source makes the destination null without
    /// touching any counter.
    /// </summary>
    [SpecialName]
    internal static unsafe _bstr_t* AssignBstrT(_bstr_t* h, _bstr_t* s)
    {
        int data = *(int*)s;
        *(int*)h = data;
        if (data != 0)
        {
            InterlockedIncrement((int*)(data + 8));
        }
        return h;
    }

    /// <summary>
    /// Raises the same counter on the block h already points to, and skips a null pointer.
    /// </summary>
    internal static unsafe void AddRefBstrT(_bstr_t* h)
    {
        uint data = (uint)*(int*)h;
        if (data != 0U)
        {
            InterlockedIncrement((int*)(data + 8U));
        }
    }

    /// <summary>
    /// Returns the counter as read again after the atomic increment.
    /// </summary>
    internal static unsafe uint AddRefBstrData(_bstr_t.Data_t* h)
    {
        int* refCount = (int*)((byte*)h + 8);
        InterlockedIncrement(refCount);
        return (uint)*refCount;
    }

    /// <summary>
    /// VariantInit first makes the destination an empty VARIANT, so VariantCopy does not treat
    /// leftover bytes as a value to clear. A negative result goes to _com_issue_error.
    /// </summary>
    [SpecialName]
    internal static unsafe _variant_t* AssignVariantT(_variant_t* h, _variant_t* varSrc)
    {
        VariantInit((tagVARIANT*)h);
        int result = VariantCopy((tagVARIANT*)h, (tagVARIANT*)varSrc);
        if (result < 0)
        {
            _com_issue_error(result);
        }
        return h;
    }

    /// <summary>
    /// Reads the HRESULT at byte offset 4. Adding 2147220992 maps -2147220992 .. -2147155969 onto 0
    /// .. 65023, and the unsigned comparison rejects anything outside that range. For example,
    /// -2147220991 gives 1, and 0 gives 0.
    /// </summary>
    internal static unsafe ushort GetComErrorCode(_com_error* h)
    {
        int hr = *((int*)h + 1);
        return (uint)(hr + 2147220992) <= 65023U ? (ushort)(hr + 2147220992) : (ushort)0;
    }

    /// <summary>
    /// Uses the same mapping as GetComErrorCode on an HRESULT passed in directly.
    /// </summary>
    internal static ushort HResultToWin32Code(int hr)
    {
        return (uint)(hr + 2147220992) <= 65023U ? (ushort)(hr + 2147220992) : (ushort)0;
    }

    internal static unsafe char* NC_inc(char* pszString)
    {
        return pszString + 1;
    }

    /// <summary>
    /// Accepts only ASCII letters and digits. The digit test relies on unsigned wraparound: '/'
    /// (47) minus 48 becomes 65535 as a ushort and fails, while '7' gives 7 and passes.
    /// </summary>
    internal static int NC_isalnum([MarshalAs(UnmanagedType.U2)] char ch)
    {
        return (65 <= ch && ch <= 90 || 97 <= ch && ch <= 122 ||
                (ushort)(ch - 48) <= 9) ? 1 : 0;
    }

    /// <summary>
    /// string.Compare with ignoreCase true compares under the current culture, so results can
    /// differ between cultures. A null string sorts before any other string.
    /// </summary>
    internal static int CompareNoCase(string strLeft, string strRight)
    {
        return string.Compare(strLeft, strRight, true);
    }

    /// <summary>
    /// Compares at most length characters without regard to case, stopping earlier at a terminator.
    /// </summary>
    internal static unsafe int CompareNoCase(char* strLeft, char* strRight, int length)
    {
        return _wcsnicmp(strLeft, strRight, (uint)length);
    }

    /// <summary>
    /// Root object slots use the same one-int GCHandle layout as AllocGCHandle. The handle starts
    /// with a null target.
    /// </summary>
    internal static unsafe Plugin.RootObject* AllocRootObjectRef(Plugin.RootObject* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    internal static unsafe object GetRootObjectTarget(Plugin.RootObject* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return handle.Target;
    }

    internal static unsafe void FreeRootObjectRef(Plugin.RootObject* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    /// <summary>
    /// Stores the condition-code pointer in the first 4 bytes of NCIParameters.
    /// </summary>
    internal static unsafe void SetConditionCodePointer(NCIParameters* h, int* pConditionCode)
    {
        *(int*)h = (int)pConditionCode;
    }

    /// <summary>
    /// The object[] is reached through the GCHandle at byte offset 64 of NCIParameters. A new array
    /// of nLength null entries replaces the previous target, so earlier values are dropped.
    /// </summary>
    internal static unsafe void AllocParameterArray(NCIParameters* h, int nLength)
    {
        object[] values = new object[nLength];
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)h + 64));
        handle.Target = values;
    }

    internal static unsafe object[] GetParameterArray(NCIParameters* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)h + 64));
        return (object[])handle.Target;
    }

    /// <summary>
    /// Array.SetValue checks the index, so an nEntry outside 0 .. length-1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static unsafe void SetParameterValue(NCIParameters* h, int nEntry, object pValue)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)h + 64));
        ((Array)handle.Target).SetValue(pValue, nEntry);
    }

    /// <summary>
    /// Copy construction: allocates a new handle to the same target, so h and p each own a handle
    /// and each must be freed on its own.
    /// </summary>
    [SpecialName]
    internal static unsafe Plugin.RootObject* CopyRootObjectRef(Plugin.RootObject* h, Plugin.RootObject* p)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)p);
        IntPtr copy = (IntPtr)GCHandle.Alloc(source.Target);
        *(int*)h = (int)copy;
        return h;
    }

    /// <summary>
    /// Assignment reuses h's existing handle and only changes its target. h must already hold an
    /// allocated handle.
    /// </summary>
    internal static unsafe Plugin.RootObject* AssignRootObjectTarget(Plugin.RootObject* h, Plugin.RootObject* p)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)p);
        object target = source.Target;
        GCHandle destination = (GCHandle)new IntPtr(*(int*)h);
        destination.Target = target;
        return h;
    }

    internal static unsafe void* DestroyNciThread(NCIThread* h, uint p)
    {
        DestructNciThread(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    internal static unsafe void* DestroyNciParameters(NCIParameters* h, uint p)
    {
        DestructNciParameters(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    /// <summary>
    /// CoInitialize's result is not kept. UninitializeComApartment balances this call and must run
    /// on the same thread.
    /// </summary>
    internal static unsafe NCIComInit* InitializeComApartment(NCIComInit* h)
    {
        CoInitialize(null);
        return h;
    }

    internal static unsafe void UninitializeComApartment(NCIComInit* h)
    {
        CoUninitialize();
    }

    /// <summary>
    /// Forwards the command with both extra arguments set to 0.
    /// </summary>
    internal static unsafe int SafeDispatch(char* bsFSCommand)
    {
        return DispatchCommand(bsFSCommand, 0, 0);
    }

    [SpecialName]
    internal static unsafe NativeStrings.CStringHandle* AssignString(NativeStrings.CStringHandle* h, NativeStrings.CStringHandle* strSrc)
    {
        // Shares the source's buffer through CloneData rather than copying characters. The stored
        // pointer goes back past the 16-byte header.
        NativeStrings.CStringData* data = CloneData((NativeStrings.CStringData*)(*(int*)strSrc - 16));
        *(int*)h = (int)((byte*)data + 16);
        return h;
    }

    /// <summary>
    /// Passes both handles to AssignFromString as StringBuffer pointers.
    /// </summary>
    internal static unsafe NativeStrings.CStringHandle* AssignStringCopy(NativeStrings.CStringHandle* h, NativeStrings.CStringHandle* strSrc)
    {
        AssignFromString((NativeStrings.StringBuffer*)h, (NativeStrings.StringBuffer*)strSrc);
        return h;
    }

    /// <summary>
    /// A null pszSrc is passed on with length 0, so SetChars receives an empty range.
    /// </summary>
    internal static unsafe NativeStrings.CStringHandle* AssignWideString(NativeStrings.CStringHandle* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        SetChars((NativeStrings.StringBuffer*)h, pszSrc, nLength);
        return h;
    }

    /// <summary>
    /// A null pszSrc appends nothing, because AppendChars receives length 0.
    /// </summary>
    internal static unsafe NativeStrings.CStringHandle* AppendWideString(NativeStrings.CStringHandle* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        AppendChars((NativeStrings.StringBuffer*)h, pszSrc, nLength);
        return h;
    }

    /// <summary>
    /// The sbyte is widened with sign extension. For example, byte 0xE9 arrives as -23 and becomes
    /// U+FFE9, not U+00E9; only values 0 .. 127 keep their code point.
    /// </summary>
    internal static unsafe NativeStrings.CStringHandle* AppendChar(NativeStrings.CStringHandle* h, sbyte ch)
    {
        AppendWideChar((NativeStrings.StringBuffer*)h, (char)ch);
        return h;
    }

    internal static unsafe NativeStrings.CStringHandle* AppendCharWide(NativeStrings.CStringHandle* h, [MarshalAs(UnmanagedType.U2)] char ch)
    {
        AppendWideChar((NativeStrings.StringBuffer*)h, ch);
        return h;
    }

    internal static unsafe NativeStrings.CStringHandle* TrimWhitespace(NativeStrings.CStringHandle* h)
    {
        // The trailing end is trimmed first, then TrimLeadingWhitespace runs on the result.
        return TrimLeadingWhitespace(TrimTrailingWhitespace(h));
    }

    /// <summary>
    /// Ordinal, case-sensitive equality through CompareWideStrings. A null psz2 goes to zk before
    /// the comparison, which would read it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualsWideString(NativeStrings.CStringHandle* str1, char* psz2)
    {
        if (psz2 == null)
        {
            zk(-2147467259);
        }
        return 0 == CompareWideStrings(*(char**)str1, psz2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualToWideString(NativeStrings.CStringHandle* str1, char* psz2)
    {
        if (psz2 == null)
        {
            zk(-2147467259);
        }
        // Returns true when the strings are equal.
        return 0 == CompareWideStrings(*(char**)str1, psz2);
    }

    /// <summary>
    /// True when str1 sorts at or before psz2 in ordinal order. A null psz2 goes to zk first.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotGreaterThanWideString(NativeStrings.CStringHandle* str1, char* psz2)
    {
        if (psz2 == null)
        {
            zk(-2147467259);
        }
        return CompareWideStrings(*(char**)str1, psz2) <= 0;
    }

    /// <summary>
    /// The operands are swapped in the call, so str2 &lt;= psz1 is what gets computed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotLessThanString(char* psz1, NativeStrings.CStringHandle* str2)
    {
        if (psz1 == null)
        {
            zk(-2147467259);
        }
        // True when psz1 sorts at or after str2.
        return CompareWideStrings(*(char**)str2, psz1) <= 0;
    }

    internal static unsafe char* GetStringBuffer(NativeStrings.StringBuffer* h)
    {
        return *(char**)h;
    }

    /// <summary>
    /// Appends pszSrc to the contents the buffer already holds, through AppendChars. Existing
    /// contents are kept.
    /// </summary>
    internal static unsafe void SetWideString(NativeStrings.StringBuffer* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        AppendChars(h, pszSrc, nLength);
    }

    /// <summary>
    /// If the reference count at header offset 12 is above 1, the data is forked at its current
    /// length from header offset 4, which gives this holder its own copy. The pointer is read after
    /// the fork, so it refers to the new copy.
    /// </summary>
    internal static unsafe char* EnsureUniqueString(NativeStrings.StringBuffer* h)
    {
        NativeStrings.CStringData* data = (NativeStrings.CStringData*)(*(int*)h - 16);
        if (*((int*)data + 3) > 1)
        {
            ForkStringData(h, *((int*)data + 1));
        }
        return *(char**)h;
    }

    internal static unsafe char* GetStringPointer(NativeStrings.StringBuffer* h)
    {
        return *(char**)h;
    }

    internal static unsafe int IsEmptyHandleCache(HandleCache* h)
    {
        return (*(int*)h == 0) ? 1 : 0;
    }

    /// <summary>
    /// The MethodInfo, Object, Assembly and ObjectArray handle helpers below share the one-int
    /// GCHandle slot pattern: Alloc stores a handle to null, Set retargets it, and Free releases it
    /// and zeroes the slot.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe MethodInfoHandle* AllocMethodHandle(MethodInfoHandle* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeMethodHandle(MethodInfoHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe MethodInfoHandle* SetMethodInfo(MethodInfoHandle* h, MethodInfo t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Target = t;
        return h;
    }

    /// <summary>
    /// Casts the target back to MethodInfo. A null target gives null, and a target of any other
    /// type throws InvalidCastException.
    /// </summary>
    internal static unsafe MethodInfo GetMethodInfo(MethodInfoHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (MethodInfo)handle.Target;
    }

    /// <summary>
    /// Array header layout: buffer pointer at offset 0, count at 4, capacity at 8, all starting at
    /// zero.
    /// </summary>
    internal static unsafe NativeStrings.ManifestArray* InitManifestArray(NativeStrings.ManifestArray* h)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
        return h;
    }

    internal static unsafe int GetManifestCount(NativeStrings.ManifestArray* h)
    {
        return *((int*)h + 1);
    }

    /// <summary>
    /// Appends a copy of t, growing the buffer when count has reached capacity. It returns 1 on
    /// success, and 0 when the new capacity is out of range or _recalloc fails; in that case the
    /// array is left unchanged.
    /// </summary>
    internal static unsafe int AddManifestEntry(NativeStrings.ManifestArray* h, Plugin.ManifestDataParameters* t)
    {
        int count = *((int*)h + 1);
        int capacity = *((int*)h + 2);
        if (count == capacity)
        {
            uint data = (uint)*(int*)h;
            // t must not point into the current buffer, because _recalloc may move the block and
            // leave t pointing at freed memory. An address in [data, data + capacity × 24) goes to
            // zk.
            if (!((uint)t < data) && !((uint)t >= (uint)(capacity * 24 + (int)data)))
            {
                zk(-2147467259);
            }
            int newCapacity;
            if (capacity == 0)
            {
                newCapacity = 1;
            }
            else
            {
                // The capacity doubles from the count: 0 becomes 1, then 1, 2, 4, 8 and so on. For
                // example, with 4 entries full the capacity becomes 8.
                newCapacity = count << 1;
                // 89478485 is the largest capacity whose byte size, times 24, still fits below
                // 2^31.
                if (newCapacity < 0 || (uint)newCapacity > 89478485U)
                {
                    return 0;
                }
            }
            // _recalloc keeps the existing entries and zero-fills the new space. The header is
            // updated only after it succeeds.
            Plugin.ManifestDataParameters* newData = (Plugin.ManifestDataParameters*)_recalloc((void*)data, (uint)newCapacity, 24U);
            if (newData == null)
            {
                return 0;
            }
            *((int*)h + 2) = newCapacity;
            *(int*)h = (int)newData;
        }
        // Copy-constructs t into slot count, then raises the count, so a throw during the copy
        // leaves the count unchanged.
        CopyManifestEntry(h, *((int*)h + 1), t);
        *((int*)h + 1) = *((int*)h + 1) + 1;
        return 1;
    }

    /// <summary>
    /// Entries are 24 bytes, so index 2 sits at buffer + 48. An index outside 0 .. count-1 raises
    /// structured exception code 3221225612 with flags 1, and the null return is reached only if
    /// that call returns.
    /// </summary>
    internal static unsafe Plugin.ManifestDataParameters* GetManifestEntry(NativeStrings.ManifestArray* h, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *((int*)h + 1))
        {
            return (Plugin.ManifestDataParameters*)(nIndex * 24 + *(int*)h);
        }
        RaiseException(3221225612u, 1u, 0u, null);
        return null;
    }

    [DebuggerStepThrough]
    internal static unsafe ObjectHandle* AllocObjectHandle(ObjectHandle* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    /// <summary>
    /// Allocates a second handle to r's target, so h and r each own a handle.
    /// </summary>
    [SpecialName]
    internal static unsafe ObjectHandle* CopyObjectHandle(ObjectHandle* h, ObjectHandle* r)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)r);
        IntPtr copy = (IntPtr)GCHandle.Alloc(source.Target);
        *(int*)h = (int)copy;
        return h;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeObjectHandle(ObjectHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe ObjectHandle* SetObjectTarget(ObjectHandle* h, object t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Target = t;
        return h;
    }

    /// <summary>
    /// Retargets h's existing handle to r's target without allocating one.
    /// </summary>
    internal static unsafe ObjectHandle* AssignObjectHandle(ObjectHandle* h, ObjectHandle* r)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)r);
        object target = source.Target;
        GCHandle destination = (GCHandle)new IntPtr(*(int*)h);
        destination.Target = target;
        return h;
    }

    internal static unsafe object GetObjectTarget(ObjectHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return handle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe AssemblyHandle* AllocAssemblyHandle(AssemblyHandle* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeAssemblyHandle(AssemblyHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe AssemblyHandle* SetAssemblyTarget(AssemblyHandle* h, Assembly t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Target = t;
        return h;
    }

    internal static unsafe Assembly GetAssemblyTarget(AssemblyHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (Assembly)handle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe ObjectArrayHandle* AllocObjectArrayHandle(ObjectArrayHandle* h)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)h = (int)handle;
        return h;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeObjectArrayHandle(ObjectArrayHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe ObjectArrayHandle* SetObjectArrayTarget(ObjectArrayHandle* h, object[] t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Target = t;
        return h;
    }

    internal static unsafe object[] GetObjectArrayTarget(ObjectArrayHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (object[])handle.Target;
    }

    /// <summary>
    /// Does the same as GetObjectArrayTarget: it reads the slot's handle and casts its target to
    /// object[].
    /// </summary>
    internal static unsafe object[] GetObjectArrayTargetValue(ObjectArrayHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (object[])handle.Target;
    }

    /// <summary>
    /// Uses the same header layout as the manifest array, here with 4-byte entries that each hold a
    /// GCHandle.
    /// </summary>
    internal static unsafe NativeStrings.OutParamArray* InitOutParamArray(NativeStrings.OutParamArray* h)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
        return h;
    }

    internal static unsafe int GetOutParamCount(NativeStrings.OutParamArray* h)
    {
        return *((int*)h + 1);
    }

    /// <summary>
    /// Grows by the same rules as AddManifestEntry with 4-byte entries. 536870911 is the largest
    /// capacity whose byte size, times 4, stays below 2^31.
    /// </summary>
    internal static unsafe int AddOutParam(NativeStrings.OutParamArray* h, OutParamHandle* t)
    {
        int count = *((int*)h + 1);
        int capacity = *((int*)h + 2);
        if (count == capacity)
        {
            uint data = (uint)*(int*)h;
            if (!((uint)t < data) && !((uint)t >= (uint)(capacity * 4 + (int)data)))
            {
                zk(-2147467259);
            }
            int newCapacity;
            if (capacity == 0)
            {
                newCapacity = 1;
            }
            else
            {
                newCapacity = count << 1;
                if (newCapacity < 0 || (uint)newCapacity > 536870911U)
                {
                    return 0;
                }
            }
            OutParamHandle* newData = (OutParamHandle*)_recalloc((void*)data, (uint)newCapacity, 4U);
            if (newData == null)
            {
                return 0;
            }
            *((int*)h + 2) = newCapacity;
            *(int*)h = (int)newData;
        }
        CopyOutParamEntry(h, *((int*)h + 1), t);
        *((int*)h + 1) = *((int*)h + 1) + 1;
        return 1;
    }

    /// <summary>
    /// Slot nIndex sits at buffer + nIndex × 4. An index out of range raises the same structured
    /// exception as GetManifestEntry.
    /// </summary>
    internal static unsafe OutParamHandle* GetOutParamEntry(NativeStrings.OutParamArray* h, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *((int*)h + 1))
        {
            return (OutParamHandle*)(nIndex * 4 + *(int*)h);
        }
        RaiseException(3221225612u, 1u, 0u, null);
        return null;
    }

    /// <summary>
    /// Unlike the other Alloc helpers, this one makes the handle point at t from the start.
    /// </summary>
    internal static unsafe OutParamHandle* AllocOutParamHandle(OutParamHandle* h, OutParam t)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(t);
        *(int*)h = (int)handle;
        return h;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeOutParamHandle(OutParamHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
    }

    internal static unsafe OutParam GetOutParamTarget(OutParamHandle* h)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        return (OutParam)handle.Target;
    }

    internal static unsafe NativeStrings.CStringHandle* AssignCharsWithManager(NativeStrings.CStringHandle* h, char* pch, int nLength, NativeStrings.IAtlStringMgr* pStringMgr)
    {
        SetCharsWithManager((NativeStrings.StringBuffer*)h, pch, nLength, pStringMgr);
        return h;
    }

    /// <summary>
    /// A null psz goes to zk first. Otherwise the result is the ordinal -1, 0 or 1 of the handle's
    /// text compared with psz.
    /// </summary>
    internal static unsafe int CompareWideStrings(NativeStrings.CStringHandle* h, char* psz)
    {
        if (psz == null)
        {
            zk(-2147467259);
        }
        return CompareWideStrings(*(char**)h, psz);
    }

    /// <summary>
    /// Trims trailing whitespace by tracking where the last run of whitespace starts. For example,
    /// "ab  " sets the marker at index 2 and the length becomes 2. A string with no trailing
    /// whitespace leaves the marker null, and the length is not changed.
    /// </summary>
    internal static unsafe NativeStrings.CStringHandle* TrimTrailingWhitespace(NativeStrings.CStringHandle* h)
    {
        char* current = *(char**)h;
        char* trailing = null;
        ushort value = *(ushort*)current;
        if (value != 0)
        {
            do
            {
                if (iswspace(value) != 0)
                {
                    if (trailing == null)
                    {
                        trailing = current;
                    }
                }
                else
                {
                    // A non-space character clears the marker, so only the final run counts. In "a
                    // b " the space after a is forgotten once b is read.
                    trailing = null;
                }
                current++;
                value = *(ushort*)current;
            } while (value != 0);

            if (trailing != null)
            {
                // The new length is the marker's distance from the start, so an all-space string
                // ends up with length 0.
                SetStringLength((NativeStrings.StringBuffer*)h, (int)(trailing - *(char**)h));
            }
        }
        return h;
    }

    /// <summary>
    /// pv is taken as a resource id only when it is non-null and its high 16 bits are zero. The
    /// result reports only that pv was taken as an id, whether or not an instance holding the
    /// string was found.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool LoadStringFromResource(NativeStrings.CStringHandle* h, void* pv)
    {
        bool loaded = false;
        if (pv != null && ((int)pv & -65536) == 0)
        {
            uint id = (ushort)(int)pv;
            HINSTANCE__* instance = FindStringResourceInstance(id, 0);
            if (instance != null)
            {
                LoadStringFromInstance(h, instance, id);
            }
            loaded = true;
        }
        return loaded;
    }

    /// <summary>
    /// Shares the source block through CloneData, the same way AssignString does, with both sides
    /// typed as StringBuffer.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStrings.StringBuffer* AssignStringData(NativeStrings.StringBuffer* h, NativeStrings.StringBuffer* strSrc)
    {
        NativeStrings.CStringData* data = (NativeStrings.CStringData*)(*(int*)strSrc - 16);
        *(int*)h = (int)((byte*)CloneData(data) + 16);
        return h;
    }

    internal static unsafe NativeStrings.StringBuffer* AssignWideStringCopy(NativeStrings.StringBuffer* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        SetChars(h, pszSrc, nLength);
        return h;
    }

    internal static unsafe NativeStrings.StringBuffer* AppendWideStringCopy(NativeStrings.StringBuffer* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        AppendChars(h, pszSrc, nLength);
        return h;
    }

    internal static unsafe NativeStrings.StringBuffer* AppendStringChar(NativeStrings.StringBuffer* h, sbyte ch)
    {
        AppendWideChar(h, (char)ch);
        return h;
    }

    internal static unsafe NativeStrings.StringBuffer* AppendStringCharWide(NativeStrings.StringBuffer* h, [MarshalAs(UnmanagedType.U2)] char ch)
    {
        AppendWideChar(h, ch);
        return h;
    }

    /// <summary>
    /// Calls GrowStringBuffer when the buffer is shared or too small; the two tests are or-ed into
    /// one sign check. For example, count 1 with capacity 10 and a request of 20 gives 0 | -10 &lt;
    /// 0 and grows, while count 2 gives -1 and forks. A locked buffer with count -1 gives 2, so it
    /// grows only if it is too small.
    /// </summary>
    internal static unsafe char* GetBufferSetLength(NativeStrings.StringBuffer* h, int nMinBufferLength)
    {
        NativeStrings.CStringData* data = (NativeStrings.CStringData*)(*(int*)h - 16);
        if ((1 - *((int*)data + 3) | *((int*)data + 2) - nMinBufferLength) < 0)
        {
            GrowStringBuffer(h, nMinBufferLength);
        }
        return *(char**)h;
    }

    internal static unsafe int GetWideStringLengthNullable(char* psz)
    {
        if (psz == null)
        {
            return 0;
        }
        return GetWideStringLength(psz);
    }

    internal static void ThrowOutOfMemory()
    {
        zk(-2147024882);
    }

    /// <summary>
    /// Takes over pData: the buffer now points at its characters, 16 bytes past the header, and the
    /// reference count is not changed.
    /// </summary>
    internal static unsafe void AttachStringData(NativeStrings.StringBuffer* h, NativeStrings.CStringData* pData)
    {
        *(int*)h = (int)((byte*)pData + 16);
    }

    internal static unsafe NativeStrings.CStringData* GetStringDataHeader(NativeStrings.StringBuffer* h)
    {
        return (NativeStrings.CStringData*)(*(int*)h - 16);
    }

    internal static unsafe int IsEmptyList(ListBase* h)
    {
        return (*(int*)h == 0) ? 1 : 0;
    }

    /// <summary>
    /// Copy-constructs t into slot nIndex, at a 24-byte stride, of storage that is already
    /// allocated. constructed is set only after the copy finishes, so the finally runs the
    /// placement delete only if CopyManifestParameters threw. A null slot counts as done without
    /// any copy.
    /// </summary>
    internal static unsafe void CopyManifestEntry(NativeStrings.ManifestArray* h, int nIndex, Plugin.ManifestDataParameters* t)
    {
        NativeStrings.ManifestArray.Wrapper* slot = (NativeStrings.ManifestArray.Wrapper*)(nIndex * 24 + *(int*)h);
        bool constructed = false;
        try
        {
            if (slot == null)
            {
                constructed = true;
                return;
            }
            CopyManifestParameters((Plugin.ManifestDataParameters*)slot, t);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                PlacementDeleteManifestParams(slot, (Plugin.ManifestDataParameters*)(*(int*)h + nIndex * 24));
            }
        }
    }

    /// <summary>
    /// Has the same structure with 4-byte slots. The slot receives a new GCHandle to t's target, so
    /// the array and t each own a handle.
    /// </summary>
    internal static unsafe void CopyOutParamEntry(NativeStrings.OutParamArray* h, int nIndex, OutParamHandle* t)
    {
        NativeStrings.OutParamArray.Wrapper* slot = (NativeStrings.OutParamArray.Wrapper*)(nIndex * 4 + *(int*)h);
        bool constructed = false;
        try
        {
            if (slot == null)
            {
                constructed = true;
                return;
            }
            GCHandle source = (GCHandle)new IntPtr(*(int*)t);
            IntPtr copy = (IntPtr)GCHandle.Alloc(source.Target);
            *(int*)slot = (int)copy;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                PlacementDeleteOutParam(slot, (OutParamHandle*)(*(int*)h + nIndex * 4));
            }
        }
    }

    /// <summary>
    /// The pointer starts at 0. AllocateBuffer or AllocateBytesBuffer later set it to the inline
    /// area at h + 4 or to heap memory.
    /// </summary>
    internal static unsafe NativeStrings.InlineCharBuffer* InitInlineBuffer(NativeStrings.InlineCharBuffer* h)
    {
        *(int*)h = 0;
        return h;
    }

    /// <summary>
    /// Calls FreeBuffer unless the pointer is the inline area. A buffer never allocated still holds
    /// 0, and free on null does nothing.
    /// </summary>
    internal static unsafe void FreeBufferIfHeap(NativeStrings.InlineCharBuffer* h)
    {
        if (*(int*)h != (int)((byte*)h + 4))
        {
            FreeBuffer(h);
        }
    }

    internal static unsafe char* GetInlineBufferPointer(NativeStrings.InlineCharBuffer* h)
    {
        return *(char**)h;
    }

    /// <summary>
    /// Converts a count of wide characters into bytes with an overflow check. For example, 5
    /// characters are 10 bytes and use the inline area, while 6 characters are 12 bytes and go to
    /// the heap. On overflow zk is called, and if it returns, byteCount stays 0 and the inline area
    /// is used.
    /// </summary>
    internal static unsafe char* AllocateBuffer(NativeStrings.InlineCharBuffer* h, uint nElements)
    {
        uint byteCount = 0U;
        ulong product = nElements * 2UL;
        if (product <= uint.MaxValue)
        {
            byteCount = (uint)product;
        }
        else
        {
            zk(-2147024809);
        }
        // The inline area at h + 4 holds at most 10 bytes. Anything larger comes from malloc and
        // must be released with FreeBufferIfHeap.
        if (byteCount > 10)
        {
            AllocateHeapBuffer(h, byteCount);
        }
        else
        {
            *(int*)h = (int)((byte*)h + 4);
        }
        return *(char**)h;
    }

    /// <summary>
    /// Keeps the mutex handle so that ReleaseMutexWaitDh can release it, then waits with no timeout
    /// (uint.MaxValue); the wait result is not checked. A mutex belongs to the thread that took it,
    /// so the Release call must run on the same thread. The six pairs below work the same way for
    /// their own CWait types.
    /// </summary>
    internal static unsafe dh.CWait* AcquireMutexWaitDh(dh.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDh(dh.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dk.CWait* AcquireMutexWaitDk(dk.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDk(dk.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dl.CWait* AcquireMutexWaitDl(dl.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDl(dl.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dm.CWait* AcquireMutexWaitDm(dm.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDm(dm.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dq.CWait* AcquireMutexWaitDq(dq.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDq(dq.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dr.CWait* AcquireMutexWaitDr(dr.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDr(dr.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    internal static unsafe dt.CWait* AcquireMutexWaitDt(dt.CWait* h, void* hMutex)
    {
        *(int*)h = (int)hMutex;
        WaitForSingleObject(hMutex, uint.MaxValue);
        return h;
    }

    internal static unsafe void ReleaseMutexWaitDt(dt.CWait* h)
    {
        ReleaseMutex(*(void**)h);
    }

    /// <summary>
    /// Returns 0 when no instance holds the id. Otherwise it returns the result of
    /// LoadStringFromInstance.
    /// </summary>
    internal static unsafe int LoadStringById(NativeStrings.CStringHandle* h, uint nID)
    {
        HINSTANCE__* instance = FindStringResourceInstance(nID, 0);
        if (instance == null)
        {
            return 0;
        }
        return LoadStringFromInstance(h, instance, nID);
    }

    internal static unsafe void AssignWideStringValue(NativeStrings.StringBuffer* h, char* pszSrc)
    {
        int nLength = (pszSrc != null) ? GetWideStringLength(pszSrc) : 0;
        SetChars(h, pszSrc, nLength);
    }

    /// <summary>
    /// Counts in wide characters are doubled into bytes. The memcpy_s result is dropped, unlike in
    /// CopyCharsSafe.
    /// </summary>
    internal static unsafe void CopyChars(char* pchDest, uint nDestLen, char* pchSrc, int nChars)
    {
        memcpy_s(pchDest, nDestLen << 1, pchSrc, (uint)(nChars << 1));
    }

    /// <summary>
    /// Uses the same shared-or-too-small test as GetBufferSetLength, with nLength as the required
    /// size.
    /// </summary>
    internal static unsafe char* GetBufferExactLength(NativeStrings.StringBuffer* h, int nLength)
    {
        NativeStrings.CStringData* data = (NativeStrings.CStringData*)(*(int*)h - 16);
        if ((1 - *((int*)data + 3) | *((int*)data + 2) - nLength) < 0)
        {
            GrowStringBuffer(h, nLength);
        }
        return *(char**)h;
    }

    /// <summary>
    /// Works like AllocateBuffer, but nBytes is already a byte count, so no overflow check is
    /// needed. Sizes of 10 bytes or less use the inline area.
    /// </summary>
    internal static unsafe char* AllocateBytesBuffer(NativeStrings.InlineCharBuffer* h, uint nBytes)
    {
        if (nBytes > 10)
        {
            AllocateHeapBuffer(h, nBytes);
        }
        else
        {
            *(int*)h = (int)((byte*)h + 4);
        }
        return *(char**)h;
    }

    /// <summary>
    /// Frees whatever the pointer holds. Call it through FreeBufferIfHeap, because the inline area
    /// is not heap memory.
    /// </summary>
    internal static unsafe void FreeBuffer(NativeStrings.InlineCharBuffer* h)
    {
        free((void*)*(int*)h);
    }

    internal static unsafe NativeStrings.ManifestArray.Wrapper* CopyManifestWrapper(NativeStrings.ManifestArray.Wrapper* h, Plugin.ManifestDataParameters* _t)
    {
        CopyManifestParameters((Plugin.ManifestDataParameters*)h, _t);
        // h is treated as raw storage and built from _t by CopyManifestParameters.
        return h;
    }

    internal static unsafe NativeStrings.OutParamArray.Wrapper* CopyOutParamWrapper(NativeStrings.OutParamArray.Wrapper* h, OutParamHandle* _t)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)_t);
        IntPtr copy = (IntPtr)GCHandle.Alloc(source.Target);
        *(int*)h = (int)copy;
        return h;
    }

    /// <summary>
    /// Overlapping ranges are allowed, since memmove_s is used. Counts are doubled into bytes, and
    /// the result is dropped.
    /// </summary>
    internal static unsafe void MoveChars(char* pchDest, uint nDestLen, char* pchSrc, int nChars)
    {
        memmove_s(pchDest, nDestLen << 1, pchSrc, (uint)(nChars << 1));
    }

    /// <summary>
    /// Makes the buffer unshared and able to hold nLength characters. A shared buffer is forked; an
    /// owned one is reallocated only when its capacity at header offset 8 is too small.
    /// </summary>
    internal static unsafe void GrowStringBuffer(NativeStrings.StringBuffer* h, int nLength)
    {
        NativeStrings.CStringData* data = (NativeStrings.CStringData*)(*(int*)h - 16);
        int dataLength = *((int*)data + 1);
        // The request is raised to at least the current length at header offset 4, so a grow or
        // fork never cuts off existing text.
        if (dataLength > nLength)
        {
            nLength = dataLength;
        }
        // A shared buffer is never resized in place. ForkStringData is used instead, so other holders keep
        // their data.
        if (*((int*)data + 3) > 1)
        {
            ForkStringData(h, nLength);
        }
        else
        {
            int allocLength = *((int*)data + 2);
            if (allocLength < nLength)
            {
                // Capacity grows geometrically but is never below the request: up to 1024 it
                // doubles, and above that it rises by 1024. For example, 600 needing 700 becomes
                // 1200, 2000 needing 2100 becomes 3024, and 10 needing 50 becomes 50.
                int newLength = allocLength;
                if (newLength > 1024)
                {
                    newLength = newLength + 1024;
                }
                else
                {
                    newLength <<= 1;
                }
                if (newLength < nLength)
                {
                    newLength = nLength;
                }
                ReallocStringData(h, newLength);
            }
        }
    }

    internal static unsafe HINSTANCE__* FindStringResource(uint nID)
    {
        return FindStringResourceInstance(nID, 0);
    }

    /// <summary>
    /// Allocates a fresh handle to r's target and stores it in h's slot, replacing the value h
    /// held.
    /// </summary>
    [SpecialName]
    internal static unsafe OutParamHandle* AssignOutParamHandle(OutParamHandle* h, OutParamHandle* r)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)r);
        IntPtr copy = (IntPtr)GCHandle.Alloc(source.Target);
        *(int*)h = (int)copy;
        return h;
    }

    /// <summary>
    /// A malloc failure goes to zk. The pointer is stored afterwards, so if zk returns, the slot
    /// holds null.
    /// </summary>
    internal static unsafe void AllocateHeapBuffer(NativeStrings.InlineCharBuffer* h, uint nBytes)
    {
        char* buffer = (char*)malloc(nBytes);
        if (buffer == null)
        {
            zk(-2147024882);
        }
        *(int*)h = (int)buffer;
    }

    /// <summary>
    /// Zeroes the three ints of the list header. FreeList later empties it through
    /// RemoveAllListEntries.
    /// </summary>
    internal static unsafe ListBase* InitList(ListBase* h)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
        return h;
    }

    internal static unsafe void FreeList(ListBase* h)
    {
        RemoveAllListEntries(h);
    }

    internal static unsafe HandleCache* InitHandleCache(HandleCache* h)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
        return h;
    }

    internal static unsafe void FreeHandleCache(HandleCache* h)
    {
        RemoveAllHandleCacheEntries(h);
    }

    internal static unsafe void ReleaseManifestArray(NativeStrings.ManifestArray* h)
    {
        FreeManifestArray(h);
    }

    /// <summary>
    /// Map header: bucket table pointer at 0, allocated later; bucket count 17 at 4; entry count at
    /// 8; ints at 12 and 16 set to zero (in PointerMap, 12 heads the list of freed entries);
    /// nBlockSize at 20. The other Init*Map methods below set up the same layout.
    /// </summary>
    internal static unsafe BlockMap* InitBlockMap(BlockMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    /// <summary>
    /// Finds or creates the entry for key, then copies newValue into it through AssignFromString.
    /// </summary>
    internal static unsafe void SetBlockMapValue(BlockMap* h, NativeStrings.CStringHandle* key, NativeStrings.CStringHandle* newValue)
    {
        AssignFromString((NativeStrings.StringBuffer*)GetOrAddBlockMapValue(h, key), (NativeStrings.StringBuffer*)newValue);
    }

    internal static unsafe void FreeBlockMap(BlockMap* h)
    {
        RemoveAllBlockMapEntries(h);
    }

    internal static unsafe IntBlockMap* InitIntBlockMap(IntBlockMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    internal static unsafe void SetIntBlockMapValue(IntBlockMap* h, int key, NativeStrings.CStringHandle* newValue)
    {
        AssignFromString((NativeStrings.StringBuffer*)GetOrAddIntBlockMapValue(h, key), (NativeStrings.StringBuffer*)newValue);
    }

    /// <summary>
    /// Returns null for an empty map and a pointer with all bits set (-1, since ~0 is -1)
    /// otherwise, judged by the count at offset 8. The other Get*MapSentinel methods below use the
    /// same test.
    /// </summary>
    internal static unsafe void* GetIntBlockMapSentinel(IntBlockMap* h)
    {
        int position = 0;
        if (*((int*)h + 2) != 0)
        {
            position = ~position;
        }
        return (void*)position;
    }

    internal static unsafe void FreeIntBlockMap(IntBlockMap* h)
    {
        RemoveAllIntBlockMapEntries(h);
    }

    internal static unsafe CommandMap* InitCommandMap(CommandMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    internal static unsafe void SetCommandMapValue(CommandMap* h, NativeStrings.CStringHandle* key, Plugin.ManifestDataCommands* newValue)
    {
        // The entry for the key is located or created by GetOrAddCommandMapValue, and the value is copied field by
        // field.
        CopyManifestCommands(GetOrAddCommandMapValue(h, key), newValue);
    }

    internal static unsafe void* GetCommandMapSentinel(CommandMap* h)
    {
        int position = 0;
        if (*((int*)h + 2) != 0)
        {
            position = ~position;
        }
        return (void*)position;
    }

    internal static unsafe void FreeCommandMap(CommandMap* h)
    {
        RemoveAllCommandMapEntries(h);
    }

    internal static unsafe RootObjectMap* InitRootObjectMap(RootObjectMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    /// <summary>
    /// The entry count sits at byte offset 8 of the map header.
    /// </summary>
    internal static unsafe int GetRootObjectMapCount(RootObjectMap* h)
    {
        return *((int*)h + 2);
    }

    /// <summary>
    /// Retargets the entry's existing handle to newValue's target, so no handle is allocated and
    /// newValue keeps its own.
    /// </summary>
    internal static unsafe void SetRootObjectMapValue(RootObjectMap* h, NativeStrings.CStringHandle* key, Plugin.RootObject* newValue)
    {
        Plugin.RootObject* target = GetOrAddRootObjectMapValue(h, key);
        GCHandle source = (GCHandle)new IntPtr(*(int*)newValue);
        object value = source.Target;
        GCHandle destination = (GCHandle)new IntPtr(*(int*)target);
        destination.Target = value;
    }

    /// <summary>
    /// Returns 1 if an entry for key was found and unlinked, and 0 for an empty table or a missing
    /// key. A null key string goes to zk.
    /// </summary>
    internal static unsafe int RemoveRootObjectMapKey(RootObjectMap* h, NativeStrings.CStringHandle* key)
    {
        uint table = (uint)*(int*)h;
        if (table == 0U)
        {
            return 0;
        }
        int keyString = *(int*)key;
        char* current = (char*)keyString;
        uint hash = 0U;
        ushort value = *(ushort*)current;
        if (value != 0)
        {
            do
            {
                // Hash = hash × 33 + unit with uint wraparound. For example, "ab" gives 97, then
                // 97 × 33 + 98 = 3299, which is bucket 3299 % 17 = 1.
                hash = hash * 33U + value;
                current++;
                value = *(ushort*)current;
            } while (value != 0);
        }
        // Each bucket is a 4-byte pointer, so bucket n is at table + n × 4. link always points at
        // the slot holding the current entry, first the bucket itself and then the previous
        // entry's next field at offset 0.
        RootObjectMap.CAssoc** link = (RootObjectMap.CAssoc**)(hash % (uint)*((int*)h + 1) * 4U + table);
        RootObjectMap.CAssoc* assoc = (RootObjectMap.CAssoc*)*(int*)link;
        if (assoc != null)
        {
            char* keyChars = (char*)keyString;
            if (keyChars != null)
            {
                // The entry's key string pointer is at byte offset 8. Equal keys compare
                // ordinally.
                while (CompareWideStrings((char*)*((int*)assoc + 2), keyChars) != 0)
                {
                    link = (RootObjectMap.CAssoc**)assoc;
                    assoc = (RootObjectMap.CAssoc*)*(int*)assoc;
                    if (assoc == null)
                    {
                        return 0;
                    }
                }
            }
            else
            {
                zk(-2147467259);
            }
            *(int*)link = *(int*)assoc;
            // The predecessor's link is set to the removed entry's next pointer before
            // FreeRootObjectAssoc releases the entry.
            FreeRootObjectAssoc(h, assoc);
            return 1;
        }
        return 0;
    }

    internal static unsafe void* GetRootObjectMapSentinel(RootObjectMap* h)
    {
        int position = 0;
        if (*((int*)h + 2) != 0)
        {
            position = ~position;
        }
        return (void*)position;
    }

    internal static unsafe void FreeRootObjectMap(RootObjectMap* h)
    {
        RemoveAllRootObjectMapEntries(h);
    }

    internal static unsafe StringMap* InitStringMap(StringMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    /// <summary>
    /// Stores the address of newValue, not a copy of the string, so the handle that newValue points
    /// to must outlive the map entry.
    /// </summary>
    internal static unsafe void SetStringMapValue(StringMap* h, NativeStrings.CStringHandle* key, NativeStrings.CStringHandle* newValue)
    {
        *(int*)GetOrAddStringMapValue(h, key) = (int)newValue;
    }

    internal static unsafe void* GetStringMapSentinel(StringMap* h)
    {
        int position = 0;
        if (*((int*)h + 2) != 0)
        {
            position = ~position;
        }
        return (void*)position;
    }

    internal static unsafe void FreeStringMap(StringMap* h)
    {
        RemoveAllStringMapEntries(h);
    }

    internal static unsafe PointerMap* InitPointerMap(PointerMap* h, int nBlockSize)
    {
        *(int*)h = 0;
        *((int*)h + 1) = 17;
        *((int*)h + 2) = 0;
        *((int*)h + 3) = 0;
        *((int*)h + 4) = 0;
        *((int*)h + 5) = nBlockSize;
        return h;
    }

    internal static unsafe int GetPointerMapCount(PointerMap* h)
    {
        return *((int*)h + 2);
    }

    /// <summary>
    /// Stores the pointer value as given; the map does not own what it points to.
    /// </summary>
    internal static unsafe void SetPointerMapValue(PointerMap* h, uint key, void* newValue)
    {
        *(int*)GetOrAddPointerMapValue(h, key) = (int)newValue;
    }

    /// <summary>
    /// The bucket is (key &gt;&gt; 4) % bucket count. For example, key 0x1230 gives 291, and 291 %
    /// 17 = 2, so the search starts at table + 8. The removed entry is pushed onto the free list at
    /// offset 12 and the count at 8 drops by one.
    /// </summary>
    internal static unsafe int RemovePointerMapKey(PointerMap* h, uint key)
    {
        uint table = (uint)*(int*)h;
        if (table == 0U)
        {
            return 0;
        }
        PointerMap.CAssoc** link = (PointerMap.CAssoc**)((key >> 4) % (uint)*((int*)h + 1) * 4U + table);
        PointerMap.CAssoc* assoc = (PointerMap.CAssoc*)*(int*)link;
        if (assoc != null)
        {
            while (*((int*)assoc + 2) != (int)key)
            {
                link = (PointerMap.CAssoc**)assoc;
                assoc = (PointerMap.CAssoc*)*(int*)assoc;
                if (assoc == null)
                {
                    return 0;
                }
            }
            *(int*)link = *(int*)assoc;
            *(int*)assoc = *((int*)h + 3);
            *((int*)h + 3) = (int)assoc;
            *((int*)h + 2) = *((int*)h + 2) + -1;
            // When the last entry goes, RemoveAllPointerMapEntries runs to reset the map.
            // FreePointerAssoc does the same.
            if (*((int*)h + 2) == 0)
            {
                RemoveAllPointerMapEntries(h);
            }
            return 1;
        }
        return 0;
    }

    internal static unsafe void FreePointerMap(PointerMap* h)
    {
        RemoveAllPointerMapEntries(h);
    }

    internal static unsafe void ReleaseOutParamArray(NativeStrings.OutParamArray* h)
    {
        FreeOutParamArray(h);
    }

    /// <summary>
    /// Multiplies in 64 bits. For example, 70000 × 70000 goes to zk, and the result is 0 if zk
    /// returns.
    /// </summary>
    internal static uint MultiplyUIntChecked(uint tLeft, uint tRight)
    {
        ulong product = (ulong)tLeft * (ulong)tRight;
        uint result = 0U;
        if (product <= uint.MaxValue)
        {
            result = (uint)product;
        }
        else
        {
            zk(-2147024809);
        }
        return result;
    }

    /// <summary>
    /// For example, 2147483640 + 10 fails, because int.MaxValue - 2147483640 = 7 is below 10, and
    /// goes to zk. The result is 0 if zk returns.
    /// </summary>
    internal static int AddIntChecked(int tLeft, int tRight)
    {
        int result = 0;
        if (int.MaxValue - tLeft >= tRight)
        {
            result = tLeft + tRight;
        }
        else
        {
            zk(-2147024809);
        }
        return result;
    }

    /// <summary>
    /// Placement forms for the two array types: they return the storage they are given. The
    /// matching placement deletes do nothing, so CopyManifestEntry's cleanup undoes nothing.
    /// </summary>
    internal static unsafe void* PlacementNewManifestParams(uint __unnamed000, Plugin.ManifestDataParameters* p)
    {
        return p;
    }

    internal static unsafe void PlacementDeleteManifestParams(void* h, Plugin.ManifestDataParameters* p)
    {
    }

    internal static unsafe void* PlacementNewOutParam(uint __unnamed000, OutParamHandle* p)
    {
        return p;
    }

    internal static unsafe void PlacementDeleteOutParam(void* h, OutParamHandle* p)
    {
    }

    /// <summary>
    /// Copies a 48-byte command record field by field: strings at offsets 0, 4, 8, 16, 20 and 24,
    /// single bytes at 12, 28 and 29, a method handle at 32, and a nested manifest array at 36.
    /// </summary>
    internal static unsafe Plugin.ManifestDataCommands* CopyManifestCommands(Plugin.ManifestDataCommands* h, Plugin.ManifestDataCommands* p)
    {
        AssignFromString((NativeStrings.StringBuffer*)h, (NativeStrings.StringBuffer*)p);
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 4), (NativeStrings.StringBuffer*)((byte*)p + 4));
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 8), (NativeStrings.StringBuffer*)((byte*)p + 8));
        *((byte*)h + 12) = *((byte*)p + 12);
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 16), (NativeStrings.StringBuffer*)((byte*)p + 16));
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 20), (NativeStrings.StringBuffer*)((byte*)p + 20));
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 24), (NativeStrings.StringBuffer*)((byte*)p + 24));
        *((byte*)h + 28) = *((byte*)p + 28);
        *((byte*)h + 29) = *((byte*)p + 29);
        // The handle at 32 is retargeted, not reallocated, so h must already hold an allocated
        // handle there.
        GCHandle source = (GCHandle)new IntPtr(*(int*)((byte*)p + 32));
        MethodInfo method = (MethodInfo)source.Target;
        GCHandle destination = (GCHandle)new IntPtr(*(int*)((byte*)h + 32));
        destination.Target = method;
        // The nested 12-byte array at 36 is deep-copied, which brings the record to 48 bytes, the
        // stride DestructCommands uses.
        CopyManifestArray((NativeStrings.ManifestArray*)((byte*)h + 36), (NativeStrings.ManifestArray*)((byte*)p + 36));
        return h;
    }

    /// <summary>
    /// Copies the two strings at offsets 0 and 4 through AssignFromString.
    /// </summary>
    internal static unsafe Plugin.ManifestData* CopyManifestData(Plugin.ManifestData* h, Plugin.ManifestData* p)
    {
        AssignFromString((NativeStrings.StringBuffer*)h, (NativeStrings.StringBuffer*)p);
        AssignFromString((NativeStrings.StringBuffer*)((byte*)h + 4), (NativeStrings.StringBuffer*)((byte*)p + 4));
        return h;
    }

    /// <summary>
    /// Retargets h's existing handle to r's MethodInfo without allocating one.
    /// </summary>
    internal static unsafe MethodInfoHandle* AssignMethodInfo(MethodInfoHandle* h, MethodInfoHandle* r)
    {
        GCHandle source = (GCHandle)new IntPtr(*(int*)r);
        MethodInfo method = (MethodInfo)source.Target;
        GCHandle destination = (GCHandle)new IntPtr(*(int*)h);
        destination.Target = method;
        return h;
    }

    /// <summary>
    /// Makes h hold copies of src's entries. When the counts differ, h is freed and refilled from a
    /// fresh zeroed buffer sized to src's count; when they match, h's entries are removed from the
    /// end and the buffer is reused.
    /// </summary>
    internal static unsafe NativeStrings.ManifestArray* CopyManifestArray(NativeStrings.ManifestArray* h, NativeStrings.ManifestArray* src)
    {
        int count = *((int*)h + 1);
        if (count != *((int*)src + 1))
        {
            FreeManifestArray(h);
            // The capacity is recorded only if calloc succeeded. FreeManifestArray has already set
            // the count to 0, so AddManifestEntry starts from an empty array either way.
            void* data = calloc((uint)*((int*)src + 1), 24U);
            *(int*)h = (int)data;
            if (data != null)
            {
                *((int*)h + 2) = *((int*)src + 1);
            }
        }
        else
        {
            while (count > 0)
            {
                count--;
                RemoveManifestEntry(h, count);
            }
        }
        int copied = 0;
        int sourceCount = *((int*)src + 1);
        if (0 < sourceCount)
        {
            int offset = 0;
            do
            {
                // offset becomes negative only through integer overflow, and copied >= sourceCount
                // cannot hold inside the loop. Either case raises structured exception 3221225612
                // and stops copying.
                if (offset < 0 || copied >= sourceCount)
                {
                    RaiseException(3221225612u, 1u, 0u, null);
                    break;
                }
                AddManifestEntry(h, (Plugin.ManifestDataParameters*)(*(int*)src + offset));
                copied++;
                offset += 24;
                // src's count is read again on each pass, so the loop follows any change to src
                // made during the copy.
                sourceCount = *((int*)src + 1);
            } while (copied < sourceCount);
        }
        return h;
    }

    /// <summary>
    /// Destructs each entry at a 24-byte stride, frees the buffer and zeroes the pointer. The count
    /// and capacity are zeroed even when no buffer existed.
    /// </summary>
    internal static unsafe void FreeManifestArray(NativeStrings.ManifestArray* h)
    {
        if (*(int*)h != 0)
        {
            int index = 0;
            if (0 < *((int*)h + 1))
            {
                int offset = 0;
                do
                {
                    DestructManifestParameters((Plugin.ManifestDataParameters*)(offset + *(int*)h));
                    index++;
                    offset += 24;
                } while (index < *((int*)h + 1));
            }

            free((void*)*(int*)h);
            *(int*)h = 0;
        }

        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
    }

    /// <summary>
    /// Frees each entry's GCHandle and zeroes its slot before the buffer itself is freed. The count
    /// and capacity are then zeroed.
    /// </summary>
    internal static unsafe void FreeOutParamArray(NativeStrings.OutParamArray* h)
    {
        if (*(int*)h != 0)
        {
            int index = 0;
            if (0 < *((int*)h + 1))
            {
                do
                {
                    OutParamHandle* slot = (OutParamHandle*)(index * 4 + *(int*)h);
                    GCHandle handle = (GCHandle)new IntPtr(*(int*)slot);
                    handle.Free();
                    *(int*)slot = 0;
                    index++;
                } while (index < *((int*)h + 1));
            }

            free((void*)*(int*)h);
            *(int*)h = 0;
        }

        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
    }

    /// <summary>
    /// Copies the initial value into the first 4 bytes and zeroes the two ints that follow.
    /// </summary>
    internal static unsafe ListBase.CListEntry* InitListEntry(ListBase.CListEntry* h, CProxy.CData** refInitialValue)
    {
        *(int*)h = *(int*)refInitialValue;
        *((int*)h + 1) = 0;
        *((int*)h + 2) = 0;
        return h;
    }

    /// <summary>
    /// Each plex keeps the next plex in its first 4 bytes, and that link is read before DeleteArray
    /// frees the current plex. The other Free*PlexChain methods below walk their chains the same
    /// way.
    /// </summary>
    internal static unsafe void FreeBlockPlexChain(BlockMap.CPlex* pPlexes)
    {
        BlockMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            BlockMap.CPlex* next;
            do
            {
                next = (BlockMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void FreeIntBlockPlexChain(IntBlockMap.CPlex* pPlexes)
    {
        IntBlockMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            IntBlockMap.CPlex* next;
            do
            {
                next = (IntBlockMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void FreeCommandPlexChain(CommandMap.CPlex* pPlexes)
    {
        CommandMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            CommandMap.CPlex* next;
            do
            {
                next = (CommandMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void* DestroyManifestParams(Plugin.ManifestDataParameters* h, uint p)
    {
        DestructManifestParameters(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    internal static unsafe void* DestroyOutParam(OutParamHandle* h, uint p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    /// <summary>
    /// Destructs the entry, then shifts the tail down over it. For example, with 5 entries,
    /// removing index 1 gives a limit of 96 bytes and moves 72 bytes, three entries, from index 2
    /// to index 1. Removing the last entry moves nothing, and an index out of range returns 0.
    /// </summary>
    internal static unsafe int RemoveManifestEntry(NativeStrings.ManifestArray* h, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *((int*)h + 1))
        {
            int offset = nIndex * 24;
            DestructManifestParameters((Plugin.ManifestDataParameters*)(offset + *(int*)h));
            int count = *((int*)h + 1);
            if (nIndex != count - 1)
            {
                uint bytes = (uint)((count - nIndex) * 24);
                int target = *(int*)h + offset;
                MoveBytesSafe((void*)target, bytes, (void*)(target + 24), bytes - 24U);
            }

            *((int*)h + 1) = *((int*)h + 1) + -1;
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Uses the same bounds check and structured exception as GetManifestEntry.
    /// </summary>
    internal static unsafe Plugin.ManifestDataParameters* GetManifestEntryAt(NativeStrings.ManifestArray* h, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *((int*)h + 1))
        {
            return (Plugin.ManifestDataParameters*)(nIndex * 24 + *(int*)h);
        }
        RaiseException(3221225612u, 1u, 0u, null);
        return null;
    }

    /// <summary>
    /// Does nothing, because these elements need no destruction. The same holds for
    /// DestructVoidPointers, DestructStrings and DestructUInts, whose elements are plain values or
    /// non-owning pointers.
    /// </summary>
    internal static unsafe void DestructInts(int* pElements, int nCount)
    {
    }

    /// <summary>
    /// Destructs nCount records at a 48-byte stride. A count of 0 does nothing.
    /// </summary>
    internal static unsafe void DestructCommands(Plugin.ManifestDataCommands* pElements, int nCount)
    {
        if (0 != nCount)
        {
            do
            {
                nCount--;
                DestructManifestCommands(pElements);
                pElements = (Plugin.ManifestDataCommands*)((byte*)pElements + 48);
            } while (0 != nCount);
        }
    }

    /// <summary>
    /// Hash = hash × 33 + unit with uint wraparound, the same function RemoveRootObjectMapKey uses
    /// inline. An empty string hashes to 0.
    /// </summary>
    internal static unsafe uint HashString(NativeStrings.CStringHandle* strKey)
    {
        char* current = *(char**)strKey;
        uint hash = 0U;
        ushort value = *(ushort*)current;
        if (value != 0)
        {
            do
            {
                hash = hash * 33U + value;
                current++;
                value = *(ushort*)current;
            } while (value != 0);
        }
        return hash;
    }

    /// <summary>
    /// A null key in pElement2 goes to zk. The result is 1 for ordinal equality and 0 otherwise.
    /// </summary>
    internal static unsafe int IsEqualKey(NativeStrings.CStringHandle* pElement1, NativeStrings.CStringHandle* pElement2)
    {
        char* key = *(char**)pElement2;
        if (key == null)
        {
            zk(-2147467259);
        }
        return (0 == CompareWideStrings(*(char**)pElement1, key)) ? 1 : 0;
    }

    /// <summary>
    /// Pushes the entry onto the free list headed at offset 12 and lowers the count at 8. When the
    /// count reaches 0 the whole map is reset.
    /// </summary>
    internal static unsafe void FreePointerAssoc(PointerMap* h, PointerMap.CAssoc* pAssoc)
    {
        *(int*)pAssoc = *((int*)h + 3);
        *((int*)h + 3) = (int)pAssoc;
        *((int*)h + 2) = *((int*)h + 2) + -1;
        if (*((int*)h + 2) == 0)
        {
            RemoveAllPointerMapEntries(h);
        }
    }

    /// <summary>
    /// Drops the low 4 bits, so keys that differ only there share a hash. For example, 0x40 and
    /// 0x4F both give 4.
    /// </summary>
    internal static uint HashKeyShifted(uint key)
    {
        return key >> 4;
    }

    internal static unsafe int IsEqualUInt(uint* pElement1, uint* pElement2)
    {
        return (*(int*)pElement1 == *(int*)pElement2) ? 1 : 0;
    }

    /// <summary>
    /// Returns the failure code instead of calling zk when int.MaxValue - tLeft &lt; tRight. On
    /// success it writes the sum and returns 0.
    /// </summary>
    internal static unsafe int AddIntWithHResult(int* ptResult, int tLeft, int tRight)
    {
        if (int.MaxValue - tLeft < tRight)
        {
            return -2147024809;
        }
        *ptResult = tLeft + tRight;
        return 0;
    }

    internal static unsafe void* DestroyManifestCommands(Plugin.ManifestDataCommands* h, uint p)
    {
        DestructManifestCommands(h);
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    /// <summary>
    /// Ordinal equality of the two handles' text. A null pointer in str2 goes to zk first.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualsString(NativeStrings.CStringHandle* str1, NativeStrings.CStringHandle* str2)
    {
        char* other = *(char**)str2;
        if (other == null)
        {
            zk(-2147467259);
        }
        return 0 == CompareWideStrings(*(char**)str1, other);
    }

    internal static unsafe void FreeRootObjectPlexChain(RootObjectMap.CPlex* pPlexes)
    {
        RootObjectMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            RootObjectMap.CPlex* next;
            do
            {
                next = (RootObjectMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void FreeStringPlexChain(StringMap.CPlex* pPlexes)
    {
        StringMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            StringMap.CPlex* next;
            do
            {
                next = (StringMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void FreePointerPlexChain(PointerMap.CPlex* pPlexes)
    {
        PointerMap.CPlex* current = pPlexes;
        if (pPlexes != null)
        {
            PointerMap.CPlex* next;
            do
            {
                next = (PointerMap.CPlex*)*(int*)current;
                DeleteArray(current);
                current = next;
            } while (next != null);
        }
    }

    internal static unsafe void DestructVoidPointers(void** pElements, int nCount)
    {
    }

    /// <summary>
    /// Frees each element's GCHandle at a 4-byte stride and zeroes its slot.
    /// </summary>
    internal static unsafe void DestructRootObjects(Plugin.RootObject* pElements, int nCount)
    {
        if (0 != nCount)
        {
            do
            {
                nCount--;
                GCHandle handle = (GCHandle)new IntPtr(*(int*)pElements);
                handle.Free();
                *(int*)pElements = 0;
                pElements = (Plugin.RootObject*)((byte*)pElements + 4);
            } while (0 != nCount);
        }
    }

    internal static unsafe void DestructStrings(NativeStrings.CStringHandle** pElements, int nCount)
    {
    }

    internal static unsafe void DestructUInts(uint* pElements, int nCount)
    {
    }

    internal static unsafe void* DestroyRootObject(Plugin.RootObject* h, uint p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)h);
        handle.Free();
        *(int*)h = 0;
        if ((p & 1) != 0)
        {
            delete(h);
        }
        return h;
    }

    /// <summary>
    /// Data starts after the 8-byte plex header, whose first int links to the next plex. The other
    /// Get*PlexData methods below use the same offset.
    /// </summary>
    internal static unsafe void* GetBlockPlexData(BlockMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    /// <summary>
    /// Allocates nMax × cbElement bytes plus the 8-byte header and pushes the block onto the front
    /// of the chain at *pHead. For example, 10 elements of 12 bytes take 128 bytes. The other
    /// Alloc*Plex methods below do the same.
    /// </summary>
    internal static unsafe BlockMap.CPlex* AllocBlockPlex(BlockMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        BlockMap.CPlex* plex = (BlockMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    internal static unsafe void* GetIntPlexData(IntBlockMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    internal static unsafe IntBlockMap.CPlex* AllocIntPlex(IntBlockMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        IntBlockMap.CPlex* plex = (IntBlockMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    internal static unsafe void* GetCommandPlexData(CommandMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    internal static unsafe CommandMap.CPlex* AllocCommandPlex(CommandMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        CommandMap.CPlex* plex = (CommandMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    internal static unsafe void* GetRootObjectPlexData(RootObjectMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    internal static unsafe RootObjectMap.CPlex* AllocRootObjectPlex(RootObjectMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        RootObjectMap.CPlex* plex = (RootObjectMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    internal static unsafe void* GetStringPlexData(StringMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    internal static unsafe StringMap.CPlex* AllocStringPlex(StringMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        StringMap.CPlex* plex = (StringMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    internal static unsafe void* GetPointerPlexData(PointerMap.CPlex* h)
    {
        return (byte*)h + 8;
    }

    internal static unsafe PointerMap.CPlex* AllocPointerPlex(PointerMap.CPlex** pHead, uint nMax, uint cbElement)
    {
        PointerMap.CPlex* plex = (PointerMap.CPlex*)NewArray(nMax * cbElement + 8u);
        *(int*)plex = *(int*)pHead;
        *(int*)pHead = (int)plex;
        return plex;
    }

    /// <summary>
    /// Shifts as unsigned, so negative keys keep no sign bits. For example, -16 (0xFFFFFFF0) hashes
    /// to 0x0FFFFFFF and 48 hashes to 3.
    /// </summary>
    internal static uint HashIntKey(int key)
    {
        return (uint)key >> 4;
    }

    internal static unsafe int IsEqualInt(int* pElement1, int* pElement2)
    {
        return (*pElement1 == *pElement2) ? 1 : 0;
    }
}
