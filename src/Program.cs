using System.IO;
using System.Linq;
using Binder.Core;
using Binder.Pdf;
using Mint.Client;

namespace Binder;

/// <summary>
/// The one exe runs in three roles: the window, the worker it spawns for
/// every job, or a headless licence action. The worker role never opens a
/// window.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF requires the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before any role is chosen, so every role uses the same paths.
        Paths.Init(args);

        if (args.Contains("--worker"))
        {
            // The worker is its own process, so it reloads the licence rather than relying on the
            // window's state.
            Licensing.Reload();
            if (!Licensing.Full)
            {
                // Refused before any work is done: the plan is never read
                // from stdin.
                Stream ins = Console.OpenStandardInput();
                ins.Dispose();
                using var writer = new StreamWriter(Console.OpenStandardOutput());
                // The reply is one line: the tag R, a tab, then the result as JSON.
                writer.WriteLine("R\t" + new JobResult { Message = "The free trial has ended. Enter a licence key to carry on." }.ToJson());
                Log.Write("A job was refused: the trial has ended and there is no licence.");
                // Exit code 3 is used only for a refused job, apart from 1 and 2 for the licence
                // actions.
                return 3;
            }
            return Worker.Run();
        }
        int i = Array.IndexOf(args, "--activate");
        // --activate needs a key after it; without one, it falls through to the other roles.
        if (i >= 0 && i + 1 < args.Length)
        {
            // Blocks on the async call because no UI or message loop runs in this role.
            ActivationResult result = Licensing.Client.ActivateAsync(args[i + 1]).GetAwaiter().GetResult();
            Log.Write($"Activate: {(result.Success ? "ok" : result.Error)} - {result.Message}");
            return result.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            LicenceStatus status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | may run: {status.CanRun} | {status.Message}");
            // Exit code 0 when the program may run, 2 when it may not.
            return status.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            bool ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
