namespace Welbetor.Auxiliary;

using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Welbetor.Utils;

/// <summary>
/// A Google service account, as read from its downloaded key.
/// </summary>
public sealed record ServiceAccount(string ClientEmail, string PrivateKey)
{
    /// <summary>
    /// How long an assertion stays valid, which is also how long it can be reused for.
    /// </summary>
    private static readonly TimeSpan AssertionLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Parse a service account key, as Google Cloud has downloaded it.
    /// </summary>
    /// <param name="keyJson">Key JSON.</param>
    /// <returns>Account.</returns>
    public static ServiceAccount Parse(string keyJson)
    {
        JsonObject? key = null;

        try
        {
            // Anything that parses but isn't an object, such as an array, becomes null too.
            key = JsonNode.Parse(keyJson.Trim()) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON at all, handled below.
        }

        if (key is null)
        {
            throw new AuxiliaryException(
                AuxiliaryFailure.NotConfigured,
                $"That isn't a service account key. Choose the JSON key file Google Cloud downloaded."
            );
        }

        // An OAuth client file means the wrong one of Google's two ways of granting access.
        string type = GetText(key["type"]);

        // An OAuth client file has no type field but holds an installed or web section.
        if (type == string.Empty && (key["installed"] is not null || key["web"] is not null))
        {
            throw new AuxiliaryException(
                AuxiliaryFailure.NotConfigured,
                $"That is an OAuth client file. WelbeTor needs a service account key."
            );
        }

        // Google's value, compared once stray blanks are trimmed.
        if (type != "service_account")
        {
            string described = type == string.Empty ? "That file" : $"That is a {type} file, it";

            throw new AuxiliaryException(
                AuxiliaryFailure.NotConfigured,
                $"{described} isn't a service account key."
            );
        }

        string clientEmail = GetText(key["client_email"]);

        string privateKey = GetText(key["private_key"]);

        if (clientEmail == string.Empty || privateKey == string.Empty)
        {
            throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, "The service account key is missing its email or private key.");
        }

        try
        {
            using RSA check = RSA.Create();

            // The key is imported once here only to check it reads, so a bad key fails when added
            // rather than at the first token request.
            check.ImportFromPem(privateKey);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new AuxiliaryException(
                AuxiliaryFailure.NotConfigured,
                $"The service account key's private key can't be read.",
                ex
            );
        }

        return new ServiceAccount(clientEmail, privateKey);
    }

    /// <summary>
    /// Create a signed assertion granting access to a scope on behalf of the account.
    /// </summary>
    /// <param name="scope">Scope to grant.</param>
    /// <param name="audience">Audience, the token exchange's own address.</param>
    /// <param name="now">Current time.</param>
    /// <returns>Signed assertion.</returns>
    public string CreateAssertion(string scope, string audience, DateTimeOffset now)
    {
        // Issued and expiry times are whole Unix seconds; with one hour, a token issued at 1000
        // expires at 4600.
        long issued = now.ToUnixTimeSeconds();

        JsonObject header = new()
        {
            ["alg"] = "RS256",
            ["typ"] = "JWT"
        };

        JsonObject claims = new()
        {
            ["iss"] = ClientEmail,
            ["scope"] = scope,
            ["aud"] = audience,
            ["iat"] = issued,
            ["exp"] = issued + (long)AssertionLifetime.TotalSeconds
        };

        // Header and claims are each encoded separately and joined by a dot, the part the
        // signature covers.
        string unsigned = $"{Base64Url(System.Text.Encoding.UTF8.GetBytes(header.ToJsonString()))}.{Base64Url(System.Text.Encoding.UTF8.GetBytes(claims.ToJsonString()))}";

        using RSA key = RSA.Create();

        key.ImportFromPem(PrivateKey);

        // RS256 is an RSA signature with SHA-256 and PKCS#1 v1.5 padding, matching the header's
        // alg.
        byte[] signature = key.SignData(
            System.Text.Encoding.ASCII.GetBytes(unsigned),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1
        );

        return $"{unsigned}.{Base64Url(signature)}";
    }

    /// <summary>
    /// The account as stored, a single line of JSON.
    /// </summary>
    /// <returns>JSON.</returns>
    public string ToJson()
    {
        JsonNode stored = new JsonObject();

        // Only the three fields Parse needs are kept, so the stored form parses back to the same
        // account.
        stored["type"] = "service_account";

        stored["client_email"] = ClientEmail;

        stored["private_key"] = PrivateKey;

        return stored.ToJsonString();
    }

    /// <summary>
    /// Hide the private key wherever the account appears in a log.
    /// </summary>
    /// <returns>Text.</returns>
    public override string ToString() => "{ ServiceAccount " + ClientEmail + " }";

    /// <summary>
    /// A JSON value as text, empty when it isn't text, so a missing field can't throw.
    /// </summary>
    /// <param name="node">Node.</param>
    /// <returns>Text or empty.</returns>
    private static string GetText(JsonNode? node) => node is not null
        && node.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? node.GetValue<string>().Trim()
        : string.Empty;

    /// <summary>
    /// Encode as unpadded URL safe Base64.
    /// </summary>
    /// <param name="bytes">Bytes.</param>
    /// <returns>Base64.</returns>
    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
