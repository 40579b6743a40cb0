using System.Runtime.InteropServices;

/// <summary>
/// The attached projector: +0 its GUID (a string), +4 its window, +8 the CDataList of what could not
/// be delivered yet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct CProxy
{
	/// <summary>
	/// +0 the window, +4 the string for it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CData
	{
	}

	/// <summary>
	/// A ListBase of CData pointers: +0 head, +4 count, +8 tail.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct CDataList
	{
	}
}

/// <summary>
/// One plug-in call: +0 the condition code pointer, +4 the MethodInfo handle, +8 the instance
/// handle, +12 the OutParamArray, +24 the reply window and +28 the reply CDataList (0: the attached
/// projector's), +32 the Plugin, +36 the condition code, +40 the async flag byte, +64 the parameter
/// array handle.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
internal struct NCIParameters
{
}

/// <summary>
/// +0 the NCIParameters of the call, +4 the thread's handle.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NCIThread
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct NCIComInit
{
}
