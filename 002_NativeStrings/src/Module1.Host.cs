using System;
using NativeStrings;

internal partial class Module1
{
    internal static unsafe int afh(char* bsFSCommand, int p1, int p2) => throw new NotImplementedException();
    internal static unsafe void acs(char* szGUID, HWND__* hWnd, CStringHandle* sData, CProxy.CDataList* pDataList) => throw new NotImplementedException();
    internal static unsafe void acy(CProxy.CData* h) => throw new NotImplementedException();
    internal static unsafe void act(CProxy* h) => throw new NotImplementedException();
    internal static unsafe void afa(NCIThread* h) => throw new NotImplementedException();
    internal static unsafe void afc(NCIParameters* h) => throw new NotImplementedException();
}
