namespace Welbetor.Cli;

/// <summary>
/// The notes and examples that end a verb's or an api method's help, built fluently:
/// <c>new HelpExamplesSection().AddNote(…).Add(command, writeOutput, description)…Render(writer)</c>.
/// Everything is written in the order it was added, notes first.
/// </summary>
internal sealed class HelpExamplesSection
{
    /// <summary>The program as an example command is typed.</summary>
    private const string Program = "welbetor";

    /// <summary>The shell prompt shown before an example command.</summary>
    private const string Prompt = "~$ ";

    private readonly List<string> notes = [];

    private readonly List<(string? Command, Action<TextWriter> WriteOutput, string? Description)> examples = [];

    /// <summary>A note shown above the examples, one line each.</summary>
    public HelpExamplesSection AddNote(string note)
    {
        notes.Add(note);
        return this;
    }

    /// <summary>
    /// An example: the description, then the command after the prompt and the program name, then
    /// what writeOutput writes. A null command shows no prompt line (the output is something to
    /// paste, not to run), a null description no description line. A command holding a line break
    /// shows its later lines as the shell would, at the start of the line, and writeOutput may go
    /// on with an unfinished quoted argument the same way.
    /// </summary>
    public HelpExamplesSection Add(string? command, Action<TextWriter> writeOutput, string? description)
    {
        examples.Add((command, writeOutput, description));
        return this;
    }

    public void Render(TextWriter writer)
    {
        if (notes.Count > 0)
        {
            ConsoleUtils.Cmd("notes", writer);
            writer.WriteLine();
            foreach (string note in notes)
            {
                ConsoleUtils.Desc("- " + note, writer);
                writer.WriteLine();
            }
            writer.WriteLine();
        }

        if (examples.Count == 0)
        {
            return;
        }

        ConsoleUtils.Cmd("examples", writer);
        writer.WriteLine();
        foreach ((string? command, Action<TextWriter> writeOutput, string? description) in examples)
        {
            writer.WriteLine();
            if (!string.IsNullOrEmpty(description))
            {
                ConsoleUtils.Desc(description, writer);
                writer.WriteLine();
            }
            if (command is not null)
            {
                ConsoleUtils.ExamplePrompt(Prompt, writer);
                ConsoleUtils.Cmd(Program + " " + command, writer);
                writer.WriteLine();
            }
            writeOutput(writer);
        }
        writer.WriteLine();
    }
}
