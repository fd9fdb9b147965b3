using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Utils;

namespace Welbetor.Cli;

/// <summary>
/// The command line's entry: reads the verb and its options into the verb classes of Verb.cs,
/// prints help, hands the platform services the host gives it to the parts that use them, and
/// runs the verb's action. Returns the exit code, one of <see cref="ExitCodes"/>.
/// </summary>
public static class Dispatcher
{
    /// <summary>
    /// The options a verb can't run without; help marks them required. api's --project is checked
    /// by its action, since GetProjects takes none.
    /// </summary>
    private static readonly Dictionary<string, Flag[]> Required = new()
    {
        ["create"] = [Flags.ProjectName, Flags.Urls],
        ["crawl"] = [Flags.Project],
        ["api"] = [Flags.Method],
        ["update"] = [Flags.Project],
        ["delete"] = [Flags.Project],
        ["validate"] = [Flags.Email, Flags.Message],
    };

    /// <summary>
    /// The renderer's dependencies, the renderer and the secret vault are the host's platform
    /// classes; they join whatever licence and network status the host has already registered in
    /// <see cref="ServiceHelper.Default"/>, which the crawler and its settings read.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, IRenderGetDependencies dependencies, IRenderGet renderGet, ISecretVault secretVault)
    {
        ConsoleUtils.InitializeActionRun();
        try
        {
            string verb = args.Length > 0 ? args[0] : string.Empty;
            string[] options = args.Length > 0 ? args[1..] : [];
            bool help = args.Any(arg => arg == Flags.Help.Name || arg == Flags.Help.Short);

            if (!VerbsSchema.ByVerb.TryGetValue(verb, out Flag[]? flags))
            {
                // welbetor -h lands here too, since -h is no verb.
                if (help)
                {
                    WriteProgramHelp(Console.Out);
                    return ExitCodes.Success;
                }
                WriteProgramHelp(Console.Error);
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Unknown command: {verb}");
            }

            if (help)
            {
                WriteVerbHelp(verb, flags, options, Console.Out);
                return ExitCodes.Success;
            }

            object parsed = Parse(verb, flags, options);

            ServiceHelper? host = ServiceHelper.Default;
            ServiceCollection services = new();
            services.AddSingleton(dependencies).AddSingleton(renderGet).AddSingleton(secretVault);
            if (host?.GetService<IUserLicense>() is { } license) services.AddSingleton(license);
            if (host?.GetService<INetworkStatus>() is { } network) services.AddSingleton(network);
            ServiceHelper.Default = new ServiceHelper(services.BuildServiceProvider());
            // The crawler's JavaScript path renders through RGD's delegate: handed to the renderer
            // once its browser is installed, else left unset (CrawlAction then warns).
            RGD.RenderGetDelegate = Crawler.RenderGetProxy.IsAvailable() ? Crawler.RenderGetProxy.Invoke : null;

            // The crawler starts only on a known network status; the app's crawler page polls it,
            // here the verbs that crawl do.
            bool polling = verb is "crawl" or "mcp" && ServiceHelper.Default.GetService<INetworkStatus>() is not null;
            if (polling)
            {
                await NetworkStatusInformation.Instance.UpdateConnectivity();
                NetworkStatusInformation.Instance.StartPolling();
            }

            try
            {
                // Each verb's action is Welbetor.Cli.Actions.<Verb>Action.RunAsync(<Verb>Verb).
                MethodInfo run = typeof(Dispatcher).Assembly.GetType($"Welbetor.Cli.Actions.{parsed.GetType().Name[..^4]}Action")
                    ?.GetMethod("RunAsync", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    ?? throw new InvalidOperationException($"No action for {verb} in this build.");
                return await (Task<int>)run.Invoke(null, [parsed])!;
            }
            finally
            {
                if (polling)
                {
                    NetworkStatusInformation.Instance.StopPolling();
                }
            }
        }
        catch (CliExitException exit)
        {
            ConsoleUtils.FinalizeActionRun();
            return exit.ExitCode;
        }
    }

    /// <summary>
    /// Binds each option to the verb class's property of the same name, dashes dropped and case
    /// ignored (--perpage to PerPage); update's --name, --urls and --crawler-* options go into
    /// <see cref="UpdateVerb.Given"/> under their long names, for ProjectUpdateRequest to check.
    /// </summary>
    private static object Parse(string verb, Flag[] flags, string[] options)
    {
        Type type = typeof(Dispatcher).Assembly.GetType($"Welbetor.Cli.{char.ToUpperInvariant(verb[0])}{verb[1..]}Verb")!;
        object parsed = Activator.CreateInstance(type)!;
        HashSet<Flag> given = [];

        for (int i = 0; i < options.Length; i++)
        {
            Flag? flag = flags.FirstOrDefault(each => each.Name == options[i] || each.Short == options[i]);
            if (flag is null)
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Unknown option for {verb}: {options[i]}");
            }

            // A switch takes no value; every other kind takes the next argument, even one that
            // starts with a dash (--sort -id).
            string value = "true";
            if (flag.Kind != FlagKind.Bool)
            {
                if (i + 1 >= options.Length)
                {
                    ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"{flag.Name} needs a value.");
                }
                value = options[++i];
            }
            given.Add(flag);

            if (parsed is UpdateVerb update && (flag == Flags.ProjectName || flag == Flags.Urls || flag.Name.StartsWith("--crawler-")))
            {
                update.Given[flag.Name] = value;
                continue;
            }

            PropertyInfo property = type.GetProperty(flag.Name.TrimStart('-').Replace("-", string.Empty),
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)!;
            object bound = value;
            if (flag.Kind == FlagKind.Bool)
            {
                bound = true;
            }
            else if (flag.Kind == FlagKind.UInt)
            {
                if (!uint.TryParse(value, out uint number))
                {
                    ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"{flag.Name} takes a whole number, not {value}.");
                }
                bound = number;
            }
            property.SetValue(parsed, bound);
        }

        Flag[] missing = [.. Required.GetValueOrDefault(verb, []).Where(flag => !given.Contains(flag))];
        if (missing.Length > 0)
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Missing {string.Join(", ", missing.Select(flag => flag.Name))} for {verb}.");
        }

        return parsed;
    }

    private static void WriteProgramHelp(TextWriter writer)
    {
        ConsoleUtils.WriteSectionHeader("welbetor", writer);
        ConsoleUtils.Cmd("usage: welbetor <command> [options]", writer);
        ConsoleUtils.WL(writer);
        ConsoleUtils.WL(writer);
        ConsoleUtils.Desc("commands: ", writer);
        ConsoleUtils.WL(string.Join(", ", VerbsSchema.ByVerb.Keys), ConsoleColor.White, writer);
        ConsoleUtils.WL(writer);
        WriteFlags([Flags.Help], [], writer);
        ConsoleUtils.WL(writer);
    }

    /// <summary>
    /// The verb's options with their values, then its notes and examples; api -m &lt;method&gt; -h
    /// shows that method's options and examples instead.
    /// </summary>
    private static void WriteVerbHelp(string verb, Flag[] flags, string[] options, TextWriter writer)
    {
        int methodAt = Array.FindIndex(options, option => option == Flags.Method.Name || option == Flags.Method.Short);
        string? method = verb == "api" && methodAt >= 0 && methodAt + 1 < options.Length ? options[methodAt + 1] : null;
        if (method != null && !Actions.ApiAction.MethodFlags.ContainsKey(method))
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Unknown method: {method}. Valid methods: {ChoiceFormatting.Join(InputChoices.ApiMethod, ", ")}");
        }

        string command = method == null ? verb : $"api -m {method}";
        ConsoleUtils.WriteSectionHeader(command, writer);
        ConsoleUtils.Cmd($"usage: welbetor {command}", writer);
        if (flags.Length > 0)
        {
            ConsoleUtils.Dim(" [options]", writer);
        }
        ConsoleUtils.WL(writer);
        ConsoleUtils.WL(writer);

        Flag[] shown = method == null ? [.. flags, Flags.Help] : [.. flags.Where(Actions.ApiAction.MethodFlags[method].Contains), Flags.Help];
        WriteFlags(shown, method == null ? Required.GetValueOrDefault(verb, []) : [Flags.Method, Flags.Project], writer);
        ConsoleUtils.WL(writer);

        if (method == null)
        {
            HelpExampleSections.BuildAndRender(verb, writer);
        }
        else
        {
            HelpExampleSections.BuildAndRenderApiMethod(method, writer);
        }
    }

    /// <summary>
    /// One option a line: the short and long name, then whether it is required or needs a paid
    /// licence, the description flowing under itself, and the accepted values below it.
    /// </summary>
    private static void WriteFlags(Flag[] flags, Flag[] required, TextWriter writer)
    {
        int width = ConsoleUtils.GetClampedWidth();
        int indent = flags.Max(flag => Label(flag).Length) + 3;
        foreach (Flag flag in flags)
        {
            ConsoleUtils.Flag(Label(flag).PadRight(indent), writer);
            int available = width - indent;
            if (required.Contains(flag))
            {
                ConsoleUtils.Req("required ", writer);
                available -= "required ".Length;
            }
            if (flag.Licensed)
            {
                ConsoleUtils.Licensed("licensed ", writer);
                available -= "licensed ".Length;
            }
            ConsoleUtils.WriteDescFlow(flag.Desc, indent, width - indent, available, writer);
            if (flag.Vals.Length > 0)
            {
                writer.Write(new string(' ', indent));
                ConsoleUtils.WriteValsFlow(flag.Vals, indent, width - indent, width - indent, writer);
            }
        }
    }

    private static string Label(Flag flag) => " " + (flag.Short is null ? "    " : flag.Short + ", ") + flag.Name;
}
