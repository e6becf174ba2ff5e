using System.IO;
using Binder.Pdf;

namespace Binder.Core;

/// <summary>
/// The background process. The app launches itself with <c>--worker</c>, passes one
/// job as JSON on standard input and reads the answer as lines on standard output:
/// <c>P</c> for progress and <c>R</c> for the result. One worker per job, so a fault
/// in one operation cannot take another file's work with it.
/// </summary>
public static class Worker
{
    public static int Run()
    {
        var utf8 = new System.Text.UTF8Encoding(false);
        using var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
        using var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };

        JobResult result;
        try
        {
            var job = JobSpec.FromJson(stdin.ReadToEnd());
            long last = 0;

            // Progress can arrive far faster than is useful to draw; about twenty a
            // second is smooth without flooding the pipe. Tabs or newlines in the
            // text would break the line protocol, so they are flattened first.
            result = Engine.Run(job, (fraction, text) =>
            {
                var now = Environment.TickCount64;
                // The final update at fraction 1 is never throttled, so the reader always sees
                // completion.
                if (now - last < 50 && fraction < 1) return;
                last = now;
                // The fraction is written in invariant culture so a comma decimal separator cannot
                // break parsing on the reading side.
                output.WriteLine("P\t" + fraction.ToString("0.####",
                    System.Globalization.CultureInfo.InvariantCulture) + "\t" +
                    text.Replace('\t', ' ').Replace('\n', ' '));
            });
        }
        catch (Exception e)
        {
            Log.Write("Worker: " + e);
            // Any failure, including bad JSON on stdin, still produces an R line, so the parent
            // always gets a result.
            result = new JobResult { Message = "Something went wrong: " + e.Message };
        }

        output.WriteLine("R\t" + result.ToJson());
        // The exit code is 0 for success, 2 for cancelled and 1 for failure.
        return result.Ok ? 0 : result.Cancelled ? 2 : 1;
    }
}
