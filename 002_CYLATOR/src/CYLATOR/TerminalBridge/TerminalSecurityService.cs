/*
 * Keeps one terminal identity on disk and signs proofs with it; every change needs a signature
 * from the configured authorization key. Registration and rename each take two calls. A
 * Create…Challenge call issues a random, single-use challenge that lives five minutes and is held
 * in memory. The matching Register or Rename call then consumes it, checks the required fields,
 * verifies the signature over a purpose line plus fields, and writes the identity file.
 * CreateProof signs a caller-supplied challenge with the stored private key. Every public method
 * runs under one lock, so file access and the challenge tables never interleave between requests.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace CYLATOR.TerminalBridge;

/// <summary>
/// Holds the terminal's identity. Registration and renaming need a request signed by the cloud key
/// in TerminalSecurity:AuthorizationPublicKey; proofs are signed with the terminal's own key. All
/// signatures are ECDSA P-256 with SHA-256 in IEEE P1363 form (r then s, 64 bytes), base64, over the
/// UTF-8 lines of a purpose name and the fields in a fixed order, joined by "\n" without a final
/// newline.
/// </summary>
public sealed class TerminalSecurityService
{
    /// <summary>
    /// Each signed message starts with one of these purpose names, so a signature made for one
    /// purpose never verifies for another.
    /// </summary>
    private const string RegistrationPurpose = "CYLATOR-TERMINAL-REGISTRATION-V1";
    private const string RenamePurpose = "CYLATOR-TERMINAL-RENAME-V1";
    private const string ProofPurpose = "CYLATOR-TERMINAL-PROOF-V1";
    /// <summary>
    /// Expiry is checked when a challenge is taken; stale challenges are pruned only when another
    /// one is issued.
    /// </summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions IdentityJsonOptions = new() { WriteIndented = true };

    private readonly IConfiguration configuration;
    private readonly ILogger<TerminalSecurityService> logger;
    /// <summary>
    /// This single lock guards both challenge tables and every read and write of the identity file.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// These tables are held only in memory, so pending challenges are lost when the service is
    /// recreated. Keeping them separate means a rename challenge is never accepted for a
    /// registration, or the reverse. Ordinal keys match the hex challenge exactly.
    /// </summary>
    private readonly Dictionary<string, DateTime> registrationChallenges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> renameChallenges = new(StringComparer.Ordinal);

    public TerminalSecurityService(IConfiguration configuration, ILogger<TerminalSecurityService> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>
    /// The path is read on every access, so a changed TerminalSecurity:IdentityPath takes effect on
    /// the next call. A blank or whitespace value falls back to the default file.
    /// </summary>
    private string IdentityPath
    {
        get
        {
            var configured = configuration["TerminalSecurity:IdentityPath"]?.Trim();
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CYLATOR Terminal Bridge",
                    "terminal-identity.json")
                : configured;
        }
    }

    /// <summary>
    /// The status omits the private key and the authorization ID. An unregistered terminal still
    /// gets a successful response, just without Registered set.
    /// </summary>
    public TerminalStatusResponse GetStatus()
    {
        lock (gate)
        {
            var identity = LoadIdentity();
            if (identity is null)
            {
                return new TerminalStatusResponse { Success = true, Message = "Terminal is not registered." };
            }

            return new TerminalStatusResponse
            {
                Success = true,
                Registered = true,
                Message = "Terminal is registered.",
                BranchLocationRecID = identity.BranchLocationRecID,
                TerminalUID = identity.TerminalUID,
                TerminalCode = identity.TerminalCode,
                TerminalName = identity.TerminalName,
                PublicKey = identity.PublicKey,
                RegisteredAtUtc = identity.RegisteredAtUtc
            };
        }
    }

    public TerminalRegistrationChallengeResponse CreateRegistrationChallenge()
    {
        lock (gate)
        {
            // A challenge is only worth issuing when a registration could be checked.
            LoadAuthorizationKey().Dispose();
            // Refusing when an identity already exists makes registration one-time until Reset
            // deletes the file.
            if (LoadIdentity() is not null)
            {
                throw new InvalidOperationException("Terminal is already registered.");
            }

            var (challenge, expiresAt) = IssueChallenge(registrationChallenges);
            return new TerminalRegistrationChallengeResponse
            {
                Success = true,
                Message = "Registration challenge created.",
                RegistrationChallenge = challenge,
                ExpiresAtUtc = FormatUtc(expiresAt)
            };
        }
    }

    /// <summary>
    /// Checks run in this order: authorization key configured, terminal not yet registered, all
    /// fields present, challenge pending and unexpired, then the signature. Any failure throws
    /// before a key is generated or the file is written.
    /// </summary>
    public TerminalRegistrationResponse Register(TerminalRegistrationRequest request)
    {
        lock (gate)
        {
            using var authorizationKey = LoadAuthorizationKey();
            if (LoadIdentity() is not null)
            {
                throw new InvalidOperationException("Terminal is already registered.");
            }

            RequireFields(request.BranchLocationRecID, request.AuthorizationID, request.TerminalCode, request.TerminalName,
                request.RegistrationChallenge, request.IssuedAtUtc, request.ExpiresAtUtc, request.Signature);
            // Fields are checked before the challenge is taken, so a request with a blank field
            // leaves its challenge pending for a retry.
            TakeChallenge(registrationChallenges, request.RegistrationChallenge);
            // The signed lines after the purpose are the branch ID in invariant digits,
            // authorization ID, terminal code, terminal name, challenge, and the two time strings
            // exactly as sent, in that order. Reordering these arguments breaks every signature
            // the issuer makes. The time strings are only signed, not compared with the clock.
            VerifyAuthorization(authorizationKey, request.Signature, RegistrationPurpose,
                request.BranchLocationRecID.ToString(CultureInfo.InvariantCulture), request.AuthorizationID,
                request.TerminalCode, request.TerminalName, request.RegistrationChallenge, request.IssuedAtUtc,
                request.ExpiresAtUtc);

            // A fresh P-256 key is created for each registration. Its public half goes to the
            // caller, and both halves are stored as base64 in the identity file, as
            // SubjectPublicKeyInfo and PKCS#8.
            using var terminalKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var identity = new TerminalIdentity
            {
                BranchLocationRecID = request.BranchLocationRecID,
                AuthorizationID = request.AuthorizationID,
                TerminalCode = request.TerminalCode,
                TerminalName = request.TerminalName,
                TerminalUID = Guid.NewGuid().ToString(),
                PublicKey = Convert.ToBase64String(terminalKey.ExportSubjectPublicKeyInfo()),
                PrivateKey = Convert.ToBase64String(terminalKey.ExportPkcs8PrivateKey()),
                RegisteredAtUtc = FormatUtc(DateTime.UtcNow)
            };
            SaveIdentity(identity);
            logger.LogInformation("Terminal {TerminalCode} registered as {TerminalUID}.", identity.TerminalCode, identity.TerminalUID);
            return ToResponse(identity, "Terminal registered successfully.");
        }
    }

    public TerminalProofResponse CreateProof(TerminalProofRequest request)
    {
        lock (gate)
        {
            // The challenge here comes from the caller and is not looked up in either table. Any
            // non-blank text is signed, and the verifier must check that it issued that text.
            var identity = LoadIdentity() ?? throw new InvalidOperationException("Terminal is not registered.");
            if (string.IsNullOrWhiteSpace(request.Challenge))
            {
                throw new InvalidOperationException("A challenge is required.");
            }

            // The import replaces the key that ECDsa.Create made with the stored one, including
            // its curve.
            using var terminalKey = ECDsa.Create();
            terminalKey.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKey), out _);
            // The proof message is the purpose line, then branch ID, terminal UID, terminal code
            // and challenge. For branch 12, code T1 and challenge ab12, it is the UTF-8 of
            // ProofPurpose, then 12, the UID, T1 and ab12, each on its own line.
            var message = BuildMessage(ProofPurpose, identity.BranchLocationRecID.ToString(CultureInfo.InvariantCulture),
                identity.TerminalUID, identity.TerminalCode, request.Challenge);
            return new TerminalProofResponse
            {
                Success = true,
                BranchLocationRecID = identity.BranchLocationRecID,
                TerminalUID = identity.TerminalUID,
                TerminalCode = identity.TerminalCode,
                Challenge = request.Challenge,
                Signature = Convert.ToBase64String(terminalKey.SignData(message, HashAlgorithmName.SHA256))
            };
        }
    }

    public TerminalRenameChallengeResponse CreateRenameChallenge()
    {
        lock (gate)
        {
            // A registered terminal is required; the response carries the current fields that the
            // signer must echo back in Rename.
            var identity = LoadIdentity() ?? throw new InvalidOperationException("Terminal is not registered.");
            var (challenge, expiresAt) = IssueChallenge(renameChallenges);
            return new TerminalRenameChallengeResponse
            {
                Success = true,
                BranchLocationRecID = identity.BranchLocationRecID,
                Message = "Rename challenge created.",
                TerminalUID = identity.TerminalUID,
                TerminalCode = identity.TerminalCode,
                CurrentTerminalName = identity.TerminalName,
                RenameChallenge = challenge,
                ExpiresAtUtc = FormatUtc(expiresAt)
            };
        }
    }

    public TerminalRegistrationResponse Rename(TerminalRenameRequest request)
    {
        lock (gate)
        {
            // The key is loaded first, so an unconfigured key fails before any other check.
            using var authorizationKey = LoadAuthorizationKey();
            var identity = LoadIdentity() ?? throw new InvalidOperationException("Terminal is not registered.");
            RequireFields(request.BranchLocationRecID, request.AuthorizationID, request.TerminalUID, request.TerminalCode,
                request.CurrentTerminalName, request.NewTerminalName, request.RenameChallenge, request.IssuedAtUtc,
                request.ExpiresAtUtc, request.Signature);
            TakeChallenge(renameChallenges, request.RenameChallenge);
            // Ten lines follow the purpose, in this order. The current and the new name are both
            // among them, so the signer fixes both.
            VerifyAuthorization(authorizationKey, request.Signature, RenamePurpose,
                request.BranchLocationRecID.ToString(CultureInfo.InvariantCulture), request.AuthorizationID,
                request.TerminalUID, request.TerminalCode, request.CurrentTerminalName, request.NewTerminalName,
                request.RenameChallenge, request.IssuedAtUtc, request.ExpiresAtUtc);

            // This check runs after the signature. A validly signed request for another terminal,
            // or one made before a later rename, is still refused. The comparisons are ordinal and
            // case-sensitive.
            if (request.BranchLocationRecID != identity.BranchLocationRecID ||
                request.TerminalUID != identity.TerminalUID ||
                request.TerminalCode != identity.TerminalCode ||
                request.CurrentTerminalName != identity.TerminalName)
            {
                throw new UnauthorizedAccessException("The rename request does not match this terminal.");
            }

            identity.TerminalName = request.NewTerminalName;
            SaveIdentity(identity);
            logger.LogInformation("Terminal {TerminalUID} renamed to {TerminalName}.", identity.TerminalUID, identity.TerminalName);
            return ToResponse(identity, "Terminal renamed successfully.");
        }
    }

    /// <summary>
    /// File.Delete does not throw when only the file is absent, so Reset also works on an
    /// unregistered terminal. Clearing both tables voids every outstanding challenge.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            File.Delete(IdentityPath);
            registrationChallenges.Clear();
            renameChallenges.Clear();
            logger.LogWarning("Terminal identity was reset.");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the setting is blank, FormatException when it is not
    /// base64, and CryptographicException when the bytes are not a public key. Callers own the
    /// returned key and must dispose it.
    /// </summary>
    private ECDsa LoadAuthorizationKey()
    {
        var publicKey = configuration["TerminalSecurity:AuthorizationPublicKey"]?.Trim() ?? "";
        if (publicKey.Length == 0)
        {
            throw new InvalidOperationException("Terminal registration security is not configured.");
        }

        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        return key;
    }

    /// <summary>
    /// Prunes expired entries, then adds 32 random bytes written as 64 lowercase hex characters. It
    /// returns the challenge and its expiry; one issued at 10:00:00 expires at 10:05:00.
    /// </summary>
    private static (string Challenge, DateTime ExpiresAt) IssueChallenge(Dictionary<string, DateTime> pending)
    {
        var now = DateTime.UtcNow;
        // ToList copies the keys first, because removing from a Dictionary while enumerating it
        // would throw.
        foreach (var expired in pending.Where(entry => entry.Value <= now).Select(entry => entry.Key).ToList())
        {
            pending.Remove(expired);
        }

        var challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var expiresAt = now + ChallengeLifetime;
        pending[challenge] = expiresAt;
        return (challenge, expiresAt);
    }

    // The challenge is removed before the signature is checked, so each one is tried once.
    private static void TakeChallenge(Dictionary<string, DateTime> pending, string challenge)
    {
        if (!pending.Remove(challenge, out var expiresAt))
        {
            throw new InvalidOperationException("No matching challenge is pending; request a new one.");
        }

        // An entry that expired but was never pruned is still removed above, and is refused here.
        if (expiresAt <= DateTime.UtcNow)
        {
            throw new InvalidOperationException("The challenge has expired; request a new one.");
        }
    }

    /// <summary>
    /// A branch ID of zero or less, or any null, empty or whitespace string, fails with the same
    /// message.
    /// </summary>
    private static void RequireFields(int branchLocationRecID, params string[] fields)
    {
        if (branchLocationRecID <= 0 || fields.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException("The request is missing required fields.");
        }
    }

    /// <summary>
    /// Bad base64 and a wrong signature both surface as UnauthorizedAccessException, unlike missing
    /// fields or challenges, which throw InvalidOperationException.
    /// </summary>
    private static void VerifyAuthorization(ECDsa key, string signature, string purpose, params string[] fields)
    {
        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            throw new UnauthorizedAccessException("The authorization signature is not valid base64.");
        }

        // VerifyData hashes the message with SHA-256 and expects the fixed-size r-then-s form, so
        // a DER-encoded signature fails here.
        if (!key.VerifyData(BuildMessage(purpose, fields), signatureBytes, HashAlgorithmName.SHA256))
        {
            throw new UnauthorizedAccessException("The authorization signature is not valid.");
        }
    }

    private static byte[] BuildMessage(string purpose, params string[] fields)
    {
        // Fields are joined as given, so an empty field still counts as a line: purpose P with
        // fields "1" and "" gives "P\n1\n".
        return Encoding.UTF8.GetBytes(purpose + "\n" + string.Join("\n", fields));
    }

    /// <summary>
    /// The format keeps second precision and appends a literal Z. The value is not converted, so
    /// callers must pass UTC times.
    /// </summary>
    private static string FormatUtc(DateTime value)
    {
        return value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    private static TerminalRegistrationResponse ToResponse(TerminalIdentity identity, string message)
    {
        return new TerminalRegistrationResponse
        {
            Success = true,
            BranchLocationRecID = identity.BranchLocationRecID,
            Message = message,
            TerminalCode = identity.TerminalCode,
            TerminalName = identity.TerminalName,
            TerminalUID = identity.TerminalUID,
            PublicKey = identity.PublicKey
        };
    }

    /// <summary>
    /// A missing file means unregistered. The JSON names must match the attributes on
    /// TerminalIdentity, which SaveIdentity writes.
    /// </summary>
    private TerminalIdentity? LoadIdentity()
    {
        var path = IdentityPath;
        return File.Exists(path) ? JsonSerializer.Deserialize<TerminalIdentity>(File.ReadAllText(path)) : null;
    }

    private void SaveIdentity(TerminalIdentity identity)
    {
        var path = IdentityPath;
        // GetFullPath resolves a relative configured path, so there is always a parent directory
        // to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporaryPath = path + ".tmp";
        // Writing to a .tmp file and moving it over the target replaces the identity file with a
        // finished file instead of rewriting it in place. A .tmp file left by a failed write is
        // overwritten next time.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(identity, IdentityJsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// The on-disk shape of the identity, including the private key in base64.
    /// </summary>
    private sealed class TerminalIdentity
    {
        [JsonPropertyName("branchLocationRecID")]
        public int BranchLocationRecID { get; set; }

        [JsonPropertyName("authorizationID")]
        public string AuthorizationID { get; set; } = string.Empty;

        [JsonPropertyName("terminalCode")]
        public string TerminalCode { get; set; } = string.Empty;

        [JsonPropertyName("terminalName")]
        public string TerminalName { get; set; } = string.Empty;

        [JsonPropertyName("terminalUID")]
        public string TerminalUID { get; set; } = string.Empty;

        [JsonPropertyName("publicKey")]
        public string PublicKey { get; set; } = string.Empty;

        [JsonPropertyName("privateKey")]
        public string PrivateKey { get; set; } = string.Empty;

        [JsonPropertyName("registeredAtUtc")]
        public string RegisteredAtUtc { get; set; } = string.Empty;
    }
}
