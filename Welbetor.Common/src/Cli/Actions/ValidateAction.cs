/*
 * Validates a trimmed email and message pair through LocalLicense, writes the license only when
 * validation passes, and returns 0 on success or 9 otherwise.
 */
using Welbetor.Utils;

namespace Welbetor.Cli.Actions;

internal static class ValidateAction
{
    public static async Task<int> RunAsync(ValidateVerb verb)
    {
        var email   = verb.Email.Trim();
        var message = verb.Message.Trim();

        var isValid = LocalLicense.ValidateCompoundMessage(email, message);

        if (isValid)
        {
            LocalLicense.WriteLicense(email, message);
            Console.Out.WriteLine($"License validated.");
        }
        else
        {
            Console.Error.WriteLine($"The email and message could not be validated.");
        }

        await Task.Yield();
        return isValid ? 0 : 9;
    }
}
