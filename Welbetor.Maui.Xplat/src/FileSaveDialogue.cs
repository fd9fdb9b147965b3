/*
 * Copies an existing file through the toolkit's file-save picker under a timestamped name that
 * keeps the input's extension. When the input path does not exist it returns false without opening
 * the picker; otherwise it returns true once SaveAsync has returned.
 */
using CommunityToolkit.Maui.Storage;
using Welbetor.Utils;

namespace Welbetor.Maui.Xplat
{
    public class FileSaveDialogue : IFileSaveDialogue
    {
        public FileSaveDialogue()
        {
        }


        public async Task<bool> Save(string infile)
        {
            if (!File.Exists(infile))
            {
                return false;
            }

            using var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            // Example name: welbetor.20240101120000.csv for a .csv input.
            var rightNow = DateTime.Now.ToString("yyyyMMddHHmmss");
            var extension = Path.GetExtension(infile);
            var outfile = $"welbetor.{rightNow}{extension}";

            // The source stream stays open for the whole SaveAsync call and is released when the
            // method returns.
            using var stream = File.OpenRead(infile);
            await FileSaver.Default.SaveAsync(outfile, stream, cancellationToken);
            return true;
        }

    }
}
