// Stand-in for the C runtime (msvcrt) functions that the module calls: heap memory, the checked
// copies, iswspace and _wcslwr_s, pointer encoding and _cexit, in managed code.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // Block sizes, so that _recalloc knows how much of a grown block is new.
    private static readonly Dictionary<int, uint> HeapBlockSizes = new Dictionary<int, uint>();

    private static readonly int PointerCookie = new Random().Next(1, int.MaxValue);

    public static unsafe void* malloc(uint p0)
    {
        IntPtr block = Marshal.AllocHGlobal((int)Math.Max(p0, 1U));
        lock (HeapBlockSizes)
        {
            HeapBlockSizes[(int)block] = p0;
        }
        return block.ToPointer();
    }

    public static unsafe void* calloc(uint p0, uint p1)
    {
        return _recalloc(null, p0, p1);
    }

    public static unsafe void* _recalloc(void* p0, uint p1, uint p2)
    {
        ulong bytes = (ulong)p1 * p2;
        if (bytes > int.MaxValue)
        {
            return null;
        }
        uint oldSize = 0U;
        IntPtr block;
        lock (HeapBlockSizes)
        {
            if (p0 != null)
            {
                HeapBlockSizes.TryGetValue((int)p0, out oldSize);
                HeapBlockSizes.Remove((int)p0);
                block = Marshal.ReAllocHGlobal((IntPtr)p0, (IntPtr)Math.Max(bytes, 1UL));
            }
            else
            {
                block = Marshal.AllocHGlobal((int)Math.Max(bytes, 1UL));
            }
            HeapBlockSizes[(int)block] = (uint)bytes;
        }
        for (uint index = oldSize; index < bytes; index++)
        {
            ((byte*)block)[index] = 0;
        }
        return block.ToPointer();
    }

    public static unsafe void free(void* p0)
    {
        if (p0 == null)
        {
            return;
        }
        lock (HeapBlockSizes)
        {
            HeapBlockSizes.Remove((int)p0);
        }
        Marshal.FreeHGlobal((IntPtr)p0);
    }

    public static unsafe void* @new(uint p0) => malloc(p0);

    public static unsafe void* NewArray(uint p0) => malloc(p0);

    public static unsafe void delete(void* p0) => free(p0);

    public static unsafe void DeleteArray(void* p0) => free(p0);

    /// <summary>
    /// 0 on success; 22 (EINVAL) for a null pointer and 34 (ERANGE) when the destination is too
    /// small, after clearing the destination.
    /// </summary>
    public static unsafe int memcpy_s(void* p0, uint p1, void* p2, uint p3)
    {
        if (p3 == 0U)
        {
            return 0;
        }
        if (p0 == null)
        {
            return 22;
        }
        if (p2 == null || p1 < p3)
        {
            for (uint index = 0U; index < p1; index++)
            {
                ((byte*)p0)[index] = 0;
            }
            return p2 == null ? 22 : 34;
        }
        Buffer.MemoryCopy(p2, p0, p1, p3);
        return 0;
    }

    /// <summary>
    /// Like memcpy_s, for overlapping blocks, and the destination is left as it was on an error.
    /// </summary>
    public static unsafe int memmove_s(void* p0, uint p1, void* p2, uint p3)
    {
        if (p3 == 0U)
        {
            return 0;
        }
        if (p0 == null || p2 == null)
        {
            return 22;
        }
        if (p1 < p3)
        {
            return 34;
        }
        // Copies from the end when the destination lies above the source, so overlap is safe.
        byte* destination = (byte*)p0;
        byte* source = (byte*)p2;
        if (destination > source)
        {
            for (uint index = p3; index > 0U; index--)
            {
                destination[index - 1U] = source[index - 1U];
            }
        }
        else
        {
            for (uint index = 0U; index < p3; index++)
            {
                destination[index] = source[index];
            }
        }
        return 0;
    }

    public static int iswspace(ushort p0) => char.IsWhiteSpace((char)p0) ? 8 : 0;

    /// <summary>
    /// Lowers a terminated string of at most p1 units in place; 22 (EINVAL) if it has no end there.
    /// </summary>
    public static unsafe int _wcslwr_s(char* p0, uint p1)
    {
        for (uint index = 0U; p0 != null && index < p1; index++)
        {
            if (p0[index] == '\0')
            {
                return 0;
            }
            p0[index] = char.ToLowerInvariant(p0[index]);
        }
        return 22;
    }

    public static unsafe void* _encode_pointer(void* p0) => (void*)((int)p0 ^ PointerCookie);

    public static unsafe void* _decode_pointer(void* p0) => (void*)((int)p0 ^ PointerCookie);

    /// <summary>
    /// The C runtime's exit work that is left without a native image: flushing the standard streams.
    /// </summary>
    public static void _cexit()
    {
        Console.Out.Flush();
        Console.Error.Flush();
    }
}
