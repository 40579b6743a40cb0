// Stand-in for the oleaut32 call that the module makes: a BSTR is freed as the runtime's BSTR.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    public static unsafe void SysFreeString(char* bstrString)
    {
        if (bstrString != null)
        {
            Marshal.FreeBSTR((IntPtr)bstrString);
        }
    }
}
