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
    public static unsafe int SendMessageW(HWND__* hWnd, uint Msg, uint wParam, int lParam)
    {
        ProjectorWindow window = ProjectorWindow.FromHandle((IntPtr)hWnd);
        if (window == null || Msg != WM_COPYDATA)
        {
            return 0;
        }
        int* copyData = (int*)lParam;
        string text = new string((char*)copyData[2], 0, copyData[1] / 2).TrimEnd('\0');
        return window.Receive(text) ? 1 : 0;
    }

    public static unsafe int GetClassNameW(HWND__* hWnd, char* lpClassName, int nMaxCount)
    {
        ProjectorWindow window = ProjectorWindow.FromHandle((IntPtr)hWnd);
        if (window == null || nMaxCount <= 0)
        {
            return 0;
        }
        int length = Math.Min(window.ClassName.Length, nMaxCount - 1);
        for (int index = 0; index < length; index++)
        {
            lpClassName[index] = window.ClassName[index];
        }
        lpClassName[length] = '\0';
        return length;
    }
}
