using System.Text;

namespace Welbetor.Utils;

/// <summary>
/// The plain-file secrets vault: the linked services' keys kept unencrypted in one file in the
/// user's data folder, for platforms with no protected store, and as the file a protected vault
/// imports once.
/// </summary>
public class FileSecretVault : ISecretVault
{
    private const string SecretsFilename = "auxiliary.secrets.json";
    private readonly string secretsFilepath;

    public FileSecretVault()
    {
        secretsFilepath = Path.Combine(Settings.ApplicationLocalApplicationData, SecretsFilename);
    }

    public bool IsProtected => false;

    public string Version => SecretVaultFile.Version(secretsFilepath) ?? string.Empty;

    /// <summary>
    /// Empty when there is no file or it can't be read.
    /// </summary>
    public string Read()
    {
        try
        {
            return File.Exists(secretsFilepath) ? File.ReadAllText(secretsFilepath, Encoding.UTF8) : string.Empty;
        }
        catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An empty string removes the file.
    /// </summary>
    public bool Write(string secrets)
    {
        try
        {
            if (secrets == string.Empty) File.Delete(secretsFilepath);
            else SecretVaultFile.WriteWhole(secretsFilepath, Encoding.UTF8.GetBytes(secrets));
            return true;
        }
        catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
