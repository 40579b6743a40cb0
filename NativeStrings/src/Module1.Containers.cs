using NativeStrings;

internal partial class Module1
{
    /// <summary>
    /// The maps share one layout: +0 bucket table, +4 bucket count, +8 count, +12 free list, +16
    /// block chain, +20 block size; an entry is +0 next, +4 hash, +8 key, +12 value. Returns the
    /// entry for key, or null. String keys compare with IsEqualKey, int keys with IsEqualInt.
    /// </summary>
    private static unsafe int* FindEntry(int* h, uint hash, int* key, bool stringKey)
    {
        if (*h == 0)
        {
            return null;
        }
        int* entry = (int*)*((int*)*h + hash % (uint)*(h + 1));
        while (entry != null && ((uint)*(entry + 1) != hash ||
               (stringKey ? IsEqualKey((CStringHandle*)(entry + 2), (CStringHandle*)key) : IsEqualInt(entry + 2, key)) == 0))
        {
            entry = (int*)*entry;
        }
        return entry;
    }

    /// <summary>
    /// FindEntry, adding an entry when the key is absent (added is then true and the caller
    /// constructs the value). The bucket table is allocated zeroed at the first insert; entries
    /// come from the free list, refilled by a block of block-size entries from allocPlex (the map's
    /// AllocXxxPlex). The key is a shared copy of a string key or the int itself.
    /// </summary>
    private static unsafe int* FindOrAddEntry(int* h, uint hash, int* key, bool stringKey, uint cbEntry, delegate*<int*, uint, uint, int*> allocPlex, out bool added)
    {
        int* entry = FindEntry(h, hash, key, stringKey);
        added = entry == null;
        if (added)
        {
            if (*h == 0)
            {
                *h = (int)calloc((uint)*(h + 1), 4U);
            }
            if (*(h + 3) == 0)
            {
                // The entries follow the block's 8-byte header; the first ends up at the list head.
                byte* data = (byte*)allocPlex(h + 4, (uint)*(h + 5), cbEntry) + 8;
                for (int index = *(h + 5) - 1; index >= 0; index--)
                {
                    *(int*)(data + index * cbEntry) = *(h + 3);
                    *(h + 3) = (int)(data + index * cbEntry);
                }
            }
            entry = (int*)*(h + 3);
            *(h + 3) = *entry;
            *(h + 2) = *(h + 2) + 1;
            *(entry + 1) = (int)hash;
            if (stringKey)
            {
                AssignStringData((StringBuffer*)(entry + 2), (StringBuffer*)key);
            }
            else
            {
                *(entry + 2) = *key;
            }
            int* bucket = (int*)*h + hash % (uint)*(h + 1);
            *entry = *bucket;
            *bucket = (int)entry;
        }
        return entry;
    }

    /// <summary>
    /// The entry after entry in bucket order, the first one for null; null after the last.
    /// </summary>
    private static unsafe int* NextEntry(int* h, int* entry)
    {
        if (entry != null && *entry != 0)
        {
            return (int*)*entry;
        }
        uint bucket = (entry == null) ? 0U : (uint)*(entry + 1) % (uint)*(h + 1) + 1U;
        for (; *h != 0 && bucket < (uint)*(h + 1); bucket++)
        {
            if (*((int*)*h + bucket) != 0)
            {
                return (int*)*((int*)*h + bucket);
            }
        }
        return null;
    }

    /// <summary>
    /// Frees the bucket table and resets table, count, free list and chain; returns the old block
    /// chain for the map's FreeXxxPlexChain.
    /// </summary>
    private static unsafe void* ClearEntries(int* h)
    {
        void* chain = (void*)*(h + 4);
        free((void*)*h);
        *h = 0;
        *(h + 2) = 0;
        *(h + 3) = 0;
        *(h + 4) = 0;
        return chain;
    }

    internal static unsafe CStringHandle* GetOrAddBlockMapValue(BlockMap* h, CStringHandle* key)
    {
        int* entry = FindOrAddEntry((int*)h, HashString(key), (int*)key, true, 16U,
            (delegate*<int*, uint, uint, int*>)(delegate*<BlockMap.CPlex**, uint, uint, BlockMap.CPlex*>)&AllocBlockPlex, out bool added);
        if (added)
        {
            InitEmptyString((StringBuffer*)(entry + 3));
        }
        return (CStringHandle*)(entry + 3);
    }

    internal static unsafe CStringHandle* GetOrAddIntBlockMapValue(IntBlockMap* h, int key)
    {
        int* entry = FindOrAddEntry((int*)h, HashIntKey(key), &key, false, 16U,
            (delegate*<int*, uint, uint, int*>)(delegate*<IntBlockMap.CPlex**, uint, uint, IntBlockMap.CPlex*>)&AllocIntPlex, out bool added);
        if (added)
        {
            InitEmptyString((StringBuffer*)(entry + 3));
        }
        return (CStringHandle*)(entry + 3);
    }

    internal static unsafe Plugin.ManifestDataCommands* GetOrAddCommandMapValue(CommandMap* h, CStringHandle* key)
    {
        // A 48-byte value inline makes a 60-byte entry.
        int* entry = FindOrAddEntry((int*)h, HashString(key), (int*)key, true, 60U,
            (delegate*<int*, uint, uint, int*>)(delegate*<CommandMap.CPlex**, uint, uint, CommandMap.CPlex*>)&AllocCommandPlex, out bool added);
        if (added)
        {
            InitManifestCommands((Plugin.ManifestDataCommands*)(entry + 3));
        }
        return (Plugin.ManifestDataCommands*)(entry + 3);
    }

    /// <summary>
    /// Constructs raw storage: empty strings at 0, 4, 8, 16, 20 and 24, flag bytes 12, 28 and 29
    /// clear, a MethodInfo handle at 32 and an empty parameter array at 36.
    /// </summary>
    internal static unsafe void InitManifestCommands(Plugin.ManifestDataCommands* h)
    {
        byte* value = (byte*)h;
        for (int offset = 0; offset < 28; offset += 4)
        {
            if (offset != 12)
            {
                InitEmptyString((StringBuffer*)(value + offset));
            }
        }
        *(value + 12) = 0;
        *(value + 28) = 0;
        *(value + 29) = 0;
        AllocMethodHandle((MethodInfoHandle*)(value + 32));
        InitManifestArray((ManifestArray*)(value + 36));
    }

    internal static unsafe Plugin.RootObject* GetOrAddRootObjectMapValue(RootObjectMap* h, CStringHandle* key)
    {
        int* entry = FindOrAddEntry((int*)h, HashString(key), (int*)key, true, 16U,
            (delegate*<int*, uint, uint, int*>)(delegate*<RootObjectMap.CPlex**, uint, uint, RootObjectMap.CPlex*>)&AllocRootObjectPlex, out bool added);
        if (added)
        {
            AllocRootObjectRef((Plugin.RootObject*)(entry + 3));
        }
        return (Plugin.RootObject*)(entry + 3);
    }

    internal static unsafe CStringHandle** GetOrAddStringMapValue(StringMap* h, CStringHandle* key)
    {
        int* entry = FindOrAddEntry((int*)h, HashString(key), (int*)key, true, 16U,
            (delegate*<int*, uint, uint, int*>)(delegate*<StringMap.CPlex**, uint, uint, StringMap.CPlex*>)&AllocStringPlex, out bool added);
        if (added)
        {
            *(entry + 3) = 0;
        }
        return (CStringHandle**)(entry + 3);
    }

    internal static unsafe void** GetOrAddPointerMapValue(PointerMap* h, uint key)
    {
        int* entry = FindOrAddEntry((int*)h, HashKeyShifted(key), (int*)&key, false, 16U,
            (delegate*<int*, uint, uint, int*>)(delegate*<PointerMap.CPlex**, uint, uint, PointerMap.CPlex*>)&AllocPointerPlex, out bool added);
        if (added)
        {
            *(entry + 3) = 0;
        }
        return (void**)(entry + 3);
    }

    internal static unsafe Plugin.ManifestDataCommands* FindCommandMapValue(CommandMap* h, CStringHandle* key)
    {
        int* entry = FindEntry((int*)h, HashString(key), (int*)key, true);
        return (entry == null) ? null : (Plugin.ManifestDataCommands*)(entry + 3);
    }

    internal static unsafe CStringHandle* FindIntBlockMapValue(IntBlockMap* h, int key)
    {
        int* entry = FindEntry((int*)h, HashIntKey(key), &key, false);
        return (entry == null) ? null : (CStringHandle*)(entry + 3);
    }

    internal static unsafe Plugin.RootObject* FindRootObjectMapValue(RootObjectMap* h, CStringHandle* key)
    {
        int* entry = FindEntry((int*)h, HashString(key), (int*)key, true);
        return (entry == null) ? null : (Plugin.RootObject*)(entry + 3);
    }

    internal static unsafe CStringHandle** FindStringMapValue(StringMap* h, CStringHandle* key)
    {
        int* entry = FindEntry((int*)h, HashString(key), (int*)key, true);
        return (entry == null) ? null : (CStringHandle**)(entry + 3);
    }

    internal static unsafe void FreeRootObjectAssoc(RootObjectMap* h, RootObjectMap.CAssoc* pAssoc)
    {
        // Same as FreePointerAssoc, after destructing the key and the value.
        ReleaseString((StringBuffer*)((int*)pAssoc + 2));
        DestructRootObjects((Plugin.RootObject*)((int*)pAssoc + 3), 1);
        *(int*)pAssoc = *((int*)h + 3);
        *((int*)h + 3) = (int)pAssoc;
        *((int*)h + 2) = *((int*)h + 2) + -1;
        if (*((int*)h + 2) == 0)
        {
            RemoveAllRootObjectMapEntries(h);
        }
    }

    internal static unsafe void RemoveAllBlockMapEntries(BlockMap* h)
    {
        for (int* entry = NextEntry((int*)h, null); entry != null; entry = NextEntry((int*)h, entry))
        {
            ReleaseString((StringBuffer*)(entry + 2));
            ReleaseString((StringBuffer*)(entry + 3));
        }
        FreeBlockPlexChain((BlockMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllIntBlockMapEntries(IntBlockMap* h)
    {
        for (int* entry = NextEntry((int*)h, null); entry != null; entry = NextEntry((int*)h, entry))
        {
            ReleaseString((StringBuffer*)(entry + 3));
        }
        FreeIntBlockPlexChain((IntBlockMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllCommandMapEntries(CommandMap* h)
    {
        for (int* entry = NextEntry((int*)h, null); entry != null; entry = NextEntry((int*)h, entry))
        {
            ReleaseString((StringBuffer*)(entry + 2));
            DestructCommands((Plugin.ManifestDataCommands*)(entry + 3), 1);
        }
        FreeCommandPlexChain((CommandMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllRootObjectMapEntries(RootObjectMap* h)
    {
        for (int* entry = NextEntry((int*)h, null); entry != null; entry = NextEntry((int*)h, entry))
        {
            ReleaseString((StringBuffer*)(entry + 2));
            DestructRootObjects((Plugin.RootObject*)(entry + 3), 1);
        }
        FreeRootObjectPlexChain((RootObjectMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllStringMapEntries(StringMap* h)
    {
        // The values are pointers the map does not own.
        for (int* entry = NextEntry((int*)h, null); entry != null; entry = NextEntry((int*)h, entry))
        {
            ReleaseString((StringBuffer*)(entry + 2));
        }
        FreeStringPlexChain((StringMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllPointerMapEntries(PointerMap* h)
    {
        // Keys and values are plain ints: nothing to destruct.
        FreePointerPlexChain((PointerMap.CPlex*)ClearEntries((int*)h));
    }

    internal static unsafe void RemoveAllListEntries(ListBase* h)
    {
        // Frees the entry nodes only, not what their values point to.
        int entry = *(int*)h;
        while (entry != 0)
        {
            int next = *((int*)entry + 1);
            delete((void*)entry);
            entry = next;
        }
        InitList(h);
    }

    internal static unsafe void RemoveAllHandleCacheEntries(HandleCache* h)
    {
        for (int index = 0; index < *((int*)h + 1); index++)
        {
            HandleSlot* slot = (HandleSlot*)(*(int*)h + index * 4);
            if (*(int*)slot != 0)
            {
                FreeGCHandle(slot);
            }
        }
        free((void*)*(int*)h);
        InitHandleCache(h);
    }

    internal static unsafe void CopyManifestParameters(Plugin.ManifestDataParameters* h, Plugin.ManifestDataParameters* p)
    {
        // The name and the Optional default are shared; the flag bytes and the rest are copied.
        AssignStringData((StringBuffer*)h, (StringBuffer*)p);
        AssignStringData((StringBuffer*)((byte*)h + 4), (StringBuffer*)((byte*)p + 4));
        memcpy_s((byte*)h + 8, 16U, (byte*)p + 8, 16U);
    }

    internal static unsafe void DestructManifestParameters(Plugin.ManifestDataParameters* h)
    {
        ReleaseString((StringBuffer*)h);
        ReleaseString((StringBuffer*)((byte*)h + 4));
    }

    internal static unsafe void DestructManifestCommands(Plugin.ManifestDataCommands* h)
    {
        for (int offset = 0; offset < 28; offset += 4)
        {
            if (offset != 12)
            {
                ReleaseString((StringBuffer*)((byte*)h + offset));
            }
        }
        FreeMethodHandle((MethodInfoHandle*)((byte*)h + 32));
        FreeManifestArray((ManifestArray*)((byte*)h + 36));
    }
}
