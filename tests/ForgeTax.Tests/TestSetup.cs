// Shared test setup. The engine stand-in and the game's rules keep static state, so tests run one at a time.
using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class TestSetup
{
    /// <summary>Points ForgeSaveStore at a new empty temporary folder and resets the game's statics.</summary>
    public static string FreshSave()
    {
        // Pending writes are flushed while the old root is still set, so they cannot land in the
        // new folder.
        ForgeSaveStore.FlushDeferred();
        // A new GUID folder on every call means no test sees another test's save.
        string dir = Path.Combine(Path.GetTempPath(), "forgetax-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        ForgeSaveStore.TestRoot = dir;
        Restart();
        return dir;
    }

    /// <summary>Resets the statics as a new session does, keeping the save folder.</summary>
    public static void Restart()
    {
        ForgeSaveStore.FlushDeferred();
        // Running the game assembly's SubsystemRegistration initializers resets its statics as a
        // new session would.
        PlayerLoop.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, typeof(ForgeCampaign).Assembly);
    }
}
