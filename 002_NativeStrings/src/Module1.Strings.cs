using System;
using NativeStrings;

internal partial class Module1
{
    internal static void zk(int hr) => throw new NotImplementedException();
    internal static unsafe CStringData* CloneData(CStringData* pData) => throw new NotImplementedException();
    internal static unsafe void ajl(StringBuffer* h, StringBuffer* strSrc) => throw new NotImplementedException();
    internal static unsafe void akv(StringBuffer* h, char* pszSrc, int nLength) => throw new NotImplementedException();
    internal static unsafe void age(StringBuffer* h, char* pszSrc, int nLength) => throw new NotImplementedException();
    internal static unsafe void aks(StringBuffer* h, char ch) => throw new NotImplementedException();
    internal static unsafe CStringHandle* ajh(CStringHandle* h) => throw new NotImplementedException();
    internal static unsafe void ajs(StringBuffer* h, int nLength) => throw new NotImplementedException();
    internal static unsafe void aku(StringBuffer* h, int nLength) => throw new NotImplementedException();
    internal static unsafe void alh(StringBuffer* h, int nLength) => throw new NotImplementedException();
    internal static unsafe void ajj(StringBuffer* h, char* pch, int nLength, IAtlStringMgr* pStringMgr) => throw new NotImplementedException();
    internal static unsafe int akr(CStringHandle* h, HINSTANCE__* hInstance, uint nID) => throw new NotImplementedException();
    internal static unsafe HINSTANCE__* zs(uint nID, ushort wLanguage) => throw new NotImplementedException();
    internal static unsafe ATLSTRINGRESOURCEIMAGE* zq(HINSTANCE__* hInstance, HRSRC__* hResource, uint id) => throw new NotImplementedException();
}
