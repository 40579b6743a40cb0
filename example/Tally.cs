/*
 * A sample plug-in the host loads: each instance keeps one running total, and the tally name, as
 * moniker, picks the instance. At most three instances exist, the default one included. Add and
 * Divide run on the caller's thread and reply with the new total, and CountWords runs on its own
 * thread.
 */
using System.Globalization;
using System.Threading;
using NetPlugin;

/// <summary>
/// A sample plug-in, as a plug-in author writes one: named running totals.
/// </summary>
[PluginVersion(Major = 1, Minor = 2)]
[Author("Example Author")]
[MaxInstances(3)]
[Description("Keeps named running totals.")]
[ErrorDefinition(1, "Division by zero")]
public class Tally
{
	/// <summary>
	/// Each instance has its own total, so "Tally.Add, rent, 5" and "Tally.Add, food, 2" add to
	/// different totals.
	/// </summary>
	private double m_dTotal;

	[Description("Adds a value to a tally and gives its new total.")]
	public void Add([Moniker] [Description("The tally's name")] string strTally,
		[Optional("1")] [Description("The value to add")] double dValue, IOutParameter total)
	{
		m_dTotal += dValue;
		total.SetValue(m_dTotal.ToString(CultureInfo.InvariantCulture));
	}

	[Description("Divides a tally by a value.")]
	[return: ErrorCode(1)]
	public int Divide([Moniker] string strTally, double dDivisor, IOutParameter total)
	{
		// Returning 1 leaves total unset, so the reply is just "error=1 Division by zero".
		if (dDivisor == 0)
		{
			return 1;
		}
		m_dTotal /= dDivisor;
		total.SetValue(m_dTotal.ToString(CultureInfo.InvariantCulture));
		return 0;
	}

	[AsyncOnly]
	[Description("Counts the words of a text, slowly, on a thread of its own.")]
	public void CountWords(string strText, IOutParameter words)
	{
		Thread.Sleep(200);
		// Empty entries are dropped, so "a  b" counts as 2.
		words.SetValue(strText.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Length.ToString(CultureInfo.InvariantCulture));
	}
}
