using System.Runtime.InteropServices;

// One mutex wait per unit that guards with one: each holds the mutex handle while it is waited on.
namespace dh
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dk
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dl
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dm
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dq
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dr
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}

namespace dt
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CWait
	{
	}
}
