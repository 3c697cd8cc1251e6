/*
 * Tests how the module loads on first use and how it tears down when its AppDomain unloads. Each
 * test that unloads does so in a fresh domain, and a Recorder collects what happens there. One
 * test checks the startup flags and the two exit lists after a plain Init/UnInit. Another checks
 * that domain unload runs the registered exit functions and frees the queue. The last checks how a
 * failing native step is reported.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleLoadTests
{
    [Fact]
    public void FirstUseOfAnEntryPointLoadsTheModule()
    {
        Assert.Equal(0, Module1.NAHP_UnInit(Module1.NAHP_Init()));

        Assert.Equal(1, Module1.isInitialized);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        Assert.True(Module1.processInitialized && Module1.nativeInitialized && Module1.appDomainReady);
        // After a normal load the process-wide exit list is empty, and the per-domain list holds
        // exactly one entry, ReleaseQueueAtExit.
        Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitend_m == Module1.__onexitbegin_m);
        Assert.Equal(1, Module1.__onexitend_app_domain - Module1.__onexitbegin_app_domain);
        Assert.True(*Module1.__onexitbegin_app_domain == (void*)(delegate*<void>)&Module1.ReleaseQueueAtExit);
    }

    [Fact]
    public void UnloadRunsTheExitListsOnceAndASecondUnloadEventNothing()
    {
        Recorder recorder = RunInNewDomain(() =>
        {
            Module1.NAHP_UnInit(Module1.NAHP_Init());
            Module1.CreateQueue();
            Module1._atexit_m_appdomain(&RecordExit);
            // This handler calls OnDomainUnload itself. The expected output still has a single
            // "exit list run" line, so RecordExit must run only once however often the unload path
            // is entered.
            AppDomain.CurrentDomain.DomainUnload += (source, arguments) =>
            {
                Module1.OnDomainUnload(source, arguments);
                Recorder.Current.Record($"queue {(Module1.g_pQueue == null ? "freed" : "kept")}, process list {(Module1.__onexitbegin_m == null ? "run" : "kept")}, native {Module1.__native_startup_state}, loads {Module1.loadCount}");
            };
        });

        // The exit line comes first because RecordExit runs inside OnDomainUnload, before the
        // handler records the module state.
        Assert.Equal(new[] { "exit list run", "queue freed, process list run, native __uninitialized, loads 0" }, recorder.Lines);
    }

    [Fact]
    public void AFailingStepIsReportedWithItsMessage()
    {
        Recorder recorder = RunInNewDomain(() =>
        {
            Module1.NAHP_Init();
            // Setting the reason to 1 before InitializeModule is what makes the native step fail
            // in this test.
            Module1.__native_dllmain_reason = 1;
            CrtImplementationDetails.LanguageSupport languageSupport;
            Module1.ConstructSupport(&languageSupport);
            try
            {
                Module1.InitializeModule(&languageSupport);
            }
            catch (Exception error)
            {
                // The message ends in a newline, which is why the expected line has "\n" before
                // the inner exception's type name.
                Recorder.Current.Record(error.Message + error.InnerException.GetType().Name);
            }
            // After the failure the load count stays at 1, while the per-domain exit list has
            // already been run and cleared.
            Recorder.Current.Record($"loads {Module1.loadCount}, exit list {(Module1.__onexitbegin_app_domain == null ? "run" : "kept")}");
        });

        Assert.Equal(new[] { "The C++ module failed to load during native initialization.\nInvalidOperationException", "loads 1, exit list run" }, recorder.Lines);
    }

    private static void RecordExit()
    {
        Recorder.Current.Record("exit list run");
    }

    private static Recorder RunInNewDomain(CrossAppDomainDelegate work)
    {
        // Reusing the current setup information lets the new domain resolve the same assemblies as
        // the test domain.
        AppDomain domain = AppDomain.CreateDomain("unload", null, AppDomain.CurrentDomain.SetupInformation);
        Recorder recorder = new Recorder();
        domain.SetData("recorder", recorder);
        domain.DoCallBack(work);
        // Unloading raises DomainUnload in that domain, and the recorder is read only after that
        // has finished.
        AppDomain.Unload(domain);
        return recorder;
    }

    /// <summary>
    /// Because this is a MarshalByRefObject, the new domain works through a proxy. The lines are
    /// therefore stored in the calling domain and survive the unload.
    /// </summary>
    public class Recorder : MarshalByRefObject
    {
        private readonly List<string> lines = new List<string>();

        public static Recorder Current => (Recorder)AppDomain.CurrentDomain.GetData("recorder");

        public string[] Lines => lines.ToArray();

        public void Record(string line)
        {
            lines.Add(line);
        }
    }
}
