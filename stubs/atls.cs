// Stand-in for the ATL module list of the native image: one module, this one, whose instance is the
// handle kept at byte 4 of its CAtlBaseModule.
internal partial class Module1
{
    public static unsafe HINSTANCE__* GetHInstanceAt(NativeStrings.CAtlBaseModule* pModule, int i)
    {
        return i == 0 ? *(HINSTANCE__**)((byte*)pModule + 4) : null;
    }
}
