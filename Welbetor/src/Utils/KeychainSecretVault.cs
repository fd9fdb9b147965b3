using System;
using System.IO;
using System.Text;

using Foundation;

using Security;

using Welbetor.Utils;

namespace Welbetor.Utils;

// The secrets vault over the login keychain: the secrets live as one generic-password item, and
// a stamp file is rewritten on every write so other running processes notice the change and
// reload. A keychain that cannot be read signs linked services out for this run, said once.
public class KeychainSecretVault : ISecretVault
{
    private const string KeychainService = "com.lordanor.welbetor";
    private const string KeychainAccount = "auxiliary";
    private const string KeychainLabel = "WelbeTor linked services";
    private const string StampFilename = "auxiliary.secrets.stamp";
    /// <summary>
    /// Static, so the unreadable-keychain notice prints once per process, however many vaults are
    /// built.
    /// </summary>
    private static bool unreachableSaid;
    private readonly string stampFilepath;
    private readonly string keychainAccount;

    public KeychainSecretVault()
        : this(Path.Combine(Settings.ApplicationLocalApplicationData, StampFilename), KeychainAccount) { }

    /// <summary>
    /// The stamp path and account are parameters so a vault can sit on its own keychain item and
    /// stamp file. The service name stays fixed.
    /// </summary>
    public KeychainSecretVault(string stampFilepath, string keychainAccount)
    {
        this.stampFilepath = stampFilepath;
        this.keychainAccount = keychainAccount;
    }

    public bool IsProtected => true;

    /// <summary>
    /// The version comes from the stamp file, not the keychain, so other processes can see a change
    /// without querying the keychain.
    /// </summary>
    public string? Version => SecretVaultFile.Version(stampFilepath);

    public string Read()
    {
        using (var existing = Query())
        {
            // The status is checked before the data is used. A failed query can still leave data
            // null, and it is disposed in the finally block either way.
            var data = SecKeyChain.QueryAsData(existing, false, out SecStatusCode status);

            try
            {
                if (status == SecStatusCode.Success && data != null)
                {
                    return Encoding.UTF8.GetString(data.ToArray());
                }

                // A missing item is the normal signed-out state and stays quiet. Any other failure
                // prints one notice, then reads as empty.
                if ((int)status != (int)SecStatusCode.ItemNotFound && !unreachableSaid)
                {
                    const string message =
                        "WelbeTor: the keychain could not be read ({0}), linked services are signed out for this run.";

                    unreachableSaid = true;
                    Console.Error.WriteLine(string.Format(message, status));
                }

                return string.Empty;
            }
            finally
            {
                data?.Dispose();
            }
        }
    }

    public bool Write(string secrets)
    {
        // The keychain takes the secret; the stamp only announces the change. An empty secrets
        // string means "signed out of all of them": the item is removed rather than written as an
        // empty password.
        SecStatusCode status;

        using (var existing = Query())
        {
            // Only an exactly empty string clears the item. Whitespace is stored like any other
            // secret.
            if (secrets == string.Empty)
            {
                status = SecKeyChain.Remove(existing);

                // Already absent is the state asked for, not a failure.
                if ((int)status == (int)SecStatusCode.ItemNotFound) status = SecStatusCode.Success;
            }
            else
            {
                using var data = NSData.FromArray(Encoding.UTF8.GetBytes(secrets));
                // The new item is built from a fresh query, so the query used for lookup keeps no
                // label or value when the add falls back to an update.
                using var added = Query();

                added.Label = KeychainLabel;
                added.ValueData = data;
                status = SecKeyChain.Add(added);

                // An item that already stands is updated in place.
                if ((int)status == (int)SecStatusCode.DuplicateItem)
                {
                    // The update record carries only the value, so the label set when the item was
                    // first added stays as it was.
                    using var update = new SecRecord { ValueData = data };
                    status = SecKeyChain.Update(existing, update);
                }
            }
        }

        // The stamp is touched only after the keychain write succeeds. On failure, other processes
        // are never told to reload.
        if (status != SecStatusCode.Success)
        {
            return false;
        }

        try
        {
            if (secrets == string.Empty) File.Delete(stampFilepath);
            else SecretVaultFile.WriteWhole(stampFilepath, Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
        }
        catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException)
        {
            // The announcement is cosmetic; the keychain already holds the secret.
        }

        return true;
    }

    private SecRecord Query()
    {
        return new SecRecord(SecKind.GenericPassword) { Service = KeychainService, Account = keychainAccount };
    }
}
