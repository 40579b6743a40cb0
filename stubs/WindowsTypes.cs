// Stand-in: the Windows SDK types that the module's signatures name, as plain structs of their
// 32-bit sizes. Handles are opaque: only their addresses are passed around.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HKEY__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HRSRC__
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagVARIANT
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _variant_t
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct _bstr_t
{
	/// <summary>
	/// +0 the wide string, +4 the narrow copy, +8 the reference count.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct Data_t
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _com_error
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 592)]
internal struct _WIN32_FIND_DATAW
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo
{
}
