using System;
using System.IO;
using prinerix.ChestCategories.Example;
using Xunit;

// The plug-in keeps static state, as it does in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prinerix.ChestCategories.Tests;

/// <summary>
/// The example program's world with the plug-in loaded the way the loader does it, in a config
/// folder and a world of its own, so one test's files and shared list never reach another's.
/// </summary>
public abstract class InWorld : IDisposable
{
    private static long _worlds = 1000;
    private readonly StringWriter _output = new StringWriter();
    private readonly TextWriter _console = System.Console.Out;

    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "chestcategories-" + Guid.NewGuid().ToString("N"));
    internal readonly World World;

    protected InWorld(bool load = true)
    {
        System.Console.SetOut(_output);
        World = new World(null);
        ZNet.instance.m_worldUID = ++_worlds;
        if (load)
        {
            World.Load(ConfigFolder);
        }
    }

    protected string ConfigFolder => Path.Combine(Folder, "config");
    protected string CategoriesFile => Path.Combine(ConfigFolder, "prinerix.ChestCategories.categories.txt");

    // What the plug-in logged so far.
    protected string Log => _output.ToString();

    protected static string LastMessage => MessageHud.Shown.Count > 0 ? MessageHud.Shown[^1] : null;

    public void Dispose()
    {
        World.Dispose();
        System.Console.SetOut(_console);
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
    }
}
