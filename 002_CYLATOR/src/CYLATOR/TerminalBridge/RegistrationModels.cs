/*
 * Defines the JSON contracts a terminal exchanges for registration, renaming, status, proof of
 * identity and reset, all read and written through System.Text.Json under the camelCase names in
 * each JsonPropertyName attribute. Registration and renaming have the same two-step shape. A
 * challenge response supplies a challenge string and its expiry, and the matching request repeats
 * that challenge with issue and expiry times and a signature. Timestamps travel as plain strings,
 * so the serializer never parses them as dates. Every non-nullable string starts as empty, so a
 * field missing from incoming JSON reads as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace CYLATOR.TerminalBridge;

/// <summary>
/// Reply that issues a registration challenge; its registrationChallenge and expiresAtUtc fields
/// use the same JSON names as the fields on TerminalRegistrationRequest.
/// </summary>
public sealed class TerminalRegistrationChallengeResponse
{
    /// <summary>
    /// Defaults to false, so a reply that omits this field deserializes with Success false.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("registrationChallenge")]
    public string RegistrationChallenge { get; set; } = string.Empty;

    [JsonPropertyName("expiresAtUtc")]
    public string ExpiresAtUtc { get; set; } = string.Empty;
}

/// <summary>
/// Registration payload: branch id, authorization, terminal code and name, then the challenge, its
/// issue and expiry times, and a signature; every field except the branch id is a string.
/// </summary>
public sealed class TerminalRegistrationRequest
{
    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("authorizationID")]
    public string AuthorizationID { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("terminalName")]
    public string TerminalName { get; set; } = string.Empty;

    [JsonPropertyName("registrationChallenge")]
    public string RegistrationChallenge { get; set; } = string.Empty;

    [JsonPropertyName("issuedAtUtc")]
    public string IssuedAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("expiresAtUtc")]
    public string ExpiresAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Result of a registration; besides the code and name it returns a TerminalUID and a PublicKey,
/// and TerminalUID reappears in the rename, status and proof models.
/// </summary>
public sealed class TerminalRegistrationResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("terminalName")]
    public string TerminalName { get; set; } = string.Empty;

    [JsonPropertyName("terminalUID")]
    public string TerminalUID { get; set; } = string.Empty;

    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = string.Empty;
}

/// <summary>
/// Rename challenge reply; it identifies the terminal by UID, code and current name alongside the
/// challenge and its expiry.
/// </summary>
public sealed class TerminalRenameChallengeResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("terminalUID")]
    public string TerminalUID { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("currentTerminalName")]
    public string CurrentTerminalName { get; set; } = string.Empty;

    [JsonPropertyName("renameChallenge")]
    public string RenameChallenge { get; set; } = string.Empty;

    [JsonPropertyName("expiresAtUtc")]
    public string ExpiresAtUtc { get; set; } = string.Empty;
}

/// <summary>
/// Rename payload that names the terminal three ways plus the new name, followed by challenge,
/// issue time, expiry and signature in the same order as TerminalRegistrationRequest.
/// </summary>
public sealed class TerminalRenameRequest
{
    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("authorizationID")]
    public string AuthorizationID { get; set; } = string.Empty;

    [JsonPropertyName("terminalUID")]
    public string TerminalUID { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("currentTerminalName")]
    public string CurrentTerminalName { get; set; } = string.Empty;

    [JsonPropertyName("newTerminalName")]
    public string NewTerminalName { get; set; } = string.Empty;

    [JsonPropertyName("renameChallenge")]
    public string RenameChallenge { get; set; } = string.Empty;

    [JsonPropertyName("issuedAtUtc")]
    public string IssuedAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("expiresAtUtc")]
    public string ExpiresAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Success and Registered are separate flags, so a successful query can still report Registered as
/// false; string fields the sender leaves out stay empty.
/// </summary>
public sealed class TerminalStatusResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("registered")]
    public bool Registered { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("terminalUID")]
    public string TerminalUID { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("terminalName")]
    public string TerminalName { get; set; } = string.Empty;

    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = string.Empty;

    [JsonPropertyName("registeredAtUtc")]
    public string RegisteredAtUtc { get; set; } = string.Empty;
}

/// <summary>
/// The caller's challenge, which the terminal signs with its own key.
/// </summary>
public sealed class TerminalProofRequest
{
    [JsonPropertyName("challenge")]
    public string Challenge { get; set; } = string.Empty;
}

/// <summary>
/// Reply to TerminalProofRequest that returns the challenge next to the Signature, together with
/// the terminal's branch, UID and code.
/// </summary>
public sealed class TerminalProofResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("branchLocationRecID")]
    public int BranchLocationRecID { get; set; }

    [JsonPropertyName("terminalUID")]
    public string TerminalUID { get; set; } = string.Empty;

    [JsonPropertyName("terminalCode")]
    public string TerminalCode { get; set; } = string.Empty;

    [JsonPropertyName("challenge")]
    public string Challenge { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// RegistrationKey is the only nullable string in these models, so it is null rather than empty
/// when the JSON leaves it out.
/// </summary>
public sealed class TerminalResetRequest
{
    [JsonPropertyName("registrationKey")]
    public string? RegistrationKey { get; set; }
}
