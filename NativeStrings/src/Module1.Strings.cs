using System.Runtime.InteropServices;
using NativeStrings;

internal partial class Module1
{
    /// <summary>
    /// The nil string: manager 0, length 0, allocated 0, references 2, then the terminator. It is
    /// pinned and never freed; each holder adds a reference, so its count stays above 1 and it is
    /// forked before any write.
    /// </summary>
    private static readonly int NilStringData = (int)GCHandle.Alloc(new[] { 0, 0, 0, 2, 0 }, GCHandleType.Pinned).AddrOfPinnedObject();

    /// <summary>
    /// This module's CAtlBaseModule: +0 its size, +4 its instance.
    /// </summary>
    private static readonly int ThisAtlBaseModule = (int)GCHandle.Alloc(new[] { 8, (int)Marshal.GetHINSTANCE(typeof(Module1).Module) }, GCHandleType.Pinned).AddrOfPinnedObject();

    internal static void zk(int hr) => throw new COMException(string.Format("HRESULT 0x{0:X8}", hr), hr);

    /// <summary>
    /// A new buffer (one reference) of nAllocLength characters holding the nLength characters at pch.
    /// </summary>
    private static unsafe CStringData* AllocStringData(IAtlStringMgr* pStringMgr, int nAllocLength, char* pch, int nLength)
    {
        CStringData* data = (CStringData*)malloc((uint)(16 + (nAllocLength + 1) * 2));
        *(int*)data = (int)pStringMgr;
        *((int*)data + 1) = nLength;
        *((int*)data + 2) = nAllocLength;
        *((int*)data + 3) = 1;
        CopyChars((char*)GetStringDataPointer(data), (uint)nAllocLength, pch, nLength);
        *((char*)GetStringDataPointer(data) + nLength) = '\0';
        return data;
    }

    internal static unsafe void InitEmptyString(StringBuffer* h)
    {
        AddStringRef((CStringData*)NilStringData);
        *(int*)h = NilStringData + 16;
    }

    /// <summary>
    /// Drops the slot's reference and frees the buffer at the last one (the nil never gets there).
    /// The slot is left zero.
    /// </summary>
    internal static unsafe void ReleaseString(StringBuffer* h)
    {
        CStringData* data = GetStringDataHeader(h);
        if (InterlockedDecrement((int*)data + 3) <= 0)
        {
            free(data);
        }
        *(int*)h = 0;
    }

    internal static unsafe CStringData* CloneData(CStringData* pData)
    {
        // A locked buffer belongs to its holder alone, so it is copied; any other is shared.
        if (IsStringLocked(pData))
        {
            return AllocStringData(*(IAtlStringMgr**)pData, *((int*)pData + 1), (char*)GetStringDataPointer(pData), *((int*)pData + 1));
        }
        AddStringRef(pData);
        return pData;
    }

    internal static unsafe void AssignFromString(StringBuffer* h, StringBuffer* strSrc)
    {
        CStringData* data = GetStringDataHeader(h);
        CStringData* source = GetStringDataHeader(strSrc);
        if (source != data)
        {
            // A locked destination, or a source of another manager, takes a copy of the characters.
            if (IsStringLocked(data) || *(int*)source != *(int*)data)
            {
                SetChars(h, *(char**)strSrc, *((int*)source + 1));
            }
            else
            {
                source = CloneData(source);
                ReleaseString(h);
                AttachStringData(h, source);
            }
        }
    }

    internal static unsafe void SetChars(StringBuffer* h, char* pszSrc, int nLength)
    {
        // pszSrc may point into this buffer, which GetBufferSetLength may move or fork, so it is
        // kept as an offset and the characters are moved within the new buffer.
        uint offset = (uint)(pszSrc - *(char**)h);
        uint oldLength = (uint)*((int*)GetStringDataHeader(h) + 1);
        char* buffer = GetBufferSetLength(h, nLength);
        uint allocLength = (uint)*((int*)GetStringDataHeader(h) + 2);
        if (offset <= oldLength)
        {
            MoveChars(buffer, allocLength, buffer + offset, nLength);
        }
        else
        {
            CopyChars(buffer, allocLength, pszSrc, nLength);
        }
        SetStringLength(h, nLength);
    }

    internal static unsafe void AppendChars(StringBuffer* h, char* pszSrc, int nLength)
    {
        // Same offset rule as SetChars for characters taken from this buffer.
        uint offset = (uint)(pszSrc - *(char**)h);
        int oldLength = *((int*)GetStringDataHeader(h) + 1);
        char* buffer = GetBufferSetLength(h, oldLength + nLength);
        if (offset <= (uint)oldLength)
        {
            pszSrc = buffer + offset;
        }
        CopyChars(buffer + oldLength, (uint)nLength, pszSrc, nLength);
        SetStringLength(h, oldLength + nLength);
    }

    internal static unsafe void AppendWideChar(StringBuffer* h, char ch)
    {
        AppendChars(h, &ch, 1);
    }

    internal static unsafe CStringHandle* TrimLeadingWhitespace(CStringHandle* h)
    {
        char* start = *(char**)h;
        while (IsWhitespaceChar(*start) != 0)
        {
            start++;
        }
        if (start != *(char**)h)
        {
            int length = *((int*)GetStringDataHeader((StringBuffer*)h) + 1);
            SetChars((StringBuffer*)h, start, length - (int)(start - *(char**)h));
        }
        return h;
    }

    internal static unsafe void ForkStringData(StringBuffer* h, int nLength)
    {
        // The new buffer keeps the manager and as many characters as fit.
        CStringData* data = GetStringDataHeader(h);
        int oldLength = *((int*)data + 1);
        data = AllocStringData(*(IAtlStringMgr**)data, nLength, *(char**)h, oldLength < nLength ? oldLength : nLength);
        ReleaseString(h);
        AttachStringData(h, data);
    }

    internal static unsafe void SetStringLength(StringBuffer* h, int nLength)
    {
        // A shared buffer is forked before the length and terminator are written.
        char* buffer = GetBufferSetLength(h, nLength);
        *((int*)GetStringDataHeader(h) + 1) = nLength;
        buffer[nLength] = '\0';
    }

    internal static unsafe void ReallocStringData(StringBuffer* h, int nLength)
    {
        CStringData* data = (CStringData*)_recalloc(GetStringDataHeader(h), 1U, (uint)(16 + (nLength + 1) * 2));
        *((int*)data + 2) = nLength;
        AttachStringData(h, data);
    }

    internal static unsafe void SetCharsWithManager(StringBuffer* h, char* pch, int nLength, IAtlStringMgr* pStringMgr)
    {
        AttachStringData(h, AllocStringData(pStringMgr, nLength, pch, nLength));
    }

    internal static unsafe int LoadStringFromInstance(CStringHandle* h, HINSTANCE__* hInstance, uint nID)
    {
        // The image is a 16-bit length followed by the characters.
        ATLSTRINGRESOURCEIMAGE* image = LoadStringResourceImage(hInstance, nID);
        if (image == null)
        {
            return 0;
        }
        SetChars((StringBuffer*)h, (char*)((byte*)image + 2), *(ushort*)image);
        return 1;
    }

    internal static unsafe HINSTANCE__* FindStringResourceInstance(uint nID, ushort wLanguage)
    {
        // Walks this module's instances until one holds the string; language 0 asks for any.
        HINSTANCE__* instance;
        for (int index = 0; (instance = GetHInstanceAt((CAtlBaseModule*)ThisAtlBaseModule, index)) != null; index++)
        {
            if ((wLanguage == 0 ? LoadStringResourceImage(instance, nID) : LoadStringResourceImageLang(instance, nID, wLanguage)) != null)
            {
                return instance;
            }
        }
        return null;
    }

    internal static unsafe ATLSTRINGRESOURCEIMAGE* GetStringResourceImage(HINSTANCE__* hInstance, HRSRC__* hResource, uint id)
    {
        void* global = LoadResource(hInstance, hResource);
        if (global == null)
        {
            return null;
        }
        byte* image = (byte*)LockResource(global);
        if (image == null)
        {
            return null;
        }
        // A block holds 16 strings, each a 16-bit length and its characters; id's low 4 bits pick
        // one. A string past the block's end or of length 0 is absent.
        byte* end = image + SizeofResource(hInstance, hResource);
        for (uint index = id & 15U; index > 0U && image < end; index--)
        {
            image += 2 + *(ushort*)image * 2;
        }
        return (image >= end || *(ushort*)image == 0) ? null : (ATLSTRINGRESOURCEIMAGE*)image;
    }
}
