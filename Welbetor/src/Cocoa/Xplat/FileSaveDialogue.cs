/*
 * Lets the user pick where to save a copy of an existing file on macOS, then copies it there. Save
 * builds a timestamped default name and a starting folder, shows an NSSavePanel on the main
 * thread, and passes the panel's completion callback back to the awaiting caller through a
 * TaskCompletionSource. The folder of the last confirmed destination is kept in a static field
 * shared by all instances, so later saves start there.
 */
using System.Runtime.Versioning;
using AppKit;
using Foundation;
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    [SupportedOSPlatform("macos13.0")]
    public class FileSaveDialogue : IFileSaveDialogue
    {
        /// <summary>
        /// Null until the user confirms a destination; it is set before the copy, so it updates
        /// even if the copy then fails.
        /// </summary>
        static string lastSaveDirectory;

        public async Task<bool> Save(string infile)
        {
            // A missing source returns false before any UI is shown.
            if (!File.Exists(infile!))
                return false;

            // Completed from the panel callback or the outer catch; TrySetResult ignores a later
            // completion instead of throwing.
            var tcs = new TaskCompletionSource<bool>();
            // Timestamped default name keeps the source extension, for example
            // "welbetor.20240102030405.csv" for a .csv input.
            string filename = "welbetor." + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(infile);
            // Falls back to the Downloads folder under the user profile until a destination has
            // been chosen; the panel only uses the folder if it exists.
            string defaultDirectory = lastSaveDirectory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            // AppKit panels must be created and shown on the main thread, while Save awaits the
            // task on its own context.
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                try
                {
                    var panel = NSSavePanel.SavePanel;
                    panel.Title = "Save WelbeTor Data";
                    panel.NameFieldStringValue = filename;
                    panel.CanCreateDirectories = true;
                    if (Directory.Exists(defaultDirectory))
                        panel.DirectoryUrl = NSUrl.FromFilename(defaultDirectory);

                    var window = NSApplication.SharedApplication.KeyWindow ?? NSApplication.SharedApplication.MainWindow;
                    if (window != null)
                    {
                        // With a key or main window the panel is attached as a sheet, otherwise it
                        // runs free-standing; both callbacks do the same work.
                        panel.BeginSheet(window, (nint result) =>
                        {
                            try
                            {
                                // 1 is the OK response; any other result means the panel was
                                // cancelled and yields false.
                                if (result != 1) { tcs.TrySetResult(false); return; }
                                var destination = panel.Url?.Path;
                                if (string.IsNullOrEmpty(destination)) { tcs.TrySetResult(false); return; }
                                lastSaveDirectory = Path.GetDirectoryName(destination);
                                // overwrite: true lets a destination that already exists be
                                // replaced.
                                File.Copy(infile!, destination, overwrite: true);
                                tcs.TrySetResult(true);
                            }
                            catch (Exception ex) { Console.WriteLine("[FileSaveDialogue] " + ex.Message); tcs.TrySetResult(false); }
                        });
                    }
                    else
                    {
                        panel.Begin((nint result) =>
                        {
                            try
                            {
                                if (result != 1) { tcs.TrySetResult(false); return; }
                                var destination = panel.Url?.Path;
                                if (string.IsNullOrEmpty(destination)) { tcs.TrySetResult(false); return; }
                                lastSaveDirectory = Path.GetDirectoryName(destination);
                                File.Copy(infile!, destination, overwrite: true);
                                tcs.TrySetResult(true);
                            }
                            catch (Exception ex) { Console.WriteLine("[FileSaveDialogue] " + ex.Message); tcs.TrySetResult(false); }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures while setting up the panel are logged and reported as false, so the
                    // awaiting caller is not left waiting.
                    Console.WriteLine("[FileSaveDialogue] " + ex.Message);
                    tcs.TrySetResult(false);
                }
            });

            return await tcs.Task;
        }
    }
}
