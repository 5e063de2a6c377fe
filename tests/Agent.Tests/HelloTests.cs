/*
 * Tests the loopback page that HelloBrowser.Get opens for a WebAuthn assertion, answering it with
 * an in-memory P-256 key in place of an authenticator. SoftwareAuthenticator builds assertions
 * over BiometricProof's challenge for a given text, posts them to the launched page, and wraps the
 * returned proof in the form the relay takes. The tests check which answers the page refuses, that
 * Get keeps waiting after a refusal until it is cancelled, and that the proof verifies against the
 * key but fails once altered. A last test checks that the relay registers the key and accepts its
 * proof only once.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Agent.Tests.Harness;
using Talritor.Bridge;
using Talritor.Bridge.Agent;

namespace Agent.Tests;

/// <summary>A software P-256 platform authenticator answering the page HelloBrowser.Get launches.</summary>
public sealed class SoftwareAuthenticator : IDisposable
{
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The public key as base64 SubjectPublicKeyInfo; BiometricProof.Verify and the relay's
    /// biometric registration both receive this form.
    /// </summary>
    public string PublicKey => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>The assertion the page posts back: authenticator data, client data and signature as base64url.</summary>
    public object Assertion(string launchToken, string text, string origin = BiometricProof.Origin)
    {
        // Authenticator data in the WebAuthn layout: the SHA-256 of the relying-party ID, then one
        // flags byte and a four-byte big-endian signature counter.
        byte[] authenticatorData = [.. SHA256.HashData(Encoding.UTF8.GetBytes(BiometricProof.RpId)), 5, 0, 0, 0, 1];
        // The client data carries the challenge derived from the text, so an assertion built for
        // one text fails where another is expected; the origin parameter lets a caller send a
        // mismatched one.
        var clientData = JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.get", challenge = BiometricProof.Challenge(text), origin });
        // Signs the authenticator data followed by the hash of the exact client data bytes, as a
        // WebAuthn verifier rebuilds them; DER is the ASN.1 signature form rather than raw r and
        // s.
        var signature = Key.SignData([.. authenticatorData, .. SHA256.HashData(clientData)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The launch token travels beside the credential so the page can match the answer to its
        // launch; every binary field is base64url.
        return new
        {
            launchToken, type = "public-key", id = "credential", pid = "authenticator",
            response = new { authenticatorData = HelloBrowser.Base64Url(authenticatorData), clientDataJSON = HelloBrowser.Base64Url(clientData), signature = HelloBrowser.Base64Url(signature), userHandle = HelloBrowser.Base64Url(SHA256.HashData("device"u8)) }
        };
    }

    /// <summary>Posts to the launched page over loopback with the given Origin and returns the status code.</summary>
    public static async Task<int> Post(Uri page, object body, string? origin = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{page.Port}{page.AbsolutePath}") { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        // Without an explicit origin the header names callback.example on the page's port; the
        // first test shows other.example on the same port refused.
        request.Headers.Add("Origin", origin ?? $"http://callback.example:{page.Port}");
        using var response = await http.SendAsync(request);
        // Error statuses come back as numbers because SendAsync does not check success, but a
        // closed page still throws, which the first test relies on.
        return (int)response.StatusCode;
    }

    /// <summary>A proof as Hello.Sign makes it: HelloBrowser.Get answered by this authenticator, wrapped for the relay.</summary>
    public async Task<string> Sign(string text)
    {
        // The callback fires the post without awaiting it so Get is not held up; the launch token
        // is the fragment after the v2.sign prefix, and Get resolves once the page accepts.
        var assertion = await HelloBrowser.Get("credential", text, page => { _ = Post(page, Assertion(page.Fragment["#v2.sign.".Length..], text)); return Task.CompletedTask; });
        // The relay form: webauthn: followed by the base64 of the assertion's JSON, the same
        // wrapping the first test builds for BiometricProof.Verify.
        return "webauthn:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(assertion));
    }

    public void Dispose() => Key.Dispose();
}

public class HelloTests
{
    [Fact]
    public async Task GetRefusesWrongAnswersThenYieldsAProofThatVerifies()
    {
        // Takes the same lock file as the other tests in this class and keeps it until the test
        // ends.
        await using var port = await AgentProcess.Lock(Path.Combine(Path.GetTempPath(), "talritor-hello-port.lock"));
        using var authenticator = new SoftwareAuthenticator();
        // Thirty seconds bound Get, so a page that never accepts ends the test by cancellation
        // instead of hanging it.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // A unique text gives a challenge no other run shares.
        var text = "unlock " + Guid.NewGuid();
        var statuses = new List<int>();
        Uri? launched = null;
        Task? answered = null;
        // Posts four answers, each awaited before the next: a foreign Origin, a wrong launch
        // token, an assertion over other text, then the correct one.
        async Task Answer(Uri page)
        {
            var token = page.Fragment["#v2.sign.".Length..];
            statuses.Add(await SoftwareAuthenticator.Post(page, authenticator.Assertion(token, text), "http://other.example:" + page.Port));
            statuses.Add(await SoftwareAuthenticator.Post(page, authenticator.Assertion("wrong", text)));
            statuses.Add(await SoftwareAuthenticator.Post(page, authenticator.Assertion(token, "other text")));
            statuses.Add(await SoftwareAuthenticator.Post(page, authenticator.Assertion(token, text)));
        }
        // The launch callback starts Answer without awaiting it and returns at once, so Get keeps
        // serving the page while the answers arrive and returns the proof from the accepted post.
        var proof = await HelloBrowser.Get("credential", text, page => { launched = page; answered = Answer(page); return Task.CompletedTask; }, cancel.Token);
        // Get can return before Answer has recorded the last status, so the list is read only
        // after Answer finishes.
        await answered!;
        // 403 for the foreign Origin and for the wrong token, 400 for the text mismatch, 200 for
        // the correct assertion.
        Assert.Equal([403, 403, 400, 200], statuses);
        // Accepted once: the page is gone after the answer.
        await Assert.ThrowsAsync<HttpRequestException>(() => SoftwareAuthenticator.Post(launched!, authenticator.Assertion("", text)));

        var by = "webauthn:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(proof));
        Assert.True(BiometricProof.Verify(authenticator.PublicKey, text, by));
        // The proof is JSON of string fields; one field is altered and rewrapped so only the
        // authenticator data differs.
        var tampered = JsonSerializer.Deserialize<Dictionary<string, string>>(proof)!;
        var data = Convert.FromBase64String(tampered["authenticatorData"]);
        // Flipping the lowest bit of the final byte changes the signed bytes, so the unchanged
        // signature must fail.
        data[^1] ^= 1;
        tampered["authenticatorData"] = Convert.ToBase64String(data);
        Assert.False(BiometricProof.Verify(authenticator.PublicKey, text, "webauthn:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(tampered))));
    }

    [Fact]
    public async Task GetKeepsWaitingAfterARefusalUntilCancelled()
    {
        await using var port = await AgentProcess.Lock(Path.Combine(Path.GetTempPath(), "talritor-hello-port.lock"));
        using var authenticator = new SoftwareAuthenticator();
        using var cancel = new CancellationTokenSource();
        var refused = new TaskCompletionSource<int>();
        // The callback posts one assertion with a wrong token on a background task and hands its
        // status to refused, leaving Get waiting.
        var waiting = HelloBrowser.Get("credential", "text", page => { _ = Task.Run(async () => refused.SetResult(await SoftwareAuthenticator.Post(page, authenticator.Assertion("wrong", "text")))); return Task.CompletedTask; }, cancel.Token);
        Assert.Equal(403, await refused.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // A refusal does not end Get: the task is still pending after the 403.
        Assert.False(waiting.IsCompleted);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task RelayRegistersTheAuthenticatorsKeyAndUnlocksWithItsProof()
    {
        await using var port = await AgentProcess.Lock(Path.Combine(Path.GetTempPath(), "talritor-hello-port.lock"));
        using var sandbox = new Sandbox();
        await using (var agent = await Services.Unlocked(sandbox))
            // Here the Windows Hello window cannot open: no STA thread without COM.
            Assert.Equal("COM Interop is not supported on this platform.", await agent.Refused("hello.enable", new { password = Services.Password }));
        // Loads the sandboxed agent's state after it has stopped, giving the device key that signs
        // the relay challenges below.
        var state = AgentState(sandbox);
        using var authenticator = new SoftwareAuthenticator();
        // Accepts any server certificate so this client can reach the relay's HTTPS endpoint in
        // the test services.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
        // Returns the status and JSON body without throwing, so refusals such as the 401 below can
        // be asserted.
        async Task<(int Status, JsonElement Body)> Post(string path, object body, string? token = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Services.Relay + path) { Content = JsonContent.Create(body) };
            if (token is not null) request.Headers.Authorization = new("Bearer", token);
            using var response = await http.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }
        // Each call asks the relay for a new unlock challenge for this device; every step below
        // uses a fresh one.
        async Task<ChallengeView> Challenge() => (await Post("/v1/unlock/challenge", new { deviceId = state.Settings.DeviceId })).Body.Deserialize<ChallengeView>(JsonSerializerOptions.Web)!;

        var challenge = await Challenge();
        // A password unlock signed by the device key opens a session whose token authorizes the
        // biometric registration.
        var session = await Post("/v1/unlock", new { challengeId = challenge.Id, signature = state.Sign(challenge.SigningText), method = "password", password = Services.Password });
        challenge = await Challenge();
        // The registration text appends the hash of the authenticator's public key, so both the
        // device signature and the biometric signature cover the key being registered.
        var text = challenge.SigningText + "\nbiometric-key:" + Crypto.Hash(authenticator.PublicKey);
        var enabled = await Post("/v1/device/biometric", new { challengeId = challenge.Id, signature = state.Sign(text), publicKey = authenticator.PublicKey, biometricSignature = await authenticator.Sign(text), password = Services.Password }, session.Body.GetProperty("token").GetString());
        Assert.Equal(200, enabled.Status);

        challenge = await Challenge();
        // A biometric unlock sends only the proof over the challenge text, with no device
        // signature or password.
        var proof = await authenticator.Sign(challenge.SigningText);
        Assert.Equal(200, (await Post("/v1/unlock", new { challengeId = challenge.Id, signature = proof, method = "biometric" })).Status);
        challenge = await Challenge();
        // Reusing that proof on a new challenge is refused with 401, since it signs the earlier
        // challenge's text.
        Assert.Equal(401, (await Post("/v1/unlock", new { challengeId = challenge.Id, signature = proof, method = "biometric" })).Status);
    }

    /// <summary>The agent's state and identity as the agent loads them: its state folder and the user key under its HOME.</summary>
    static LocalState AgentState(Sandbox sandbox)
    {
        // The LocalState constructor reads HOME and TALRITOR_BRIDGE_STATE, so both point at the
        // sandbox only while it runs.
        var (home, folder) = (Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("TALRITOR_BRIDGE_STATE"));
        Environment.SetEnvironmentVariable("HOME", sandbox.Home);
        Environment.SetEnvironmentVariable("TALRITOR_BRIDGE_STATE", sandbox.State);
        // The finally restores both original values even when construction throws.
        try { return new LocalState(); }
        finally { Environment.SetEnvironmentVariable("HOME", home); Environment.SetEnvironmentVariable("TALRITOR_BRIDGE_STATE", folder); }
    }
}
