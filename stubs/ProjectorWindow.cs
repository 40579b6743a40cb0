// Stand-in for the projector's window (the projector is the host program and is not rebuilt): a
// window with a class name that takes WM_COPYDATA through the SendMessageW stand-in and keeps the
// texts it received, for the example and the tests to read.
using System;
using System.Collections.Generic;
using System.Threading;

public class ProjectorWindow : IDisposable
{
    private static readonly Dictionary<IntPtr, ProjectorWindow> Windows = new Dictionary<IntPtr, ProjectorWindow>();
    private static int LastHandle = 0x10000;

    private readonly List<string> m_received = new List<string>();

    public ProjectorWindow(string strClassName)
    {
        ClassName = strClassName;
        TakesData = true;
        lock (Windows)
        {
            Handle = (IntPtr)(LastHandle += 4);
            Windows.Add(Handle, this);
        }
    }

    public IntPtr Handle { get; }

    public string ClassName { get; }

    /// <summary>
    /// A window that does not take data answers WM_COPYDATA with 0.
    /// </summary>
    public bool TakesData { get; set; }

    public string[] Received
    {
        get
        {
            lock (m_received)
            {
                return m_received.ToArray();
            }
        }
    }

    /// <summary>
    /// Waits until the window has received nCount texts; false when the time ran out first.
    /// </summary>
    public bool WaitForReceived(int nCount, int nMilliseconds)
    {
        lock (m_received)
        {
            while (m_received.Count < nCount)
            {
                if (!Monitor.Wait(m_received, nMilliseconds))
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal bool Receive(string strText)
    {
        if (!TakesData)
        {
            return false;
        }
        lock (m_received)
        {
            m_received.Add(strText);
            Monitor.PulseAll(m_received);
        }
        return true;
    }

    internal static ProjectorWindow FromHandle(IntPtr hWnd)
    {
        lock (Windows)
        {
            Windows.TryGetValue(hWnd, out ProjectorWindow window);
            return window;
        }
    }

    public void Dispose()
    {
        lock (Windows)
        {
            Windows.Remove(Handle);
        }
    }
}
