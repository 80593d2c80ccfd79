using System.IO;
using System.Runtime.CompilerServices;

namespace ShadowBoardDesigner.Tests;

internal static class TestProfile
{
    /// <summary>Points LocalApplicationData (HOME, XDG_DATA_HOME) at a temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var root = Path.Combine(Path.GetTempPath(), "sbd-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }
}
