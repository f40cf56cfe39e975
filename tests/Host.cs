using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImmaculateCovenant.Tests
{
    /// Plays the host's part as the example does: the plugin is booted once per run, and each
    /// test starts a new solo game. Everything the plugin logs is kept in Log.
    internal static class Host
    {
        private static readonly StringWriter output = new StringWriter();
        private static readonly Lazy<bool> booted = new Lazy<bool>(() =>
        {
            Console.SetOut(output);
            Program.Boot();
            return true;
        });

        public static string Log => output.ToString();

        public static void NewGame(string scene = "ChersoneseNewTerrain")
        {
            _ = booted.Value;
            GameHost.StartSoloGame(scene);
        }
    }
}
