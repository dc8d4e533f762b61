using System;
using System.IO;
using Xunit;

namespace AccessibleGameControls.Tests;

/// <summary>
/// Points %AppData% (on Linux: XDG_CONFIG_HOME) at a fresh temporary folder for each test. The
/// variable is process-wide, so every test class deriving from this one shares one collection.
/// </summary>
[Collection("AppData")]
public abstract class AppDataTest
{
    protected readonly string Root;

    protected AppDataTest()
    {
        Root = Path.Combine(Path.GetTempPath(), "agc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    protected string AppDir => Path.Combine(Root, "AccessibleGameControls");
}
