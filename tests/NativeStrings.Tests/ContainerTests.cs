/*
 * Unit tests for the native containers the host builds its tables from: the growable manifest and
 * output-parameter arrays, the string-, int- and pointer-keyed maps, and root-object handles.
 * Memory is filled by hand in the layouts the host uses. The tests check counts, replacement on a
 * second set, copying, removal, out-of-range access, and the share count of strings, read at
 * Header(...)[3].
 */
using System;
using System.Runtime.InteropServices;
using NativeStrings;
using Xunit;
using static StringTests;

public unsafe class ContainerTests
{
	// A 24-byte ManifestDataParameters named name, flagged optional.
	static void SetParameter(int* p, string name)
	{
		Set(p, name);
		Set(p + 1, "");
		// The flags and the remaining words are zeroed before the optional byte is set.
		for (int i = 2; i < 6; i++)
		{
			p[i] = 0;
		}
		*((byte*)p + 8) = 1;
	}

	static ManifestArray* NewManifestArray(params string[] names)
	{
		ManifestArray* array = Module1.InitManifestArray((ManifestArray*)Module1.malloc(12));
		int* p = stackalloc int[6];
		foreach (string name in names)
		{
			SetParameter(p, name);
			Module1.AddManifestEntry(array, (Plugin.ManifestDataParameters*)p);
			// The array stores a copy, so the scratch parameter is destructed and reused for each
			// name.
			Module1.DestructManifestParameters((Plugin.ManifestDataParameters*)p);
		}
		return array;
	}

	static string NameAt(ManifestArray* array, int index) => Text((int*)Module1.GetManifestEntry(array, index));

	/// <summary>
	/// FreeManifestArray releases the entries; the header came from malloc, so it is freed
	/// separately.
	/// </summary>
	static void FreeManifestArray(ManifestArray* array)
	{
		Module1.FreeManifestArray(array);
		Module1.free(array);
	}

	[Fact]
	public void ManifestArrayGrowsPastItsCapacityAndCopiesEntries()
	{
		ManifestArray* array = NewManifestArray("a", "b", "c");
		Assert.Equal(3, Module1.GetManifestCount(array));
		// After three adds, the int at index 2 of the header holds 4.
		Assert.Equal(4, ((int*)array)[2]);
		Assert.Equal("b", NameAt(array, 1));
		// The optional flag set by SetParameter survives the copy into the array.
		Assert.Equal(1, *((byte*)Module1.GetManifestEntry(array, 1) + 8));
		FreeManifestArray(array);
	}

	[Fact]
	public void ManifestArrayRemovesFromTheMiddle()
	{
		ManifestArray* array = NewManifestArray("a", "b", "c");
		// Removal returns 1 and shifts later entries down, so "c" moves from index 2 to index 1.
		Assert.Equal(1, Module1.RemoveManifestEntry(array, 1));
		Assert.Equal(2, Module1.GetManifestCount(array));
		Assert.Equal("c", NameAt(array, 1));
		FreeManifestArray(array);
	}

	[Fact]
	public void CopyManifestArraySharesTheNames()
	{
		ManifestArray* source = NewManifestArray("a", "b");
		ManifestArray* copy = NewManifestArray("x");
		// Copying replaces copy's "x" with the source's entries, and "b" is then held by both
		// arrays, so its count is 2.
		Module1.CopyManifestArray(copy, source);
		Assert.Equal(2, Module1.GetManifestCount(copy));
		Assert.Equal("b", NameAt(copy, 1));
		Assert.Equal(2, Header((int*)Module1.GetManifestEntry(source, 1))[3]);
		FreeManifestArray(copy);
		FreeManifestArray(source);
	}

	[Fact]
	public void ManifestIndexOutOfRangeRaises()
	{
		ManifestArray* array = NewManifestArray("a");
		// Index 1 of a one-entry array throws ExternalException.
		Assert.Throws<ExternalException>(() => Module1.GetManifestEntry(array, 1));
		FreeManifestArray(array);
	}

	[Fact]
	public void OutParamArrayGrowsAndHoldsItsOwnHandles()
	{
		OutParamArray* array = Module1.InitOutParamArray((OutParamArray*)Module1.malloc(12));
		OutParam[] values = { new OutParam("a"), new OutParam("b"), new OutParam("c") };
		int handle;
		foreach (OutParam value in values)
		{
			Module1.AllocOutParamHandle((OutParamHandle*)&handle, value);
			Module1.AddOutParam(array, (OutParamHandle*)&handle);
			// Freeing the local handle leaves the array's own one, so values[1] is still found.
			Module1.FreeOutParamHandle((OutParamHandle*)&handle);
		}
		Assert.Equal(3, Module1.GetOutParamCount(array));
		Assert.Equal(4, ((int*)array)[2]);
		Assert.Same(values[1], Module1.GetOutParamTarget(Module1.GetOutParamEntry(array, 1)));
		Assert.Throws<ExternalException>(() => Module1.GetOutParamEntry(array, 3));
		Module1.FreeOutParamArray(array);
		Module1.free(array);
	}

	[Fact]
	public void StringKeysSetAgainReplaceAndRemoveAllEmpties()
	{
		// Block size 2: the third key takes a second block.
		int* map = stackalloc int[6];
		Module1.InitBlockMap((BlockMap*)map, 2);
		int k1, k2, k3, value;
		Set(&k1, "one");
		Set(&k2, "two");
		Set(&k3, "three");
		Set(&value, "v1");
		Module1.SetBlockMapValue((BlockMap*)map, (CStringHandle*)&k1, (CStringHandle*)&value);
		Set(&value, "v2");
		Module1.SetBlockMapValue((BlockMap*)map, (CStringHandle*)&k1, (CStringHandle*)&value);
		Module1.SetBlockMapValue((BlockMap*)map, (CStringHandle*)&k2, (CStringHandle*)&value);
		Module1.SetBlockMapValue((BlockMap*)map, (CStringHandle*)&k3, (CStringHandle*)&value);
		// map[2] is the count: setting "one" again replaced its value, so there are three keys.
		Assert.Equal(3, map[2]);
		Assert.Equal("v2", Text((int*)Module1.GetOrAddBlockMapValue((BlockMap*)map, (CStringHandle*)&k1)));
		// The local plus three map entries hold "v2", which makes 4.
		Assert.Equal(4, Header(&value)[3]);
		Module1.FreeBlockMap((BlockMap*)map);
		// Freeing zeroes every field except those at 1 and 5, which keep their values.
		Assert.Equal(new[] { 0, 17, 0, 0, 0, 2 }, new[] { map[0], map[1], map[2], map[3], map[4], map[5] });
		// The map released its shares of the value and the key, so only the locals hold them.
		Assert.Equal(1, Header(&value)[3]);
		Assert.Equal(1, Header(&k1)[3]);
		Release(&k1);
		Release(&k2);
		Release(&k3);
		Release(&value);
	}

	[Fact]
	public void CommandMapSetAgainCopiesTheCommand()
	{
		int* map = stackalloc int[6];
		Module1.InitCommandMap((CommandMap*)map, 10);
		// The command is built by hand: seven strings, the async byte at 12 set through
		// command[3], the method handle at int 8 and the parameter array at int 9.
		int* command = stackalloc int[12];
		for (int i = 0; i < 7; i++)
		{
			Set(command + i, i == 0 ? "Run" : "");
		}
		command[3] = 1;
		command[7] = 0;
		Module1.AllocMethodHandle((MethodInfoHandle*)(command + 8));
		ManifestArray* parameters = NewManifestArray("p");
		Module1.CopyManifestArray(Module1.InitManifestArray((ManifestArray*)(command + 9)), parameters);
		FreeManifestArray(parameters);
		Module1.SetCommandMapValue((CommandMap*)map, (CStringHandle*)command, (Plugin.ManifestDataCommands*)command);
		// Setting the same key again keeps one entry and stores a fresh copy.
		Module1.SetCommandMapValue((CommandMap*)map, (CStringHandle*)command, (Plugin.ManifestDataCommands*)command);
		Assert.Equal(1, map[2]);
		int* found = (int*)Module1.FindCommandMapValue((CommandMap*)map, (CStringHandle*)command);
		Assert.Equal("Run", Text(found));
		Assert.Equal(1, ((byte*)found)[12]);
		Assert.Equal("p", NameAt((ManifestArray*)(found + 9), 0));
		// command + 1 holds an empty string, and no command has that key.
		Assert.True(Module1.FindCommandMapValue((CommandMap*)map, (CStringHandle*)(command + 1)) == null);
		Module1.FreeCommandMap((CommandMap*)map);
		Assert.Equal(0, map[2]);
		// After FreeCommandMap, the name's count is back to 1, held only by the local command.
		Assert.Equal(1, Header(command)[3]);
		Module1.DestructManifestCommands((Plugin.ManifestDataCommands*)command);
	}

	[Fact]
	public void RootObjectMapRemovesKeys()
	{
		int* map = stackalloc int[6];
		Module1.InitRootObjectMap((RootObjectMap*)map, 10);
		object first = new object(), second = new object();
		int r1 = (int)GCHandle.ToIntPtr(GCHandle.Alloc(first)), r2 = (int)GCHandle.ToIntPtr(GCHandle.Alloc(second));
		int k1, k2;
		Set(&k1, "a");
		Set(&k2, "b");
		Module1.SetRootObjectMapValue((RootObjectMap*)map, (CStringHandle*)&k1, (Plugin.RootObject*)&r1);
		// k2 first gets r1 and then r2, and the second set replaces the first.
		Module1.SetRootObjectMapValue((RootObjectMap*)map, (CStringHandle*)&k2, (Plugin.RootObject*)&r1);
		Module1.SetRootObjectMapValue((RootObjectMap*)map, (CStringHandle*)&k2, (Plugin.RootObject*)&r2);
		Assert.Same(second, Module1.GetRootObjectTarget(Module1.FindRootObjectMapValue((RootObjectMap*)map, (CStringHandle*)&k2)));
		Assert.Equal(1, Module1.RemoveRootObjectMapKey((RootObjectMap*)map, (CStringHandle*)&k2));
		// Removing a key that is already gone returns 0.
		Assert.Equal(0, Module1.RemoveRootObjectMapKey((RootObjectMap*)map, (CStringHandle*)&k2));
		Assert.Equal(1, Module1.GetRootObjectMapCount((RootObjectMap*)map));
		Assert.Same(first, Module1.GetRootObjectTarget(Module1.FindRootObjectMapValue((RootObjectMap*)map, (CStringHandle*)&k1)));
		// Removing the last key removes all: the bucket table goes.
		Assert.Equal(1, Module1.RemoveRootObjectMapKey((RootObjectMap*)map, (CStringHandle*)&k1));
		Assert.Equal(0, map[0]);
		Assert.Equal(1, Header(&k1)[3]);
		Module1.FreeRootObjectRef((Plugin.RootObject*)&r1);
		Module1.FreeRootObjectRef((Plugin.RootObject*)&r2);
		Release(&k1);
		Release(&k2);
	}

	[Fact]
	public void IntKeysInOneBucketSetAgainAndRemoveAll()
	{
		// Keys 1 and 2 hash to 0 (key >> 4): one bucket holds both.
		int* map = stackalloc int[6];
		Module1.InitIntBlockMap((IntBlockMap*)map, 10);
		int value;
		Set(&value, "a");
		Module1.SetIntBlockMapValue((IntBlockMap*)map, 1, (CStringHandle*)&value);
		Module1.SetIntBlockMapValue((IntBlockMap*)map, 2, (CStringHandle*)&value);
		// The map keeps its own share of "a" under key 2 after the local is released.
		Release(&value);
		Set(&value, "b");
		Module1.SetIntBlockMapValue((IntBlockMap*)map, 1, (CStringHandle*)&value);
		Assert.Equal(2, map[2]);
		Assert.Equal("b", Text((int*)Module1.FindIntBlockMapValue((IntBlockMap*)map, 1)));
		Assert.Equal("a", Text((int*)Module1.FindIntBlockMapValue((IntBlockMap*)map, 2)));
		Assert.True(Module1.FindIntBlockMapValue((IntBlockMap*)map, 3) == null);
		Module1.FreeIntBlockMap((IntBlockMap*)map);
		Assert.Equal(0, map[2]);
		// FreeIntBlockMap released "b", so only the local holds it.
		Assert.Equal(1, Header(&value)[3]);
		Release(&value);
	}

	[Fact]
	public void PointerKeysSetAgainAndRemove()
	{
		int* map = stackalloc int[6];
		Module1.InitPointerMap((PointerMap*)map, 10);
		Module1.SetPointerMapValue((PointerMap*)map, 0x1000, (void*)1);
		Module1.SetPointerMapValue((PointerMap*)map, 0x1000, (void*)2);
		Module1.SetPointerMapValue((PointerMap*)map, 0x2000, (void*)3);
		Assert.Equal(2, Module1.GetPointerMapCount((PointerMap*)map));
		// The second set on 0x1000 replaced 1 with 2.
		Assert.Equal(2, (int)*Module1.GetOrAddPointerMapValue((PointerMap*)map, 0x1000));
		Assert.Equal(1, Module1.RemovePointerMapKey((PointerMap*)map, 0x1000));
		Assert.Equal(0, Module1.RemovePointerMapKey((PointerMap*)map, 0x1000));
		Assert.Equal(1, Module1.RemovePointerMapKey((PointerMap*)map, 0x2000));
		// Removing every key returns these fields to zero.
		Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { map[0], map[2], map[3], map[4] });
	}

	[Fact]
	public void RootObjectDuplicateHoldsItsOwnHandle()
	{
		object target = new object();
		int root = (int)GCHandle.ToIntPtr(GCHandle.Alloc(target)), copy;
		// The duplicate is a separate GC handle to the same target, so freeing it zeroes only its
		// own slot.
		Plugin.RootObject.DuplicateHandle((Plugin.RootObject*)&copy, (Plugin.RootObject*)&root);
		Assert.NotEqual(root, copy);
		Plugin.RootObject.FreeHandle((Plugin.RootObject*)&copy);
		Assert.Equal(0, copy);
		Assert.Same(target, Module1.GetRootObjectTarget((Plugin.RootObject*)&root));
		Plugin.RootObject.FreeHandle((Plugin.RootObject*)&root);
	}
}
