// Stand-in for the ole32 calls that the module makes: each thread counts its COM initialisations,
// as COM does, with no COM behind them.
using System;

internal partial class Module1
{
    [ThreadStatic]
    private static int ComInitializations;

    /// <summary>
    /// S_OK (0) for the thread's first initialisation, S_FALSE (1) for the later ones.
    /// </summary>
    public static unsafe int CoInitialize(void* pvReserved) => ComInitializations++ == 0 ? 0 : 1;

    public static void CoUninitialize()
    {
        if (ComInitializations > 0)
        {
            ComInitializations--;
        }
    }
}
