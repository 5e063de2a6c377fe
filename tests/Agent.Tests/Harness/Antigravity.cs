namespace Agent.Tests.Harness;

public static class Antigravity
{
    /// <summary>Links the Antigravity CLI stand-in where the agent looks for it: $HOME/.gemini/bin/agy.exe.</summary>
    public static Sandbox WithAntigravity(this Sandbox sandbox)
    {
        var folder = Directory.CreateDirectory(Path.Combine(sandbox.Home, ".gemini", "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(folder, "agy.exe"), Path.Combine(Sandbox.Root, "stubs", "bin", "agy.exe"));
        return sandbox;
    }
}
