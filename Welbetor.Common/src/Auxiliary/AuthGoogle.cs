using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welbetor.Utils;

namespace Welbetor.Auxiliary;

public class AuthGoogle
{

	// One instance per project and family, each reading only its own stored credential, so connecting one
	// never signs the other in.
	private static readonly ConcurrentDictionary<(uint Project, AuxiliaryFamily Family), AuthGoogle> Instances = new();

	private readonly uint project;
	private readonly AuxiliaryFamily family;

	// Held across the whole token exchange, waiting in turn costs nothing next to sending a second copy of it.
	private readonly SemaphoreSlim tokenSemaphore = new(1, 1);

	// The stored credential is reread only when the secret store has changed, so the status checks see a
	// sign in or out as soon as it happens.
	private readonly Lock credentialLock = new();
	private string accessToken = string.Empty;
	private DateTimeOffset accessTokenExpires = DateTimeOffset.MinValue;
	private long credentialGeneration = -1;
	private ServiceAccount? serviceAccount;
	private string refreshToken = string.Empty;

	// The read-only scopes asked for, Search Console for the search family, Analytics for the others.
	public const string ScopeSearch = "https://www.googleapis.com/auth/webmasters.readonly";
	public const string ScopeAnalytics = "https://www.googleapis.com/auth/analytics.readonly";

	// Google's OAuth endpoints and the names the credentials are stored under.
	private const string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
	private const string TokenUrl = "https://oauth2.googleapis.com/token";
	private const string RefreshTokenSecret = "googleRefreshToken";
	private const string ServiceAccountSecret = "googleServiceAccount";
	private static readonly HttpClient TokenClient = new() { Timeout = TimeSpan.FromSeconds(30) };
	private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

	// Said when Google refuses a token because this computer's clock is off, reported as a setup problem
	// rather than as a refused sign in.
	public const string ClockRefusalSaid = "This computer's clock is off, Google won't take the key until it's set right";

	private AuthGoogle(uint project, AuxiliaryFamily family)
	{
		this.project = project;
		this.family = family;
	}

	public static AuthGoogle For(uint project, AuxiliaryFamily family) =>
		Instances.GetOrAdd((project, family), key => new AuthGoogle(key.Project, key.Family));

	// Android and iOS can't run the loopback listener the browser returns to.
	public static bool IsSupported => !OperatingSystem.IsAndroid() &&
		!(OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst()) &&
		HttpListener.IsSupported;

	// Browser sign in needs an OAuth client id built in.
	public static bool IsConfigured => Settings.GoogleOAuthClientId != string.Empty;

	// Whether a credential for the family is stored on this project. The service account email is shown so
	// the user can grant it access to his property, and it is none of the secret around it.
	public bool IsSignedIn => LoadCredential().IsPresent;

	public string ServiceAccountEmail => LoadCredential().ServiceAccount?.ClientEmail ?? string.Empty;

	// Everything an attempt signs with, plus the store generation it was read at.
	private sealed record Credential(ServiceAccount? ServiceAccount, string RefreshToken, long Generation)
	{
		public bool IsPresent => ServiceAccount is not null || RefreshToken != string.Empty;
	}

	// Rereads the stored credential only when the secret store's generation has moved on.
	private Credential LoadCredential()
	{
		using (credentialLock.EnterScope())
		{
			// Read once under the lock and returned with the credential, so a caller can tell
			// later whether the store has changed since this read.
			long generation = Secrets.Generation;
			if (generation != credentialGeneration)
			{
				serviceAccount = ParseStored(Secrets.Get(project, family, ServiceAccountSecret));
				refreshToken = Secrets.Get(project, family, RefreshTokenSecret);
				credentialGeneration = generation;
			}
			return new Credential(serviceAccount, refreshToken, generation);
		}
	}

	private static ServiceAccount? ParseStored(string stored)
	{
		if (stored == string.Empty)
		{
			return null;
		}
		try
		{
			return ServiceAccount.Parse(stored);
		}
		catch (AuxiliaryException)
		{
			// A stored value we can't read counts as no credential rather than breaking the card for bad data.
			return null;
		}
	}

	private string Scope => ScopeFor(family);

	/// <summary>
	/// Any family other than the default one is an Analytics family.
	/// </summary>
	private static string ScopeFor(AuxiliaryFamily family) => family != default ? ScopeAnalytics : ScopeSearch;

	// Proves a service account key end to end without storing anything, returning the access token Google
	// gave for it, or telling what Google said instead.
	public static async Task<string> TestServiceAccount(string keyJson, AuxiliaryFamily family, CancellationToken cancellationToken)
	{
		JsonNode token = await RequestServiceAccountToken(ServiceAccount.Parse(keyJson), ScopeFor(family), cancellationToken);
		return token["access_token"]?.GetValue<string>() ?? string.Empty;
	}

	// Runs the browser sign in with PKCE against a loopback listener, the user sees his account on the
	// consent screen, and stores the refresh token Google grants.
	public async Task<bool> SignIn(CancellationToken cancellationToken)
	{
		if (!IsSupported)
		{
			throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, "Google sign in is not available on this platform.");
		}

		if (!IsConfigured)
		{
			throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, "Google sign in is not configured in this build.");
		}

		string state = RandomToken(24);
		string codeVerifier = RandomToken(48);
		// PKCE S256, the challenge is the unpadded base64url SHA-256 of the verifier, so Google
		// only redeems the code for a caller that still holds the verifier sent later in the
		// exchange.
		string codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
		// The port is freed before the listener takes it, so another process could grab it in
		// between, in which case Start below fails as an unavailable local port.
		string redirectUri = $"http://127.0.0.1:{GetFreeLoopbackPort()}/";

		using HttpListener listener = new();
		listener.Prefixes.Add(redirectUri);

		try
		{
			listener.Start();
		}
		catch (HttpListenerException e)
		{
			throw new AuxiliaryException(AuxiliaryFailure.Unavailable, "Could not open a local port for Google sign in.", e);
		}

		await Openers.ExternalUrl(
			$"{Settings.AtRemoteServices(AuthorizeUrl)}?client_id={Uri.EscapeDataString(Settings.GoogleOAuthClientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code&scope={Uri.EscapeDataString(Scope)}&state={state}&code_challenge={codeChallenge}&code_challenge_method=S256&access_type=offline&prompt={Uri.EscapeDataString("consent select_account")}");

		string code;
		try
		{
			// WaitAsync stops waiting after five minutes or on cancellation, and Stop in the
			// finally closes the listener so the pending GetContextAsync ends too.
			code = await WaitForCode(listener, state).WaitAsync(SignInTimeout, cancellationToken);
		}
		catch (TimeoutException e)
		{
			throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, "Google sign in timed out.", e);
		}
		finally
		{
			// Stopped before the token exchange, so a second callback can't arrive while the code
			// is being redeemed.
			listener.Stop();
		}

		JsonNode token = await RequestToken(new Dictionary<string, string>
		{
			["client_id"] = Settings.GoogleOAuthClientId,
			["client_secret"] = Settings.GoogleOAuthClientSecret,
			["code"] = code,
			["code_verifier"] = codeVerifier,
			["grant_type"] = "authorization_code",
			["redirect_uri"] = redirectUri,
		}, cancellationToken);

		// Without a refresh token the session couldn't outlive the first access token, which is
		// why offline access and a consent prompt are requested every time.
		string newRefreshToken = token["refresh_token"]?.GetValue<string>() ?? string.Empty;
		if (newRefreshToken == string.Empty)
		{
			throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, "Google did not grant offline access.");
		}

		// Google lets the user untick a box on the consent screen, the callback still arrives with a code,
		// but the grant behind it is narrower than what the user asked for.
		string[] grantedScopes = (token["scope"]?.GetValue<string>() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (!grantedScopes.Contains(Scope))
		{
			throw new AuxiliaryException(AuxiliaryFailure.Forbidden, "Google sign in finished without the access WelbeTor asked for.");
		}

		// Taken only after the network exchange so a slow sign in doesn't block other callers, yet
		// the stored tokens and a concurrent SignOut never interleave.
		await tokenSemaphore.WaitAsync(cancellationToken);
		try
		{
			// The service account slot is left as it is here, and GetAccessToken prefers a service
			// account over this refresh token whenever both are stored.
			bool stored = Secrets.Set(project, family, RefreshTokenSecret, newRefreshToken);
			StoreAccessToken(token);
			return stored;
		}
		finally
		{
			tokenSemaphore.Release();
		}
	}

	// The other way in, a service account key file downloaded from Google Cloud. Storing it clears the
	// refresh token beside it under the same guard, so the two slots can never hold credentials for
	// different sign ins at once.
	public async Task<bool> ConnectServiceAccount(string keyJson, CancellationToken cancellationToken)
	{
		ServiceAccount serviceAccount = ServiceAccount.Parse(keyJson);
		// The key is proved against Google before anything is written, so a bad key never replaces
		// a working credential.
		JsonNode token = await RequestServiceAccountToken(serviceAccount, Scope, cancellationToken);

		await tokenSemaphore.WaitAsync(cancellationToken);
		try
		{
			Secrets.Set(project, family, RefreshTokenSecret, string.Empty);
			bool stored = Secrets.Set(project, family, ServiceAccountSecret, serviceAccount.ToJson());
			StoreAccessToken(token);
			return stored;
		}
		finally
		{
			tokenSemaphore.Release();
		}
	}

	// Someone signing out mid sign in could otherwise land between the exchange and the writes that store
	// its tokens, leaving a session nobody asked for. The semaphore makes that impossible.
	public async Task SignOut()
	{
		await tokenSemaphore.WaitAsync();
		try
		{
			Forget();
		}
		finally
		{
			tokenSemaphore.Release();
		}
	}

	// Held across the whole attempt, so two callers never each ask Google for a token when the cached one
	// would do for both.
	public async Task<string> GetAccessToken(CancellationToken cancellationToken)
	{
		await tokenSemaphore.WaitAsync(cancellationToken);
		try
		{
			// A token with a minute or less left is treated as expired, so it doesn't lapse while
			// a request using it is still in flight.
			if (accessToken != string.Empty && accessTokenExpires > DateTimeOffset.UtcNow.AddMinutes(1))
			{
				return accessToken;
			}

			// Counts tries so the retry after a changed credential happens at most once, the
			// second refusal always falls through to Forget.
			int attempt = 1;
			while (true)
			{
				// Read inside the attempt, not outside it, so a retry that follows a credential change
				// signs with what is on disk now rather than what the first read of this call held.
				Credential credential = LoadCredential();
				if (!credential.IsPresent)
				{
					throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, "not signed in to Google");
				}

				JsonNode token;
				try
				{
					token = credential.ServiceAccount is not null
						? await RequestServiceAccountToken(credential.ServiceAccount, Scope, cancellationToken)
						: await RequestToken(new Dictionary<string, string>
						{
							["client_id"] = Settings.GoogleOAuthClientId,
							["client_secret"] = Settings.GoogleOAuthClientSecret,
							["refresh_token"] = credential.RefreshToken,
							["grant_type"] = "refresh_token",
						}, cancellationToken);
				}
				catch (AuxiliaryException e) when (e.Failure == AuxiliaryFailure.Unauthorized)
				{
					// One refusal can be a key that was rotated or had its grant revoked, so when the
					// store has moved on since this call's first read, sign with the new key once before
					// deciding that those credentials are the ones that need forgetting.
					if (attempt == 1 && Secrets.Generation != credential.Generation)
					{
						attempt++;
						continue;
					}
					// Only an Unauthorized refusal clears the stored credentials, network failures
					// and clock refusals leave them in place to retry later.
					Forget();
					throw;
				}

				StoreAccessToken(token);
				return accessToken;
			}
		}
		finally
		{
			tokenSemaphore.Release();
		}
	}

	private static Task<JsonNode> RequestServiceAccountToken(ServiceAccount serviceAccount, string scope, CancellationToken cancellationToken) =>
		RequestToken(new Dictionary<string, string>
		{
			["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
			["assertion"] = serviceAccount.CreateAssertion(scope, TokenUrl, DateTimeOffset.UtcNow),
		}, cancellationToken, "Google refused the service account key");

	// Posts one token request and turns Google's refusal into a failure the caller can act on.
	private static async Task<JsonNode> RequestToken(Dictionary<string, string> form, CancellationToken cancellationToken, string refused = "Google sign in expired or was revoked")
	{
		(HttpStatusCode status, string body) = await Http.SendOnce(TokenClient,
			new HttpRequestMessage(HttpMethod.Post, Settings.AtRemoteServices(TokenUrl)) { Content = new FormUrlEncodedContent(form) },
			cancellationToken, "Google sign in is unreachable.", "Google sign in timed out.");
		JsonNode? parsed = null;
		try
		{
			parsed = JsonNode.Parse(body);
		}
		catch (JsonException)
		{
			// A body that isn't JSON is judged by its status alone.
		}

		// A 200 with a body that won't parse falls through to the generic failure below instead of
		// returning null.
		if (status == HttpStatusCode.OK && parsed is not null)
		{
			return parsed;
		}

		string error = parsed?["error"]?.GetValue<string>() ?? string.Empty;
		// Only these errors mean the credential itself was refused, every other status or error is
		// reported as the service being unavailable.
		if (error is "invalid_grant" or "invalid_client" or "unauthorized_client")
		{
			string detail = parsed?["error_description"]?.GetValue<string>() ?? string.Empty;
			if (IsClockRefusal(detail))
			{
				// Reported as NotConfigured rather than Unauthorized, so GetAccessToken doesn't
				// forget a key that is fine once the clock is set.
				throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, $"{ClockRefusalSaid} ({detail.TrimEnd('.')}).");
			}
			throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, detail == string.Empty ? $"{refused}." : $"{refused} ({detail.TrimEnd('.')}).");
		}
		throw new AuxiliaryException(AuxiliaryFailure.Unavailable, $"Google sign in failed (http {(int)status}).");
	}

	// The service's own wording, "iat and exp are not reasonable", "Invalid JWT: Token must be a short
	// lived token ... for a reasonable timeframe", caught case insensitively at both strings.
	public static bool IsClockRefusal(string description) =>
		description.Contains("iat and exp", StringComparison.OrdinalIgnoreCase) ||
		description.Contains("reasonable timeframe", StringComparison.OrdinalIgnoreCase);

	// Anything that isn't the code or the error, favicon requests among them, is answered with a 404 and
	// left alone.
	private static async Task<string> WaitForCode(HttpListener listener, string state)
	{
		while (true)
		{
			HttpListenerContext context = await listener.GetContextAsync();
			NameValueCollection query = context.Request.QueryString;
			string? code = query["code"];
			string? error = query["error"];

			if (code is not null || error is not null)
			{
				// The page is answered before any checks, so the browser tab always gets a reply
				// even when the attempt is about to fail.
				bool accepted = error is null && query["state"] == state;
				string heading = accepted ? "WelbeTor is connected" : "WelbeTor was not connected";
				byte[] html = Encoding.UTF8.GetBytes($"<!doctype html><html><head><meta charset=\"utf-8\"><title>WelbeTor</title></head><body style=\"font-family:sans-serif;margin:3rem\"><h1>{heading}</h1><p>You can close this tab and return to WelbeTor.</p></body></html>");
				context.Response.ContentType = "text/html; charset=utf-8";
				context.Response.ContentLength64 = html.Length;
				await context.Response.OutputStream.WriteAsync(html);
				context.Response.Close();

				if (error is not null)
				{
					string detail = error == "access_denied" ? "Google sign in was declined." : $"Google sign in failed ({error}).";
					throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, detail);
				}

				// A state that isn't ours means the callback belongs to another attempt, so its code is
				// never exchanged.
				if (!accepted)
				{
					throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, "Google sign in answered out of turn, try again.");
				}

				// Non-null here, since error is null and at least one of code or error was
				// present.
				return code!;
			}

			context.Response.StatusCode = 404;
			context.Response.Close();
		}
	}

	private void StoreAccessToken(JsonNode token)
	{
		accessToken = token["access_token"]?.GetValue<string>() ?? string.Empty;
		// A missing expires_in gives zero, so the token is expired on arrival and the next call
		// asks again.
		int expiresIn = token["expires_in"]?.GetValue<int>() ?? 0;
		accessTokenExpires = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
	}

	// Drops both stored credentials and the cached access token.
	private void Forget()
	{
		// Both slots are cleared whichever one was in use, so no stale credential of the other
		// kind can take over.
		Secrets.Set(project, family, RefreshTokenSecret, string.Empty);
		Secrets.Set(project, family, ServiceAccountSecret, string.Empty);
		accessToken = string.Empty;
		accessTokenExpires = DateTimeOffset.MinValue;
	}

	// Binds an ephemeral TCP port on loopback and releases it for the sign in listener to take.
	private static int GetFreeLoopbackPort()
	{
		System.Net.Sockets.TcpListener tempListener = new(IPAddress.Loopback, 0);
		tempListener.Start();
		int port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
		tempListener.Stop();
		return port;
	}

	private static string RandomToken(int byteCount) => Base64Url(RandomNumberGenerator.GetBytes(byteCount));

	// Base64 without padding, '+' or '/', so it is safe verbatim in a query string.
	private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
