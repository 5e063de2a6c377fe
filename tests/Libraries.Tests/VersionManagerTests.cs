/*
 * Checks how the version manager builds the full version from the entry assembly's informational
 * version and the BUILD_HASH variable. Each case swaps in a generated assembly as the entry
 * assembly, then restores both the assembly and the variable. A plain version without a hash gets
 * a dev suffix. An unparseable one falls back to the assembly version.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using MidaRel.Versioning;

// Entry assembly and environment variables are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Libraries.Tests;

public class VersionManagerTests
{
    [Theory]
    [InlineData("1.2.3+abc", null, "1.2.3")]
    [InlineData("1.2.3-beta+abc", null, "1.2.3")]
    [InlineData("1.2.3.4", null, "1.2.3.4")]
    [InlineData("1.2.0+abc", "ci7", "1.2.0+abc")]
    [InlineData("1.2.0+", " ci7 ", "1.2.0+ci7")]
    [InlineData("1.2.0", null, "1.2.0-dev")]
    [InlineData("not a version", null, "5.6.0-dev")]
    public void FullVersionFollowsTheRules(string informational, string? buildHash, string expected)
    {
        var entry = Assembly.GetEntryAssembly();
        var oldHash = Environment.GetEnvironmentVariable("BUILD_HASH");
        try
        {
            Environment.SetEnvironmentVariable("BUILD_HASH", buildHash);
            // Replaces the process-wide entry assembly, which is why tests must not run in
            // parallel.
            Assembly.SetEntryAssembly(MakeAssembly(informational));
            Assert.Equal(expected, new VersionManager().GetFullVersion());
        }
        finally
        {
            Assembly.SetEntryAssembly(entry);
            Environment.SetEnvironmentVariable("BUILD_HASH", oldHash);
        }
    }

    /// <summary>
    /// Builds an empty in-memory assembly with the given informational version and version 5.6.0.0.
    /// It loads that assembly into a collectible context.
    /// </summary>
    private static Assembly MakeAssembly(string informational)
    {
        var attribute = new CustomAttributeBuilder(
            typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [informational]);
        var builder = new PersistedAssemblyBuilder(
            new AssemblyName("Versioned") { Version = new Version(5, 6, 0, 0) }, typeof(object).Assembly, [attribute]);
        builder.DefineDynamicModule("Versioned");
        using var stream = new MemoryStream();
        builder.Save(stream);
        // The stream is rewound so loading reads the saved image from its start.
        stream.Position = 0;
        return new AssemblyLoadContext(null, isCollectible: true).LoadFromStream(stream);
    }
}
