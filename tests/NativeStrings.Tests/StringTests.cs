/*
 * Exercises the reference-counted native strings through raw slots: each slot is an int holding a
 * pointer to the characters, and the header with length, allocated length and reference count sits
 * 16 bytes before them. Set builds a slot, Text and Header read it back, and every test releases
 * each slot it made, since buffers are shared and counted.
 */
using NativeStrings;
using Xunit;

public unsafe class StringTests
{
	// A string slot made from text.
	internal static void Set(int* slot, string text)
	{
		// The slot is made a valid empty string first, so AssignWideString has a string to
		// replace.
		Module1.InitEmptyString((StringBuffer*)slot);
		fixed (char* chars = text)
		{
			Module1.AssignWideString((CStringHandle*)slot, chars);
		}
	}

	/// <summary>
	/// Reads characters up to the null terminator.
	/// </summary>
	internal static string Text(int* slot) => new string(*(char**)slot);

	// Header ints: [1] length, [2] allocated length, [3] references.
	internal static int* Header(int* slot) => (int*)(*slot - 16);

	internal static void Release(int* slot) => Module1.ReleaseString((StringBuffer*)slot);

	[Fact]
	public void AssignStringCopySharesTheSourceAndReleasesTheOld()
	{
		int a, b;
		Set(&a, "abc");
		Set(&b, "xyz");
		Module1.AssignStringCopy((CStringHandle*)&b, (CStringHandle*)&a);
		// Equal slot values mean both handles point at one buffer, whose reference count is now 2.
		Assert.Equal(a, b);
		Assert.Equal(3, Header(&a)[1]);
		Assert.Equal(2, Header(&a)[3]);
		// Releasing a drops one reference, and b still reads the shared text.
		Release(&a);
		Assert.Equal("abc", Text(&b));
		Release(&b);
	}

	[Fact]
	public void AssignStringGivesASecondHandleToTheSameBuffer()
	{
		int a, b;
		Set(&a, "abc");
		Module1.AssignString((CStringHandle*)&b, (CStringHandle*)&a);
		Assert.Equal(a, b);
		Assert.Equal(2, Header(&a)[3]);
		Release(&b);
		Assert.Equal(1, Header(&a)[3]);
		Release(&a);
	}

	[Fact]
	public void WritingToASharedBufferForksIt()
	{
		int a, b;
		Set(&a, "abc");
		Module1.AssignString((CStringHandle*)&b, (CStringHandle*)&a);
		// The buffer is shared, so b gets its own copy before the write; afterwards each buffer
		// has a count of 1.
		char* chars = Module1.EnsureUniqueString((StringBuffer*)&b);
		chars[0] = 'X';
		Assert.NotEqual(a, b);
		Assert.Equal("abc", Text(&a));
		Assert.Equal("Xbc", Text(&b));
		Assert.Equal(1, Header(&a)[3]);
		Assert.Equal(1, Header(&b)[3]);
		Release(&a);
		Release(&b);
	}

	[Fact]
	public void AppendTakesCharactersFromTheStringItself()
	{
		int a;
		Set(&a, "ab");
		// The source is a's own characters, so they must stay readable while the append grows a.
		Module1.AppendWideString((CStringHandle*)&a, *(char**)&a);
		Assert.Equal("abab", Text(&a));
		Assert.Equal(4, Header(&a)[1]);
		Release(&a);
	}

	[Fact]
	public void AppendCharAddsOneCharacter()
	{
		int a;
		Set(&a, "ab");
		Module1.AppendChar((CStringHandle*)&a, (sbyte)'!');
		Assert.Equal("ab!", Text(&a));
		Release(&a);
	}

	[Fact]
	public void TrimWhitespaceTrimsBothEndsAndLeavesTheSharer()
	{
		int a, b;
		Set(&a, " \t the quick brown fox  ");
		Module1.AssignString((CStringHandle*)&b, (CStringHandle*)&a);
		Module1.TrimWhitespace((CStringHandle*)&b);
		Assert.Equal("the quick brown fox", Text(&b));
		// 19 is the length of "the quick brown fox" once the leading space, tab and space and the
		// two trailing spaces are gone.
		Assert.Equal(19, Header(&b)[1]);
		Assert.Equal(" \t the quick brown fox  ", Text(&a));
		// Now a holds its buffer alone and the characters move down within it.
		Module1.TrimWhitespace((CStringHandle*)&a);
		Assert.Equal("the quick brown fox", Text(&a));
		Release(&a);
		Release(&b);
	}

	[Fact]
	public void EqualsWideStringComparesTheCharacters()
	{
		int a;
		Set(&a, "abc");
		fixed (char* same = "abc", other = "abd")
		{
			Assert.True(Module1.EqualsWideString((CStringHandle*)&a, same));
			Assert.False(Module1.EqualsWideString((CStringHandle*)&a, other));
		}
		Release(&a);
	}

	[Fact]
	public void IsEqualToWideStringIsTrueForEqualStrings()
	{
		int a;
		Set(&a, "abc");
		fixed (char* same = "abc", other = "ab")
		{
			Assert.True(Module1.IsEqualToWideString((CStringHandle*)&a, same));
			Assert.False(Module1.IsEqualToWideString((CStringHandle*)&a, other));
		}
		Release(&a);
	}

	[Fact]
	public void IsNotLessThanStringIsTrueWhenThePlainStringSortsAtOrAfter()
	{
		int a;
		Set(&a, "abc");
		fixed (char* later = "abd", earlier = "abb")
		{
			// The plain string comes first: "abd" sorts after "abc", so the result is true.
			Assert.True(Module1.IsNotLessThanString(later, (CStringHandle*)&a));
			Assert.False(Module1.IsNotLessThanString(earlier, (CStringHandle*)&a));
		}
		Release(&a);
	}

	[Fact]
	public void CompareWideStringsOrdersHighUnitsAfterAscii()
	{
		fixed (char* high = "\uFF21", ascii = "A")
		{
			// Units compare by value, so 0xFF21 sorts after 0x41, and the result is 1 or -1.
			Assert.Equal(1, Module1.CompareWideStrings(high, ascii));
			Assert.Equal(-1, Module1.CompareWideStrings(ascii, high));
		}
	}

	[Fact]
	public void GrowingPastTheAllocatedLengthDoublesItAndKeepsTheText()
	{
		int a;
		Set(&a, "abc");
		// A new string is allocated at exactly its length; asking for 4 doubles the allocated
		// length to 6.
		Assert.Equal(3, Header(&a)[2]);
		Module1.GetBufferSetLength((StringBuffer*)&a, 4);
		Assert.Equal(6, Header(&a)[2]);
		Assert.Equal("abc", Text(&a));
		Release(&a);
	}
}
