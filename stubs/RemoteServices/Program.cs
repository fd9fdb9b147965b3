// The start of the stand-in for the remote services (stubs/RemoteServices):
//   dotnet run --project stubs/RemoteServices -- --data stubs/RemoteServices/example-data.json [--urls http://127.0.0.1:5055] [--feeds <folder>]

using RemoteServices;

string? data = null;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--data")
    {
        data = args[i + 1];
    }
}

if (data is null)
{
    Console.Error.WriteLine("usage: RemoteServices --data <data file> [--urls http://127.0.0.1:5055] [--feeds <folder>]");
    return 2;
}

// `dotnet run` starts in the project's folder, so a relative path is said in full when it is missing.
if (!File.Exists(data))
{
    Console.Error.WriteLine($"no data file at {Path.GetFullPath(data)}");
    return 2;
}

StandIn.Create(data, args).Run();
return 0;
