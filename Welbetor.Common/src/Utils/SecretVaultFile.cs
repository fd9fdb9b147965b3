namespace Welbetor.Utils;

/// <summary>
/// File helpers shared by the secret vaults: a file's version as other processes see it, and a
/// write that readers never see half done.
/// </summary>
public static class SecretVaultFile
{
    /// <summary>
    /// Changes whenever the file is rewritten; null while the file doesn't exist.
    /// </summary>
    public static string? Version(string path)
    {
        FileInfo file = new(path);
        return file.Exists ? $"{file.LastWriteTimeUtc.Ticks}:{file.Length}" : null;
    }

    /// <summary>
    /// Writes the whole file beside it first, then moves it into place.
    /// </summary>
    public static void WriteWhole(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}
