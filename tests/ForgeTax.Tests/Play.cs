// Drives the host's scenes as a player does: host commands through ForgeTax.Host.Program.
using System.IO;
using ForgeTax.Host;
using UnityEngine;

public static class Play
{
    /// <summary>A fresh save folder, then the forge scene from the host's start; returns its room.</summary>
    public static GPT6ForgeRoom Forge(int seed = 1, bool fresh = true)
    {
        if (fresh) TestSetup.FreshSave();
        // Seeds Unity's random so the issued swords and rolls repeat between runs.
        Random.InitState(seed);
        Program.Start("forge");
        return Object.FindFirstObjectByType<GPT6ForgeRoom>();
    }

    /// <summary>Host commands, one a string ("press E", "click", "wait 2", ...).</summary>
    public static void Do(params string[] commands) { foreach (var c in commands) Program.Run(c, TextWriter.Null); }

    public static string Screen => Program.Screen();
}
