// The engine's part: the scenes the Unity project held, assembled in code with blank placeholder art.
using System;
using System.Collections.Generic;

namespace ForgeTax.Host
{
    public static partial class Scenes
    {
        static readonly Dictionary<string, Action> all = new()
        {
            ["forge"] = Forge,
            ["evolution-preview"] = EvolutionPreview,
            ["runeblade-preview"] = RunebladePreview,
        };
        public static IEnumerable<string> Names => all.Keys;
        public static void Build(string name) => all[name]();
    }
}
