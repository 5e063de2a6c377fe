using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Agent.Tests.Harness;

/// <summary>
/// The HTTPS stand-ins of stubs/Services (relay, account sign-in, model provider), started once for
/// the whole test run on 127.0.0.1:443 and stopped when the run ends. Port 443 is machine-wide, so
/// the run holds a lock file for as long as they live; call UseServices before AgentProcess.Pipe,
/// never while holding the pipe lock.
/// </summary>
public static class Services
{
    public const string Relay = "https://127.0.0.1";
    public const string Password = "correct horse battery";
    /// <summary>The API key the model provider accepts.</summary>
    public const string ModelKey = "stand-in-model-key";
    public static string CodexPath => Path.Combine(Sandbox.Root, "stubs", "bin", "codex");
    /// <summary>The system CA bundle plus the services' certificate: what SSL_CERT_FILE names.</summary>
    public static string CertificateBundle => Started.Value;

    static readonly Lazy<string> Started = new(() => Task.Run(Start).GetAwaiter().GetResult());

    static async Task<string> Start()
    {
        var hold = await AgentProcess.Lock(Path.Combine(Path.GetTempPath(), "talritor-services-443.lock"));
        // AccountLogin names https://account.idp.example: this machine's hosts file points it here.
        if (!File.ReadLines("/etc/hosts").Any(line => Regex.IsMatch(line, @"^\s*127\.0\.0\.1\s.*\baccount\.idp\.example\b")))
            File.AppendAllText("/etc/hosts", "\n127.0.0.1 account.idp.example\n");
        var folder = Directory.CreateTempSubdirectory("talritor-services-").FullName;
        var certificate = Path.Combine(folder, "services.pem");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(Sandbox.Root, "stubs", "out", "services", "Services.dll"), "--cert", certificate, "--model-key", ModelKey, "--parent", Environment.ProcessId.ToString() })
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        var errors = process.StandardError.ReadToEndAsync();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            hold.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        };
        var ready = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        if (ready is null || !ready.StartsWith("listening", StringComparison.Ordinal))
            throw new InvalidOperationException("The services did not start: " + await errors);
        _ = process.StandardOutput.ReadToEndAsync();
        var bundle = Path.Combine(folder, "bundle.pem");
        File.WriteAllText(bundle, File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + "\n" + File.ReadAllText(certificate));
        return bundle;
    }

    /// <summary>
    /// Starts the services if they are not running and makes this sandbox's processes trust them.
    /// With an account, the sign-in approves that subject, so several agents bind into one account;
    /// without, each bind makes a new account.
    /// </summary>
    public static Sandbox UseServices(this Sandbox sandbox, string? account = null)
    {
        sandbox.Environment["SSL_CERT_FILE"] = CertificateBundle;
        if (account is null) sandbox.Environment.Remove("STUB_ACCOUNT");
        else sandbox.Environment["STUB_ACCOUNT"] = account;
        return sandbox;
    }

    /// <summary>Configures the agent for the services: relay, stubs/bin/codex, the sandbox's workspace.</summary>
    public static Task<JsonElement> Configure(this AgentProcess agent) =>
        agent.Call("configure", new { relay = Relay, codexPath = CodexPath, workspace = agent.Sandbox.Workspace });

    /// <summary>
    /// Configures the agent and binds it with the password, then waits until its relay WebSocket is
    /// connected. Returns the bind's answer (the agent's local status).
    /// </summary>
    public static async Task<JsonElement> Bind(this AgentProcess agent, string password = Password)
    {
        await agent.Configure();
        var status = await agent.Call("account.bind", new { password }, 120);
        await agent.Notification("state", state => state.GetProperty("connected").GetBoolean());
        return status;
    }

    /// <summary>Starts an agent (over --stdio, or the pipe) bound and unlocked, with its WebSocket connected.</summary>
    public static async Task<AgentProcess> Unlocked(Sandbox sandbox, string? account = null, bool pipe = false)
    {
        sandbox.UseServices(account);
        var agent = pipe ? await AgentProcess.Pipe(sandbox) : AgentProcess.Stdio(sandbox);
        try { await agent.Bind(); }
        catch { await agent.DisposeAsync(); throw; }
        return agent;
    }
}
