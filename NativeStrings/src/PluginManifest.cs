using System.Runtime.InteropServices;

internal partial struct Plugin
{
	/// <summary>
	/// Two strings: the plug-in's name and its description.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct ManifestData
	{
	}

	/// <summary>
	/// Strings at 0 (the name), 4, 8, 16, 20 and 24, flag bytes at 12 (async), 28 and 29, the
	/// MethodInfo handle at 32 and the ManifestArray of parameters at 36.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal struct ManifestDataCommands
	{
	}

	/// <summary>
	/// +0 the name, +4 the Optional default, flag bytes at +8 (optional), +9 (moniker) and +10
	/// (an IOutParameter).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct ManifestDataParameters
	{
	}
}
