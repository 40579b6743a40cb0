using System.Runtime.InteropServices;

namespace NativeStrings
{
	/// <summary>
	/// A string slot: the pointer to its characters, with the CStringData header 16 bytes before them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct StringBuffer
	{
	}

	/// <summary>
	/// +0 string manager, +4 length, +8 allocated length, +12 references (negative when locked).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CStringData
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct IAtlStringMgr
	{
	}

	/// <summary>
	/// +0 the buffer pointer, +4 an inline area of 10 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct InlineCharBuffer
	{
	}

	/// <summary>
	/// +0 the length in characters (16 bits), +2 the characters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct ATLSTRINGRESOURCEIMAGE
	{
	}
}
