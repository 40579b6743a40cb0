using System.Runtime.InteropServices;

// Slots of 4 bytes that hold a GC handle as an int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HandleSlot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ObjectHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct AssemblyHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MethodInfoHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ObjectArrayHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct OutParamHandle
{
}

/// <summary>
/// +0 a block of 4-byte GC handles, +4 the count, +8 the capacity.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct HandleCache
{
}

/// <summary>
/// +0 the head entry, +4 the count, +8 the tail entry.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct ListBase
{
	/// <summary>
	/// +0 the value, +4 the next entry, +8 the previous entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct CListEntry
	{
	}
}

// Maps: +0 bucket table, +4 bucket count, +8 count, +12 free list, +16 block chain, +20 block size.
// An entry holds next, hash, key and value; a block (CPlex) has an 8-byte header before its entries.
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct BlockMap
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct IntBlockMap
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CommandMap
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct StringMap
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct RootObjectMap
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CAssoc
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct PointerMap
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CAssoc
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CPlex
	{
	}
}
