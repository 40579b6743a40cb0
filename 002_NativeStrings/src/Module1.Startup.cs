using System;
using System.Runtime.CompilerServices;

internal partial class Module1
{
    [FixedAddressValueType]
    internal static bool jy;

    [FixedAddressValueType]
    internal static bool jz;

    [FixedAddressValueType]
    internal static bool ka;

    [FixedAddressValueType]
    internal static int kb;

    [FixedAddressValueType]
    internal static bool kj;

    [FixedAddressValueType]
    internal static uint kp;

    // Mono 6.8 (32-bit) aborts on any pointer-to-function-pointer type: the lists are void**.
    [FixedAddressValueType]
    internal static unsafe void** kq;

    [FixedAddressValueType]
    internal static unsafe void** kr;

    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    internal static bool xj() => throw new NotImplementedException();
    internal static bool xk() => throw new NotImplementedException();
    internal static void xn() => throw new NotImplementedException();
    internal static unsafe void yb(b.LanguageSupport* h) => throw new NotImplementedException();
    internal static void ye() => throw new NotImplementedException();
    internal static void yo() => throw new NotImplementedException();
    internal static bool yp() => throw new NotImplementedException();
    internal static void yt() => throw new NotImplementedException();
    internal static void abp() => throw new NotImplementedException();
    internal static unsafe void zb(b.ExitList* h, object value) => throw new NotImplementedException();
    internal static unsafe int _atexit_m(delegate*<void> func) => throw new NotImplementedException();
    internal static unsafe int _atexit_m_appdomain(delegate*<void> func) => throw new NotImplementedException();
    internal static void _app_exit_callback() => throw new NotImplementedException();
    internal static void _exit_callback() => throw new NotImplementedException();
    public static void ThrowModuleLoadException(string p0, Exception p1) => throw new NotImplementedException();
    public static void ThrowModuleLoadException(string p0) => throw new NotImplementedException();
    public static void ThrowNestedModuleLoadException(Exception p0, Exception p1) => throw new NotImplementedException();
    public static void RegisterModuleUninitializer(EventHandler p0) => throw new NotImplementedException();
}
