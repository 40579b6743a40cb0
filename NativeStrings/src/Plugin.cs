/*
 * Native 4-byte RootObject slots hold GCHandle pointers to managed objects; duplicating allocates
 * a second handle to the same target, and freeing releases one.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 128)]
internal partial struct Plugin
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	[CLSCompliant(false)]
	public struct RootObject
	{
		public static unsafe void DuplicateHandle(Plugin.RootObject* h, Plugin.RootObject* p)
		{
			IntPtr source = new IntPtr(*(int*)p);
			GCHandle handle = GCHandle.FromIntPtr(source);
			// Separate handles let each slot be freed on its own.
			IntPtr copy = GCHandle.ToIntPtr(GCHandle.Alloc(handle.Target));
			*(int*)h = copy.ToInt32();
		}

		public static unsafe void FreeHandle(Plugin.RootObject* h)
		{
			IntPtr source = new IntPtr(*(int*)h);
			GCHandle handle = GCHandle.FromIntPtr(source);
			handle.Free();
			*(int*)h = 0;
		}
	}
}
