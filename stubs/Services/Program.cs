// Stands in for the servers the agent reaches over HTTPS, in one process on 127.0.0.1: the relay
// (Relay.cs), the account sign-in service (Account.cs) and a model provider (Provider.cs).
//   dotnet stubs/out/services/Services.dll --cert <pem path> [--port 443] [--model-key <key>] [--parent <pid>]
// It makes a self-signed certificate at start (127.0.0.1, localhost, account.idp.example) and
// writes it as PEM to --cert; clients trust it through SSL_CERT_FILE. The model key may also come
// from STUB_MODEL_KEY. With --parent it stops when that process is gone.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
if (!options.TryGetValue("--cert", out var certPath)) { Console.Error.WriteLine("Usage: Services --cert <pem path> [--port 443] [--model-key <key>] [--parent <pid>]"); return 2; }
var port = int.Parse(options.GetValueOrDefault("--port", "443"));
Provider.Key = options.GetValueOrDefault("--model-key") ?? Environment.GetEnvironmentVariable("STUB_MODEL_KEY") ?? "";

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Talritor stand-in services", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
names.AddDnsName("account.idp.example");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(certPath, certificate.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();
Relay.Map(app);
Account.Map(app);
Provider.Map(app);
await app.StartAsync();
Console.WriteLine($"listening https://127.0.0.1:{port}");
if (options.TryGetValue("--parent", out var parent))
    _ = Task.Run(async () =>
    {
        using var process = Process.GetProcessById(int.Parse(parent));
        await process.WaitForExitAsync();
        await app.StopAsync();
    });
await app.WaitForShutdownAsync();
return 0;
