using System.Runtime.InteropServices;

namespace NativeStrings
{
	/// <summary>
	/// +0 the block of 24-byte ManifestDataParameters, +4 the count, +8 the capacity.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct ManifestArray
	{
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Wrapper
		{
		}
	}

	/// <summary>
	/// +0 the block of 4-byte OutParam handles, +4 the count, +8 the capacity.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct OutParamArray
	{
		[StructLayout(LayoutKind.Sequential, Size = 4)]
		internal struct Wrapper
		{
		}
	}
}
