// Stand-in for the kernel32 functions that the module calls: interlocked counters, structured
// exceptions (thrown as managed exceptions), mutexes and the resource look-ups. This module carries
// no string table or other resource, so the resource look-ups find nothing.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    public static unsafe int InterlockedIncrement(int* addend) => Interlocked.Increment(ref *addend);

    public static unsafe int InterlockedDecrement(int* addend) => Interlocked.Decrement(ref *addend);

    public static unsafe void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, uint* lpArguments)
    {
        throw new ExternalException(string.Format("Structured exception 0x{0:X8}", dwExceptionCode), (int)dwExceptionCode);
    }

    /// <summary>
    /// A mutex handle is a GC handle to a managed Mutex.
    /// </summary>
    public static unsafe void* CreateMutexW(_SECURITY_ATTRIBUTES* lpMutexAttributes, int bInitialOwner, char* lpName)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(new Mutex(bInitialOwner != 0))).ToPointer();
    }

    /// <summary>
    /// 0 (WAIT_OBJECT_0) once the object is owned, 258 (WAIT_TIMEOUT) when the time ran out.
    /// </summary>
    public static unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds)
    {
        WaitHandle handle = (WaitHandle)GCHandle.FromIntPtr((IntPtr)hHandle).Target;
        return handle.WaitOne(dwMilliseconds == uint.MaxValue ? Timeout.Infinite : (int)dwMilliseconds) ? 0U : 258U;
    }

    public static unsafe int ReleaseMutex(void* hMutex)
    {
        ((Mutex)GCHandle.FromIntPtr((IntPtr)hMutex).Target).ReleaseMutex();
        return 1;
    }

    public static unsafe HRSRC__* FindResourceW(HINSTANCE__* hModule, char* lpName, char* lpType) => null;

    public static unsafe HRSRC__* FindResourceExW(HINSTANCE__* hModule, char* lpType, char* lpName, ushort wLanguage) => null;

    public static unsafe void* LoadResource(HINSTANCE__* hModule, HRSRC__* hResInfo) => null;

    public static unsafe void* LockResource(void* hResData) => null;

    public static unsafe uint SizeofResource(HINSTANCE__* hModule, HRSRC__* hResInfo) => 0U;
}
