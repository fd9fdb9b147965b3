namespace Welbetor.Auxiliary;

using System.Text.Json.Nodes;
using Welbetor.Utils;

/// <summary>
/// Every read and write of the cached values goes through SecretsLock; Read and Write expect the
/// caller to hold it.
/// </summary>
public static class Secrets
{
    private static readonly Lock SecretsLock = new();

    /// <summary>
    /// The file vault used when no other is registered, created once on first use.
    /// </summary>
    private static FileSecretVault? defaultVault;

    /// <summary>A test's vault, taking precedence and never falling back to the defaults.</summary>
    private static ISecretVault? testVault;

    /// <summary>The last values read, reused while the vault's version is unchanged.</summary>
    private static Dictionary<string, string>? secrets;

    /// <summary>The version of the vault the cached values were read under.</summary>
    private static string secretsVersion = string.Empty;

    /// <summary>
    /// How many times the stored values have changed since they were first read.
    /// </summary>
    private static long generation;

    /// <summary>
    /// Whether the plain secrets file has already been checked for import.
    /// </summary>
    private static bool plainFileMoved;

    /// <summary>
    /// Where the setting's own secrets are kept, apart from any project.
    /// </summary>
    private const string ApplicationPrefix = "application.";

    /// <summary>
    /// The vault being used, taken from the service provider when one is registered and defaulting to the secrets file.
    /// </summary>
    private static ISecretVault Vault => testVault ?? ServiceHelper.Default?.GetService<ISecretVault>() ?? (defaultVault ??= new FileSecretVault());

    /// <summary>
    /// Use a vault for tests, forgetting what another vault returned.
    /// </summary>
    /// <param name="vault">Vault.</param>
    internal static void UseVault(ISecretVault vault)
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        testVault = vault;

        // Clearing the cache forces the next read to come from the new vault.
        secrets = null;

        secretsVersion = string.Empty;

        // Raised so anyone holding values from the previous vault sees that they changed.
        ++generation;
    }

    /// <summary>
    /// How many times a secret has changed since.
    /// </summary>
    public static long Generation
    {
        get
        {
            using Lock.Scope scope = SecretsLock.EnterScope();

            // Reading first lets a change made to the vault from outside raise the count before it
            // is returned.
            Read();

            return generation;
        }
    }

    /// <summary>
    /// Whether secrets are handed to the operating system's own store.
    /// </summary>
    public static bool IsProtected => Vault.IsProtected;

    /// <summary>
    /// Request a stored secret.
    /// </summary>
    /// <param name="project">Project identifier.</param>
    /// <param name="family">Service family.</param>
    /// <param name="name">Secret name.</param>
    /// <returns>Secret where found or empty.</returns>
    public static string Get(uint project, AuxiliaryFamily family, string name) => Get(Key(project, family, name));

    /// <summary>
    /// Store a secret, or empty to remove one.
    /// </summary>
    /// <param name="project">Project identifier.</param>
    /// <param name="family">Service family.</param>
    /// <param name="name">Secret name.</param>
    /// <param name="secret">Secret value, or empty to remove.</param>
    /// <returns>True when saved, otherwise false.</returns>
    public static bool Set(uint project, AuxiliaryFamily family, string name, string secret) => Set(Key(project, family, name), secret);

    /// <summary>
    /// Request one of the setting's own secrets, apart from any project.
    /// </summary>
    /// <param name="name">Secret name.</param>
    /// <returns>Secret where found or empty.</returns>
    public static string GetApplication(string name) => Get(ApplicationKey(name));

    /// <summary>
    /// Store one of the setting's own secrets, or empty to remove one.
    /// </summary>
    /// <param name="name">Secret name.</param>
    /// <param name="secret">Secret value, or empty to remove.</param>
    /// <returns>True when saved, otherwise false.</returns>
    public static bool SetApplication(string name, string secret) => Set(ApplicationKey(name), secret);

    /// <summary>
    /// Request a stored secret by its key.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <returns>Secret where found or an empty string.</returns>
    private static string Get(string key)
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        // A missing key and a removed key both give empty, so callers can't tell them apart.
        return Read().TryGetValue(key, out string? secret) ? secret : string.Empty;
    }

    /// <summary>
    /// Store a secret by its key, or remove it when the supplied secret is empty.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <param name="secret">Secret, or an empty string to remove.</param>
    /// <returns>True when the write succeeds, otherwise false.</returns>
    private static bool Set(string key, string secret)
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        // The values held are rewritten rather than this one alone, so one write carries every change.
        Dictionary<string, string> stored = new(Read());

        // Empty means remove, so an empty secret can never be stored.
        if (secret == string.Empty)
        {
            stored.Remove(key);
        }
        else
        {
            stored[key] = secret;
        }

        // The cache is replaced even when the write fails, so the process keeps the new value
        // until the vault's version changes.
        return Write(stored);
    }

    /// <summary>
    /// Remove one family's secrets from a project.
    /// </summary>
    /// <param name="project">Project identifier.</param>
    /// <param name="family">Service family.</param>
    public static void Remove(uint project, AuxiliaryFamily family) => RemoveByPrefix($"{project}.{family}.");

    /// <summary>
    /// Remove all of a project's secrets, both families.
    /// </summary>
    /// <param name="project">Project identifier.</param>
    public static void Remove(uint project) => RemoveByPrefix($"{project}.");

    /// <summary>
    /// Remove every secret.
    /// </summary>
    public static void RemoveAll()
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        // An empty set makes Write clear the vault entirely.
        Write(new Dictionary<string, string>());
    }

    /// <summary>
    /// Remove every project's secrets while keeping the setting's own.
    /// </summary>
    public static void RemoveAllProjects() => RemoveWhere(key => !key.StartsWith(ApplicationPrefix, StringComparison.Ordinal));

    /// <summary>
    /// How many projects have a secret stored.
    /// </summary>
    /// <returns>Count of linked projects.</returns>
    public static int CountLinkedProjects()
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        // A project's keys all begin with its identifier and a dot, while the setting's own do not begin with a number.
        return Read()
            .Keys
            .Where(key => !key.StartsWith(ApplicationPrefix, StringComparison.Ordinal))
            .Select(key => key[..key.IndexOf('.')])
            .Distinct()
            .Count()
        ;
    }

    /// <summary>
    /// Remove every secret whose key begins with a prefix.
    /// </summary>
    /// <param name="prefix">Prefix.</param>
    private static void RemoveByPrefix(string prefix) => RemoveWhere(key => key.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Remove the secrets matching a test, while leaving the rest untouched.
    /// </summary>
    /// <param name="removes">Predicate deciding what to remove.</param>
    private static void RemoveWhere(Func<string, bool> removes)
    {
        using Lock.Scope scope = SecretsLock.EnterScope();

        Dictionary<string, string> stored = new(Read());

        List<string> matching = stored.Keys.Where(removes).ToList();

        // There is nothing removed, so there is no need to touch the store at all.
        if (matching.Count == 0)
        {
            return;
        }

        foreach (string key in matching)
        {
            stored.Remove(key);
        }

        Write(stored);
    }

    /// <summary>
    /// A project secret's key.
    /// </summary>
    /// <param name="project">Project identifier.</param>
    /// <param name="family">Service family.</param>
    /// <param name="name">Secret name.</param>
    /// <returns>Key.</returns>
    private static string Key(uint project, AuxiliaryFamily family, string name) => $"{project}.{family}.{name}";

    /// <summary>
    /// An application secret's key.
    /// </summary>
    /// <param name="name">Secret name.</param>
    /// <returns>Key.</returns>
    private static string ApplicationKey(string name) => ApplicationPrefix + name;

    /// <summary>
    /// Return all of the externally stored secrets.
    /// </summary>
    /// <returns>Keys and secrets.</returns>
    private static Dictionary<string, string> Read()
    {
        // Taken once, so the import, the version check and the read all use the same vault.
        ISecretVault vault = Vault;

        // The plain file is imported before the version is read, so imported values are counted in
        // it.
        MovePlainFile(vault);

        string version = vault.Version;

        // The cache is reused only while the vault reports the same version it was read under.
        if (secrets is not null && version == secretsVersion)
        {
            return secrets;
        }

        Dictionary<string, string> stored = [];

        try
        {
            string content = vault.Read();

            if (content != string.Empty && JsonNode.Parse(content) is JsonObject parsed)
            {
                foreach (var values in parsed)
                {
                    // A value that isn't a JSON string throws InvalidOperationException, which
                    // discards every stored value, not just that one.
                    stored[values.Key] = values.Value?.GetValue<string>() ?? string.Empty;
                }
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // The stored values can't be read, but the command still starts
            stored = [];
        }

        secrets = stored;

        secretsVersion = version;

        // A fresh read counts as a change even when the values turn out the same.
        ++generation;

        return secrets;
    }

    /// <summary>
    /// Save the secret values to the external store, deleting the store when there are no values left.
    /// </summary>
    /// <param name="stored">Values to store.</param>
    /// <returns>True when writing succeeds, otherwise false.</returns>
    private static bool Write(Dictionary<string, string> stored)
    {
        ISecretVault vault = Vault;

        MovePlainFile(vault);

        // An empty value removes the store, because an encrypted type would otherwise store an empty object.
        bool written;

        if (stored.Count == 0)
        {
            written = vault.Write(string.Empty);
        }
        else
        {
            JsonObject values = new();

            foreach ((string key, string secret) in stored)
            {
                values[key] = secret;
            }

            written = vault.Write(values.ToJsonString());
        }

        secrets = stored;

        // The version is taken after writing, so the cache matches what the vault now holds.
        secretsVersion = vault.Version;

        ++generation;

        return written;
    }

    /// <summary>
    /// Import any existing plain secrets once, before the vault starts holding them.
    /// </summary>
    /// <param name="vault">Vault.</param>
    private static void MovePlainFile(ISecretVault vault)
    {
        // Runs only once per process, never against a test vault, and only when the target is a
        // protected vault, since moving a plain file into itself would lose it.
        if (plainFileMoved || testVault is not null || !vault.IsProtected)
        {
            return;
        }

        // Marked before moving, so a failing move isn't retried on every read.
        plainFileMoved = true;

        MovePlainFile(new FileSecretVault(), vault);
    }

    /// <summary>
    /// Import one plain secrets file into a protected vault when the vault is empty, then clear the plain file.
    /// </summary>
    /// <param name="plainVault">Existing plain vault.</param>
    /// <param name="vault">Protected vault.</param>
    internal static void MovePlainFile(FileSecretVault plainVault, ISecretVault vault)
    {
        string content = plainVault.Read();

        // A vault that already holds values is left untouched, yet the plain file is still
        // cleared; a failed write keeps the plain file.
        if (content == string.Empty || (vault.Read() == string.Empty && !vault.Write(content)))
        {
            return;
        }

        plainVault.Write(string.Empty);
    }
}
