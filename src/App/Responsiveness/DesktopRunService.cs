/*
 * Runs a desktop responsiveness test across three processes that share a per-run folder under the
 * Windows Temp directory. RunAsync writes run.json and starts the current executable with
 * --desktop-run as a coordinator, then polls status.txt for progress and signals cancellation by
 * writing a "cancel" file. Coordinate reads run.json, collects machine and disk details, and runs
 * preparation, storage checks, settling, baseline and desktop tasks, saving the report after each
 * step. Each step goes through Worker, which starts another copy with --desktop-task, exchanging
 * request and response JSON files. When the coordinator ends, RunAsync merges its saved result,
 * closes recorded windows and deletes the run folder.
 */
using System.Text.Json;

namespace TechKit.App.Responsiveness;

public static class DesktopRunService
{
    /// <summary>
    /// Wraps WorkerCore so that any failure other than cancellation comes back as a "Failed"
    /// measurement instead of an exception. This covers the steps WorkerCore runs before its own
    /// try, such as writing the request, starting the process or writing the helper record.
    /// Cancellation still propagates to the caller.
    /// </summary>
    public static async Task<WorkerResponse> Worker(WorkerRequest request, TimeSpan timeout, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Captured here so a failure still reports start, end and duration even when WorkerCore
        // throws before recording its own start time.
        var started = DateTimeOffset.UtcNow;
        try
        {
            return await WorkerCore(request, timeout, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new WorkerResponse(new Measurement(request.Id, "Failed", null, "Helper could not execute; unrelated tests may continue.") { StartedUtc = started, CompletedUtc = DateTimeOffset.UtcNow, ExceptionDetails = ex.ToString(), ExecutionSeconds = (DateTimeOffset.UtcNow - started).TotalSeconds }, null);
        }
    }

    private static async Task<WorkerResponse> WorkerCore(WorkerRequest request, TimeSpan timeout, CancellationToken token)
    {
        var started = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // A fresh GUID per call keeps the request, response and helper files of successive helpers
        // in the same root from overwriting each other.
        var id = Guid.NewGuid().ToString("N");
        var requestPath = Path.Combine(request.Root, id + ".request.json");
        var responsePath = Path.Combine(request.Root, id + ".response.json");
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
        // The helper is the same executable as the caller, started without a shell or window. It
        // gets the request path to read and the response path to write.
        var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--desktop-task");
        start.ArgumentList.Add(requestPath);
        start.ArgumentList.Add(responsePath);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Could not start desktop helper.");
        // Records the helper's PID together with its UTC start ticks. RunAsync's final cleanup
        // uses this pair to tell a leftover helper apart from an unrelated process that later
        // received the same PID.
        File.WriteAllText(Path.Combine(request.Root, id + ".helper.json"), JsonSerializer.Serialize(new Helper(process.Id, process.StartTime.ToUniversalTime().Ticks)));
        // The linked source fires on either the caller's token or the per-helper timeout, so one
        // wait covers both cases.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            await WaitForHelper(process, deadline.Token);
            // If the helper exits without writing a response file, the result is "Failed" rather
            // than an exception.
            var response = File.Exists(responsePath) ? JsonSerializer.Deserialize<WorkerResponse>(File.ReadAllText(responsePath)) : new WorkerResponse(new Measurement(request.Id, "Failed", null, "Helper exited without a response."), null);
            // Overwrites the helper's own timing fields with the parent's wall-clock values, so
            // ExecutionSeconds includes process startup and file exchange.
            return response! with { Result = response.Result with { StartedUtc = started, CompletedUtc = DateTimeOffset.UtcNow, ExecutionSeconds = timer.Elapsed.TotalSeconds } };
        }
        catch (OperationCanceledException)
        {
            // The linked token cannot say which source fired. Rethrowing when the caller's token
            // is set turns a real cancellation into an exception, and everything else becomes a
            // "Timed out" result. For example, a 15-second timeout produces "Helper exceeded 15s".
            token.ThrowIfCancellationRequested();
            return new WorkerResponse(new Measurement(request.Id, "Timed out", null, $"Helper exceeded {timeout.TotalSeconds:0}s; provider/operation incomplete. No timing reported.") { StartedUtc = started, CompletedUtc = DateTimeOffset.UtcNow, ExecutionSeconds = timer.Elapsed.TotalSeconds, TimeoutReason = "Helper execution deadline exceeded; not evidence of hardware failure." }, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new WorkerResponse(new Measurement(request.Id, "Failed", null, "Test execution failed; unrelated tests may continue.") { StartedUtc = started, CompletedUtc = DateTimeOffset.UtcNow, ExecutionSeconds = timer.Elapsed.TotalSeconds, ExceptionDetails = ex.ToString() }, null);
        }
    }

    /// <summary>
    /// On cancellation, kills the helper if it is still running and waits up to 2 seconds for it to
    /// exit. It then rethrows the original cancellation so the caller can classify it.
    /// </summary>
    public static async Task WaitForHelper(System.Diagnostics.Process process, CancellationToken token)
    {
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill();
            await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));
            throw;
        }
    }

    /// <summary>
    /// Runs in the interactive process and returns the merged result. The report folder name is the
    /// run timestamp (yyyyMMdd-HHmmss) followed by the run id.
    /// </summary>
    public static async Task<DesktopRun> RunAsync(string evidenceRoot, string classification, DesktopRun? before, IProgress<string> progress, CancellationToken token, string? selectedTestId = null)
    {
        var run = new DesktopRun { Classification = classification, BeforeRunId = before?.RunId, SelectedTestId = selectedTestId };
        var temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        var report = Path.Combine(evidenceRoot, "DesktopResponsiveness", $"{run.Timestamp:yyyyMMdd-HHmmss}-{run.RunId}");
        var source = Path.Combine(AppContext.BaseDirectory, "DesktopSamples", "desktop-v1");
        Directory.CreateDirectory(report);
        // Saves the initial run state before anything starts, so a report exists even if every
        // later step fails.
        DesktopResults.Save(report, run, before);
        var root = DesktopRunDirectory.Create(temp, run.RunId);
        // Must be written before the coordinator starts, because Coordinate reads run.json as its
        // first step.
        File.WriteAllText(Path.Combine(root, "run.json"), JsonSerializer.Serialize(run, DesktopResults.Json));
        System.Diagnostics.Process? coordinator = null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(DesktopTimeouts.Run);
        try
        {
            try
            {
                var coordinatorInfo = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
                // The argument order root, source, report matches the parameter order of
                // Coordinate.
                foreach (var argument in new[] { "--desktop-run", root, source, report }) coordinatorInfo.ArgumentList.Add(argument);
                coordinator = System.Diagnostics.Process.Start(coordinatorInfo) ?? throw new IOException("Could not start run coordinator.");
                // Polls every 250 ms until the coordinator exits, relaying the latest status.txt
                // text as progress. An IOException is ignored because the coordinator may be
                // rewriting the file at that moment.
                while (!coordinator.HasExited)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    var status = System.IO.Path.Combine(root, "status.txt");
                    try { if (File.Exists(status)) progress.Report(File.ReadAllText(status)); } catch (IOException) { }
                    await Task.Delay(250, deadline.Token);
                }
                if (coordinator.ExitCode != 0) { run.Status = "Failed"; run.Notes.Add($"Run coordinator exited with code {coordinator.ExitCode}; saved data may be incomplete."); }
            }
            catch (OperationCanceledException)
            {
                // Uses the caller's token to choose "Cancelled" over "Timed out" for the overall
                // deadline. The cancel file is what Coordinate's watcher timer looks for.
                run.Status = token.IsCancellationRequested ? "Cancelled" : "Timed out"; File.WriteAllText(Path.Combine(root, "cancel"), "cancel");
                if (coordinator is not null && !coordinator.HasExited)
                {
                    // Gives the coordinator 3 seconds to stop on its own, so it can save its
                    // cancelled state, before killing it and waiting up to 2 more seconds.
                    var exited = true; try { await coordinator.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch (TimeoutException) { exited = false; }
                    if (!exited) { coordinator.Kill(); await coordinator.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
                }
            }
            catch (Exception ex) { run.Status = "Failed"; run.Notes.Add(ex.Message); }
        }
        finally
        {
            coordinator?.Dispose();
            // A helper is killed only when its start ticks and process name both match the record
            // and it is still running. Any failure, such as the PID no longer existing, is
            // swallowed so cleanup continues.
            foreach (var helperFile in Directory.EnumerateFiles(root, "*.helper.json"))
            {
                try
                {
                    var helper = JsonSerializer.Deserialize<Helper>(File.ReadAllText(helperFile))!;
                    using var process = System.Diagnostics.Process.GetProcessById(helper.Pid);
                    if (process.StartTime.ToUniversalTime().Ticks == helper.StartTicks && process.ProcessName == System.Diagnostics.Process.GetCurrentProcess().ProcessName && !process.HasExited) process.Kill();
                }
                catch { }
            }
        }
        // Falls back to the local run object when the report's result.json cannot be read or
        // deserializes to null.
        var result = run;
        try
        {
            var json = File.ReadAllText(Path.Combine(report, "result.json"));
            result = JsonSerializer.Deserialize<DesktopRun>(json) ?? run;
        }
        catch (Exception ex) { result.Notes.Add("Partial result read: " + ex.Message); }
        // Appends local notes such as the exit-code or exception message, skipping any already
        // present in the loaded result.
        result.Notes.AddRange(run.Notes.Where(note => !result.Notes.Contains(note)));
        // A local Cancelled, Timed out or Failed status overrides the loaded one. If neither side
        // finalized, for example because the coordinator was killed while a task was "Running",
        // the run is marked "Failed".
        if (run.Status != "Running") result.Status = run.Status;
        else if (result.Status == "Running") result.Status = "Failed";
        // Adds a "Skipped" entry for each known task id missing from the result, so the report
        // always lists the full task set.
        foreach (var id in DesktopResults.TaskIds.Where(id => !result.Tasks.Any(t => t.Id == id))) result.Tasks.Add(new Measurement(id, "Skipped", null, "Run ended before this task."));
        // Open tasks become "Cancelled" only when the whole run was cancelled. After a timeout or
        // failure they become "Skipped", with no cancellation reason.
        for (int i = 0; i < result.Tasks.Count; i++) if (result.Tasks[i].Status is "Pending" or "Running") result.Tasks[i] = result.Tasks[i] with { Status = result.Status == "Cancelled" ? "Cancelled" : "Skipped", CompletedUtc = DateTimeOffset.UtcNow, CancellationReason = result.Status == "Cancelled" ? "Technician cancelled the run." : null };
        progress.Report("Cleaning up owned windows and files…");
        // Launch records are copied into the notes only; no launched application is terminated
        // here.
        foreach (var launchFile in Directory.EnumerateFiles(root, "launch-*.json"))
        {
            try { result.Notes.Add("App launch record: " + File.ReadAllText(launchFile) + ". Unverified first-run/restored windows may need manual closure; no application process is terminated."); }
            catch (IOException ex) { result.Notes.Add("Launch record unavailable: " + ex.Message); }
        }
        // Each recorded non-Edge window gets its own 8-second cleanup helper. Passing
        // CancellationToken.None lets cleanup run even after the run was cancelled. A cleanup that
        // does not complete adds its Method text as a note.
        foreach (var windowFile in Directory.EnumerateFiles(root, "window-*.json"))
        {
            try
            {
                var window = JsonSerializer.Deserialize<OwnedWindow>(File.ReadAllText(windowFile))!;
                if (window.Kind == "edge") continue;
                var cleanupResponse = await Worker(new WorkerRequest("cleanup", root, source, "cleanup", false, window), TimeSpan.FromSeconds(8), CancellationToken.None);
                if (cleanupResponse.Result.Status != "Completed") result.Notes.Add(cleanupResponse.Result.Method);
            }
            catch (Exception ex) { result.Notes.Add("Owned window cleanup: " + ex.Message); }
        }
        // Edge windows are skipped above and cleaned up once here, with a 15-second limit, when an
        // Edge launch record exists.
        if (File.Exists(Path.Combine(root, "launch-edge.json")))
        {
            var cleanupResponse = await Worker(new WorkerRequest("cleanup-edge", root, source, "cleanup.edge", false), TimeSpan.FromSeconds(15), CancellationToken.None);
            result.Notes.Add(cleanupResponse.Result.Method);
        }
        // Makes up to 10 delete attempts 200 ms apart while files may still be held by exiting
        // processes. An IOException on the tenth attempt is no longer filtered as retryable, so it
        // falls to the general catch and leaves a note.
        for (int attempt = 0; attempt < 10; attempt++)
            try { DesktopWorkload.DeleteOwnedTree(root, run.RunId); break; }
            catch (IOException) when (attempt < 9) { await Task.Delay(200); }
            catch (Exception ex) { result.Notes.Add($"Some test files/windows may remain at {root}: {ex.Message}. No shared process was killed. Inspect before removing this owned folder."); break; }
        // Overwrites the report saved at the start with the merged result. The report path is then
        // sent as the final progress message.
        DesktopResults.Save(report, result, before);
        progress.Report(report);
        return result;
    }

    /// <summary>
    /// Runs in the coordinator process. It polls every 100 ms for the cancel file and turns it into
    /// token cancellation. Before returning, it marks still-open storage and task entries
    /// "Cancelled" or "Skipped" and saves the report.
    /// </summary>
    public static async Task Coordinate(string root, string source, string report)
    {
        var run = JsonSerializer.Deserialize<DesktopRun>(File.ReadAllText(Path.Combine(root, "run.json")))!;
        // With no selection every task is "Pending". Otherwise only the selected id is pending and
        // the rest are "Not run".
        run.Tasks = DesktopResults.TaskIds.Select(id => new Measurement(id, run.SelectedTestId is null || run.SelectedTestId == id ? "Pending" : "Not run", null, run.SelectedTestId is null || run.SelectedTestId == id ? "Awaiting execution" : "Not selected for individual retry")).ToList();
        // A selected storage check leaves only that check pending. A selected desktop task also
        // keeps "folder.copy" pending, because desktop tasks work on the copied samples.
        run.Storage = new[] { "source.read", "system.write", "folder.copy" }.Select(id => new Measurement(id, run.SelectedTestId is null || run.SelectedTestId == id || (DesktopResults.TaskIds.Contains(run.SelectedTestId) && id == "folder.copy") ? "Pending" : "Not run", null, "Preparation/copy prerequisites may still be required for a selected desktop test.")).ToList();
        using var cancel = new CancellationTokenSource();
        using var cancelWatcher = new System.Threading.Timer(_ => { if (File.Exists(Path.Combine(root, "cancel"))) cancel.Cancel(); }, null, 100, 100);
        // Writes status.txt for RunAsync's polling and saves the report each time, so progress
        // survives if the coordinator is killed.
        void Save(string text)
        {
            File.WriteAllText(Path.Combine(root, "status.txt"), text);
            DesktopResults.Save(report, run, null);
        }
        var token = cancel.Token;
        try
        {
            run.SystemVolume = WindowsResources.Volume(root);
            run.SourceVolume = WindowsResources.Volume(source);
            try { run.MachineId = WindowsResources.MachineIdentity(out var identityNote); if (identityNote is not null) run.Notes.Add(identityNote); }
            catch (Exception ex) { run.Notes.Add("Machine identity unavailable: " + ex.Message); }
            run.Power = WindowsResources.PowerDescription();
            try { run.WindowsBuild = WindowsResources.WindowsVersion(); } catch { }
            run.SourceDisks = WindowsResources.Disks(run.SourceVolume);
            run.SystemDisks = WindowsResources.Disks(run.SystemVolume);
            // Both disk lists must be non-empty before overlap is judged. Any shared disk number
            // means source and system checks are not independent.
            run.Notes.Add(run.SourceDisks.Count == 0 || run.SystemDisks.Count == 0 ? "Physical disk mapping unavailable (network/virtual/unsupported volume); device isolation cannot be established." : run.SourceDisks.Intersect(run.SystemDisks).Any() ? "Source and system volumes share a physical disk; source/destination checks are NOT independent device isolation." : "Source and destination map to different Windows physical-disk numbers; controller/virtual storage dependencies may still be shared.");
            run.Notes.Add("Power source/scheme is captured before tasks; effective Windows power-mode overlay is unavailable. Initial launches are not cold starts. Avoid customer activity during the run.");
            run.Notes.Add("This run's temporary directory grants inheritable access to the run user and the current-session shell user, plus SYSTEM/Administrators, so normally launched desktop apps can access its samples/profile even when TechKit is elevated.");
            run.Notes.Add("UI content readiness is polled at 75 ms and interactions/focus at 50 ms, using Stopwatch's monotonic clock. Timings include provider calls and polling acknowledgement delay; timer resolution is not readiness accuracy. The staged text file is uniquely named for ownership before settling/baseline, without changing its contents.");
            run.Notes.Add("Storage activity/latency is the source/system logical-volume counter interval around each check and includes other processes. Physical disk IDs are mapped separately; volume counters do not isolate shared devices/controllers. Short direct reads bypass the Windows file cache; controller/firmware caches still apply. Repeated generated blocks are compressible; these figures are not sustained-device ratings.");
            Save($"Preparing and verifying fixed local samples (up to {DesktopTimeouts.Preparation.TotalSeconds:0}s; Cancel is available)…");
            run.Notes.Add("Slow-PC hang safeguards: preparation/read/write up to 120s, extended read/write and sample copy up to 180s; app readiness up to 90s, each repeated interaction/focus acknowledgement up to 30s, plus helper startup allowance. Overall run limit 35 minutes; Cancel remains available. Deadlines are not measured task times or performance grades.");
            // Worker reports failure as a result rather than an exception. A non-completed
            // preparation is therefore turned into an IOException here, which ends the run as
            // "Failed".
            var prepared = await Worker(new WorkerRequest("prepare", root, source, "prepare", false), DesktopTimeouts.Preparation, token);
            run.Preparation = prepared.Result;
            if (prepared.Result.Status != "Completed") throw new IOException(prepared.Result.Method);
            using var resources = new WindowsResources(run.SystemVolume);
            using var sourceResources = new WindowsResources(run.SourceVolume);
            run.Notes.AddRange(resources.Diagnostics.Select(note => "System-volume collector: " + note));
            run.Notes.AddRange(sourceResources.Diagnostics.Select(note => "Source-volume collector: " + note));
            // Primes the system-volume collector so the sample taken just before the first check
            // has a defined starting point.
            resources.Sample();
            foreach (var id in new[] { "source.read", "system.write", "folder.copy" })
            {
                // Uses the same selection rule as the initial "Pending" states, so "folder.copy"
                // also runs for a selected desktop task.
                if (run.SelectedTestId is not null && (run.SelectedTestId != id && !(DesktopResults.TaskIds.Contains(run.SelectedTestId) && id == "folder.copy"))) continue;
                // Samples both volumes immediately before the check, and again right after it
                // below, so the recorded activity covers roughly the check's own interval.
                var storageIndex = run.Storage.FindIndex(t => t.Id == id); run.Storage[storageIndex] = run.Storage[storageIndex] with { Status = "Running", StartedUtc = DateTimeOffset.UtcNow }; token.ThrowIfCancellationRequested(); Save($"Storage: {id} (up to {DesktopTimeouts.StorageHelper(id, run.ExtendedStorage).TotalSeconds:0}s; Cancel is available)…"); resources.Sample(); sourceResources.Sample();
                var response = await Worker(new WorkerRequest("storage", root, source, id, run.ExtendedStorage), DesktopTimeouts.StorageHelper(id, run.ExtendedStorage), token);
                run.Storage[storageIndex] = response.Result with { Activity = resources.Sample(), SourceActivity = sourceResources.Sample() };
            }
            // Desktop tasks need a completed sample copy. The check applies only when all tests
            // run or a desktop task is selected, not when a single storage check is selected.
            if ((run.SelectedTestId is null || DesktopResults.TaskIds.Contains(run.SelectedTestId)) && !run.Storage.Any(m => m.Id == "folder.copy" && DesktopResults.Completed(m))) throw new IOException("Sample copy incomplete; desktop tasks cannot proceed.");
            Save("Settling (minimum 5s, maximum 20s)…");
            var settle = System.Diagnostics.Stopwatch.StartNew();
            int quiet = 0;
            // Samples once a second and counts consecutive samples with CPU and disk activity both
            // below 25%. It stops after at least 5 seconds once 3 quiet samples are in a row, or
            // at 20 seconds. Quiet samples at 1, 2 and 3 s keep going until the 5 s sample. A busy
            // sample at 4 s resets the count, so the loop stops at about 7 s.
            while (settle.Elapsed.TotalSeconds < 20) { await Task.Delay(1000, token); var sample = resources.Sample(); bool isQuiet = sample.CpuPercent < 25 && sample.DiskActivePercent < 25; quiet = isQuiet ? quiet + 1 : 0; if (settle.Elapsed.TotalSeconds >= 5 && quiet >= 3) break; }
            // The loop only finishes with fewer than 3 quiet samples when it reached the 20-second
            // limit.
            run.BackgroundActivity = quiet < 3;
            run.SettlingSeconds = settle.Elapsed.TotalSeconds;
            if (run.BackgroundActivity)
                run.Notes.Add("Settling could not establish three quiet samples: background activity continued or required counters were unavailable. Inspect baseline values to distinguish these cases.");
            // Updates status.txt directly without saving the report.
            File.WriteAllText(Path.Combine(root, "status.txt"), $"Baseline: {run.BaselineSeconds}s (approximately 1 sample/second)…");
            var baseline = System.Diagnostics.Stopwatch.StartNew();
            // Collects about one sample per second. For example, a BaselineSeconds of 10 gives
            // about 10 samples.
            while (baseline.Elapsed.TotalSeconds < run.BaselineSeconds) { await Task.Delay(1000, token); run.Baseline.Add(resources.Sample()); }
            Save("Everyday desktop tasks…");
            // Maps an app kind to the window its helper reported, so later tasks of the same kind
            // reuse that window.
            var windows = new Dictionary<string, OwnedWindow>();
            foreach (var id in DesktopResults.TaskIds)
            {
                if (run.SelectedTestId is not null && run.SelectedTestId != id) continue;
                var taskIndex = run.Tasks.FindIndex(t => t.Id == id);
                run.Tasks[taskIndex] = new Measurement(id, "Running", null, "Test helper executing") { StartedUtc = DateTimeOffset.UtcNow }; token.ThrowIfCancellationRequested(); Save($"Desktop task: {id} (up to {DesktopTimeouts.DesktopHelper(id).TotalSeconds:0}s; Cancel is available)…");
                // "switch.abc" yields "abc", and "abc.initial" also yields "abc".
                var kind = id.StartsWith("switch.", StringComparison.Ordinal) ? id[7..] : id.Split('.')[0];
                windows.TryGetValue(kind, out OwnedWindow? existingWindow);
                // Retrying a single non-initial task without an open window first runs that kind's
                // ".initial" task to obtain one. Its outcome goes only into the notes.
                if (run.SelectedTestId is not null && !id.EndsWith(".initial", StringComparison.Ordinal) && existingWindow is null)
                {
                    var prerequisite = await Worker(new WorkerRequest("desktop", root, source, kind + ".initial", false, null), DesktopTimeouts.DesktopHelper(kind + ".initial"), token);
                    existingWindow = prerequisite.Window;
                    run.Notes.Add($"Retry prerequisite {kind}.initial: {prerequisite.Result.Status}; {prerequisite.Result.Method}");
                }
                var response = await Worker(new WorkerRequest("desktop", root, source, id, false, existingWindow), DesktopTimeouts.DesktopHelper(id), token); run.Tasks[taskIndex] = response.Result;
                if (response.Window is not null) windows[kind] = response.Window;
                if (response.Version is not null) run.AppVersions[kind] = response.Version;
            }
            // "Completed" requires every task and storage entry to satisfy
            // DesktopResults.Completed; otherwise the run is still finished but flagged as having
            // unavailable items.
            run.Status = run.Tasks.All(DesktopResults.Completed) && run.Storage.All(DesktopResults.Completed) ? "Completed" : "Completed with unavailable tasks/checks";
        }
        catch (OperationCanceledException) { run.Status = "Cancelled"; }
        catch (Exception ex) { run.Status = "Failed"; run.Notes.Add(ex.ToString()); }
        finally { for (int i = 0; i < run.Storage.Count; i++) if (run.Storage[i].Status is "Pending" or "Running") run.Storage[i] = run.Storage[i] with { Status = run.Status == "Cancelled" ? "Cancelled" : "Skipped", CompletedUtc = DateTimeOffset.UtcNow, CancellationReason = run.Status == "Cancelled" ? "Technician cancelled the run." : null }; for (int i = 0; i < run.Tasks.Count; i++) if (run.Tasks[i].Status is "Pending" or "Running") run.Tasks[i] = run.Tasks[i] with { Status = run.Status == "Cancelled" ? "Cancelled" : "Skipped", CompletedUtc = DateTimeOffset.UtcNow, CancellationReason = run.Status == "Cancelled" ? "Technician cancelled the run." : null }; DesktopResults.Save(report, run, null); }
    }

    /// <summary>
    /// Turns one WorkerRequest into a WorkerResponse: preparation, storage checks, or anything else
    /// passed on to DesktopAutomation.Run.
    /// </summary>
    public static WorkerResponse ExecuteTask(WorkerRequest r)
    {
        if (r.Operation == "prepare")
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var free = WindowsResources.FreeBytes(r.Root);
            // 1024 × 1024 × 512 bytes is 512 MiB. A free-space value that cannot be read is
            // treated the same as too little space.
            if (free is null || free.Value < 1024UL * 1024 * 512) throw new IOException("At least 512 MiB confirmed free space is required on the system volume.");
            var marker = Path.Combine(r.Source, ".ready");
            // The .ready marker is written only after extraction. A source folder without it is
            // rejected instead of being reused or overwritten.
            if (!File.Exists(marker))
            {
                if (Directory.Exists(r.Source)) throw new IOException("Incomplete source sample set exists. Remove only the DesktopSamples/desktop-v1 tool folder and prepare again.");
                free = WindowsResources.FreeBytes(AppContext.BaseDirectory);
                // This threshold is 128 MiB and is checked on the volume holding the application
                // directory.
                if (free is null || free.Value < 1024UL * 1024 * 128) throw new IOException("At least 128 MiB confirmed free space is required on the source volume.");
                DesktopWorkload.ExtractBundle(r.Source);
                File.WriteAllText(marker, DesktopRun.Workload);
            }
            // The marker must hold the current workload text, whether it was just written or
            // already existed. The samples are then verified in both cases.
            if (File.ReadAllText(marker) != DesktopRun.Workload) throw new IOException("Source workload version marker differs.");
            DesktopWorkload.Verify(r.Source, CancellationToken.None);
            return new WorkerResponse(new Measurement(r.Id, "Completed", sw.Elapsed.TotalMilliseconds, "Create missing source samples and verify the fixed desktop-v1 recipe; existing source samples retained. Excludes helper startup and folder-copy timing.", null, null, null, null), null);
        }
        if (r.Operation == "storage")
        {
            var storage = r.Id switch
            {
                "source.read" => StorageProbe.Transfer(r.Id, Path.Combine(r.Source, "read-test.bin"), false, r.Extended),
                "system.write" => StorageProbe.Transfer(r.Id, Path.Combine(r.Root, "write-test.bin"), true, r.Extended),
                "folder.copy" => StorageProbe.Copy(r.Source, Path.Combine(r.Root, "samples")),
                _ => throw new ArgumentException("Unknown storage test.")
            };
            // Renames the copied sample.txt after the run folder's name. A root folder named "abc"
            // gives "abc.txt".
            if (r.Id == "folder.copy") File.Move(Path.Combine(r.Root, "samples", "sample.txt"), Path.Combine(r.Root, "samples", Path.GetFileName(r.Root) + ".txt"));
            return new WorkerResponse(storage, null);
        }
        return DesktopAutomation.Run(r);
    }
    /// <summary>
    /// Written by WorkerCore for each helper and read back by RunAsync's final cleanup. StartTicks
    /// is the process start time in UTC ticks.
    /// </summary>
    public sealed record Helper(int Pid, long StartTicks);
}
