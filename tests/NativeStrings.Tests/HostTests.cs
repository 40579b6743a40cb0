/*
 * End-to-end tests through PluginHost against a projector window whose class name is a fresh GUID.
 * Each test starts the host, attaches the window and loads this assembly, whose Pair and Counter
 * types are plug-ins. They check reply texts, condition codes, refusals, async delivery, instance
 * limits by moniker, and the queueing of text the window refuses.
 */
using System;
using System.Threading;
using NetPlugin;
using Xunit;

[PluginVersion]
[MaxInstances(2)]
public class Pair
{
	private int m_nCalls;

	/// <summary>
	/// Each instance counts its own calls; the limit of 2 is filled by the default instance plus
	/// one named instance.
	/// </summary>
	public void Count([Moniker] string strName, IOutParameter calls)
	{
		calls.SetValue((++m_nCalls).ToString());
	}
}

[PluginVersion]
[ErrorDefinition(7, "Too big")]
public class Counter
{
	/// <summary>
	/// Holds Echo back until the test has checked that no reply arrived yet.
	/// </summary>
	public static readonly ManualResetEvent Gate = new ManualResetEvent(false);

	private int m_nTotal;

	[return: ErrorCode(7)]
	public int Add([Moniker] string strName, [Optional("1")] int nValue, IOutParameter total)
	{
		if (nValue > 100)
		{
			return 7;
		}
		m_nTotal += nValue;
		total.SetValue(m_nTotal.ToString());
		return 0;
	}

	[AsyncOnly]
	public void Echo(string strText, IOutParameter echo)
	{
		Gate.WaitOne();
		echo.SetValue(strText + " on " + (Thread.CurrentThread.IsThreadPoolThread ? "pool" : "own thread"));
	}
}

public class HostTests : IDisposable
{
	/// <summary>
	/// DeliverData sends only to a window whose class name is the attached GUID.
	/// </summary>
	private readonly ProjectorWindow m_window = new ProjectorWindow(Guid.NewGuid().ToString("B"));

	/// <summary>
	/// Plug-ins and their instances outlive a single test, because a later Start and Load reuse
	/// them; that is why each test uses its own moniker.
	/// </summary>
	public HostTests()
	{
		PluginHost.Start();
		PluginHost.Attach(m_window.ClassName, m_window.Handle);
		PluginHost.Load(typeof(Counter).Assembly.Location);
	}

	public void Dispose() => m_window.Dispose();

	[Fact]
	public void SynchronousCallRepliesWithItsOutputs()
	{
		Assert.Equal(0, PluginHost.FSCommand("Counter.Add, sync, 5"));
		// Case and whitespace are ignored, and the missing nValue takes "1": 5 + 1 = 6.
		Assert.Equal(0, PluginHost.FSCommand("  counter.ADD ,\tsync "));
		Assert.Equal(new[] { "total=5\n", "total=6\n" }, m_window.Received);
	}

	[Fact]
	public void ErrorsAndRefusalsReplyWithAnErrorLine()
	{
		Assert.Equal(7, PluginHost.FSCommand("Counter.Add, errors, 101"));
		Assert.Equal(Module1.UnknownCommand, PluginHost.FSCommand("Counter.Subtract, errors"));
		Assert.Equal(Module1.UnknownCommand, PluginHost.FSCommand("Nobody.Add"));
		// "five" cannot be converted to int.
		Assert.Equal(Module1.BadArgument, PluginHost.FSCommand("Counter.Add, errors, five"));
		// The required strName is missing.
		Assert.Equal(Module1.BadArgument, PluginHost.FSCommand("Counter.Add"));
		Assert.Equal(new[] { "error=7 Too big\n", "error=-1 Unknown command\n", "error=-1 Unknown command\n",
			"error=-2 Bad argument\n", "error=-2 Bad argument\n" }, m_window.Received);
	}

	[Fact]
	public void AsyncCallRepliesWhenItEnds()
	{
		Counter.Gate.Reset();
		Assert.Equal(0, PluginHost.FSCommand("Counter.Echo, hello"));
		// Echo is still waiting on Gate, so no reply has been sent.
		Assert.Empty(m_window.Received);
		Counter.Gate.Set();
		Assert.True(m_window.WaitForReceived(1, 5000));
		Assert.Equal("echo=hello on own thread\n", m_window.Received[0]);
	}

	[Fact]
	public void MonikersNameInstancesUpToTheLimit()
	{
		PluginHost.FSCommand("Pair.Count, first");
		PluginHost.FSCommand("Pair.Count, first");
		// The empty moniker picks the default instance, whose count starts at 1.
		PluginHost.FSCommand("Pair.Count, ");
		// "third" would be a third instance, which the limit of 2 refuses.
		Assert.Equal(Module1.TooManyInstances, PluginHost.FSCommand("Pair.Count, third"));
		Assert.Equal(new[] { "calls=1\n", "calls=2\n", "calls=1\n", "error=-3 Too many instances\n" }, m_window.Received);
	}

	[Fact]
	public unsafe void UndeliveredTextIsHandedOverFirstNextTime()
	{
		// The window refuses, so the text stays in the proxy's list.
		m_window.TakesData = false;
		PluginHost.FSCommand("Counter.Add, list, 1");
		Assert.Empty(m_window.Received);
		Assert.Equal(1, Module1.GetProxyDataListCount((CProxy.CDataList*)((byte*)Module1.Proxy + 8)));
		m_window.TakesData = true;
		// The queued text is delivered first and then the new one, which empties the list.
		PluginHost.FSCommand("Counter.Add, list, 1");
		Assert.Equal(new[] { "total=1\n", "total=2\n" }, m_window.Received);
		Assert.Equal(0, Module1.GetProxyDataListCount((CProxy.CDataList*)((byte*)Module1.Proxy + 8)));
	}
}
