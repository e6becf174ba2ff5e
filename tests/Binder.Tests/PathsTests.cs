/*
 * Checks where the data folder is taken from: a --data argument first, then the BINDER_DATA_DIR
 * variable. It also checks that the database, log, licence record and temporary files land inside
 * it, and that Runner passes the same folder on to its worker. Paths keeps this choice in static
 * state, so the test resets a private field to replay a fresh process start.
 */
using System.Reflection;
using Binder.Core;
using Binder.Pdf;

namespace Binder.Tests;

[Collection("state")]
public sealed class PathsTests : Fresh
{
    /// <summary>The arguments Runner starts its worker with, through a stand-in worker script
    /// that writes them down and ends without a result.</summary>
    string[] WorkerArgs()
    {
        // Writes a shell script that saves each argument on its own line into "<script>.args" ($0
        // is its own path), makes it executable, and runs a job through it. The task's result is
        // ignored; only the recorded arguments matter. WorkerPath is restored even if the run
        // throws.
        string worker = Path.Combine(Dir, "worker"), was = Runner.WorkerPath;
        File.WriteAllText(worker, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Runner.WorkerPath = worker;
        try { Runner.RunAsync(new JobSpec { Output = Path.Combine(Dir, "out.pdf") }, null, CancellationToken.None).Wait(); }
        finally { Runner.WorkerPath = was; }
        return File.ReadAllLines(worker + ".args");
    }

    [Fact]
    public void The_data_folder_comes_from_data_or_BINDER_DATA_DIR_and_the_worker_is_given_it()
    {
        string given = Path.Combine(Dir, "given"), env = Path.Combine(Dir, "env");
        // Points Paths at the given folder; the first argument, a file name, is skipped.
        Paths.Init(new[] { "a.pdf", "--data", given });
        // Creating a Db, writing the log and reloading Licensing each create their file under the
        // given folder, as the next asserts check.
        using (new Db()) { }
        Log.Write("here");
        Licensing.Reload();
        Assert.True(Licensing.Full);
        Assert.True(File.Exists(Path.Combine(given, "binder.db")) && File.Exists(Path.Combine(given, "binder.log")));
        Assert.True(File.Exists(Path.Combine(given, "Licence", "trial.txt")));
        Assert.StartsWith(Path.Combine(given, "Temp"), Paths.NewTemp(".pdf"));
        Assert.Equal(new[] { "--worker", "--data", given }, WorkerArgs());

        // Saved so the finally block can restore the process-wide variable for other tests.
        string? before = Environment.GetEnvironmentVariable("BINDER_DATA_DIR");
        try
        {
            Environment.SetEnvironmentVariable("BINDER_DATA_DIR", env);
            // As a process starts: no folder given yet; a trailing --data with no value is ignored.
            typeof(Paths).GetField("_override", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            // The trailing --data has no value, so the environment variable decides.
            Paths.Init(new[] { "a.pdf", "--data" });
            Assert.Equal(env, Paths.DataDir);
            Assert.Equal(new[] { "--worker", "--data", env }, WorkerArgs());
            // --data wins over the environment.
            Paths.Init(new[] { "--data", given });
            // Once --data is given again, it wins over the variable.
            Assert.Equal(given, Paths.DataDir);
        }
        finally { Environment.SetEnvironmentVariable("BINDER_DATA_DIR", before); }
    }
}
