using System;
using NativeStrings;

internal partial class Module1
{
    internal static unsafe CStringHandle* aod(BlockMap* h, CStringHandle* key) => throw new NotImplementedException();
    internal static unsafe CStringHandle* aog(IntBlockMap* h, int key) => throw new NotImplementedException();
    internal static unsafe Plugin.ManifestDataCommands* aoi(CommandMap* h, CStringHandle* key) => throw new NotImplementedException();
    internal static unsafe Plugin.RootObject* aol(RootObjectMap* h, CStringHandle* key) => throw new NotImplementedException();
    internal static unsafe CStringHandle** aor(StringMap* h, CStringHandle* key) => throw new NotImplementedException();
    internal static unsafe void** aot(PointerMap* h, uint key) => throw new NotImplementedException();
    internal static unsafe void aon(RootObjectMap* h, RootObjectMap.CAssoc* pAssoc) => throw new NotImplementedException();
    internal static unsafe void alv(BlockMap* h) => throw new NotImplementedException();
    internal static unsafe void alz(IntBlockMap* h) => throw new NotImplementedException();
    internal static unsafe void amg(CommandMap* h) => throw new NotImplementedException();
    internal static unsafe void aom(RootObjectMap* h) => throw new NotImplementedException();
    internal static unsafe void aos(StringMap* h) => throw new NotImplementedException();
    internal static unsafe void aou(PointerMap* h) => throw new NotImplementedException();
    internal static unsafe void aoc(ListBase* h) => throw new NotImplementedException();
    internal static unsafe void alo(HandleCache* h) => throw new NotImplementedException();
    internal static unsafe void adt(Plugin.ManifestDataParameters* h, Plugin.ManifestDataParameters* p) => throw new NotImplementedException();
    internal static unsafe void aea(Plugin.ManifestDataParameters* h) => throw new NotImplementedException();
    internal static unsafe void adz(Plugin.ManifestDataCommands* h) => throw new NotImplementedException();
}
