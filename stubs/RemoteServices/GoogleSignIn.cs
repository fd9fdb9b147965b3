// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for Google's OAuth 2.0
// endpoints: the token endpoint https://oauth2.googleapis.com/token (a service account's signed JWT
// assertion, an authorization code redeemed with its PKCE verifier, a refresh token) and the
// authorization endpoint https://accounts.google.com/o/oauth2/v2/auth a browser sign-in opens. Sign-in
// is plain: the authorization endpoint checks the request and sends the browser straight back with a
// code for the data file's first user (or the one named by login_hint), with no password and no page.
// Every token is signed by the stand-in itself, so one stays good across restarts until it expires.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RemoteServices;

public static class GoogleSignIn
{
    /// <summary>The audience a service account's assertion must name, Google's own token address.</summary>
    public const string TokenAudience = "https://oauth2.googleapis.com/token";

    private const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    private const string AccessPrefix = "ya29.";
    private const string RefreshPrefix = "1//";
    private const string CodePrefix = "4/";
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromSeconds(3599);
    private static readonly byte[] SigningKey = SHA256.HashData("welbetor remote services stand-in"u8);

    // An authorization code is good once.
    private static readonly ConcurrentDictionary<string, byte> RedeemedCodes = new();

    /// <summary>Who a bearer token was issued to, and for what.</summary>
    public sealed record Grant(string Subject, string[] Scopes);

    public static void Map(WebApplication app, DataFile file)
    {
        app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) => Authorize(request, file.Current));
        app.MapPost("/token", async (HttpRequest request) => await Token(request, file.Current));
    }

    /// <summary>
    /// The grant behind a data request's bearer token, or Google's answer for a missing or bad token
    /// (401) or one without any of the scopes the service takes (403).
    /// </summary>
    public static (Grant? Grant, IResult? Refusal) Check(HttpRequest request, params string[] scopes)
    {
        string header = request.Headers.Authorization.ToString();
        JsonObject? claims = header.StartsWith("Bearer ", StringComparison.Ordinal) ? Open(AccessPrefix, header["Bearer ".Length..].Trim()) : null;
        if (claims is null)
        {
            return (null, GoogleError(401, "UNAUTHENTICATED",
                "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential. See https://developers.google.com/identity/sign-in/web/devconsole-project.",
                "authError"));
        }

        Grant grant = new(claims["sub"]!.GetValue<string>(), claims["scope"]!.GetValue<string>().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (!grant.Scopes.Any(scopes.Contains))
        {
            return (null, GoogleError(403, "PERMISSION_DENIED", "Request had insufficient authentication scopes.", "insufficientPermissions"));
        }
        return (grant, null);
    }

    /// <summary>Google's error body for its REST APIs: {"error":{"code","message","errors":[{"message","domain","reason"}],"status"}}.</summary>
    public static IResult GoogleError(int code, string status, string message, string reason) =>
        Json(new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }),
                ["status"] = status,
            },
        }, code);

    public static IResult Json(JsonNode body, int status = 200) =>
        Results.Text(body.ToJsonString(), "application/json; charset=UTF-8", Encoding.UTF8, status);

    private static IResult Authorize(HttpRequest request, Data data)
    {
        string clientId = request.Query["client_id"].ToString();
        string redirect = request.Query["redirect_uri"].ToString();
        if (!data.OAuthClients.ContainsKey(clientId))
        {
            return Results.Text("Error 401: invalid_client. The OAuth client was not found.", "text/plain", Encoding.UTF8, 401);
        }
        // A desktop client may only come back to a loopback address, on any port.
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out Uri? back) || back.Scheme != Uri.UriSchemeHttp || !back.IsLoopback)
        {
            return Results.Text("Error 400: redirect_uri_mismatch. The redirect URI in the request does not match the ones authorized for the OAuth client.", "text/plain", Encoding.UTF8, 400);
        }

        string state = request.Query["state"].ToString();
        string scope = request.Query["scope"].ToString();
        string challenge = request.Query["code_challenge"].ToString();
        string method = request.Query["code_challenge_method"].ToString();
        string hint = request.Query["login_hint"].ToString();
        string? user = data.Users.FirstOrDefault(user => user.Equals(hint, StringComparison.OrdinalIgnoreCase)) ?? data.Users.FirstOrDefault();

        string? error = request.Query["response_type"] != "code" ? "unsupported_response_type"
            : scope == string.Empty || challenge != string.Empty && method is not ("S256" or "plain") ? "invalid_request"
            : user is null ? "access_denied"
            : null;
        if (error is not null)
        {
            return Results.Redirect($"{redirect}?error={error}&state={Uri.EscapeDataString(state)}");
        }

        string code = Sign(CodePrefix, new JsonObject
        {
            ["sub"] = user,
            ["scope"] = scope,
            ["client"] = clientId,
            ["redirect"] = redirect,
            ["challenge"] = challenge,
            ["method"] = method == string.Empty ? "plain" : method,
            ["exp"] = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
            ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
        });
        return Results.Redirect($"{redirect}?state={Uri.EscapeDataString(state)}&code={Uri.EscapeDataString(code)}&scope={Uri.EscapeDataString(scope)}");
    }

    private static async Task<IResult> Token(HttpRequest request, Data data)
    {
        if (!request.HasFormContentType)
        {
            return TokenError(400, "invalid_request", "Invalid request: expected application/x-www-form-urlencoded.");
        }
        IFormCollection form = await request.ReadFormAsync();
        return form["grant_type"].ToString() switch
        {
            JwtBearer => ServiceAccount(form["assertion"].ToString(), data),
            "authorization_code" => Code(form, data),
            "refresh_token" => Refresh(form, data),
            string other => TokenError(400, "unsupported_grant_type", $"Invalid grant_type: {other}"),
        };
    }

    // A service account proves itself with a JWT signed by its private key (RS256), naming itself as
    // issuer, the scope it wants and this endpoint as audience, for at most an hour from now.
    private static IResult ServiceAccount(string assertion, Data data)
    {
        string[] parts = assertion.Split('.');
        JsonObject? header = parts.Length == 3 ? Decode(parts[0]) : null;
        JsonObject? claims = parts.Length == 3 ? Decode(parts[1]) : null;
        if (header is null || claims is null || header["alg"]?.GetValue<string>() != "RS256")
        {
            return TokenError(400, "invalid_grant", "Invalid JWT: the assertion is not a signed RS256 JWT.");
        }

        string issuer = claims["iss"]?.GetValue<string>() ?? string.Empty;
        if (!data.ServiceAccounts.TryGetValue(issuer, out RSA? key))
        {
            return TokenError(400, "invalid_grant", "Invalid grant: account not found");
        }
        byte[] signature;
        try
        {
            signature = Base64Url(parts[2]);
        }
        catch (FormatException)
        {
            return TokenError(400, "invalid_grant", "Invalid JWT Signature.");
        }
        if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return TokenError(400, "invalid_grant", "Invalid JWT Signature.");
        }
        if (claims["aud"]?.GetValue<string>() != TokenAudience)
        {
            return TokenError(400, "invalid_grant", "Invalid JWT: Failed audience check.");
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long issued = claims["iat"]?.GetValue<long>() ?? 0;
        long expires = claims["exp"]?.GetValue<long>() ?? 0;
        // A few minutes of clock drift are forgiven either way, as Google does.
        if (expires - issued > 3600 || issued > now + 300 || expires < now - 300)
        {
            return TokenError(400, "invalid_grant", "Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe. Check your iat and exp values in the JWT claim.");
        }

        string scope = claims["scope"]?.GetValue<string>() ?? string.Empty;
        if (scope == string.Empty)
        {
            return TokenError(400, "invalid_scope", "Invalid OAuth scope or ID token audience provided.");
        }
        return Json(new JsonObject
        {
            ["access_token"] = Access(issuer, scope),
            ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["token_type"] = "Bearer",
        });
    }

    // The browser sign-in's code, redeemed by the client that asked for it with the verifier whose
    // SHA-256 the authorization request carried.
    private static IResult Code(IFormCollection form, Data data)
    {
        if (Client(form, data) is { } refused)
        {
            return refused;
        }
        string code = form["code"].ToString();
        JsonObject? claims = Open(CodePrefix, code);
        if (claims is null || claims["client"]!.GetValue<string>() != form["client_id"] || !RedeemedCodes.TryAdd(code, 0))
        {
            return TokenError(400, "invalid_grant", "Malformed auth code.");
        }
        if (claims["redirect"]!.GetValue<string>() != form["redirect_uri"])
        {
            return TokenError(400, "redirect_uri_mismatch", "Bad Request");
        }

        string verifier = form["code_verifier"].ToString();
        string challenge = claims["challenge"]!.GetValue<string>();
        string expected = claims["method"]!.GetValue<string>() == "S256"
            ? System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            : verifier;
        if (challenge != string.Empty && expected != challenge)
        {
            return TokenError(400, "invalid_grant", "Invalid code verifier.");
        }

        string subject = claims["sub"]!.GetValue<string>();
        string scope = claims["scope"]!.GetValue<string>();
        return Json(new JsonObject
        {
            ["access_token"] = Access(subject, scope),
            ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["refresh_token"] = Sign(RefreshPrefix, new JsonObject { ["sub"] = subject, ["scope"] = scope, ["client"] = form["client_id"].ToString() }),
            ["scope"] = scope,
            ["token_type"] = "Bearer",
        });
    }

    private static IResult Refresh(IFormCollection form, Data data)
    {
        if (Client(form, data) is { } refused)
        {
            return refused;
        }
        JsonObject? claims = Open(RefreshPrefix, form["refresh_token"].ToString());
        // A refresh token for someone the data file no longer lists counts as revoked.
        if (claims is null || claims["client"]!.GetValue<string>() != form["client_id"] ||
            !data.Users.Contains(claims["sub"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase))
        {
            return TokenError(400, "invalid_grant", "Token has been expired or revoked.");
        }
        string scope = claims["scope"]!.GetValue<string>();
        return Json(new JsonObject
        {
            ["access_token"] = Access(claims["sub"]!.GetValue<string>(), scope),
            ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["scope"] = scope,
            ["token_type"] = "Bearer",
        });
    }

    private static IResult? Client(IFormCollection form, Data data) =>
        data.OAuthClients.TryGetValue(form["client_id"].ToString(), out string? secret) && secret == form["client_secret"]
            ? null
            : TokenError(401, "invalid_client", "The OAuth client was not found.");

    private static IResult TokenError(int status, string error, string description) =>
        Json(new JsonObject { ["error"] = error, ["error_description"] = description }, status);

    private static string Access(string subject, string scope) => Sign(AccessPrefix, new JsonObject
    {
        ["sub"] = subject,
        ["scope"] = scope,
        ["exp"] = DateTimeOffset.UtcNow.Add(AccessLifetime).ToUnixTimeSeconds(),
    });

    // A token is its prefix, its claims and an HMAC over both.
    private static string Sign(string prefix, JsonObject claims)
    {
        string payload = System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return prefix + payload + "." + System.Buffers.Text.Base64Url.EncodeToString(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(prefix + payload)));
    }

    // The claims of a token this stand-in signed and that has not expired, or null.
    private static JsonObject? Open(string prefix, string token)
    {
        if (!token.StartsWith(prefix, StringComparison.Ordinal) || token[prefix.Length..].Split('.') is not [string payload, string mac])
        {
            return null;
        }
        byte[] expected = HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(prefix + payload));
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url(mac)))
            {
                return null;
            }
        }
        catch (FormatException)
        {
            return null;
        }
        JsonObject? claims = Decode(payload);
        return claims?["exp"] is { } exp && exp.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : claims;
    }

    private static JsonObject? Decode(string part)
    {
        try
        {
            return JsonNode.Parse(Base64Url(part)) as JsonObject;
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static byte[] Base64Url(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}
