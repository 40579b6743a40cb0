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

    public static unsafe void* malloc(uint size)
    {
        IntPtr block = Marshal.AllocHGlobal((int)Math.Max(size, 1U));
        lock (HeapBlockSizes)
        {
            HeapBlockSizes[(int)block] = size;
        }
        return block.ToPointer();
    }

    public static unsafe void* calloc(uint count, uint size)
    {
        return _recalloc(null, count, size);
    }

    public static unsafe void* _recalloc(void* memblock, uint count, uint size)
    {
        ulong bytes = (ulong)count * size;
        if (bytes > int.MaxValue)
        {
            return null;
        }
        uint oldSize = 0U;
        IntPtr block;
        lock (HeapBlockSizes)
        {
            if (memblock != null)
            {
                HeapBlockSizes.TryGetValue((int)memblock, out oldSize);
                HeapBlockSizes.Remove((int)memblock);
                block = Marshal.ReAllocHGlobal((IntPtr)memblock, (IntPtr)Math.Max(bytes, 1UL));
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

    public static unsafe void free(void* memblock)
    {
        if (memblock == null)
        {
            return;
        }
        lock (HeapBlockSizes)
        {
            HeapBlockSizes.Remove((int)memblock);
        }
        Marshal.FreeHGlobal((IntPtr)memblock);
    }

    public static unsafe void* @new(uint size) => malloc(size);

    public static unsafe void* NewArray(uint size) => malloc(size);

    public static unsafe void delete(void* block) => free(block);

    public static unsafe void DeleteArray(void* block) => free(block);

    /// <summary>
    /// 0 on success; 22 (EINVAL) for a null pointer and 34 (ERANGE) when the destination is too
    /// small, after clearing the destination.
    /// </summary>
    public static unsafe int memcpy_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0U)
        {
            return 0;
        }
        if (dest == null)
        {
            return 22;
        }
        if (src == null || destSize < count)
        {
            for (uint index = 0U; index < destSize; index++)
            {
                ((byte*)dest)[index] = 0;
            }
            return src == null ? 22 : 34;
        }
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }

    /// <summary>
    /// Like memcpy_s, for overlapping blocks, and the destination is left as it was on an error.
    /// </summary>
    public static unsafe int memmove_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0U)
        {
            return 0;
        }
        if (dest == null || src == null)
        {
            return 22;
        }
        if (destSize < count)
        {
            return 34;
        }
        // Copies from the end when the destination lies above the source, so overlap is safe.
        byte* destination = (byte*)dest;
        byte* source = (byte*)src;
        if (destination > source)
        {
            for (uint index = count; index > 0U; index--)
            {
                destination[index - 1U] = source[index - 1U];
            }
        }
        else
        {
            for (uint index = 0U; index < count; index++)
            {
                destination[index] = source[index];
            }
        }
        return 0;
    }

    public static int iswspace(ushort c) => char.IsWhiteSpace((char)c) ? 8 : 0;

    /// <summary>
    /// Lowers a terminated string of at most numberOfElements units in place; 22 (EINVAL) if it has no end there.
    /// </summary>
    public static unsafe int _wcslwr_s(char* str, uint numberOfElements)
    {
        for (uint index = 0U; str != null && index < numberOfElements; index++)
        {
            if (str[index] == '\0')
            {
                return 0;
            }
            str[index] = char.ToLowerInvariant(str[index]);
        }
        return 22;
    }

    public static unsafe void* _encode_pointer(void* ptr) => (void*)((int)ptr ^ PointerCookie);

    public static unsafe void* _decode_pointer(void* ptr) => (void*)((int)ptr ^ PointerCookie);

    /// <summary>
    /// The C runtime's exit work that is left without a native image: flushing the standard streams.
    /// </summary>
    public static void _cexit()
    {
        Console.Out.Flush();
        Console.Error.Flush();
    }
}
