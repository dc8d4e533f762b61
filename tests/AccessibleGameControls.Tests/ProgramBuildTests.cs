using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace AccessibleGameControls.Tests;

public class ProgramBuildTests
{
    [Fact]
    public void The_test_command_compiles_the_program_with_its_xaml()
    {
        // The tests run from tests/<project>/bin/<configuration>/<framework>; the program's build
        // lies in src/bin/<configuration>/<framework>.
        var framework = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = framework.Parent!;
        var root = configuration.Parent!.Parent!.Parent!.Parent!.FullName;
        var program = Path.Combine(root, "src", "bin", configuration.Name, framework.Name, "AccessibleGameControls.dll");

        using var pe = new PEReader(File.OpenRead(program));
        var metadata = pe.GetMetadataReader();
        var resources = metadata.ManifestResources.Select(h => metadata.GetString(metadata.GetManifestResource(h).Name));
        // The compiled XAML (the windows, the overlay controls) is carried in the .g.resources.
        Assert.Contains("AccessibleGameControls.g.resources", resources);
    }
}
