/*
 * Checks the native module's start-up and exit path: StartNativeModule takes the startup state to
 * initialized, _atexit_m and _atexit_m_appdomain queue callbacks, and OnAppDomainExit runs them
 * and returns the state to uninitialized. The callbacks write into the static Calls list, so the
 * tests can read back how often and in what order each callback ran. Calls and the module state
 * are static, so each test clears what earlier tests left and depends on the assembly running its
 * tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public unsafe class StartupTests
{
    /// <summary>
    /// Shared by all tests, so each test clears it before it registers callbacks.
    /// </summary>
    private static readonly List<string> Calls = new List<string>();

    private static void Module1st() => Calls.Add("module 1");

    private static void Module2nd() => Calls.Add("module 2");

    private static void Domain1st() => Calls.Add("domain 1");

    private static void Domain2nd() => Calls.Add("domain 2");

    // Ends the starts other tests left live, so that the test's start is the last live one.
    private static void EndLiveStarts()
    {
        while (Module1.LiveStartCount > 0)
        {
            Module1.ReleaseRefAndExit(null, null);
        }
    }

    [Fact]
    public void ExitEventRunsEachListOnceLastRegisteredFirst()
    {
        EndLiveStarts();
        Calls.Clear();
        int slot = 0;
        // The handle is made from the address of a local int and is freed in the finally block
        // whatever the asserts do.
        b.LanguageSupport* h = Module1.CreateGCHandleRef((b.LanguageSupport*)&slot);
        try
        {
            Module1.StartNativeModule(h);
            Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
            // 40 entries: past the 32 of the first block.
            for (int index = 0; index < 20; index++)
            {
                Assert.Equal(0, Module1._atexit_m(&Module1st));
                Assert.Equal(0, Module1._atexit_m(&Module2nd));
                Assert.Equal(0, Module1._atexit_m_appdomain(&Domain1st));
                Assert.Equal(0, Module1._atexit_m_appdomain(&Domain2nd));
            }
            Module1.OnAppDomainExit(null, EventArgs.Empty);
            // 20 passes times 4 registrations gives 80, so each callback ran exactly once.
            Assert.Equal(80, Calls.Count);
            // The domain list runs first, so indices 0 to 39 are its 40 entries in reverse: 38 and
            // 39 are the first pair registered, with Domain2nd before Domain1st.
            Assert.Equal(new[] { "domain 2", "domain 1" }, Calls.GetRange(38, 2));
            Assert.Equal(new[] { "module 2", "module 1" }, Calls.GetRange(40, 2));
            Assert.Equal("module 1", Calls[79]);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);

            // A second exit event adds nothing, because the lists already ran.
            Module1.OnAppDomainExit(null, EventArgs.Empty);
            Assert.Equal(80, Calls.Count);

            // A start after the exit event sets the lists up again.
            Module1.StartNativeModule(h);
            Assert.Equal(0, Module1._atexit_m(&Module1st));
            Assert.Equal(0, Module1._atexit_m_appdomain(&Domain1st));
            Module1.OnAppDomainExit(null, EventArgs.Empty);
            Assert.Equal(new[] { "domain 1", "module 1" }, Calls.GetRange(80, 2));
        }
        finally
        {
            Module1.FreeGCHandleRef(h);
        }
    }

    [Fact]
    public void StartInsideDllMainFailsInTheNativeStage()
    {
        int slot = 0;
        b.LanguageSupport* h = Module1.CreateGCHandleRef((b.LanguageSupport*)&slot);
        // The loader runs DllMain for the process attach: managed start-up is refused.
        Module1.__native_dllmain_reason = 1;
        try
        {
            FileLoadException error = Assert.Throws<FileLoadException>(() => Module1.StartNativeModule(h));
            Assert.Equal("The C++ module failed to load during native initialization.\n", error.Message);
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
        finally
        {
            // Reset here so the value 1 never reaches other tests that share this static field.
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.FreeGCHandleRef(h);
        }
    }
}
