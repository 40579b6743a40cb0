// Stand-in for the user32 calls that the module makes, on the stand-in windows of ProjectorWindow.cs:
// WM_COPYDATA goes to the window's Receive, and a window's class name is the one it was made with.
using System;

internal partial class Module1
{
    private const uint WM_COPYDATA = 0x004A;

    /// <summary>
    /// WM_COPYDATA's lParam points to a COPYDATASTRUCT: +0 dwData, +4 cbData (bytes), +8 lpData.
    /// Returns what the window answered, 0 for a window that is gone or a message it does not take.
    /// </summary>
    public static unsafe int SendMessageW(HWND__* p0, uint p1, uint p2, int p3)
    {
        ProjectorWindow window = ProjectorWindow.FromHandle((IntPtr)p0);
        if (window == null || p1 != WM_COPYDATA)
        {
            return 0;
        }
        int* copyData = (int*)p3;
        string text = new string((char*)copyData[2], 0, copyData[1] / 2).TrimEnd('\0');
        return window.Receive(text) ? 1 : 0;
    }

    public static unsafe int GetClassNameW(HWND__* p0, char* p1, int p2)
    {
        ProjectorWindow window = ProjectorWindow.FromHandle((IntPtr)p0);
        if (window == null || p2 <= 0)
        {
            return 0;
        }
        int length = Math.Min(window.ClassName.Length, p2 - 1);
        for (int index = 0; index < length; index++)
        {
            p1[index] = window.ClassName[index];
        }
        p1[length] = '\0';
        return length;
    }
}
