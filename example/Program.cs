using System;

/// <summary>
/// Does the projector's part: makes its window, starts the host, loads this assembly's plug-in,
/// sends FSCommands and prints what the window received.
/// </summary>
public static class Program
{
	public static int Main()
	{
		const string guid = "{5B0E7D4A-2C61-4F0B-9D3E-7A1C8E6F2B90}";
		using (ProjectorWindow window = new ProjectorWindow(guid))
		{
			PluginHost.Start();
			PluginHost.Attach(guid, window.Handle);
			PluginHost.Load(typeof(Program).Assembly.Location);
			string[] commands =
			{
				"Tally.Add, apples, 2.5",
				"Tally.Add, apples",
				"tally.divide, apples, 0",
				"Tally.Divide, apples, 7",
				"Tally.Multiply, apples, 2",
				"Tally.Add, pears, x",
				"Tally.CountWords, the quick brown fox",
				"Tally.Add, pears, 4",
				"Tally.Add, plums, 1",
			};
			foreach (string command in commands)
			{
				Console.WriteLine("> {0}  (condition code {1})", command, PluginHost.FSCommand(command));
			}
			window.WaitForReceived(commands.Length, 5000);
			Console.WriteLine();
			Console.WriteLine("The projector's window received:");
			foreach (string text in window.Received)
			{
				Console.WriteLine("  " + text.TrimEnd('\n').Replace("\n", "\n  "));
			}
			return window.Received.Length == commands.Length ? 0 : 1;
		}
	}
}
