/*
 * Checks wide-string length counting and the alphanumeric test on pinned characters.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StringHelperTests
{
	[Fact]
	public unsafe void MeasuresPinnedWideStrings()
	{
		fixed (char* text = "ab1 ")
		{
			Assert.Equal(4, Module1.GetWideStringLength(text));
			// Four characters in, the pinned string ends in its null terminator.
			Assert.Equal(0, Module1.GetWideStringLength(text + 4));
			Assert.Equal(1, Module1.NC_isalnum(text[2]));
			Assert.Equal(0, Module1.NC_isalnum(text[3]));
		}
	}
}
