/*
 * Offers a save dialogue for a source file path; yields a bool.
 */
namespace Welbetor.Utils;

using System.Threading.Tasks;

public interface IFileSaveDialogue
{
    Task<bool> Save(string sourceFilePath);
}
