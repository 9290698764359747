/*
 * McpApprovalState holds one pending approval, and McpRequestStateProtector turns it into a signed
 * string that a client returns on retry. Protect serializes the state to JSON, encodes it with
 * SignedTokenHelper.Base64UrlEncode and appends a dot and a signature computed from the payload
 * and the secret. TryUnprotect reverses this and checks, in order, the configuration, the size and
 * shape, the signature, the decoding, the nonce and the expiry. NewState builds a fresh state that
 * expires ten minutes on, and ReadDecision reads the client's elicitation answer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Security;

namespace Ixrovik.Mcp;

/// <summary>A pending tool call that raised an elicitation.</summary>
public sealed class McpApprovalState
{
    /// <summary>Random token that identifies the pending approval.</summary>
    public string? Nonce { get; set; }

    /// <summary>The grant the approval was raised for.</summary>
    public Guid GrantId { get; set; }

    public string? UserName { get; set; }

    public string? Kind { get; set; }

    public string? ToolName { get; set; }

    public string? CallId { get; set; }

    public string? ArgumentsDigest { get; set; }

    public Guid? AgentId { get; set; }

    /// <summary>Unix seconds at which the state expires.</summary>
    public long ExpiresUnix { get; set; }

    /// <summary>
    /// Keys are compared ordinally, so tool names that differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> ToolCalls { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Signs the opaque request state that carries a pending approval across the retry.
/// </summary>
public sealed class McpRequestStateProtector
{
    /// <summary>Ten minutes.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(10);

    private readonly string _secret;

    public McpRequestStateProtector(string secret)
    {
        _secret = secret;
    }

    /// <summary>
    /// A secret shorter than 16 characters counts as unconfigured, so Protect throws and
    /// TryUnprotect fails with "not-configured".
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_secret) && _secret.Length >= 16;

    public string Protect(McpApprovalState state)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("The MCP signing secret is not configured.");
        }
        if (state == null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        string json = JsonConvert.SerializeObject(state, Formatting.None);
        string payload = SignedTokenHelper.Base64UrlEncode(Encoding.UTF8.GetBytes(json));
        // The token is the payload, one dot and the signature, which is the exact shape
        // TryUnprotect later splits on.
        return payload + "." + SignedTokenHelper.ComputeSignature(payload, _secret);
    }

    /// <summary>Returns false and names the failed check in failure.</summary>
    public bool TryUnprotect(string? value, DateTime nowUtc, out McpApprovalState? state, out string? failure)
    {
        state = null;
        failure = null;

        if (!IsConfigured)
        {
            failure = "not-configured";
            return false;
        }
        // Values over 16 * 1024 = 16384 characters are refused before any signature is computed.
        if (string.IsNullOrWhiteSpace(value) || value!.Length > 16 * 1024)
        {
            failure = "malformed";
            return false;
        }

        int dot = value.IndexOf('.');
        // There must be exactly one dot with text on both sides, so "a.b.c", ".b" and "a." are all
        // malformed.
        if (dot <= 0 || dot == value.Length - 1 || value.IndexOf('.', dot + 1) >= 0)
        {
            failure = "malformed";
            return false;
        }
        string payload = value.Substring(0, dot);
        string signature = value.Substring(dot + 1);

        // The signature is checked before anything from the payload is believed.
        if (!SignedTokenHelper.ConstantTimeEquals(SignedTokenHelper.ComputeSignature(payload, _secret), signature))
        {
            failure = "signature";
            return false;
        }

        byte[]? bytes;
        if (!SignedTokenHelper.TryBase64UrlDecode(payload, out bytes))
        {
            failure = "malformed";
            return false;
        }

        try
        {
            state = JsonConvert.DeserializeObject<McpApprovalState>(Encoding.UTF8.GetString(bytes));
        }
        catch (JsonException)
        {
            failure = "malformed";
            return false;
        }

        // A signed state that lacks a Nonce is still refused, and state is reset so callers never
        // see a partial object.
        if (state == null || string.IsNullOrEmpty(state.Nonce))
        {
            state = null;
            failure = "malformed";
            return false;
        }

        // Expiry is inclusive: a state whose ExpiresUnix equals nowUtc to the second already
        // counts as expired.
        if (DateTimeOffset.FromUnixTimeSeconds(state.ExpiresUnix).UtcDateTime <= nowUtc)
        {
            state = null;
            failure = "expired";
            return false;
        }

        return true;
    }

    public static McpApprovalState NewState(Guid grantId, string userName, string kind, DateTime nowUtc)
    {
        // nowUtc should have Kind Utc, because new DateTimeOffset(DateTime) reads a Local or
        // Unspecified value as local time. For example, 12:00:00 UTC gives an ExpiresUnix for
        // 12:10:00.
        return new McpApprovalState
        {
            Nonce = SignedTokenHelper.CreateRandomToken(16),
            GrantId = grantId,
            UserName = userName,
            Kind = kind,
            ExpiresUnix = new DateTimeOffset(nowUtc.Add(DefaultLifetime)).ToUnixTimeSeconds()
        };
    }

    /// <summary>
    /// The action of an elicitation response: accept, decline, cancel, or null when absent. An
    /// accept whose content sets approve to false counts as a decline.
    /// </summary>
    public static string? ReadDecision(JObject? inputResponses, string key)
    {
        string? action = inputResponses?[key] is JObject response && response["action"]?.Type == JTokenType.String
            ? (string?)response["action"]
            : null;

        switch (action)
        {
            case "accept":
                // Only an explicit boolean false turns an accept into a decline. A missing
                // approve, a string or true stays an accept.
                JToken? approve = inputResponses?[key]?["content"]?["approve"];
                return approve != null && approve.Type == JTokenType.Boolean && !(bool)approve
                    ? "decline"
                    : "accept";
            case "decline":
            case "cancel":
                return action;
            // A missing, non-string or unknown action yields null, which the caller can treat as
            // no answer.
            default:
                return null;
        }
    }
}
