using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace FastOCR.Layout;

/// <summary>
/// Runs the layout worker as a child process of <see cref="Executable"/> and maps its
/// result lines back to pages.
/// <para>
/// The process is expendable: a deadline or <see cref="Cancel"/> ends it, and only ending
/// the process reclaims its memory.
/// </para>
/// </summary>
public sealed class LayoutWorkerClient
{
    /// <summary>Memory cap for the worker process: 1500 MiB.</summary>
    public const long MemoryLimitBytes = 1_500L * 1024 * 1024;

    /// <summary>A client that runs this application's own executable as the worker.</summary>
    public static LayoutWorkerClient ForThisApp() =>
        new(Environment.ProcessPath ?? throw new InvalidOperationException("no process path"));

    public LayoutWorkerClient(string executable)
    {
        // The lock object is created before anything else, so the property getters and Cancel
        // always find it set.
        gate = new();
        Executable = executable;
    }

    public string Executable { get; }

    /// <summary>How many worker processes have been started.</summary>
    public int RunCount
    {
        get { lock (gate) return started; }
    }

    /// <summary>
    /// Peak working set, peak commit and summed CPU seconds of the worker processes.
    /// A run killed by its deadline still counts the work it did.
    /// </summary>
    public (long WorkingSetBytes, long CommitBytes, double CpuSeconds) Usage
    {
        get { lock (gate) return (peakWorkingSetBytes, peakCommitBytes, cpuSeconds); }
    }

    /// <summary>
    /// Kill the running process, if any, and mark the run as cancelled.
    /// </summary>
    public void Cancel()
    {
        // The process is read under the lock but killed outside it, so a slow kill never blocks
        // the Usage or RunCount getters.
        Process? child;
        lock (gate)
        {
            cancelRequested = true;
            child = process;
        }
        Terminate(child);
    }

    /// <summary>
    /// Runs the worker over the job's pages and waits for it to end. Each result line is
    /// recorded and reported to <paramref name="progress"/> as (lines recorded, pages asked);
    /// pages that never report are marked failed. A worker that does not start, runs past
    /// <paramref name="timeout"/>, passes <see cref="MemoryLimitBytes"/> or is cancelled ends
    /// in the outcome, never in an exception.
    /// </summary>
    public LayoutWorkerOutcome Run(LayoutWorkerJob job, TimeSpan? timeout = null, Action<int, int>? progress = null)
    {
        var outcome = new LayoutWorkerOutcome();
        var start = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        start.ArgumentList.Add(LayoutWorker.Flag);
        if (job.Background)
            start.ArgumentList.Add("--background");
        if (job.ImageJob)
            start.ArgumentList.Add("--image");
        start.ArgumentList.Add(job.JobDirectory);
        start.ArgumentList.Add(job.Manifest);
        start.ArgumentList.Add(job.Weights);
        foreach (var page in job.Pages)
            start.ArgumentList.Add(page.ToString(System.Globalization.CultureInfo.InvariantCulture));

        Process child;
        lock (gate)
        {
            // Starting under the lock means a Cancel either comes before (and is reset here, as it
            // belonged to an earlier run) or finds the process set and kills it.
            cancelRequested = false;
            timedOut = false;
            try
            {
                child = Process.Start(start) ?? throw new InvalidOperationException("no process");
            }
            catch (Exception failed) when (failed is Win32Exception or InvalidOperationException
                                               or IOException or PlatformNotSupportedException)
            {
                outcome.ExitStatus = -1;
                FailAll(job, outcome, "worker did not start: " + failed.Message);
                return outcome;
            }

            process = child;
            started++;
        }

        using (child)
        {
            // The worker drains its input first; closing it at once lets that read end.
            child.StandardInput.Close();
            var errors = child.StandardError.ReadToEndAsync();
            long workingSet = 0, commit = 0;
            var cpu = TimeSpan.Zero;
            var clock = Stopwatch.StartNew();
            void Sample()
            {
                lock (gate)
                {
                    workingSet = Math.Max(workingSet, PeakWorkingSet(child));
                    commit = Math.Max(commit, PeakCommit(child));
                    cpu = CpuTime(child) ?? cpu;
                    if (timeout is { } limit && clock.Elapsed > limit)
                        timedOut = true;
                }

                if (commit > MemoryLimitBytes || (timeout is { } deadline && clock.Elapsed > deadline))
                    Terminate(child);
            }

            using (new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(250)))
            {
                var recorded = 0;
                while (child.StandardOutput.ReadLine() is { } line)
                {
                    if (Record(line, outcome))
                        progress?.Invoke(++recorded, job.Pages.Count);
                }

                child.WaitForExit();
            }

            var error = errors.GetAwaiter().GetResult().Trim();
            lock (gate)
            {
                process = null;
                cpu = CpuTime(child) ?? cpu;
                peakWorkingSetBytes = Math.Max(peakWorkingSetBytes, workingSet);
                peakCommitBytes = Math.Max(peakCommitBytes, commit);
                cpuSeconds += cpu.TotalSeconds;
                outcome.Cancelled = cancelRequested;
                outcome.TimedOut = timedOut;
            }

            outcome.ExitStatus = child.ExitCode;
            outcome.WeightsInvalid = child.ExitCode == LayoutWorker.ExitWeightsMismatch;
            outcome.PeakWorkingSetBytes = workingSet;
            outcome.PeakCommitBytes = commit;
            var reason = outcome.Cancelled ? "cancelled"
                : outcome.TimedOut ? "timed out"
                : commit > MemoryLimitBytes ? "out of memory"
                : error.Length > 0 ? error
                : $"worker exited with {child.ExitCode}";
            foreach (var page in job.Pages)
            {
                if (!outcome.Finished.Contains(page))
                    outcome.Failed.TryAdd(page, reason);
            }
        }

        return outcome;
    }

    private readonly object gate;
    private Process? process;
    private bool cancelRequested;
    private bool timedOut;
    private int started;
    private long peakWorkingSetBytes;
    private long peakCommitBytes;
    private double cpuSeconds;

    /// <summary>
    /// Marks every page of the job with the same reason; a page already present in Failed is
    /// overwritten.
    /// </summary>
    private static void FailAll(LayoutWorkerJob job, LayoutWorkerOutcome outcome, string reason)
    {
        foreach (var page in job.Pages)
            outcome.Failed[page] = reason;
    }

    private static long PeakWorkingSet(Process child)
    {
        try
        {
            // Refresh is needed because Process caches its counters; without it the peak would be
            // the value from the first read.
            child.Refresh();
            return child.PeakWorkingSet64;
        }
        catch (Exception gone) when (gone is InvalidOperationException or Win32Exception)
        {
            // The process has exited or cannot be queried, so zero stands in and the peak kept so
            // far is left as it was.
            return 0;
        }
    }

    private static long PeakCommit(Process child)
    {
        try
        {
            child.Refresh();
            return child.PeakPagedMemorySize64;
        }
        catch (Exception gone) when (gone is InvalidOperationException or Win32Exception)
        {
            return 0;
        }
    }

    /// <summary>Null once the process can no longer be asked.</summary>
    private static TimeSpan? CpuTime(Process child)
    {
        try
        {
            return child.TotalProcessorTime;
        }
        catch (Exception gone) when (gone is InvalidOperationException or Win32Exception
                                         or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A process that already exited on its own is not an error.
    /// </summary>
    private static void Terminate(Process? child)
    {
        try
        {
            // HasExited can still flip between the check and Kill, which is why both exception
            // types are swallowed.
            if (child is { HasExited: false })
                child.Kill();
        }
        catch (Exception gone) when (gone is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Record one result line. Anything the worker could not have produced is dropped —
    /// the lines cross the process boundary, so they are checked like any other input.
    /// </summary>
    private static bool Record(string line, LayoutWorkerOutcome outcome)
    {
        JsonDocument document;
        try
        {
            // A line that is not valid JSON, such as stray output from the worker, is dropped
            // instead of failing the run.
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            // The page must be a JSON integer that fits in Int32; a string or fractional page
            // number drops the line.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("page", out var pageElement) ||
                !pageElement.TryGetInt32(out var page))
                return false;

            // Only a literal true counts as success; "true" as a string, or a missing ok, falls
            // through to a failure.
            if (root.TryGetProperty("ok", out var okElement) &&
                okElement.ValueKind == JsonValueKind.True)
            {
                outcome.Finished.Add(page);
                return true;
            }

            // A later line for the same page replaces the earlier failure reason; a success is
            // added to Finished without removing an earlier failure.
            outcome.Failed[page] =
                root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()!
                    : "unknown error";
            return true;
        }
    }
}
