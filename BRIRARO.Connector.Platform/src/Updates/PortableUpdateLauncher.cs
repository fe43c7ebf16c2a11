/*
 * Host abstractions that the portable update transaction uses to wait for the old connector
 * process, start an executable with an optional ready-file path, and stop that executable.
 */
namespace BRIRARO.Connector.Platform.Updates;


public interface IPortableUpdateHost
{
    Task WaitForOldProcessAsync(int processId, long processStartUtcTicks, TimeSpan timeout, CancellationToken ct);
    IPortableUpdateProcess Start(string executable, string? readyPath);
}

public interface IPortableUpdateProcess : IDisposable
{
    bool HasExited { get; }
    Task<bool> StopAsync(CancellationToken ct);
}
