using System.Runtime.InteropServices;

namespace b
{
	internal class Progress
	{
		internal enum State
		{
			Uninitialized,
			Started,
			Completed
		}
	}

	/// <summary>
	/// An exit-list slot: a GC handle as an int, 0 when empty.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct ExitList
	{
	}

	/// <summary>
	/// A GC handle slot whose target is the message of the start-up stage that runs.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LanguageSupport
	{
	}

	internal class ThisModule
	{
	}
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}
