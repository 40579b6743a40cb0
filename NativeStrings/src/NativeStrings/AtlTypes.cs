/*
 * Gives native types an exact byte size without any fields, so they can be embedded and pointed to
 * at the right offsets; their contents are reached only through pointer arithmetic.
 */
using System.Runtime.InteropServices;

namespace NativeStrings
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct ComBstr
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CComVariant
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CHandle
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CRegKey
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CAtlException
	{
	}

	/// <summary>
	/// Size 1 is the least a struct can take.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 1)]
	internal struct CAtlReleaseManagedClassFactories
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct CComCriticalSection
	{
	}

	/// <summary>
	/// +0 the size, +4 the module's instance.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CAtlBaseModule
	{
	}
}
