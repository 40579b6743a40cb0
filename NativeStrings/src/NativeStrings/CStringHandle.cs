/*
 * Sets one string handle from a clone of another handle's data block.
 */
using System.Runtime.InteropServices;

namespace NativeStrings
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CStringHandle
	{
		public static unsafe void ShareBuffer(CStringHandle* h, CStringHandle* p)
		{
			// Handles store the block address plus 16, so step back first.
			CStringData* data = Module1.CloneData((CStringData*)(*(int*)p - 16));
			*(int*)h = (int)data + 16;
		}
	}
}
