// Stand-in for the kernel32 functions that the module calls: interlocked counters, structured
// exceptions (thrown as managed exceptions), mutexes and the resource look-ups. This module carries
// no string table or other resource, so the resource look-ups find nothing.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
    public static unsafe int InterlockedIncrement(int* p0) => Interlocked.Increment(ref *p0);

    public static unsafe int InterlockedDecrement(int* p0) => Interlocked.Decrement(ref *p0);

    public static unsafe void RaiseException(uint p0, uint p1, uint p2, uint* p3)
    {
        throw new ExternalException(string.Format("Structured exception 0x{0:X8}", p0), (int)p0);
    }

    /// <summary>
    /// A mutex handle is a GC handle to a managed Mutex.
    /// </summary>
    public static unsafe void* CreateMutexW(_SECURITY_ATTRIBUTES* p0, int p1, char* p2)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(new Mutex(p1 != 0))).ToPointer();
    }

    /// <summary>
    /// 0 (WAIT_OBJECT_0) once the object is owned, 258 (WAIT_TIMEOUT) when the time ran out.
    /// </summary>
    public static unsafe uint WaitForSingleObject(void* p0, uint p1)
    {
        WaitHandle handle = (WaitHandle)GCHandle.FromIntPtr((IntPtr)p0).Target;
        return handle.WaitOne(p1 == uint.MaxValue ? Timeout.Infinite : (int)p1) ? 0U : 258U;
    }

    public static unsafe int ReleaseMutex(void* p0)
    {
        ((Mutex)GCHandle.FromIntPtr((IntPtr)p0).Target).ReleaseMutex();
        return 1;
    }

    public static unsafe HRSRC__* FindResourceW(HINSTANCE__* p0, char* p1, char* p2) => null;

    public static unsafe HRSRC__* FindResourceExW(HINSTANCE__* p0, char* p1, char* p2, ushort p3) => null;

    public static unsafe void* LoadResource(HINSTANCE__* p0, HRSRC__* p1) => null;

    public static unsafe void* LockResource(void* p0) => null;

    public static unsafe uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1) => 0U;
}
