/*
 * Exercises the bridge's terminal identity endpoints over HTTP, with a P-256 key held by the test
 * signing registration and rename authorizations whose public half is configured into each bridge.
 * Every flow runs the same way: ask a challenge endpoint, sign a request built from its answer in
 * Authorize, post it, then check status, proof, reset or the identity file. Each host started by a
 * test is kept in a list, and Dispose stops all of them before the temp folder is deleted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using CYLATOR.TerminalBridge;

// The test's own key plays the cloud; each test gets a fresh bridge with its identity file in a temp folder.
public sealed class TerminalSecurityTests : IDisposable
{
    /// <summary>
    /// Signs every authorization; Start puts its SubjectPublicKeyInfo into the
    /// AuthorizationPublicKey setting, so a bridge accepts only signatures made by this key.
    /// </summary>
    private readonly ECDsa cloud = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string folder = Directory.CreateTempSubdirectory("terminal-security-").FullName;
    /// <summary>
    /// Each test can start more than one host (the last test starts a second, unconfigured one), so
    /// all are kept here for Dispose.
    /// </summary>
    private readonly List<IDisposable> hosts = [];

    /// <summary>
    /// Every host in a test shares this path; tests check whether the file exists to see that an
    /// identity was written or cleared.
    /// </summary>
    private string IdentityPath => Path.Combine(folder, "terminal-identity.json");

    /// <summary>
    /// Hosts are disposed first, then the key, and the recursive delete runs last, after the
    /// bridges have stopped.
    /// </summary>
    public void Dispose()
    {
        hosts.ForEach(host => host.Dispose());
        cloud.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task RegisteredTerminalShowsInStatusAndProvesItself()
    {
        var client = Start();
        var registered = await RegisterAsync(client);

        var status = await client.GetFromJsonAsync<TerminalStatusResponse>("/terminal/status");
        Assert.True(status!.Registered);
        // Status must echo the UID and public key from registration, plus the code and name that
        // Authorize signed.
        Assert.Equal((registered.TerminalUID, "T01", "Till 1", registered.PublicKey), (status.TerminalUID, status.TerminalCode, status.TerminalName, status.PublicKey));
        // The public key is exposed, but the raw status JSON must not carry a privateKey field.
        Assert.DoesNotContain("privateKey", await client.GetStringAsync("/terminal/status"));
        Assert.True(File.Exists(IdentityPath));

        var proof = await ReadAsync<TerminalProofResponse>(await client.PostAsJsonAsync("/terminal/proof", new TerminalProofRequest { Challenge = "nonce-42" }));
        using var terminalKey = ECDsa.Create();
        terminalKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(registered.PublicKey), out _);
        // The proof message joins a purpose tag, branch 7, the UID, code T01 and the challenge
        // with newlines; it verifies only with the public key returned at registration.
        var message = Encoding.UTF8.GetBytes($"CYLATOR-TERMINAL-PROOF-V1\n7\n{registered.TerminalUID}\nT01\nnonce-42");
        Assert.True(terminalKey.VerifyData(message, Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256));
    }

    [Fact]
    public async Task RenameNeedsTheCurrentIdentityAndCannotBeReplayed()
    {
        var client = Start();
        await RegisterAsync(client);

        // The cloud signature is valid, but the claimed current name "Other" differs from the
        // stored "Till 1", so 403 shows the bridge checks the claim against its identity and not
        // only the signature.
        var mismatched = Authorize(await ChallengeAsync<TerminalRenameChallengeResponse>(client, "rename"), "Front Till", currentName: "Other");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/terminal/rename", mismatched)).StatusCode);

        var rename = Authorize(await ChallengeAsync<TerminalRenameChallengeResponse>(client, "rename"), "Front Till");
        Assert.Equal("Front Till", (await ReadAsync<TerminalRegistrationResponse>(await client.PostAsJsonAsync("/terminal/rename", rename))).TerminalName);
        Assert.Equal("Front Till", (await client.GetFromJsonAsync<TerminalStatusResponse>("/terminal/status"))!.TerminalName);
        // Resending the same signed rename gives 400, so a rename challenge is spent once used.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/terminal/rename", rename)).StatusCode);
    }

    [Fact]
    public async Task ResetNeedsTheRecoveryKeyAndClearsTheIdentity()
    {
        var client = Start();
        await RegisterAsync(client);

        // A wrong recovery key gives 403 and leaves the identity file in place.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/terminal/reset", new TerminalResetRequest { RegistrationKey = "wrong" })).StatusCode);
        Assert.True(File.Exists(IdentityPath));

        (await client.PostAsJsonAsync("/terminal/reset", new TerminalResetRequest { RegistrationKey = "recovery-key" })).EnsureSuccessStatusCode();
        // After a reset with the configured key, status reports unregistered and the file is gone.
        Assert.False((await client.GetFromJsonAsync<TerminalStatusResponse>("/terminal/status"))!.Registered);
        Assert.False(File.Exists(IdentityPath));
    }

    [Fact]
    public async Task RegistrationRefusesBadSignaturesReplayedChallengesAndMissingKeySetting()
    {
        var client = Start();
        var request = Authorize(await ChallengeAsync<TerminalRegistrationChallengeResponse>(client, "registration"));
        // Each request gets its own challenge; the name is changed after signing, so the signed
        // fields no longer match and the bridge answers 403.
        var forged = Authorize(await ChallengeAsync<TerminalRegistrationChallengeResponse>(client, "registration"));
        forged.TerminalName = "Forged";
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/terminal/register", forged)).StatusCode);

        (await client.PostAsJsonAsync("/terminal/register", request)).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/terminal/reset", new TerminalResetRequest { RegistrationKey = "recovery-key" })).EnsureSuccessStatusCode();
        // The request was accepted once and the identity then reset, yet replaying it still gives
        // 400: a spent registration challenge stays spent across a reset.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/terminal/register", request)).StatusCode);

        // With an empty public key setting, both issuing a challenge and registering are refused
        // with 400.
        var unconfigured = Start(withCloudKey: false);
        Assert.Equal(HttpStatusCode.BadRequest, (await unconfigured.PostAsync("/terminal/registration-challenge", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await unconfigured.PostAsJsonAsync("/terminal/register", request)).StatusCode);
    }

    private HttpClient Start(bool withCloudKey = true)
    {
        // Each call builds a separate host with its own client; withCloudKey false writes an empty
        // key setting.
        var bridge = BridgeHost.Start(
            ("TerminalSecurity:AuthorizationPublicKey", withCloudKey ? Convert.ToBase64String(cloud.ExportSubjectPublicKeyInfo()) : ""),
            ("TerminalSecurity:IdentityPath", IdentityPath),
            ("TerminalSecurity:RegistrationKey", "recovery-key"));
        hosts.Add(bridge);
        return bridge.CreateClient();
    }

    private async Task<TerminalRegistrationResponse> RegisterAsync(HttpClient client)
    {
        var request = Authorize(await ChallengeAsync<TerminalRegistrationChallengeResponse>(client, "registration"));
        return await ReadAsync<TerminalRegistrationResponse>(await client.PostAsJsonAsync("/terminal/register", request));
    }

    /// <summary>
    /// kind picks the route, so "registration" posts with no body to
    /// /terminal/registration-challenge.
    /// </summary>
    private static async Task<T> ChallengeAsync<T>(HttpClient client, string kind)
    {
        return await ReadAsync<T>(await client.PostAsync($"/terminal/{kind}-challenge", null));
    }

    /// <summary>
    /// Checks for 200 before parsing, so a refused call fails here on its status code rather than
    /// on the JSON.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Branch 7, code T01 and name "Till 1" are the values the status and proof checks expect; the
    /// challenge and its expiry are copied from the server's answer.
    /// </summary>
    private TerminalRegistrationRequest Authorize(TerminalRegistrationChallengeResponse challenge)
    {
        var request = new TerminalRegistrationRequest
        {
            BranchLocationRecID = 7, AuthorizationID = "auth-1", TerminalCode = "T01", TerminalName = "Till 1",
            RegistrationChallenge = challenge.RegistrationChallenge, IssuedAtUtc = "2030-01-01T00:00:00Z", ExpiresAtUtc = challenge.ExpiresAtUtc
        };
        // The order of the fields here is the order of lines in the signed message.
        request.Signature = Sign("CYLATOR-TERMINAL-REGISTRATION-V1", request.BranchLocationRecID, request.AuthorizationID,
            request.TerminalCode, request.TerminalName, request.RegistrationChallenge, request.IssuedAtUtc, request.ExpiresAtUtc);
        return request;
    }

    /// <summary>
    /// currentName overrides the challenge's current name only to build a mismatched request.
    /// </summary>
    private TerminalRenameRequest Authorize(TerminalRenameChallengeResponse challenge, string newName, string? currentName = null)
    {
        var request = new TerminalRenameRequest
        {
            BranchLocationRecID = challenge.BranchLocationRecID, AuthorizationID = "auth-2", TerminalUID = challenge.TerminalUID,
            TerminalCode = challenge.TerminalCode, CurrentTerminalName = currentName ?? challenge.CurrentTerminalName, NewTerminalName = newName,
            RenameChallenge = challenge.RenameChallenge, IssuedAtUtc = "2030-01-01T00:00:00Z", ExpiresAtUtc = challenge.ExpiresAtUtc
        };
        request.Signature = Sign("CYLATOR-TERMINAL-RENAME-V1", request.BranchLocationRecID, request.AuthorizationID, request.TerminalUID,
            request.TerminalCode, request.CurrentTerminalName, request.NewTerminalName, request.RenameChallenge, request.IssuedAtUtc, request.ExpiresAtUtc);
        return request;
    }

    private string Sign(string purpose, params object[] fields)
    {
        // The message is the purpose line, then each field on its own line using its default
        // ToString, so branch ID 7 becomes "7".
        var message = Encoding.UTF8.GetBytes(purpose + "\n" + string.Join("\n", fields));
        return Convert.ToBase64String(cloud.SignData(message, HashAlgorithmName.SHA256));
    }
}
