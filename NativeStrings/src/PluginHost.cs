using System;
using System.Reflection;

/// <summary>
/// What the projector calls: start the module, attach the projector's window, load plug-in
/// assemblies and pass FSCommands to them. Replies reach the attached window through WM_COPYDATA.
/// </summary>
public static class PluginHost
{
	public static void Start()
	{
		Module1.StartHost();
	}

	/// <summary>
	/// strGUID names the projector: its window's class name.
	/// </summary>
	public static unsafe void Attach(string strGUID, IntPtr hWnd)
	{
		Module1.AttachProxy(strGUID, (HWND__*)hWnd);
	}

	public static void Load(string strAssemblyPath)
	{
		Module1.LoadPlugins(Assembly.LoadFrom(strAssemblyPath));
	}

	/// <summary>
	/// "Plugin.Command[,argument,...]"; returns the condition code, 0 for a call that runs on its own
	/// thread.
	/// </summary>
	public static unsafe int FSCommand(string strCommand)
	{
		char* command = Module1.ToBstr(strCommand);
		try
		{
			return Module1.SafeDispatch(command);
		}
		finally
		{
			Module1.SysFreeString(command);
		}
	}
}
