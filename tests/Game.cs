// Runs every test through the example host's path: one Core per process, as the loader keeps it.
using System.IO;
using System.Linq;
using MelonLoader;
using RVRepairVan.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RVRepairVan.Tests;

internal static class Game
{
    /// <summary>A fresh save, loaded into the Main scene.</summary>
    internal static string Fresh()
    {
        string save = Host.NewSaveFolder("test");
        Host.LoadMain(save);
        Host.Frames(2);
        return save;
    }

    internal static string StateFile(string save) => Path.Combine(save, "Modded", "Saveables", "RepairSave", "rv_state.json");

    internal static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));
}
