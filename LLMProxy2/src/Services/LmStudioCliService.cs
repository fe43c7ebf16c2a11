using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LLMProxy2.Services;

/// <summary>
/// Wraps the LM Studio CLI (<c>lms</c>) — today used exclusively for
/// <c>lms load &lt;model&gt; [--gpu &lt;mode&gt;] [--context-length &lt;n&gt;]</c> warm-up. Keeps the
/// external-process concern out of the process manager (single responsibility).
/// </summary>
public sealed class LmStudioCliService
{
    private readonly Action<string>? _log;

    public LmStudioCliService(Action<string>? log = null) { _log = log; }

    /// <summary>
    /// Parses the body after <c>/lms_</c> into model path + <c>ctx=</c> / <c>gpu=</c> options.
    /// Example: <c>ctx=65536 openai/gpt-oss-20b</c>.
    /// </summary>
    public static (string Model, int? Ctx, string? Gpu) ParseWarmUpArgs(string? args)
    {
        var model = "";
        int? ctx = null;
        string? gpu = null;
        if (!string.IsNullOrWhiteSpace(args))
            foreach (var raw in args.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting already drops blanks and whitespace, so each token is non-empty; the
                // first token that is not an option becomes the model and later bare tokens are
                // ignored.
                var p = raw.Trim();
                if (p.StartsWith("ctx=", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("context=", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first '=' is parsed, so "context=8192" and "ctx=8192"
                    // both work; zero, negative or unparsable values leave ctx null.
                    if (int.TryParse(p[(p.IndexOf('=') + 1)..], out var ctxVal) && ctxVal > 0)
                        ctx = ctxVal;
                }
                else if (p.StartsWith("gpu=", StringComparison.OrdinalIgnoreCase))
                {
                    var gpuVal = p[4..].Trim();
                    if (gpuVal.Length > 0) gpu = gpuVal;
                }
                else if (model.Length == 0)
                    model = p;
            }
        // An empty args string yields an empty model, not null; callers must check the length.
        return (model, ctx, gpu);
    }

    /// <summary>
    /// Parses the body after <c>/lms_bench_</c> into optional model, token count, run count, and options.
    /// Example: <c>deepseek/deepseek-r3-0528 tokens=256 runs=3 gpu=max ctx=65536</c>.
    /// </summary>
    public static (string? Model, int Tokens, int Runs, string? Gpu, int? Ctx) ParseBenchmarkArgs(string? args)
    {
        var model = "";
        var tokens = 256;
        var runs = 3;
        string? gpu = null;
        int? ctx = null;
        if (!string.IsNullOrWhiteSpace(args))
            foreach (var raw in args.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                var p = raw.Trim();
                if (p.StartsWith("tokens=", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("n=", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("t=", StringComparison.OrdinalIgnoreCase))
                {
                    // Unparsable values keep the previous value; the range clamp below is applied
                    // only after all tokens are read.
                    if (int.TryParse(p[(p.IndexOf('=') + 1)..], out var tokVal)) tokens = tokVal;
                }
                else if (p.StartsWith("runs=", StringComparison.OrdinalIgnoreCase) ||
                         p.StartsWith("r=", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(p[(p.IndexOf('=') + 1)..], out var runsVal)) runs = runsVal;
                }
                else if (p.StartsWith("gpu=", StringComparison.OrdinalIgnoreCase))
                {
                    var gpuVal = p[4..].Trim();
                    if (gpuVal.Length > 0) gpu = gpuVal;
                }
                else if (p.StartsWith("ctx=", StringComparison.OrdinalIgnoreCase) ||
                         p.StartsWith("context=", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(p[(p.IndexOf('=') + 1)..], out var ctxVal) && ctxVal > 0)
                        ctx = ctxVal;
                }
                else if (model.Length == 0)
                    model = p;
            }

        // Clamp to 16..2048 tokens and 1..5 runs, e.g. tokens=5000 becomes 2048 and runs=0 becomes
        // 1.
        if (tokens < 16) tokens = 16;
        if (tokens > 2048) tokens = 2048;
        if (runs < 1) runs = 1;
        if (runs > 5) runs = 5;
        return (model, tokens, runs, gpu, ctx);
    }

    public static double TokensPerSecond(int completionTokens, double elapsedSeconds)
    {
        // The negated comparison also rejects NaN elapsed time, so a zero, negative or NaN
        // duration yields 0 rather than infinity or NaN.
        if (!(elapsedSeconds > 0) || completionTokens <= 0)
            return 0;
        return completionTokens / elapsedSeconds;
    }

    /// <summary>Builds <c>load &lt;model&gt; [--gpu &lt;mode&gt;] [--context-length &lt;n&gt;]</c>.</summary>
    public static string BuildLoadArgs(string model, int? contextLength, string? gpu)
    {
        var parts = new List<string> { "load", Quote(model) };
        if (!string.IsNullOrWhiteSpace(gpu))
        {
            parts.Add("--gpu");
            parts.Add(Quote(gpu.Trim()));
        }

        // Null, zero and negative lengths are all omitted, so the CLI falls back to its own
        // default context.
        if (contextLength is > 0)
        {
            parts.Add("--context-length");
            // The number is not quoted because an int has no spaces or quote characters.
            parts.Add(contextLength.Value.ToString());
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The LM Studio CLI (<c>lms</c>) is not on the system <c>PATH</c> by default; it
    /// ships with LM Studio under <c>~/.lmstudio/bin/lms.exe</c>. Resolving the absolute
    /// path first avoids the <c>The system cannot find the file specified</c> crash and
    /// makes <c>lms_load_*</c> / <c>lms_unload</c> work without any extra configuration.
    /// </summary>
    public static string ResolveLmsPath(string? userProfile, Func<string, bool>? fileExists = null)
    {
        // A caller-supplied probe turns off the machine-wide scan, so tests see only the profile
        // candidate.
        var customFileExists = fileExists is not null;
        fileExists ??= File.Exists;
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            var binaryName = OperatingSystem.IsWindows() ? "lms.exe" : "lms";
            var candidate = Path.Combine(userProfile!, ".lmstudio", "bin", binaryName);
            if (fileExists(candidate))
                return candidate;
        }

        // The scan of every user directory runs only on Windows and only with the real
        // File.Exists.
        if (!customFileExists && OperatingSystem.IsWindows())
        {
            foreach (var candidate in EnumerateUserLmsPaths())
            {
                if (fileExists(candidate))
                    return candidate;
            }
        }

        // Last resort: let the OS resolve it.
        return "lms";
    }

    private static IEnumerable<string> EnumerateUserLmsPaths()
    {
        var candidates = new List<string>();

        try
        {
            // The parent of the current profile is taken as the root holding every user's profile
            // folder.
            var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (!string.IsNullOrEmpty(usersRoot) && Directory.Exists(usersRoot))
            {
                foreach (var dir in Directory.EnumerateDirectories(usersRoot))
                    candidates.Add(Path.Combine(dir, ".lmstudio", "bin", "lms.exe"));
            }
        }
        catch
        {
            /* unreadable user roots → fall through */
        }

        try
        {
            var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (!string.IsNullOrEmpty(localAppData))
            {
                // LM Studio also drops its CLI shim under LocalAppData in some builds.
                candidates.Add(Path.Combine(localAppData, "LM-Studio", "lms.exe"));
            }
        }
        catch { /* ignore */ }

        return candidates;
    }

    /// <summary>Runs the LM Studio CLI and returns (success, outputOrError), with timeout and no stdin.</summary>
    public async Task<(bool Ok, string Message)> RunAsync(string lmsPath, string args, TimeSpan timeout, CancellationToken ct = default)
    {
        using var proc = new Process();
        proc.StartInfo = new ProcessStartInfo(lmsPath, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        proc.Start();
        try
        {
            // Closing stdin right away makes any interactive prompt read end-of-input instead of
            // waiting until the timeout.
            proc.StandardInput.Close();
        }
        catch
        {
            /* ignore */
        }

        // Both pipes are drained concurrently before waiting, so a full output buffer cannot block
        // the child while WaitForExitAsync waits on it.
        var outTask = proc.StandardOutput.ReadToEndAsync();
        var errTask = proc.StandardError.ReadToEndAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This source fires on either the caller's token or the timeout, and both paths end in the
        // same kill branch, so a caller cancellation is also reported as a timeout.
        cts.CancelAfter(timeout);
        try
        {
            await proc.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole tree is killed so helper processes started by lms do not outlive it.
                proc.Kill(entireProcessTree: true);
            }
            catch { /* ignore */
            }

            return (false, $"lms timeout nach {timeout.TotalSeconds:F0}s (hängender Load oder interaktiver Prompt).");
        }

        var stdout = await outTask;
        var stderr = await errTask;
        // Stderr is appended only when it has text; an empty result falls back to "exit N" so the
        // message is never blank.
        var combined = (stdout + (string.IsNullOrWhiteSpace(stderr) ? string.Empty : "\n" + stderr)).Trim();
        _log?.Invoke($"lms {args} -> exit {proc.ExitCode}");
        return (proc.ExitCode == 0, combined.Length > 0 ? combined : $"exit {proc.ExitCode}");
    }

    // Keep CLI tokens safe for Windows command-line argument parsing.
    private static string Quote(string s)
    {
        // Backslashes before a quote are doubled and the quote escaped, e.g. a\" becomes a\\\"
        // inside the quotes.
        var value = Regex.Replace(s ?? string.Empty, @"(\\*)""", "$1$1\\\"");
        // Trailing backslashes are doubled so they cannot escape the closing quote that is added
        // next.
        value = Regex.Replace(value, @"(\\+)$", "$1$1");
        return "\"" + value + "\"";
    }
}
