// Stand-in for Apple's Security SecKeyChain: the login keychain as a JSON file readable by the user
// alone, ~/.local/share/WelbeTor/keychain.json (the local application data folder, where the
// secrets vault keeps its stamp). A file lock keeps concurrent processes from mixing their writes.
// The results are the keychain's own: Success, ItemNotFound, DuplicateItem, and IO when the file
// cannot be read or written.
using System.Text.Json;
using Foundation;

namespace Security;

public static class SecKeyChain
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeTor", "keychain.json");

    /// <summary>The value of the first item the query matches.</summary>
    public static NSData? QueryAsData(SecRecord query, bool wantPersistentReference, out SecStatusCode status)
    {
        NSData? data = null;
        status = Use(write: false, items =>
        {
            Item? match = items.FirstOrDefault(item => item.Matches(query));
            if (match is null)
            {
                return SecStatusCode.ItemNotFound;
            }

            data = NSData.FromArray(Convert.FromBase64String(match.Data));
            return SecStatusCode.Success;
        });
        return data;
    }

    /// <summary>Adds the item, unless one of the same kind, service and account is there already.</summary>
    public static SecStatusCode Add(SecRecord record) => Use(write: true, items =>
    {
        if (items.Any(item => item.SameIdentity(record)))
        {
            return SecStatusCode.DuplicateItem;
        }

        items.Add(Item.From(record));
        return SecStatusCode.Success;
    });

    /// <summary>Sets the attributes the update carries on every item the query matches.</summary>
    public static SecStatusCode Update(SecRecord query, SecRecord attributesToUpdate) => Use(write: true, items =>
    {
        List<Item> matches = items.Where(item => item.Matches(query)).ToList();
        foreach (Item item in matches)
        {
            item.Apply(attributesToUpdate);
        }

        return matches.Count == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
    });

    /// <summary>Deletes every item the query matches.</summary>
    public static SecStatusCode Remove(SecRecord record) => Use(write: true, items =>
        items.RemoveAll(item => item.Matches(record)) == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success);

    /// <summary>Reads the items under a file lock, runs the operation, and on a successful write
    /// operation saves them back.</summary>
    private static SecStatusCode Use(bool write, Func<List<Item>, SecStatusCode> operation)
    {
        try
        {
            if (!write && !File.Exists(StorePath))
            {
                return operation(new List<Item>());
            }

            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            using FileStream file = OpenLocked(write);
            List<Item> items = file.Length == 0
                ? new List<Item>()
                : JsonSerializer.Deserialize<List<Item>>(file) ?? new List<Item>();

            SecStatusCode status = operation(items);
            if (write && status == SecStatusCode.Success)
            {
                file.SetLength(0);
                file.Position = 0;
                JsonSerializer.Serialize(file, items);
            }

            return status;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return SecStatusCode.IO;
        }
    }

    /// <summary>A shared lock to read, an exclusive one to write; another process's lock is waited
    /// out for up to two seconds.</summary>
    private static FileStream OpenLocked(bool write)
    {
        FileStreamOptions options = write
            ? new() { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None }
            : new() { Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read };
        if (write && !OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(StorePath, options);
            }
            catch (IOException) when (attempt < 20 && File.Exists(StorePath))
            {
                Thread.Sleep(100);
            }
        }
    }

    private sealed class Item
    {
        public SecKind Kind { get; set; }

        public string? Service { get; set; }

        public string? Account { get; set; }

        public string? Label { get; set; }

        public string Data { get; set; } = string.Empty;

        public static Item From(SecRecord record)
        {
            Item item = new() { Kind = record.Kind ?? SecKind.GenericPassword };
            item.Apply(record);
            return item;
        }

        public bool Matches(SecRecord query) =>
            (query.Kind is null || query.Kind == Kind)
            && (query.Service is null || query.Service == Service)
            && (query.Account is null || query.Account == Account)
            && (query.Label is null || query.Label == Label);

        public bool SameIdentity(SecRecord record) =>
            (record.Kind ?? SecKind.GenericPassword) == Kind && record.Service == Service && record.Account == Account;

        public void Apply(SecRecord record)
        {
            Service = record.Service ?? Service;
            Account = record.Account ?? Account;
            Label = record.Label ?? Label;
            if (record.ValueData is not null)
            {
                Data = Convert.ToBase64String(record.ValueData.ToArray());
            }
        }
    }
}
