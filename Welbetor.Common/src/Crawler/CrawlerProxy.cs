using System.Diagnostics;
using System.Net;
using Welbetor.Auxiliary;
using Welbetor.Models;

namespace Welbetor.Crawler;

/// <summary>
/// The caller-supplied HTTP proxy - a whole-app setting, like the language, rather than a per-project one -
/// off unless asked for.
/// <para>
/// With it on but without a usable address, a transfer is refused (see <see cref="Refusal"/>),
/// rather than quietly tried direct.
/// </para>
/// <para>
/// The switch, the address and the name are plain <c>Options</c> rows; the password is the one value held
/// out as an application secret - it never reaches the options table.
/// </para>
/// </summary>
public sealed record CrawlerProxy(bool Enabled, string Url, string Username, string Password)
{
	/// <summary>Where the password is held out - an application secret, never an option row</summary>
	public const string PasswordSecret = "proxyPassword";

	/// <summary>
	/// The proxy off - the default until the caller sets one
	/// </summary>
	public static readonly CrawlerProxy Off = new(false, string.Empty, string.Empty, string.Empty);

	/// <summary>
	/// Resolve how the proxy applies for the running process - this is what the sockets go through.
	/// Per call, as with everything else, so a change in Options has no restart to wait for
	/// </summary>
	public static IWebProxy WebProxy { get; } = new LiveWebProxy();

	private const string EnabledOption = "ProxyEnabled";
	private const string UrlOption = "ProxyUrl";
	private const string UsernameOption = "ProxyUsername";
	/// <summary>
	/// The test always goes to this one fixed address, whatever the crawl's targets are.
	/// </summary>
	private static readonly Uri TestUri = new("https://example.com/");

	/// <summary>The held setting - taken or saved, or else read from the options, asked once</summary>
	private static Task<CrawlerProxy>? loadTask;

	private const int TestTimeoutSeconds = 15;

	/// <summary>The proxy as typed into the options - http:// or https:// - or <c>null</c> when it isn't one</summary>
	public Uri? Uri => Uri.TryCreate(Url, UriKind.Absolute, out var address)
		&& (address.Scheme == System.Uri.UriSchemeHttp || address.Scheme == System.Uri.UriSchemeHttps)
		&& address.Host != string.Empty
			? address
			: null;

	/// <summary>True when the proxy should be used - switched on, and a usable address in it</summary>
	public bool IsUsable => Enabled && Uri is not null;

	/// <summary>
	/// Why a transfer can't go ahead as things stand - what a refusal to go direct is said to be -
	/// or <c>null</c> when it can (the proxy off, or usable at it)
	/// </summary>
	public string? Refusal => Enabled && Uri is null
		? "Proxy is on without a valid address (http:// or https://). Manage the proxy in Options."
		: null;

	/// <summary>
	/// The proxy now applying - the held setting when one is taken, else read afresh, once for the process
	/// </summary>
	public static async Task<CrawlerProxy> Get()
	{
		// The first caller starts the load and later callers share the same task. After Use or
		// Save, this is the held setting instead.
		var loading = loadTask ??= Load();
		try
		{
			return await loading;
		}
		catch (Microsoft.Data.Sqlite.SqliteException)
		{
			// Let a later call try again, rather than holding the failure forever
			if (ReferenceEquals(loadTask, loading)) { loadTask = null; }

			// A database failure means the proxy is off for this call, not an error. Other
			// exceptions propagate.
			return Off;
		}
	}

	/// <summary>
	/// Test an exit through this proxy - its own address and sign-in rather than the live setting's -
	/// and say what came back
	/// </summary>
	public async Task<(bool Succeeded, string Message)> TestConnection()
	{
		var address = Uri;
		if (address is null)
		{
			return (false, "Enter a valid address (http:// or https://) to test.");
		}

		var typed = new WebProxy(address)
		{
			// The obvious exceptions - localhost, a host with no domain part - go through the proxy too, for
			// the test at least: were one probed direct this would not test the proxy at all.
			BypassProxyOnLocal = false,
			Credentials = Username == string.Empty ? null : new NetworkCredential(Username, Password)
		};

		// A handler of its own, so the test never uses the live setting or the shared connections.
		using var handler = new HttpClientHandler { Proxy = typed, UseProxy = true };
		using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(TestTimeoutSeconds) };

		client.DefaultRequestHeaders.Add("User-Agent", Client.UserAgent);

		var stopwatch = Stopwatch.StartNew();

		try
		{
			// Only the headers are awaited, and the status is not checked. Any HTTP answer that
			// makes it back counts as a working exit.
			using var response = await client.GetAsync(TestUri, HttpCompletionOption.ResponseHeadersRead);

			return (true, $"Connected to example.com through the proxy in {stopwatch.Elapsed.TotalSeconds:0.0}s.");
		}
		catch (HttpRequestException exception) when (exception.HttpRequestError is
			HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError)
		{
			return (false, $"Couldn't reach the proxy at {address.Authority}. Check the address, and that the proxy (or its tunnel) is running.");
		}
		catch (HttpRequestException exception) when (exception.HttpRequestError == HttpRequestError.ProxyTunnelError
			&& exception.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
		{
			return (false, Username == string.Empty
				? "The proxy wants a name and password (407)."
				: "The proxy refused the login (407). Check the name and password.");
		}
		catch (HttpRequestException exception) when (exception.HttpRequestError == HttpRequestError.ProxyTunnelError
			&& exception.StatusCode is { } status)
		{
			return (false, $"The proxy answered, but couldn't reach example.com ({(int)status}).");
		}
		catch (HttpRequestException exception)
		{
			return (false, $"The test failed: {exception.Message}");
		}
		catch (TaskCanceledException)
		{
			return (false, $"No answer within {TestTimeoutSeconds} seconds.");
		}
	}

	/// <summary>
	/// Only the switch is shown, so the address, name and password stay out of logs.
	/// </summary>
	public override string ToString() => "{ CrawlerProxy " + (Enabled ? "on" : "off") + " }";

	/// <summary>Remember a setting just saved - the running process applies it with no restart</summary>
	public static async Task<bool> Save(CrawlerProxy proxy)
	{
		var options = new Options();
		// The options are written before the setting is taken. If a write throws, the running
		// process keeps its previous setting.
		await (await options.GetOrCreate(EnabledOption)).UpdateValue(proxy.Enabled.ToString());
		await (await options.GetOrCreate(UrlOption)).UpdateValue(proxy.Url);
		await (await options.GetOrCreate(UsernameOption)).UpdateValue(proxy.Username);
		// False when the password could not be stored. The setting is still applied to this
		// process.
		var held = Secrets.SetApplication(PasswordSecret, proxy.Password);

		// Applied even if the password was not held, so this run uses what was typed until the
		// next fresh read.
		Use(proxy);
		return held;
	}

	/// <summary>
	/// Take a setting as the one applying for the rest of the run.
	/// A screen's own setting goes through <see cref="Save"/>
	/// </summary>
	internal static void Use(CrawlerProxy proxy) => loadTask = Task.FromResult(proxy);

	/// <summary>Forget a taken setting, so the next <see cref="Get"/> reads the options afresh</summary>
	public static void Reset() => loadTask = null;

	/// <summary>True once a setting is taken - by <see cref="Use"/> or by a <see cref="Save"/> - else it is read</summary>
	internal static bool IsHeld => loadTask is not null;

	/// <summary>Read the stored setting afresh - the proxy off when there is none</summary>
	private static async Task<CrawlerProxy> Load()
	{
		var pairs = new Dictionary<string, string>();
		foreach (var option in await new Options().All()) { pairs[option.Key] = option.Value; }

		// A missing or unparsable switch reads as off. A missing address or name reads as empty.
		return new CrawlerProxy(
			bool.TryParse(pairs.GetValueOrDefault(EnabledOption), out var enabled) && enabled,
			pairs.GetValueOrDefault(UrlOption, string.Empty),
			pairs.GetValueOrDefault(UsernameOption, string.Empty),
			Secrets.GetApplication(PasswordSecret));
	}

	/// <summary>The current proxy, or the proxy off while none is loaded - it never blocks</summary>
	private static CrawlerProxy Loaded => loadTask is { IsCompletedSuccessfully: true } loaded ? loaded.Result : Off;

	/// <summary>The live proxy the sockets go through - the setting applying now, else the system default</summary>
	private sealed class LiveWebProxy : IWebProxy, ICredentials
	{
		/// <summary>
		/// Returns itself, so the credentials are looked up per request from the setting now
		/// applying. Assigned values are ignored.
		/// </summary>
		public ICredentials Credentials
		{
			get => this;
			set { }
		}

		/// <summary>
		/// While a load is still running or has failed, Loaded is Off, so requests use the system
		/// default proxy.
		/// </summary>
		public Uri? GetProxy(Uri destination) => Loaded is { IsUsable: true } proxy
			? proxy.Uri
			: System.Net.Http.HttpClient.DefaultProxy.GetProxy(destination);

		/// <summary>
		/// A usable proxy is never bypassed, even for local hosts. Otherwise the system default
		/// decides.
		/// </summary>
		public bool IsBypassed(Uri host) => !Loaded.IsUsable && System.Net.Http.HttpClient.DefaultProxy.IsBypassed(host);

		public NetworkCredential? GetCredential(Uri uri, string authType) =>
			Loaded switch
			{
				{ IsUsable: true, Username: not "" } proxy => new NetworkCredential(proxy.Username, proxy.Password),
				{ IsUsable: true } => null,
				_ => System.Net.Http.HttpClient.DefaultProxy.Credentials?.GetCredential(uri, authType)
			};
	}
}
